namespace ZalleTor.Editing;

/// <summary>Raw decoded pixels: row-major, top row first, `Channels` bytes per pixel
/// (1 = gray, 3 = RGB).</summary>
public sealed record ImagePixels(int Width, int Height, int Channels, byte[] Data);
