using ZalleTor.Annotations;
using ZalleTor.Pdf;

namespace ZalleTor;

/// <summary>Page organisation: rotate, delete, reorder, insert, extract, split.</summary>
public static class PageOps
{
	private static readonly string[] InheritedKeys = { "Resources", "MediaBox",
		"CropBox", "Rotate" };

	/// Make a fresh /Type /Pages node owning these pages (in <paramref
	/// name="order"/>). Reuses the old root's object number where possible so the
	/// catalog's reference doesn't need touching.
	private static void RebuildTree(PdfUpdate u, List<int> order)
	{
		var f = u.File;
		var cat = u.EditableCatalog();
		// Falls back to a freshly reserved number only when the catalog has no /Pages reference;
		// the check at the end then points the catalog at it.
		int root = cat["Pages"]?.Ref?.Num ?? u.Reserve();
		// Distinct guards against writing the same page object twice, but Kids below still lists
		// every entry of the order.
		foreach (int n in order.Distinct())
		{
			var p = (PdfDict)u.Editable(n);
			// Resolve and freeze inheritable attributes at the leaf, so they survive the move.
			foreach (var k in InheritedKeys)
				if (!p.Has(k) && f.Inherited(n, k) is { } v) p[k] = v;
			p["Parent"] = new PdfRef(root, 0);
			p["Type"] = new PdfName("Page");
			u.Set(n, p);
		}
		var pages = new PdfDict { ["Type"] = new PdfName("Pages"),
			["Kids"] = new PdfArray(order.Select(n => new PdfRef(n, 0))),
			["Count"] = new PdfNum(order.Count) };
		u.Set(root, pages);
		if (cat["Pages"]?.Ref?.Num != root) { cat["Pages"] = new PdfRef(root, 0); u.Set(f.Root, cat); }
	}

	/// Update page references after operations like delete, extract, or reorder.
	/// Updates both outline (bookmarks) and form field destinations.
	/// If an outline destination points to a deleted page, remove that outline item.
	private static void FixReferences(PdfUpdate u, Func<int, int?> map, List<int> order)
	{
		var f = u.File;
		var orderSet = order.ToHashSet();

		// Fix outline (bookmarks) — rebuild it without dangling page refs.
		var outline = Outline.Read(f);
		// The outline is rewritten only when some bookmark targets a page the map drops; otherwise
		// its objects are left as they are.
		if (Outline.Flatten(outline).Any(x => x.Item2.Page is { } p && map(p) == null))
		{
			Outline.Write(u, Outline.Remap(outline, map), order);
		}

		// Fix form fields — some may point to deleted pages.
		var root = u.Dict(new PdfRef(f.Root, 0));
		var acroRef = root?["AcroForm"];
		var acroForm = u.Dict(acroRef);
		if (acroForm == null) return;

		var fields = u.Resolve(acroForm["Fields"]) as PdfArray;
		if (fields == null) return;

		// Collect every widget/field number still reachable from a kept page (annotations,
		// and the parent chain) — those are the ones that stay in /Fields.
		var live = new HashSet<int>();
		foreach (var pg in orderSet)
			foreach (var a in u.Annots(pg))
				if (a is PdfRef r && u.Dict(r) is { } ad && ad.NameOf("Subtype") == "Widget")
				{
					live.Add(r.Num);
					var parent = ad["Parent"];
					// The counter caps the walk up the /Parent chain at 16 levels, so a cyclic or
					// very deep chain cannot loop forever.
					for (int g = 0; parent is PdfRef pr2 && g++ < 16; live.Add(pr2.Num),
						parent = u.Dict(pr2)?["Parent"]) { }
				}

		// Drop field refs that point at a widget or field that isn't reachable from any kept page.
		// Entries that are neither a widget nor a field are left alone.
		var kept = fields.Items.Where(x =>
			x is not PdfRef r || live.Contains(r.Num) || !IsWidgetOrField(u, r)).ToList();
		// Nothing was dropped, so the AcroForm is left untouched and no new object is written.
		if (kept.Count == fields.Count) return;

		var af = acroForm.Clone();
		af["Fields"] = new PdfArray(kept);
		// An indirect AcroForm is replaced in place; an inline one is rewritten inside the catalog
		// instead.
		if (acroRef is PdfRef ar) u.Set(ar.Num, af);
		else { var c = u.EditableCatalog(); c["AcroForm"] = af; u.Set(f.Root, c); }
	}

	private static bool IsWidgetOrField(PdfUpdate u, PdfRef field)
	{
		var d = u.Dict(field);
		return d != null && (d.NameOf("Subtype") == "Widget" || d.Has("Kids")
			|| d.Has("FT")); // /FT marks a field (text/button/choice)
	}

	/// Shared plumbing: take the current order, return the new one, rebuild, save.
	private static byte[] Apply(byte[] pdf, Func<PdfUpdate, List<int>, List<int>> change)
	{
		var u = new PdfUpdate(pdf);
		var old = u.File.Pages.ToList();
		var order = change(u, old);
		RebuildTree(u, order);
		// Duplicate pages share one object across positions; keep the first (mapping is lossy there).
		var newIndex = new Dictionary<int, int>();
		// Only the first occurrence of a page object is recorded, so for order [7,3,7] object 7
		// maps to index 0, not 2.
		for (int i = 0; i < order.Count; i++) if (!newIndex.ContainsKey(order[i])) newIndex[order[i]] = i;
		// The mapping takes an old 0-based position and returns the page's new 0-based position,
		// or null when the page object is no longer in the order; a duplicated object maps to its
		// first position.
		FixReferences(u, oldIdx => newIndex.TryGetValue(old[oldIdx], out var n) ? n : null, order);
		return u.ToBytes();
	}

	// ---------------------------------------------------------------- operations

	/// Rotate every selected page by `delta` degrees, cumulatively.
	public static byte[] Rotate(byte[] pdf, IEnumerable<int> pages, int delta)
	{
		var u = new PdfUpdate(pdf);
		foreach (int i in pages.Distinct())
		{
			// Out-of-range indices are ignored rather than raising.
			if (i < 0 || i >= u.File.Pages.Count) continue;
			int n = u.File.Pages[i];
			var p = (PdfDict)u.Editable(n);
			int cur = u.File.PageRotation(n);
			// The double modulo keeps the result in 0..359 even for negative deltas: cur 90 with
			// delta -270 gives ((-180 % 360) + 360) % 360 = 180.
			p["Rotate"] = new PdfNum(((cur + delta) % 360 + 360) % 360);
			u.Set(n, p);
		}
		return u.ToBytes();
	}

	/// <summary>Remove the pages in <paramref name="pages"/> (0-based).</summary>
	public static byte[] Delete(byte[] pdf, IEnumerable<int> pages)
	{
		var kill = pages.ToHashSet();
		return Apply(pdf, (u, old) =>
		{
			var kept = old.Where((_, i) => !kill.Contains(i)).ToList();
			// Deleting every page would leave an empty page tree, so that case is rejected before
			// anything is rebuilt.
			if (kept.Count == 0) throw new InvalidOperationException("A document needs at least one page.");
			return kept;
		});
	}

	/// <summary>Set the new order. Each entry is an index into the current <see cref="PdfFile.Pages"/>.</summary>
	public static byte[] Reorder(byte[] pdf, IReadOnlyList<int> newOrder)
		=> Apply(pdf, (u, old) =>
		{
			// Track which positions we have already used. A page can only
			// appear once per output, so any repeat has to be a copy.
			var used = new HashSet<int>();
			var order = new List<int>();
			foreach (int oldIdx in newOrder)
			{
				// Invalid indices are dropped silently, so the output can have fewer pages than
				// newOrder has entries.
				if (oldIdx < 0 || oldIdx >= old.Count) continue;
				int n = old[oldIdx];
				// The first use of an old position reuses its page object; each later repeat gets
				// an independent copy from CopyPage.
				if (used.Add(oldIdx)) order.Add(n);
				else order.Add(CopyPage(u, n));
			}
			return order;
		});

	/// <summary>Reverse the page order.</summary>
	public static byte[] Reverse(byte[] pdf, int count)
		=> Reorder(pdf, Enumerable.Range(0, count).Reverse().ToList());

	/// <summary>Move the given pages (0-based, in their current relative order) to position <paramref name="to"/>.</summary>
	public static byte[] Move(byte[] pdf, IReadOnlyCollection<int> pages, int to, int count)
	{
		var moving = pages.OrderBy(i => i).ToList();
		// Indices in pages that are outside 0..count-1 never appear in rest and so are dropped.
		var rest = Enumerable.Range(0, count).Where(i => !moving.Contains(i)).ToList();
		// The target is counted among the pages that stay put: moving [0] to 3 in 5 pages gives
		// rest [1,2,3,4], insertAt 2, order [1,2,0,3,4].
		int insertAt = rest.Count(i => i < to);
		rest.InsertRange(insertAt, moving);
		return Reorder(pdf, rest);
	}

	/// <summary>Insert a copy of <paramref name="page"/> immediately after it.</summary>
	public static byte[] Duplicate(byte[] pdf, int page, int count)
	{
		var order = Enumerable.Range(0, count).ToList();
		// Inserting the same index again makes Reorder copy the page for the second occurrence.
		order.Insert(page + 1, page);
		return Reorder(pdf, order);
	}

	// ---------------------------------------------------------------- duplicating

	/// <summary>
	/// Duplicate a page independently. Page sharing is the trap: appending the
	/// same page object twice, or building two new output files from one page
	/// tree, leaves every annotation's /P pointing at whichever copy comes last.
	/// Giving each occurrence its own page object with its own annotation copies
	/// keeps get/set on either copy self consistent.
	/// </summary>
	private static int CopyPage(PdfUpdate u, int page)
	{
		// The Editable dictionary is reused as the copy's body and stored under the new number
		// only; the original page number is not set here.
		var old = (PdfDict)u.Editable(page);
		int newNum = u.Reserve();
		var annots = new List<PdfObj>();
		foreach (var a in u.Annots(page))
		{
			if (a is not PdfRef r || u.Dict(r) is not { } d) continue;
			// Widgets and popups are tied to a specific page through their /P,
			// and the AcroForm /Fields list is shared, so both are skipped here.
			if (d.NameOf("Subtype") is "Widget" or "Popup") continue;
			var copy = d.Clone();
			// /P is pointed at the copy so each annotation belongs to exactly one page object.
			copy["P"] = new PdfRef(newNum, 0);
			// /Popup and /Parent would link the copy back to the original page's annotations, so
			// they are removed.
			copy.Remove("Popup");
			copy.Remove("Parent");
			// A new random /NM gives each copied annotation a distinct name.
			copy["NM"] = PdfString.Text(Guid.NewGuid().ToString("N"));
			annots.Add(u.Add(copy));
		}
		// Freeze inherited attributes on the child so they survive re-parenting.
		foreach (var k in InheritedKeys)
			if (!old.Has(k) && u.File.Inherited(page, k) is { } v) old[k] = v;
		// The copy's /Annots holds only the cloned annotations; with none it has no /Annots entry.
		if (annots.Count > 0) old["Annots"] = new PdfArray(annots);
		else old.Remove("Annots");
		// /StructParents would place the copy in the original's structure-tree slot, so it is
		// dropped.
		old.Remove("StructParents");
		u.Set(newNum, old);
		return newNum;
	}

	// ---------------------------------------------------------------- inserting

	/// <summary>Insert a blank page whose outer dimensions (width and height) are <paramref name="width"/> and <paramref name="height"/>. If either is not positive, a fresh page is built to the size of the page it will follow (default US Letter).</summary>
	public static byte[] InsertBlank(byte[] pdf, int at, double width = 0, double height = 0)
	{
		return Apply(pdf, (u, old) =>
		{
			var f = u.File;
			if (width <= 0 || height <= 0)
			{
				// The template is the page before the insertion point, clamped so at = 0 uses the
				// first page; -1 means the document has no pages.
				int template = old.Count == 0 ? -1 : old[Math.Clamp(at - 1, 0, old.Count - 1)];
				if (template >= 0)
				{
					var b = f.PageBox(template, "MediaBox");
					// For a page rotated 90 or 270 the new page takes the displayed size, swapping
					// MediaBox width and height.
					bool rot = f.PageRotation(template) % 180 != 0;
					width = rot ? b[3] - b[1] : b[2] - b[0];
					height = rot ? b[2] - b[0] : b[3] - b[1];
				}
				else { width = 612; height = 792; }
			}
			var content = u.Add(PdfStream.Plain(Array.Empty<byte>()));
			var page = u.Add(new PdfDict
			{
				["Type"] = new PdfName("Page"),
				["MediaBox"] = new PdfArray(new[] { 0.0, 0, width, height }),
				["Resources"] = new PdfDict(),
				["Contents"] = content,
			});
			var list = old.ToList();
			// Clamping makes an at beyond the end append and a negative at prepend.
			list.Insert(Math.Clamp(at, 0, list.Count), page.Num);
			return list;
		});
	}

	/// <summary>
	/// Graft pages from another file. <paramref name="pages"/> picks which
	/// (0-based, in their given order); null means all of them.
	/// </summary>
	public static byte[] InsertFrom(byte[] pdf, int at, byte[] other, IEnumerable<int> pages = null)
	{
		var src = new PdfFile(other);
		if (src.IsEncrypted) throw new InvalidOperationException("Open and unlock the other file first.");
		return Apply(pdf, (u, old) =>
		{
			var picked = (pages ?? Enumerable.Range(0, src.Pages.Count))
				.Where(i => i >= 0 && i < src.Pages.Count).ToList();
			var map = new Dictionary<int, int>();          // src page num -> new page num
			var newPages = new List<int>();
			foreach (int sp in picked)
			{
				// All target numbers are reserved first so references between picked pages can be
				// remapped while copying.
				int n = u.Reserve();
				map[src.Pages[sp]] = n;
				newPages.Add(n);
			}
			for (int i = 0; i < picked.Count; i++)
			{
				int sNum = src.Pages[picked[i]];
				var spd = src.Dict(new PdfRef(sNum, 0));
				var np = new PdfDict();
				foreach (var kv in spd.Entries)
				{
					// /Parent is replaced by RebuildTree and /StructParents, /B and /Thumb are not
					// carried over.
					if (kv.Key is "Parent" or "StructParents" or "B" or "Thumb") continue;
					np[kv.Key] = Graft.CopyInto(u, src, kv.Value, map);
				}
				// Resolve inheritable attributes at the source.
				foreach (var k in InheritedKeys)
					if (!np.Has(k) && src.Inherited(sNum, k) is { } v) np[k] = Graft.CopyInto(u, src, v, map);
				np["Type"] = new PdfName("Page");
				u.Set(newPages[i], np);
			}
			var order = old.ToList();
			order.InsertRange(Math.Clamp(at, 0, order.Count), newPages);
			// Merging before returning lets the rebuilt tree and reference fixing run over the
			// updated AcroForm.
			MergeFields(u, src, map);
			return order;
		});
	}

	/// <summary>
	/// Copy the source's form fields into the destination's AcroForm, remapping
	/// page references. Without this, grafted pages' widget annotations point at
	/// fields that don't exist in the destination, so their values are lost.
	/// </summary>
	private static void MergeFields(PdfUpdate u, PdfFile src, Dictionary<int, int> map)
	{
		var srcAcro = src.Dict(src.Catalog["AcroForm"]);
		var srcFields = src.Array(srcAcro?["Fields"]);
		if (srcFields == null) return;

		// Only top-level source fields whose object number appears in the page map are linked in,
		// renumbered through that map.
		var kids = srcFields.Items.OfType<PdfRef>().Where(r => map.ContainsKey(r.Num))
			.Select(r => new PdfRef(map[r.Num], 0)).ToList();
		if (kids.Count == 0) return;

		var cat = u.EditableCatalog();
		var ar = cat["AcroForm"];
		// If the destination has no AcroForm, a new one is created with a Helvetica default
		// appearance and resource.
		var af = u.Dict(ar)?.Clone() ?? new PdfDict
		{
			["DA"] = new PdfString(PdfEncoding.Latin1("/Helv 0 Tf 0 g")),
			["DR"] = new PdfDict { ["Font"] = new PdfDict { ["Helv"] = AnnotsFont() } },
		};
		var dstFields = u.Resolve(af["Fields"]) as PdfArray;
		var all = dstFields?.Items.ToList() ?? new List<PdfObj>();
		all.AddRange(kids);
		af["Fields"] = new PdfArray(all);
		if (ar is PdfRef r)
		{
			u.Set(r.Num, af);
		}
		else
		{
			cat["AcroForm"] = af;
			u.Set(u.File.Root, cat);
		}
	}

	private static PdfDict AnnotsFont() => Annotations.Annots.HelvFont();


	// ---------------------------------------------------------------- extract

	/// <summary>
	/// Write the given pages (0-based, in the given order and repetition) out as
	/// a new PDF. Because the page tree is rebuilt from scratch, nothing else in
	/// the output refers to the original — the edit is structural, not cosmetic.
	/// </summary>
	public static byte[] Extract(byte[] pdf, IReadOnlyList<int> pages)
	{
		var u = new PdfUpdate(pdf);
		var old = u.File.Pages.ToList();
		var order = new List<int>();
		var used = new HashSet<int>();
		foreach (int i in pages)
		{
			if (i < 0 || i >= old.Count) continue;
			// The first use of a source index keeps its page object; repeats get independent
			// copies.
			order.Add(used.Add(i) ? old[i] : CopyPage(u, old[i]));
		}
		if (order.Count == 0) throw new InvalidOperationException("No pages to extract.");

		RebuildTree(u, order);
		var newIndex = new Dictionary<int, int>();
		// TryAdd keeps the first position of a repeated object, matching Apply.
		for (int i = 0; i < order.Count; i++) newIndex.TryAdd(order[i], i);
		FixReferences(u, oi => newIndex.TryGetValue(old[oi], out var n) ? n : null, order);

		// Document-level navigation and integrity structures would point into
		// the original, so they are dropped rather than left dangling.
		var cat = u.EditableCatalog();
		foreach (var k in new[] { "OpenAction", "PageLabels", "StructTreeRoot", "MarkInfo", "Threads" })
			cat.Remove(k);
		u.Set(u.File.Root, cat);

		// Pages that went away take their outline destinations with them.
		var ol = Outline.Read(new PdfFile(u.ToBytes()));
		var pruned = Prune(ol);
		if (ol.Count > 0) Outline.Write(u, pruned, order);

		// Clean save: everything is rewritten afresh, so only live objects remain.
		return u.ToBytes(forceRewrite: true);
	}

	private static List<OutlineItem> Prune(List<OutlineItem> items)
	{
		var result = new List<OutlineItem>();
		foreach (var it in items)
		{
			var kids = Prune(it.Children);
			// An item without a page is kept only if some descendant still has one.
			if (it.Page == null && kids.Count == 0) continue;
			var copy = new OutlineItem { Title = it.Title, Page = it.Page, Top = it.Top, Open = it.Open };
			copy.Children.AddRange(kids);
			result.Add(copy);
		}
		return result;
	}

	/// <summary>
	/// Split into ranges. If <paramref name="ranges"/> is null, one file per N pages.
	/// Returns (suggested filename, data). Ranges use 1-based "1-3,5,7-9".
	/// </summary>
	public static List<(string Name, byte[] Data)> Split(byte[] pdf, int count,
		int everyN = 0, string ranges = null)
	{
		var parts = new List<List<int>>();
		if (!string.IsNullOrWhiteSpace(ranges))
		{
			parts = ParseRanges(ranges, count);
		}
		else
		{
			// everyN of zero or less becomes 1, one file per page.
			int n = Math.Max(1, everyN);
			// The last chunk holds the remainder: 10 pages with everyN 4 give [0..3], [4..7],
			// [8,9].
			for (int i = 0; i < count; i += n) parts.Add(Enumerable.Range(i, Math.Min(n, count - i)).ToList());
		}
		return parts.Where(g => g.Count > 0)
			.Select(g => (g.Count == 1 ? $"page {g[0] + 1}" : $"pages {g[0] + 1}-{g[^1] + 1}",
				Extract(pdf, g))).ToList();
	}

	/// <summary>
	/// Parse "1-3, 5, 7-9" into 0-based ranges. Out-of-bounds numbers are
	/// clipped into the document and a range whose ends cross is read as
	/// descending, so "3-1" and a mostly-offscreen "5-99" both do something
	/// sensible. A malformed token, or a range lying wholly outside the
	/// document, is skipped.
	/// </summary>
	public static List<List<int>> ParseRanges(string s, int count)
	{
		var result = new List<List<int>>();
		foreach (var part in s.Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries))
		{
			var t = part.Trim();
			int dash = t.IndexOf('-');
			int a, b;
			if (dash < 0)
			{
				if (!int.TryParse(t, out a)) continue;
				b = a;
			}
			else
			{
				var l = t[..dash].Trim();
				var r = t[(dash + 1)..].Trim();
				// An empty left side means page 1 and an empty right side means the last page, so
				// "-3" and "5-" are open ranges; a negative number fails the check below.
				a = l.Length == 0 ? 1 : int.TryParse(l, out var av) ? av : -1;
				b = r.Length == 0 ? count : int.TryParse(r, out var bv) ? bv : -1;
				if (a < 0 || b < 0) continue;
			}
			// A range that lies entirely beyond either end has no pages left.
			if (Math.Min(a, b) > count || Math.Max(a, b) < 1) continue;
			a = Math.Clamp(a, 1, count);
			b = Math.Clamp(b, 1, count);
			// "a-b" may be read in either direction; descending keeps its order.
			IEnumerable<int> seq = a <= b ? Enumerable.Range(a - 1, b - a + 1)
				: Enumerable.Range(b - 1, a - b + 1).Reverse();
			result.Add(seq.ToList());
		}
		return result;
	}

	// ---------------------------------------------------------------- cropping

	/// <summary>
	/// Set (or with <paramref name="rect"/>=null clear) visible crop boxes.
	/// A crop is positional metadata: content stays where it is, it's clipped
	/// for display and print. Reversible, which is why it's exposed as a setting
	/// rather than destructive rasterisation.
	/// </summary>
	public static byte[] Crop(byte[] pdf, IEnumerable<int> pages, PRect? rect)
	{
		var u = new PdfUpdate(pdf);
		foreach (int i in pages.Distinct())
		{
			if (i < 0 || i >= u.File.Pages.Count) continue;
			int n = u.File.Pages[i];
			var p = (PdfDict)u.Editable(n);
			if (rect is { } r)
			{
				// Never crop outside the media: a crop bigger than the page is invalid.
				var mb = u.File.PageBox(n, "MediaBox");
				var c = new PRect(Math.Max(r.L, mb[0]), Math.Max(r.B, mb[1]),
					Math.Min(r.R, mb[2]), Math.Min(r.T, mb[3]));
				// After clipping to the MediaBox, a box under 4 units wide or high leaves the page
				// unchanged.
				if (c.W < 4 || c.H < 4) continue;   // would crop the page to nothing visible
				p["CropBox"] = c.ToArray();
			}
			else
			{
				p.Remove("CropBox");
				// A CropBox inherited from an ancestor would still apply; make it explicit.
				if (u.File.Inherited(n, "CropBox") != null)
					p["CropBox"] = new PdfArray(u.File.PageBox(n, "MediaBox"));
			}
			u.Set(n, p);
		}
		return u.ToBytes();
	}
}
