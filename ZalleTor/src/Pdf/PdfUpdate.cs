using System.Text;

namespace ZalleTor.Pdf;

/// <summary>
/// Collects added / replaced / deleted objects on top of an existing file.
///
/// <para>By default <see cref="ToBytes"/> appends an incremental update — the original bytes come
/// first and unchanged, which preserves any signatures over the original byte range. When the
/// source file ends in an xref stream, had to be repaired, or is encrypted, the whole file is
/// rewritten instead so the result is always something every reader understands.</para>
/// </summary>
public sealed class PdfUpdate
{
    public readonly PdfFile File;
    int next;
    readonly SortedDictionary<int, PdfObj> changed = new();
    readonly HashSet<int> deleted = new();

    /// <summary>Override the /Info reference.</summary>
    public int? InfoOverride { get; set; }

    /// <summary>
    /// New objects are numbered from the file's current Size upward, so they never collide with
    /// existing numbers.
    /// </summary>
    public PdfUpdate(PdfFile file) { File = file; next = file.Size; }
    public PdfUpdate(byte[] bytes) : this(new PdfFile(bytes)) { }

    /// <summary>Hand out a fresh object number without storing anything yet.</summary>
    public int Reserve() => next++;

    public PdfRef Add(PdfObj obj)
    {
        int n = Reserve();
        changed[n] = obj;
        return new PdfRef(n, 0);
    }

    /// <summary>
    /// Setting a number beyond next bumps next so later Add calls do not reuse it; re-setting a
    /// deleted number revives it.
    /// </summary>
    public void Set(int num, PdfObj obj) { changed[num] = obj; deleted.Remove(num); if (num >= next) next = num + 1; }
    public void Delete(int num) { changed.Remove(num); deleted.Add(num); }

    /// <summary>
    /// Lookup order is changes, then deletions, then the file, so staged edits always shadow the
    /// original.
    /// </summary>
    public PdfObj Get(int num) => changed.TryGetValue(num, out var o) ? o : deleted.Contains(num) ? null : File.Get(num);
    /// <summary>
    /// Chains of references are followed at most 32 steps, which stops a reference cycle from
    /// looping forever.
    /// </summary>
    public PdfObj Resolve(PdfObj o) { for (int i = 0; i < 32 && o is PdfRef r; i++) o = Get(r.Num); return o; }
    public PdfDict Dict(PdfObj o) => Resolve(o) is PdfDict d ? d : (Resolve(o) as PdfStream)?.Dict;

    /// <summary>
    /// Get an object that is safe to mutate — dictionaries and stream dictionaries are
    /// cloned one level deep so editing the returned object cannot reach back into the
    /// original file's copy. Arrays and scalars are returned as-is.
    /// </summary>
    public PdfObj Editable(int num)
    {
        // Cloning keeps the file's cached objects unchanged until ToBytes writes the edited copy.
        var o = Get(num) ?? throw new PdfParseException($"object {num} missing");
        return o switch
        {
            PdfDict d => d.Clone(),
            PdfStream s => new PdfStream(s.Dict.Clone(), s.Raw),
            _ => o,
        };
    }

    public bool HasChanges => changed.Count > 0 || deleted.Count > 0 || (InfoOverride is { } io && io != File.Info);

    /// <summary>
    /// Produce the output file. If nothing changed the original bytes are returned untouched.
    /// </summary>
    public byte[] ToBytes(bool forceRewrite = false)
    {
        if (!HasChanges && !forceRewrite) return File.B;

        // Appended updates use a classic xref table, which cannot follow an xref-stream, repaired
        // or encrypted source, so those are rewritten.
        if (forceRewrite || File.LastXrefIsStream || File.Repaired || File.IsEncrypted)
            return Rewrite();

        return Incremental();
    }

    // --- incremental update ------------------------------------------------------------------

    byte[] Incremental()
    {
        var src = File.B;
        using var ms = new MemoryStream(src.Length + 4096);
        ms.Write(src);
        // Guarantees the first new object starts on its own line after the old %%EOF.
        if (src.Length > 0 && src[^1] != (byte)'\n') ms.WriteByte((byte)'\n');

        var xref = new SortedDictionary<int, (long off, int gen, bool free)>();
        foreach (var (n, o) in changed)
        {
            // Objects keep their existing generation; offsets are taken before each write, so
            // entries point at the "obj" line.
            xref[n] = (ms.Position, File.GenOf(n), false);
            WriteObject(ms, n, File.GenOf(n), o);
        }
        foreach (var n in deleted)
            xref[n] = (0, File.GenOf(n) + 1, true);

        long xrefPos = ms.Position;
        var t = new StringBuilder("xref\n");
        // one subsection per run of consecutive numbers
        var nums = xref.Keys.ToList();
        for (int i = 0; i < nums.Count; i++)
        {
            int j = i;
            while (j + 1 < nums.Count && nums[j + 1] == nums[j] + 1) j++;
            t.Append(nums[i]).Append(' ').Append(j - i + 1).Append('\n');
            for (int k = i; k <= j; k++)
            {
                var (off, gen, free) = xref[nums[k]];
                t.Append(off.ToString("D10")).Append(' ')
                 .Append(Math.Min(gen, 65535).ToString("D5")).Append(free ? " f \n" : " n \n");
            }
            i = j;
        }

        var td = new PdfDict();
        // Size must cover the highest number ever handed out, including reserved ones with no
        // object.
        td["Size"] = new PdfNum(Math.Max(next, File.Size));
        td["Root"] = new PdfRef(File.Root, File.GenOf(File.Root));
        if ((InfoOverride ?? File.Info) is int info) td["Info"] = new PdfRef(info, File.GenOf(info));
        if (File.Trailer["ID"] is PdfObj id) td["ID"] = File.Resolve(id, 0) ?? id;
        // Prev links back to the original xref so readers still find unchanged objects.
        td["Prev"] = new PdfNum(File.StartXref);

        t.Append("trailer\n");
        td.Write(t);
        t.Append("\nstartxref\n").Append(xrefPos).Append("\n%%EOF\n");
        ms.Write(PdfEncoding.Latin1(t.ToString()));
        return ms.ToArray();
    }

    // --- full rewrite ------------------------------------------------------------------------

    byte[] Rewrite()
    {
        // garbage-collect: only objects reachable from root / info survive
        var live = new SortedSet<int>();
        var queue = new Queue<int>();
        void Mark(PdfObj o) { if (o != null) foreach (var n in Refs(o)) if (live.Add(n)) queue.Enqueue(n); }
        Mark(new PdfRef(File.Root, 0));
        if ((InfoOverride ?? File.Info) is int info) Mark(new PdfRef(info, 0));
        while (queue.Count > 0)
        {
            int n = queue.Dequeue();
            var o = Get(n);
            if (o == null) continue;
            // Only the stream dictionary is walked; content bytes are not parsed for references.
            if (o is PdfStream st) Mark(st.Dict); else Mark(o);
        }

        // write, converting any xref/objstream bookkeeping away.
        using var ms = new MemoryStream(File.B.Length + 4096);
        ms.Write("%PDF-1.7\n%âãÏÓ\n"u8);
        var written = new SortedDictionary<int, long>();
        foreach (int n in live)
        {
            var o = Get(n);
            if (o == null) continue;
            // Old ObjStm / XRef streams are dropped entirely; everything in them was already
            // resolved above.
            if (o is PdfStream st && st.Dict.NameOf("Type") is "XRef" or "ObjStm") continue;
            written[n] = ms.Position;
            // Every object is written with generation 0, matching the 00000 entries in the table
            // below, and so is every reference to it.
            WriteObject(ms, n, 0, Gen0(o));
        }

        // classic xref + trailer
        int size = Math.Max(next, (written.Count == 0 ? 0 : written.Keys.Max()) + 1);
        long xrefPos = ms.Position;
        var t = new StringBuilder("xref\n0 ").Append(size).Append('\n');
        // Object 0 is always the head of the free list with generation 65535.
        t.Append("0000000000 65535 f \n");
        for (int n = 1; n < size; n++)
            t.Append(written.TryGetValue(n, out var off)
                ? off.ToString("D10") + " 00000 n \n"
                : "0000000000 00001 f \n");

        var td = new PdfDict();
        td["Size"] = new PdfNum(size);
        td["Root"] = new PdfRef(File.Root, 0);
        // Info is referenced only if it was actually written, avoiding a dangling reference.
        if ((InfoOverride ?? File.Info) is int info2 && written.ContainsKey(info2)) td["Info"] = new PdfRef(info2, 0);
        // The ID is dropped for encrypted sources, since the rewrite writes no Encrypt entry.
        if (File.Trailer["ID"] is PdfObj id && !File.IsEncrypted) td["ID"] = File.Resolve(id, 0) ?? id;

        t.Append("trailer\n");
        td.Write(t);
        t.Append("\nstartxref\n").Append(xrefPos).Append("\n%%EOF\n");
        ms.Write(PdfEncoding.Latin1(t.ToString()));
        return ms.ToArray();
    }

    static void WriteObject(Stream ms, int num, int gen, PdfObj obj)
    {
        var sb = new StringBuilder();
        sb.Append(num).Append(' ').Append(gen).Append(" obj\n");
        if (obj is PdfStream st)
        {
            st.Dict["Length"] = new PdfNum(st.Raw.Length);
            st.Dict.Write(sb);
            sb.Append("\nstream\n");
            ms.Write(PdfEncoding.Latin1(sb.ToString()));
            // Raw bytes are written directly, not via the StringBuilder, to keep them untouched.
            ms.Write(st.Raw);
            ms.Write("\nendstream\nendobj\n"u8);
        }
        else
        {
            obj.Write(sb);
            sb.Append("\nendobj\n");
            ms.Write(PdfEncoding.Latin1(sb.ToString()));
        }
    }

    // --- graph walking -----------------------------------------------------------------------

    public static IEnumerable<int> Refs(PdfObj o)
    {
        switch (o)
        {
            // A reference is reported but not followed; Rewrite follows it through its own queue.
            case PdfRef r: yield return r.Num; yield break;
            case PdfArray a: foreach (var x in a.Items) foreach (var n in Refs(x)) yield return n; yield break;
            case PdfDict d: foreach (var e in d.Entries) foreach (var n in Refs(e.Value)) yield return n; yield break;
            case PdfStream s: foreach (var n in Refs(s.Dict)) yield return n; yield break;
        }
    }

    /// <summary>A copy of <paramref name="o"/> whose references all carry generation 0.</summary>
    static PdfObj Gen0(PdfObj o) => o switch
    {
        PdfRef r => new PdfRef(r.Num, 0),
        PdfArray a => new PdfArray(a.Items.Select(Gen0)),
        PdfStream s => new PdfStream((PdfDict)Gen0(s.Dict), s.Raw),
        PdfDict d => new PdfDict(d.Entries.Select(e => (e.Key, Gen0(e.Value))).ToArray()),
        _ => o,
    };

    // --- convenience for page editing --------------------------------------------------------

    public void SetPageContent(int page, byte[] content, bool compress = true)
    {
        var pd = (PdfDict)Editable(page);
        var st = compress ? PdfStream.Compressed(content) : PdfStream.Plain(content);
        // Any earlier Contents array or stream is left unreferenced; a rewrite drops it as
        // garbage.
        pd["Contents"] = Add(st);
        Set(page, pd);
    }

    public List<PdfObj> Annots(int page)
    {
        var pd = Dict(new PdfRef(page, 0));
        return Resolve(pd?["Annots"]) is PdfArray a ? a.Items.ToList() : new List<PdfObj>();
    }

    public void SetAnnots(int page, List<PdfObj> annots)
    {
        var pd = (PdfDict)Editable(page);
        // An empty list removes the key instead of writing an empty array.
        if (annots.Count == 0) pd.Remove("Annots");
        else pd["Annots"] = new PdfArray(annots);
        Set(page, pd);
    }

    public PdfDict EditableCatalog() => (PdfDict)Editable(File.Root);

    /// <summary>
    /// Resolve a page's /Resources, copy one level into a fresh dictionary the caller may
    /// mutate freely, and write it back onto the page.
    /// </summary>
    public PdfDict EditableResources(int page)
    {
        var pd = (PdfDict)Editable(page);
        // Falls back to the file's resource lookup when the page has none of its own, which is how
        // inherited resources become page-local.
        var res = Dict(pd["Resources"]) ?? File.PageResources(page);
        var copy = DeepCopyDirect(res);
        pd["Resources"] = copy;
        Set(page, pd);
        return copy;
    }

    /// <summary>
    /// Copy one level of a dictionary: sub-dictionaries, whether written inline or referenced,
    /// are cloned into the copy; streams and all other values are kept as they are, so the
    /// references inside the cloned sub-dictionaries (fonts, images) stay references.
    /// </summary>
    public PdfDict DeepCopyDirect(PdfDict d)
    {
        var r = new PdfDict();
        foreach (var (k, v) in d.Entries)
        {
            // Referenced streams are excluded because Dict would return their stream dictionary,
            // and cloning that would lose the data.
            if (v is PdfRef rr && Dict(rr) is PdfDict inner && Resolve(rr) is not PdfStream)
                r[k] = inner.Clone();
            else if (v is PdfDict inline)
                r[k] = inline.Clone();
            else
                r[k] = v;
        }
        return r;
    }
}
