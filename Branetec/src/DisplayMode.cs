namespace Branetec;

/// <summary>How the page view lays out pages: one or two across, one screen at a time or scrolling.</summary>
public enum DisplayMode { Single, Continuous, TwoUp, TwoUpContinuous }
