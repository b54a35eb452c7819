// Stand-in, off Windows, for the Windows.Storage.Streams members that ZalleTor's Raster.cs and Ocr.cs call:
// an in-memory random-access stream with DataReader/DataWriter over it, backed by a MemoryStream.
namespace Windows.Storage.Streams;

public interface IInputStream { }
public interface IOutputStream { }
public interface IBuffer { }

public interface IRandomAccessStream
{
    ulong Size { get; }
    IInputStream GetInputStreamAt(ulong position);
    IOutputStream GetOutputStreamAt(ulong position);
    void Seek(ulong position);
}

/// <summary>A read or write position in a MemoryStream.</summary>
sealed class StreamAt(MemoryStream data, long position) : IInputStream, IOutputStream
{
    public MemoryStream Data => data;
    public long Position { get; set; } = position;
}

sealed class ByteBuffer(byte[] bytes) : IBuffer
{
    public byte[] Bytes => bytes;
}

public sealed class InMemoryRandomAccessStream : IRandomAccessStream
{
    internal MemoryStream Data { get; } = new();
    public ulong Size => (ulong)Data.Length;
    public IInputStream GetInputStreamAt(ulong position) => new StreamAt(Data, (long)position);
    public IOutputStream GetOutputStreamAt(ulong position) => new StreamAt(Data, (long)position);
    public void Seek(ulong position) => Data.Position = (long)position;
}

public sealed class DataReader(IInputStream input)
{
    readonly StreamAt at = (StreamAt)input;
    byte[] loaded = [];
    int next;

    /// <summary>Reads up to count bytes from the stream into the reader's buffer.</summary>
    public Task<uint> LoadAsync(uint count)
    {
        var data = at.Data;
        int n = (int)Math.Max(0, Math.Min(count, data.Length - at.Position));
        var b = new byte[n];
        Array.Copy(data.GetBuffer(), at.Position, b, 0, n);
        at.Position += n;
        loaded = [.. loaded.AsSpan(next), .. b];
        next = 0;
        return Task.FromResult((uint)n);
    }

    public void ReadBytes(byte[] value)
    {
        if (loaded.Length - next < value.Length) throw new InvalidOperationException("The reader holds fewer bytes than asked for.");
        Array.Copy(loaded, next, value, 0, value.Length);
        next += value.Length;
    }
}

public sealed class DataWriter
{
    StreamAt? at;
    readonly MemoryStream pending = new();

    public DataWriter() { }
    public DataWriter(IOutputStream output) => at = (StreamAt)output;

    public void WriteBytes(byte[] value) => pending.Write(value);

    /// <summary>Writes the buffered bytes to the stream.</summary>
    public Task<uint> StoreAsync()
    {
        var s = at ?? throw new InvalidOperationException("The writer has no stream.");
        s.Data.Position = s.Position;
        pending.WriteTo(s.Data);
        s.Position = s.Data.Position;
        uint n = (uint)pending.Length;
        pending.SetLength(0);
        return Task.FromResult(n);
    }

    /// <summary>
    /// Here this does nothing and always gives true, because StoreAsync already wrote to the
    /// MemoryStream. The Windows DataWriter flushes its stream.
    /// </summary>
    public Task<bool> FlushAsync() => Task.FromResult(true);

    public IOutputStream? DetachStream()
    {
        var s = at;
        at = null;
        return s;
    }

    /// <summary>Hands over the buffered bytes.</summary>
    public IBuffer DetachBuffer()
    {
        var b = new ByteBuffer(pending.ToArray());
        pending.SetLength(0);
        return b;
    }
}
