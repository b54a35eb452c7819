/*
 * Opens a PDF held entirely in memory by following its cross-reference chain back from the last
 * startxref. The chain builds a table from object number to location. If that walk throws or
 * leaves no catalog, the table is rebuilt by scanning the bytes for object headers. Get parses
 * objects lazily, either at a byte offset or inside an object stream, and caches each success.
 * Resolve, Dict and the page helpers all read through Get, so they share one table and one cache.
 * SetDecryptor drops the object-stream indexes and cached compressed objects so they are read
 * again with the new decryptor.
 */
using System.Text.RegularExpressions;

namespace ZalleTor.Pdf;

public sealed class PdfFile {
	public readonly byte[] B;
	public int StartXref { get; private set; }
	public bool LastXrefIsStream { get; private set; }
	public bool Repaired { get; private set; }
	/// <summary>
	/// Type 1 entries keep the byte offset in a and the generation in c. Type 2 entries keep the
	/// containing object stream number in a and the stream's index field in b. Type 0 marks a free
	/// number. The first value stored for a number is kept, so sections read earlier override those
	/// read later.
	/// </summary>
	readonly Dictionary<int, (int type, long a, int b, int c)> xref = new();
	readonly Dictionary<int, PdfObj> cache = new();
	/// <summary>
	/// Built together with objStmData by ObjStmEntries: for each object stream, a list of (object
	/// number, offset into that stream's decoded bytes).
	/// </summary>
	readonly Dictionary<int, List<(int, int)>> objStmIndex = new();
	readonly Dictionary<int, byte[]> objStmData = new();
	public PdfDict Trailer { get; private set; } = new();
	/// <summary>
	/// Called with the raw stream bytes, the object number and the generation.
	/// </summary>
	Func<byte[], int, int, byte[]>? streamDecryptor;
	List<int>? pages;

	/// <summary>
	/// A thrown walk and a walk that yields no Root both lead to Repair. Repair can run twice
	/// before the constructor gives up with PdfParseException.
	/// </summary>
	public PdfFile(byte[] bytes) {
		B = bytes;
		try {
			ReadXrefChain();
		} catch {
			Repair();
		}
		if (Root == 0) {
			Repair();
		}
		if (Root == 0) {
			throw new PdfParseException("no catalog");
		}
	}

	public int Root => Trailer["Root"]?.Ref?.Num ?? 0;
	public int? Info => Trailer["Info"]?.Ref?.Num;
	/// <summary>
	/// The larger of the trailer's Size and the highest known number plus one. For example, Size 10
	/// with an entry for 14 gives 15, and an empty table gives 1.
	/// </summary>
	public int Size => Math.Max((int)(Trailer.NumOf("Size") ?? 0), xref.Count == 0 ? 1 : xref.Keys.Max() + 1);
	public bool IsEncrypted => Trailer.Has("Encrypt");
	public IEnumerable<int> ObjectNumbers => xref.Keys.OrderBy(k => k);

	/// <summary>
	/// Only type 1 entries carry a generation; compressed, free and unknown numbers give 0.
	/// </summary>
	public int GenOf(int num) => xref.TryGetValue(num, out var e) && e.type == 1 ? e.c : 0;
	public bool Exists(int num) => xref.ContainsKey(num);
	public bool IsCompressedObject(int num) => xref.TryGetValue(num, out var e) && e.type == 2;

	public void SetDecryptor(Func<byte[], int, int, byte[]>? f) {
		streamDecryptor = f;
		objStmIndex.Clear();
		objStmData.Clear();
		foreach (var num in cache.Keys.Where(IsCompressedObject).ToList()) {
			cache.Remove(num);
		}
	}

	#region parse

	/// <summary>
	/// The first section met becomes the trailer. Older sections reached through Prev only add
	/// entries that are still missing. The seen set stops Prev loops.
	/// </summary>
	void ReadXrefChain() {
		var pos = LastIndexOf(B, "startxref"u8);
		if (pos < 0) {
			throw new PdfParseException("no startxref");
		}
		// Skips the nine bytes of the "startxref" keyword.
		var t = new Lexer(B, pos + 9);
		var off = t.Next()?.Number;
		if (!off.HasValue) {
			throw new PdfParseException("bad startxref");
		}
		StartXref = (int)off.Value;
		var seen = new HashSet<long>();
		long? next = StartXref;
		var first = true;
		while (next.HasValue) {
			var o = next.Value;
			if (!seen.Add(o)) {
				break;
			}
			next = null;
			if (o < 0 || o >= B.Length) {
				throw new PdfParseException("xref offset out of range");
			}
			var lx = new Lexer(B, (int)o);
			PdfDict d;
			if (lx.Next()?.Text == "xref") {
				d = ReadClassic(ref lx);
				if (first) {
					LastXrefIsStream = false;
				}
				// The XRefStm of a hybrid file is read straight after its classic table, so its
				// entries come before those of any older Prev section.
				var stm = d["XRefStm"]?.Number;
				if (stm.HasValue) {
					ReadXrefStream((int)stm.Value);
				}
			} else {
				d = ReadXrefStream((int)o);
				if (first) {
					LastXrefIsStream = true;
				}
			}
			if (first) {
				Trailer = d;
				first = false;
			} else {
				// Older trailers can only supply these four keys, and only when the newest one
				// lacks them.
				foreach (var key in new[] { "Root", "Info", "Encrypt", "ID" }) {
					if (!Trailer.Has(key) && d.Has(key)) {
						Trailer[key] = d[key]!;
					}
				}
			}
			var prev = d["Prev"]?.Number;
			if (prev.HasValue) {
				next = (long)prev.Value;
			}
		}
	}

	/// <summary>
	/// Reads "start count" subsections, each followed by count entries of offset, generation and
	/// kind, until the "trailer" token. It then parses the dictionary that follows.
	/// </summary>
	PdfDict ReadClassic(ref Lexer t) {
		while (true) {
			var tok = t.Next() ?? throw new PdfParseException("eof in xref");
			if (tok.Text == "trailer") {
				break;
			}
			var start = tok.Number ?? throw new PdfParseException("xref start");
			var count = (int)(t.Next()?.Number ?? throw new PdfParseException("xref count"));
			for (var i = 0; i < count; i++) {
				var off = t.Next()?.Number ?? throw new PdfParseException("xref entry");
				var gen = t.Next()?.Number ?? 0;
				var kind = t.Next();
				var num = (int)start + i;
				// In-use entries with a zero offset are dropped, and numbers already known are
				// left alone.
				if (kind?.Text == "n" && !xref.ContainsKey(num) && off > 0) {
					xref[num] = (1, (long)off, 0, (int)gen);
				} else if (!xref.ContainsKey(num) && kind?.Text == "f") {
					xref[num] = (0, 0, 0, (int)gen);
				}
			}
		}
		return t.ParseDict();
	}

	/// <summary>
	/// The offset points at "N G obj", so the first two tokens are skipped. Each entry is
	/// W[0]+W[1]+W[2] bytes long. For example, W [1 2 1] with bytes 01 00 1A 00 gives type 1,
	/// offset 26, generation 0.
	/// </summary>
	PdfDict ReadXrefStream(int offset) {
		var lx = new Lexer(B, offset);
		lx.Next();
		lx.Next();
		if (lx.Next()?.Text != "obj") {
			throw new PdfParseException("xref stream");
		}
		var st = ParseStreamAt(ref lx, null) as PdfStream ?? throw new PdfParseException("xref stream not a stream");
		var data = Filters.Decode(st, null);
		var w = (st.Dict["W"] as PdfArray)?.Numbers().Select(x => (int)x).ToArray()
			?? throw new PdfParseException("W");
		var index = (st.Dict["Index"] as PdfArray)?.Numbers().Select(x => (int)x).ToArray()
			?? [0, (int)(st.Dict.NumOf("Size") ?? 0)];
		var entSize = w.Sum();
		var pos = 0;
		long Field(int i, long def) {
			// A zero-width field takes its default: type 1 for the first field, 0 for the others.
			if (w[i] == 0) {
				return def;
			}
			long v = 0;
			for (var j = 0; j < w[i]; j++) {
				// Multi-byte fields are big-endian.
				v = v << 8 | data[pos++];
			}
			return v;
		}
		for (var i = 0; i + 1 < index.Length; i += 2) {
			// Stops early if the decoded data runs out before the declared count.
			for (var j = 0; j < index[i + 1] && pos + entSize <= data.Length; j++) {
				var ty = Field(0, 1);
				var f2 = Field(1, 0);
				var f3 = Field(2, 0);
				var num = index[i] + j;
				// All three fields are already read, so pos stays aligned for the next entry even
				// when this one is skipped.
				if (xref.ContainsKey(num)) {
					continue;
				}
				if (ty == 1 && f2 > 0) {
					xref[num] = (1, f2, 0, (int)f3);
				} else if (ty == 2) {
					xref[num] = (2, f2, (int)f3, 0);
				} else if (ty == 0) {
					xref[num] = (0, 0, 0, 0);
				}
			}
		}
		return st.Dict.Clone();
	}

	/// <summary>
	/// Rebuilds the table from every "num gen obj" header. A later match for the same number
	/// overwrites an earlier one. All trailer dictionaries are merged in file order, so later keys
	/// win.
	/// </summary>
	void Repair() {
		Repaired = true;
		xref.Clear();
		cache.Clear();
		var text = PdfEncoding.Latin1(B);
		// The lookbehind stops a match from starting in the middle of a longer number. For
		// example, "12 0 obj" at byte 500 stores (1, 500, 0, 0) for 12.
		foreach (Match m in System.Text.RegularExpressions.Regex.Matches(text, @"(?<![0-9])(\d{1,7})\s+(\d{1,5})\s+obj\b")) {
			xref[int.Parse(m.Groups[1].Value)] = (1, m.Index, 0, int.Parse(m.Groups[2].Value));
		}
		var trailer = new PdfDict();
		foreach (Match m in System.Text.RegularExpressions.Regex.Matches(text, @"trailer\s*<<")) {
			try {
				// Starts right after the seven-byte "trailer" keyword.
				var lx = new Lexer(B, m.Index + 7);
				foreach (var kv in lx.ParseDict().Entries) {
					trailer[kv.Key] = kv.Value;
				}
			} catch {
			}
		}
		var root = trailer["Root"]?.Ref;
		// If the trailer's Root is missing or is not a Catalog, the object streams are indexed and
		// the first Catalog found in the table is used.
		var ok = root != null && Get(root.Num) is PdfDict rd && rd.NameOf("Type") == "Catalog";
		if (!ok) {
			foreach (var num in xref.Keys.ToList()) {
				// A stream that can't be decoded yet (still encrypted, say) is skipped.
				if (Get(num) is PdfStream s && s.Dict.NameOf("Type") == "ObjStm") {
					try {
						IndexObjStm(num);
					} catch {
					}
				}
			}
			foreach (var num in xref.Keys) {
				if (Get(num) is PdfDict d && d.NameOf("Type") == "Catalog") {
					trailer["Root"] = new PdfRef(num, 0);
					break;
				}
			}
		}
		// The rebuilt table replaces every section, so links to other sections are dropped.
		trailer.Remove("Prev");
		trailer.Remove("XRefStm");
		Trailer = trailer;
		LastXrefIsStream = true;
	}

	/// <summary>
	/// Adds the objects held in one object stream, without replacing entries found by the header
	/// scan.
	/// </summary>
	void IndexObjStm(int stmNum) {
		foreach (var (num, _) in ObjStmEntries(stmNum)) {
			if (!xref.ContainsKey(num)) {
				xref[num] = (2, stmNum, 0, 0);
			}
		}
	}

	/// <summary>
	/// Returns null for unknown or free numbers, and when the object header's number does not
	/// match. Any exception also gives null, and nothing is cached then, so a failed read is tried
	/// again on the next call.
	/// </summary>
	public PdfObj? Get(int num) {
		if (cache.TryGetValue(num, out var cached)) {
			return cached;
		}
		if (!xref.TryGetValue(num, out var e) || e.type == 0) {
			return null;
		}
		PdfObj? o = null;
		try {
			if (e.type == 1) {
				var lx = new Lexer(B, (int)e.a);
				var n1 = lx.Next();
				lx.Next();
				if (lx.Next()?.Text != "obj" || (int)(n1?.Number ?? -1) != num) {
					return null;
				}
				o = ParseStreamAt(ref lx, num);
			} else {
				var stmNum = (int)e.a;
				var ent = ObjStmEntries(stmNum);
				var hit = ent.FirstOrDefault(x => x.num == num);
				// Checks hit.num because FirstOrDefault gives a default pair when the number is
				// absent.
				if (hit.num == num && objStmData.TryGetValue(stmNum, out var data)) {
					var lx = new Lexer(data, hit.off);
					o = lx.ParseObject();
				}
			}
		} catch {
			o = null;
		}
		if (o != null) {
			cache[num] = o;
		}
		return o;
	}

	/// <summary>
	/// The empty list is stored before Get is called, so a stream that leads back to itself sees an
	/// empty index instead of recursing. If decoding throws, the empty list stays cached without
	/// data, and that stream's objects read as null until SetDecryptor clears it.
	/// </summary>
	List<(int num, int off)> ObjStmEntries(int stm) {
		if (objStmIndex.TryGetValue(stm, out var cached)) {
			return cached;
		}
		var idx = new List<(int, int)>();
		objStmIndex[stm] = idx;
		var s = Get(stm) as PdfStream;
		if (s == null) {
			return idx;
		}
		if (streamDecryptor != null) {
			s = new PdfStream(s.Dict, streamDecryptor(s.Raw, stm, GenOf(stm)));
		}
		var data = Filters.Decode(s, this);
		var n = (int)(s.Dict.NumOf("N") ?? 0);
		var first = (int)(s.Dict.NumOf("First") ?? 0);
		var lx = new Lexer(data, 0);
		for (var i = 0; i < n; i++) {
			var num = lx.Next()?.Number;
			var off = lx.Next()?.Number;
			if (!num.HasValue || !off.HasValue) {
				break;
			}
			// Offsets are relative to First. For example, First 40 with the pair "7 15" records
			// (7, 55).
			idx.Add(((int)num.Value, first + (int)off.Value));
		}
		objStmData[stm] = data;
		return idx;
	}

	/// <summary>
	/// Returns a PdfStream when the dictionary is followed by "stream", and the plain object
	/// otherwise.
	/// </summary>
	PdfObj ParseStreamAt(ref Lexer lx, int? num) {
		var obj = lx.ParseObject();
		if (obj is not PdfDict d) {
			return obj;
		}
		var after = lx.Pos;
		lx.SkipSpace();
		if (lx.Pos + 6 <= B.Length && B.AsSpan(lx.Pos, 6).SequenceEqual("stream"u8)) {
			// Skips one CR, one LF, or a CR LF pair after the keyword.
			var p = lx.Pos + 6;
			if (p < B.Length && B[p] == '\r') {
				p++;
			}
			if (p < B.Length && B[p] == '\n') {
				p++;
			}
			int len = -1;
			switch (d["Length"]) {
				case PdfNum n:
					len = n.Int;
					break;
				case PdfRef r:
					// A Length pointing at the object being parsed is ignored, which avoids
					// endless recursion through Get.
					if (r.Num != num && Get(r.Num) is PdfNum n2) {
						len = n2.Int;
					}
					break;
			}
			// A missing, out-of-range or wrong Length makes the code search forward for
			// "endstream" instead. One trailing CR LF, CR or LF is then trimmed, so
			// "data\r\nendstream" yields just "data".
			if (len < 0 || p + len > B.Length || !EndstreamNear(p + len)) {
				var es = IndexOf(B, "endstream"u8, p);
				if (es < 0) {
					es = B.Length;
				}
				var end = es;
				if (end > p && B[end - 1] == '\n') {
					end--;
				}
				if (end > p && B[end - 1] == '\r') {
					end--;
				}
				len = end - p;
			}
			return new PdfStream(d, B.AsSpan(p, len).ToArray());
		}
		// Puts the lexer back at the end of the dictionary when no stream follows.
		lx.Pos = after;
		return d;
	}

	bool EndstreamNear(int at) {
		var lx = new Lexer(B, at);
		lx.SkipSpace();
		// Whitespace may sit between the data and the keyword.
		return lx.Pos + 9 <= B.Length && B.AsSpan(lx.Pos, 9).SequenceEqual("endstream"u8);
	}

	#endregion

	#region resolve

	public PdfObj? Resolve(PdfObj? o, int depth = 0) {
		// Follows at most 32 references; a longer or cyclic chain returns the last PdfRef reached.
		while (o is PdfRef r && depth++ < 32) {
			o = Get(r.Num);
		}
		return o;
	}

	public PdfDict? Dict(PdfObj? o) {
		var x = Resolve(o);
		// A stream yields its own dictionary.
		return x is PdfDict d ? d : x is PdfStream s ? s.Dict : null;
	}

	public PdfArray? Array(PdfObj? o) => Resolve(o) as PdfArray;
	public PdfStream? Stream(PdfObj? o) => Resolve(o) as PdfStream;
	public double? Num(PdfObj? o) => Resolve(o)?.Number;

	#endregion

	#region pages

	public PdfDict Catalog => Dict(new PdfRef(Root)) ?? new PdfDict();

	public IReadOnlyList<int> Pages => pages ??= WalkPages();

	/// <summary>
	/// Depth-first walk from the catalog's Pages in Kids order. Only indirect references are
	/// followed, repeats are skipped, and nesting stops at 64 levels. A node counts as a page if
	/// its Type is Page, or if it has neither Type nor Kids.
	/// </summary>
	List<int> WalkPages() {
		var outp = new List<int>();
		var seen = new HashSet<int>();
		void Walk(PdfObj? node, int depth) {
			if (depth > 64 || node is not PdfRef r || !seen.Add(r.Num)) {
				return;
			}
			var d = Dict(r);
			if (d == null) {
				return;
			}
			var type = d.NameOf("Type");
			if (type == "Page" || (type == null && d["Kids"] == null)) {
				outp.Add(r.Num);
				return;
			}
			if (Array(d["Kids"]) is { } kids) {
				foreach (var k in kids.Items) {
					Walk(k, depth + 1);
				}
			}
		}
		Walk(Catalog["Pages"], 0);
		return outp;
	}

	/// <summary>
	/// Climbs Parent links for up to 32 levels and returns the first value found, resolved.
	/// </summary>
	public PdfObj? Inherited(int page, string key) {
		PdfObj? cur = new PdfRef(page);
		for (var i = 0; i < 32 && cur != null; i++) {
			var d = Dict(cur);
			if (d == null) {
				break;
			}
			if (d[key] != null) {
				return Resolve(d[key]);
			}
			cur = d["Parent"];
		}
		return null;
	}

	public PdfDict PageResources(int page) => Dict(Inherited(page, "Resources")) ?? new PdfDict();

	/// <summary>
	/// Falls back to MediaBox, then to a 0 0 612 792 box. Corners are reordered, so [612 792 0 0]
	/// becomes [0 0 612 792].
	/// </summary>
	public double[] PageBox(int page, string key = "CropBox") {
		var box = Inherited(page, key) as PdfArray ?? Inherited(page, "MediaBox") as PdfArray;
		var a = box?.Items.Select(i => Num(i) ?? 0).ToArray();
		if (a == null || a.Length < 4) {
			a = [0, 0, 612, 792];
		}
		return [Math.Min(a[0], a[2]), Math.Min(a[1], a[3]), Math.Max(a[0], a[2]), Math.Max(a[1], a[3])];
	}

	/// <summary>
	/// Folds any multiple into 0..359, so -90 gives 270 and 450 gives 90.
	/// </summary>
	public int PageRotation(int page) => ((int)(Num(Inherited(page, "Rotate")) ?? 0) % 360 + 360) % 360;

	/// <summary>
	/// Reads Contents from the page itself, not through Inherited. A newline follows each stream so
	/// tokens do not join across streams. A stream that fails to decode adds only that newline.
	/// </summary>
	public byte[] PageContent(int page) {
		var c = Dict(new PdfRef(page))?["Contents"];
		var buf = new List<byte>();
		foreach (var st in ContentStreams(c)) {
			try {
				buf.AddRange(Filters.Decode(st, this));
			} catch {
			}
			buf.Add((byte)'\n');
		}
		return buf.ToArray();
	}

	/// <summary>
	/// Accepts one stream or an array; array items that do not resolve to streams are skipped.
	/// </summary>
	public IEnumerable<PdfStream> ContentStreams(PdfObj? c) {
		var o = Resolve(c);
		if (o is PdfStream s) {
			yield return s;
		} else if (o is PdfArray arr) {
			foreach (var it in arr.Items) {
				if (Resolve(it) is PdfStream x) {
					yield return x;
				}
			}
		}
	}

	public byte[] Decode(PdfStream s) => Filters.Decode(s, this);

	#endregion

	/// <summary>
	/// Scans backwards from the end and returns -1 when the needle is longer than hay.
	/// </summary>
	public static int LastIndexOf(byte[] hay, ReadOnlySpan<byte> needle) {
		for (var i = hay.Length - needle.Length; i >= 0; i--) {
			if (hay[i] == needle[0] && hay.AsSpan(i, needle.Length).SequenceEqual(needle)) {
				return i;
			}
		}
		return -1;
	}

	public static int IndexOf(byte[] hay, ReadOnlySpan<byte> needle, int from = 0) {
		var i = hay.AsSpan(from).IndexOf(needle);
		// Turns the position found in the slice back into an index into hay.
		return i < 0 ? -1 : i + from;
	}
}
