// Stand-in, off Windows, for the Windows.Foundation members that ZalleTor's Raster.cs and Ocr.cs use.
namespace Windows.Foundation;

/// <summary>The type tag a BitmapTypedValue carries (WinRT's numbering).</summary>
public enum PropertyType
{
    UInt8 = 1,
    UInt16 = 3,
    Single = 8,
}

/// <summary>A rectangle in pixels: an OCR word's box.</summary>
public readonly record struct Rect(double X, double Y, double Width, double Height);

/// <summary>An asynchronous result; here a running Task.</summary>
public interface IAsyncOperation<TResult>
{
    Task<TResult> AsTask();
}

sealed class TaskOperation<TResult>(Task<TResult> task) : IAsyncOperation<TResult>
{
    public Task<TResult> AsTask() => task;
}
