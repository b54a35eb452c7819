namespace ZalleTor.Convert;

/// <summary>How hard Compressor works: image resolution and quality fall as the level rises.</summary>
public enum CompressLevel { Low, Medium, High }

/// <summary>One word's fate between the old and the new version of a document.</summary>
public enum DiffKind { Same, Inserted, Deleted }

/// <summary>How a picture is placed: a page of the picture's own size, or scaled onto the chosen paper (Fill) or A4.</summary>
public enum ImageFit { Fill, ImageSize, A4 }

public enum PaperSize { Letter, A4 }

/// <summary>The image formats Raster encodes.</summary>
public enum ImageFormat { Png, Jpeg, Tiff }

/// <summary>Fast recognises at 200 dpi, Accurate at 300.</summary>
public enum OcrAccuracy { Fast, Accurate }

public enum RichAlign { Left, Center, Right }
