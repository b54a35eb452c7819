using ZalleTor.Annotations;
using ZalleTor.Pdf;

namespace ZalleTor;

/// <summary>
/// The Info dictionary's eight conventional keys (the sidebar's "File" section). Compared
/// value-wise with `==`.
/// Writing bumps `/ModDate`; `/Trapped` and any private keys are left alone.
/// </summary>
public sealed record Metadata(
    string Title = "", string Author = "", string Subject = "", string Keywords = "",
    string Creator = "", string Producer = "",
    DateTime? Created = null, DateTime? Modified = null)
{
    public static Metadata Read(ZDocument doc)
    {
        var f = doc.File;
        var info = f.Dict(f.Trailer["Info"]);
        // A missing Info dictionary or a non-string value reads as empty, and so does every key.
        string S(string k) => f.Resolve(info?[k]) is PdfString s ? s.Text() : "";
        return new Metadata(
            S("Title"), S("Author"), S("Subject"), S("Keywords"), S("Creator"), S("Producer"),
            Annots.ParseDate(S("CreationDate")), Annots.ParseDate(S("ModDate")));
    }

    /// <summary>Edits the existing Info object in place (empty string drops the key). Also removes the catalog /Metadata stream, since an XMP packet would otherwise carry the pre-edit title and dates that /Info no longer agrees with.</summary>
    public byte[] Write(byte[] pdf)
    {
        var u = new PdfUpdate(pdf);
        var f = u.File;
        // The existing dictionary is cloned, so keys this record doesn't model survive the
        // rewrite.
        var info = f.Dict(f.Trailer["Info"])?.Clone() ?? new PdfDict();
        void Put(string k, string v)
        {
            if (v.Length == 0) info.Remove(k); else info[k] = PdfString.Text(v);
        }
        Put("Title", Title); Put("Author", Author); Put("Subject", Subject);
        Put("Keywords", Keywords); Put("Creator", Creator);
        // An empty Producer is replaced with this name rather than removed, so Producer is always
        // written.
        Put("Producer", Producer.Length > 0 ? Producer : "Branetec");
        info["ModDate"] = PdfString.Text(Annots.PdfDate());
        // With no Info object, a new one is added and made the trailer's /Info through the
        // override.
        if (f.Info is int n) u.Set(n, info);
        else u.InfoOverride = u.Add(info).Num;

        // The catalog's /Metadata XMP stream goes with it: leaving it would let a viewer that reads
        // XMP (rather than /Info) see the pre-edit title and dates.
        var cat = u.EditableCatalog();
        // The catalog is rewritten only when /Metadata was present, to avoid an extra object
        // revision.
        if (cat.Has("Metadata"))
        {
            cat.Remove("Metadata");
            u.Set(f.Root, cat);
        }
        return u.ToBytes();
    }
}
