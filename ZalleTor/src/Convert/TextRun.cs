namespace ZalleTor.Convert;

/// <summary>A recognized word and its box in PDF points.</summary>
public readonly record struct TextRun(string Text, double X, double Y, double W, double H);
