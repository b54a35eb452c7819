/*
 * Keeps PDF dictionaries as an ordered list of key/value pairs and writes them out as `<< /Key
 * value ... >>`. A key maps to at most one value; setting it again replaces the value in place.
 * PdfStream pairs such a dictionary with raw bytes and fills in /Length from the byte count each
 * time it is written. Compressed and Plain set up /Filter on the given dictionary and leave it
 * without DecodeParms.
 */
using System.Text;

namespace ZalleTor.Pdf;

/// <summary>Ordered dictionary. Key order is kept as written — some writers are picky.</summary>
public class PdfDict : PdfObj
{
    /// <summary>
    /// Every lookup is a linear scan, which stays cheap for the small dictionaries PDFs use.
    /// </summary>
    readonly List<KeyValuePair<string, PdfObj>> list = new();

    public PdfDict() { }

    public PdfDict(params (string key, PdfObj value)[] entries)
    {
        // A repeated key keeps its first position but takes the later value.
        foreach (var (k, v) in entries) this[k] = v;
    }

    public IEnumerable<string> Keys => list.Select(e => e.Key);
    public IEnumerable<KeyValuePair<string, PdfObj>> Entries => list;
    public int Count => list.Count;
    public bool Has(string key) => list.Any(e => e.Key == key);

    public PdfObj this[string key]
    {
        get { foreach (var e in list) if (e.Key == key) return e.Value; return null; }
        set
        {
            int i = list.FindIndex(e => e.Key == key);
            // Assigning null removes the key, and does nothing if the key is absent.
            if (value == null) { if (i >= 0) list.RemoveAt(i); return; }
            // Replacing keeps the entry's original position.
            if (i >= 0) list[i] = new(key, value);
            else list.Add(new(key, value));
        }
    }

    public void Remove(string key) => this[key] = null;

    public string NameOf(string key) => this[key]?.Name;
    public double? NumOf(string key) => this[key]?.Number;

    /// <summary>
    /// Shallow copy — the list and the contained object references are duplicated, but the
    /// objects themselves are shared with whatever the original referenced.
    /// </summary>
    public PdfDict Clone()
    {
        var d = new PdfDict();
        foreach (var e in list) d.list.Add(e);
        return d;
    }

    public override void Write(StringBuilder sb)
    {
        sb.Append("<<");
        foreach (var (k, v) in list)
        {
            sb.Append(" /").Append(PdfName.Escape(k)).Append(' ');
            v.Write(sb);
        }
        sb.Append(" >>");
    }
}

public sealed class PdfStream : PdfObj
{
    public PdfDict Dict;

    /// <summary>Raw bytes between stream/endstream.</summary>
    public byte[] Raw;

    public PdfStream(PdfDict d, byte[] raw) { Dict = d; Raw = raw; }

    public override void Write(StringBuilder sb)
    {
        // This overwrites any stored /Length, so a stale one is never written.
        Dict["Length"] = new PdfNum(Raw.Length);
        Dict.Write(sb);
        // Latin1 maps each byte to one char, so the bytes pass through the string builder
        // unchanged.
        sb.Append("\nstream\n").Append(PdfEncoding.Latin1(Raw)).Append("\nendstream");
    }

    public static PdfStream Compressed(byte[] data, PdfDict dict = null)
    {
        var d = dict ?? new PdfDict();
        // The caller's dictionary is changed in place, not copied.
        d["Filter"] = new PdfName("FlateDecode");
        d.Remove("DecodeParms");
        return new PdfStream(d, Filters.FlateEncode(data));
    }

    public static PdfStream Plain(byte[] data, PdfDict dict = null)
    {
        var d = dict ?? new PdfDict();
        d.Remove("Filter");
        d.Remove("DecodeParms");
        return new PdfStream(d, data);
    }
}
