/*
 * Finds redaction marks in a PDF, searches page text for spans to mark, and burns the marks into
 * the file. Marks are Redact annotations, or Square annotations whose title equals LegacyMarkTag.
 * Marks gives each page's mark rectangles in page space. Apply gathers those rectangles and has
 * ApplyOnce rewrite every marked page through one PdfUpdate. It then reopens the result and, while
 * marked text is still found, retries with the leftover positions. RedactPage walks the page and
 * every form XObject it reaches, edits text, images and annotations, then writes the changed
 * streams as new objects and paints black boxes over the marks.
 */
using System.Linq;
using System.Text.RegularExpressions;
using ZalleTor.Pdf;
using ZalleTor.Pdfium;

namespace ZalleTor.Editing;

public static class Redaction
{
	/// <summary>
	/// Square annotations whose T entry resolves to a string equal to this text count as marks,
	/// beside every Redact annotation.
	/// </summary>
	public const string LegacyMarkTag = "Branetec Redaction";

	/// <summary>
	/// A missing Subtype or any other subtype gives false; for Square, a T that is not a string
	/// also gives false.
	/// </summary>
	private static bool IsMark(PdfFile file, PdfDict a)
	{
		var subtype = file.Resolve(a["Subtype"])?.Name;
		if (subtype == "Redact") return true;
		if (subtype != "Square") return false;
		return file.Resolve(a["T"]) is PdfString name && name.Text() == LegacyMarkTag;
	}

	/// <summary>
	/// Only the first four entries of Rect are used, and a non-numeric entry becomes 0; a missing
	/// Rect or one with fewer than four entries gives null.
	/// </summary>
	private static PageRect? RectOf(PdfFile file, PdfDict a)
	{
		if (file.Array(a["Rect"]) is not { Count: >= 4 } rect)return null;
		double[] v = rect.Items.Select(i => file.Num(i) ?? 0).ToArray();
		return PageRect.FromPoints(v[0], v[1], v[2], v[3]);
	}

	/// <summary>
	/// QuadPoints is read in groups of eight numbers, four x,y corners each, and each group becomes
	/// its bounding box; a trailing partial group is ignored, so 10 numbers give one quad. Empty
	/// boxes are dropped, and Rect is used only when no quad box remains.
	/// </summary>
	private static List<PageRect> MarkRects(PdfFile file, PdfDict a)
	{
		var rects = new List<PageRect>();
		if (file.Array(a["QuadPoints"]) is { Count: >= 8 } quads)
		{
			double[] v = quads.Items.Select(i => file.Num(i) ?? 0).ToArray();
			for (int q = 0; q + 8 <= v.Length; q += 8)
			{
				// Starts as the zero-size box at the first corner, then widens to take in the
				// other three.
				var r = PageRect.FromPoints(v[q], v[q + 1], v[q], v[q + 1]);
				for (int n = 2; n < 8; n += 2)
					r = new PageRect(Math.Min(r.L, v[q + n]), Math.Min(r.B, v[q + n + 1]), Math.Max(r.R, v[q + n]), Math.Max(r.T, v[q + n + 1]));
				if (!r.IsEmpty)rects.Add(r);
			}
			if (rects.Count > 0)
				return rects;
		}
		if (RectOf(file, a) is { IsEmpty: false } r2)rects.Add(r2);
		return rects;
	}

	/// <summary>
	/// pageNum is an object number, and the page is looked up as that object with generation 0.
	/// Each item is yielded as written in Annots, possibly a reference, together with its resolved
	/// dictionary; entries that resolve to no dictionary are skipped.
	/// </summary>
	private static IEnumerable<(PdfObj Obj, PdfDict Dict)> Annots(PdfFile file, int pageNum)
	{
		var page = file.Dict(new PdfRef(pageNum, 0));
		if (file.Array(page?["Annots"]) is not { } annots)
			yield break;
		foreach (var item in annots.Items)
		if (file.Dict(item) is { } a)yield return (item, a);
	}

	/// <summary>
	/// An out-of-range page index gives an empty list rather than an exception; file.Pages maps a
	/// page index to the page's object number.
	/// </summary>
	public static List<PageRect> Marks(ZDocument doc, int page)
	{
		PdfFile file = doc.File;
		if (page < 0 || page >= file.Pages.Count)
			return new List<PageRect>();
		return Annots(file, file.Pages[page]).Where(a => IsMark(file, a.Dict)).
			SelectMany(a => MarkRects(file, a.Dict)).ToList();
	}

	/// <summary>
	/// Any stops at the first page that has a mark.
	/// </summary>
	public static bool HasMarks(ZDocument doc) => Enumerable.Range(0, doc.File.Pages.Count).Any(i => Marks(doc, i).Count > 0);

	/// <summary>
	/// Each page's characters are joined so that string index i is chars[i]; a match therefore
	/// never spans two pages. A null or empty query returns no matches.
	/// </summary>
	public static List<TextMatch> FindText(ZDocument doc, string query, bool matchCase)
	{
		var results = new List<TextMatch>();
		if (string.IsNullOrEmpty(query))
			return results;
		StringComparison comparison = matchCase ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
		for (int page = 0; page < doc.PageCount; page++)
		{
			TextChar[] chars = doc.Text(page);
			string text = new string(chars.Select(c => c.Ch).ToArray());
			int start = 0;
			while (start < text.Length && (start = text.IndexOf(query, start, comparison)) >= 0)
			{
				List<PageRect> rects = Rects(chars, start, query.Length);
				// A match made only of generated or boxless characters yields no rectangles and is
				// dropped.
				if (rects.Count > 0)results.Add(new TextMatch(page, rects));
				// Skipping the full query length keeps matches from overlapping: "aa" in "aaaa" is
				// found at 0 and 2 only.
				start += Math.Max(1, query.Length);
			}
		}
		return results;
	}

	/// <summary>
	/// Uses the same index mapping as FindText; the matches that Regex.Matches returns do not
	/// overlap.
	/// </summary>
	public static List<TextMatch> FindPattern(ZDocument doc, Regex regex)
	{
		var results = new List<TextMatch>();
		for (int page = 0; page < doc.PageCount; page++)
		{
			TextChar[] chars = doc.Text(page);
			string text = new string(chars.Select(c => c.Ch).ToArray());
			foreach (Match m in regex.Matches(text))
			{
				// Empty matches are skipped; a pattern such as \d* would otherwise match at every
				// position.
				if (m.Length == 0)continue;
				List<PageRect> rects = Rects(chars, m.Index, m.Length);
				if (rects.Count > 0)results.Add(new TextMatch(page, rects));
			}
		}
		return results;
	}

	/// <summary>
	/// The Regex is built without options, so matching is case-sensitive, and an invalid pattern
	/// throws from the Regex constructor.
	/// </summary>
	public static List<TextMatch> FindPattern(ZDocument doc, string pattern) => FindPattern(doc, new Regex(pattern));

	/// <summary>
	/// Indices past the end of chars are clipped, and generated or boxless characters are skipped.
	/// Each rectangle is grown by 1 unit on every side.
	/// </summary>
	private static List<PageRect> Rects(TextChar[] chars, int start, int length)
	{
		var rects = new List<PageRect>();
		PageRect current = default;
		TextChar? previous = null;
		for (int i = start; i < start + length && i < chars.Length; i++)
		{
			TextChar c = chars[i];
			if (c.Generated || !c.HasBox)continue;
			var r = new PageRect(c.L, c.B, c.R, c.T);
		// A new rectangle starts when the origin moves vertically by more than half the previous
		// glyph's height (at least 1), or when the glyph lies wholly left of the previous one.
		// With a previous height of 10, a drop of 6 starts a new rectangle.
		if (previous is { } p && (Math.Abs(p.OriginY - c.OriginY) > 0.5 * Math.Max(1, p.T - p.B) || c.R < p.L)){rects.Add(current.Inflate(1, 1));current = default;}
		current = current.Union(r);
			previous = c;
		}
		if (!current.IsEmpty)rects.Add(current.Inflate(1, 1));
		return rects;
	}

	/// <summary>
	/// With no marks, the document's own bytes come back unchanged. Each attempt rewrites the
	/// original file, not the previous attempt, and attempts after the first use the wider text
	/// boxes.
	/// </summary>
	public static byte[] Apply(ZDocument doc)
	{
		var marksByPage = new Dictionary<int, List<PageRect>>();
		for (int page = 0; page < doc.File.Pages.Count; page++)
		{
			var marks = Marks(doc, page);
			if (marks.Count > 0)marksByPage[page] = marks;
		}
		if (marksByPage.Count == 0)return doc.Bytes;
		var knownRemovals = new Dictionary<int, List<(double X, double Y)>>();
		for (int attempt = 0; attempt < 3; attempt++)
		{
			byte[] bytesAttempt = ApplyOnce(doc.File, marksByPage, knownRemovals, attempt > 0);
			var foundRemovals = new Dictionary<int, List<(double X, double Y)>>();
			using (var check = new ZDocument(bytesAttempt))
			{
				// A page-count mismatch throws at once instead of retrying.
				if (check.PageCount != doc.PageCount)throw new RedactionException("The redacted file lost pages.");
				foreach (var (pageNum, rects) in marksByPage)
				{
					// A leftover is a real, boxed, non-whitespace character whose centre lies
					// inside one of that page's marks; only its centre point is kept.
					List<(double X, double Y)> leftovers = check.Text(pageNum).Where(c => !c.Generated && c.HasBox && !char.IsWhiteSpace(c.Ch) && rects.Any(r => r.Contains(c.MidX, c.MidY))).Select(c => (c.MidX, c.MidY)).ToList();
					if (leftovers.Count > 0)foundRemovals[pageNum] = leftovers;
				}
				if (foundRemovals.Count == 0)return bytesAttempt;
			}
			// Positions accumulate over attempts, so each retry also empties the text operators
			// found at earlier leftover positions; after three failed checks the method throws.
			foreach (var (pageNum, items) in foundRemovals)
			{
				if (!knownRemovals.TryGetValue(pageNum, out var list))knownRemovals[pageNum] = list = new List<(double X, double Y)>();
				list.AddRange(items);
			}
		}
		throw new RedactionException("Some text under the redaction marks could not be removed.");
	}

	/// <summary>
	/// removedAnnots collects the object numbers of annotations deleted on any page, so that
	/// AcroForm Fields entries that reference them can be pruned. Direct entries in Fields are
	/// always kept. The form is written back either in place of its own object or through an
	/// editable copy of the catalog.
	/// </summary>
	private static byte[] ApplyOnce(PdfFile file, Dictionary<int, List<PageRect>> marks, Dictionary<int, List<(double, double)>> kill, bool generous)
	{
		var u = new PdfUpdate(file);
		var removedAnnots = new HashSet<int>();
		foreach (var (pageNum, pageMarks) in marks)
			RedactPage(file, u, file.Pages[pageNum], pageMarks, kill.TryGetValue(pageNum, out var k) ? k : new List<(double, double)>(), generous, removedAnnots);
		if (removedAnnots.Count > 0 && u.Dict(file.Catalog["AcroForm"]) is { } form && u.Resolve(form["Fields"]) is PdfArray fields)
		{
			var kept = fields.Items.Where(f => f is not PdfRef rr || !removedAnnots.Contains(rr.Num)).ToList();
			if (kept.Count != fields.Count)
			{
				var copy = form.Clone();
				copy["Fields"] = new PdfArray(kept);
				if (file.Catalog["AcroForm"] is PdfRef r)u.Set(r.Num, copy);
				else {var catalog = u.EditableCatalog();catalog["AcroForm"] = copy;u.Set(file.Root, catalog);}
			}
		}
		return u.ToBytes(true);
	}

	private static void RedactPage(PdfFile file, PdfUpdate u, int pageNum, List<PageRect> marks, List<(double X, double Y)> kill, bool generous, HashSet<int> removedAnnots)
	{
		bool IsMarked(double x, double y)
		{
			foreach (PageRect m in marks)
				if (m.Contains(x, y)) return true;
			return false;
		}
		bool Touches(PageRect r) => marks.Any(m => m.Intersects(r));
		// Parses a content stream; the advance callback returns null when the font size is 0 or
		// the font resource has no metrics.
		ContentWalk Walk(byte[] bytes, PdfDict res)
		{
			Dictionary<string, FontMetrics> widths = TextRuns.FontWidths(file, res);
			return ContentWalker.Walk(bytes, null, op =>
			{
				if (op.TfSize == 0 || !widths.TryGetValue(op.FontResource ?? "", out FontMetrics? metrics))
					return null;
				return TextRuns.Advance(op, bytes, metrics);
			});
		}

		PdfDict res = file.PageResources(pageNum);
		// The root context has identity placement and no Info, and New is never called for it.
		var root = new Ctx { Bytes = file.PageContent(pageNum), Res = res, Placements = { Affine.Identity } };
		root.Walk = Walk(root.Bytes, res);

		var contexts = new List<Ctx> { root };
		var level = new List<Ctx> { root };
		// Forms are found breadth-first down to 8 levels, and a form already on the path to the
		// current one is skipped so that cycles end. Each placement is the form Matrix, then the
		// use's CTM, then each parent placement, so a form drawn twice inside a once-drawn parent
		// gets two placements.
		for (int depth = 0; depth < 8 && level.Count > 0; depth++)
		{
			var next = new List<Ctx>();
			foreach (var c in level)
				foreach (var use in c.Walk.XObjects)
				{
					if (!c.Children.TryGetValue(use.Name, out var child))
					{
						ContentEditor.FormInfo? info = ContentEditor.Form(file, c.Res, use.Name);
						if (info is null || c.Ancestry.Contains(info.Stream))
							continue;
						child = new Ctx { Form = use.Name, Info = info, Bytes = info.Content, Res = info.Resources ?? c.Res };
						child.Walk = Walk(info.Content, child.Res);
						child.Ancestry.UnionWith(c.Ancestry);
						child.Ancestry.Add(info.Stream);
						c.Children[use.Name] = child;
						next.Add(child);
						contexts.Add(child);
					}
					foreach (Affine parent in c.Placements)
						child.Placements.Add(child.Info.Matrix.Then(use.Ctm).Then(parent));
				}
			level = next;
		}

		foreach (Ctx ctx in contexts)
		{
			Dictionary<string, FontMetrics> fonts = TextRuns.FontWidths(file, ctx.Res);
			foreach (TextOp op in ctx.Walk.Ops)
			{
				int codes;
				{
					byte[] operand = ctx.Bytes.AsSpan(op.OperandStart, op.OperandEnd - op.OperandStart).ToArray();
					fonts.TryGetValue(op.FontResource ?? "", out FontMetrics? metrics);
					// The count of character codes in the operand, using the font's bytes per
					// code, or 1 byte when there are no metrics.
					codes = TextRuns.CodeCount(operand, op.IsArray, metrics?.BytesPerCode ?? 1);
				}
				// Estimated page-space extent of the whole operator, unioned over every placement.
				// For 5 codes, size 10, em 0.6, no spacing and scale 1, dx is 30 and the height
				// runs from -3 to 11.
				PageRect Box(double em)
				{
					double dx = Math.Max(1, codes) * (em * op.TfSize + Math.Abs(op.CharSpacing)) * op.HScale;
					PageRect r = default;
					foreach (Affine p in ctx.Placements)
						r = r.Union(op.Trm.Then(p).MapRect(Math.Min(0, dx), -0.3 * Math.Abs(op.TfSize), Math.Max(0, dx), 1.1 * Math.Abs(op.TfSize)));
					return r;
				}
				// A text operator whose wide box holds an earlier leftover point has its operand
				// emptied to [] or (); the operator itself stays.
				if (kill.Count > 0 && kill.Any(k => Box(1.2).Inflate(1, 1).Contains(k.X, k.Y)))
				{
					ctx.Edits.Add((op.OperandStart, op.OperandEnd, PdfEncoding.Latin1(op.IsArray ? "[]" : "()")));
					continue;
				}
				// Drop only the marked glyphs.
				if (fonts.TryGetValue(op.FontResource ?? "", out var font) && op.TfSize != 0)
				{
					// Each glyph origin is mapped through Trm and every placement, and the glyph
					// is kept only if no placement lands in a mark. A result equal to op itself
					// empties the operand, null leaves the op unchanged, and any other result
					// replaces through the operator or the operand end.
					TextOp? replacement = TextRuns.Split(op, ctx.Bytes, font,
						(tx, ty) =>
						{
							(double x, double y) = op.Trm.Apply(tx, ty);
							foreach (Affine p in ctx.Placements)
							{
								(double gx, double gy) = p.Apply(x, y);
								if (IsMarked(gx, gy)) return false;
							}
							return true;
						}, keepFlow: false);
					if (ReferenceEquals(replacement, op))
						ctx.Edits.Add((op.OperandStart, op.OperandEnd, PdfEncoding.Latin1(op.IsArray ? "[]" : "()")));
					else if (replacement is not null)
						ctx.Edits.Add(replacement is { ReplacesOperator: true }
							? (op.OperandStart, replacement.End, replacement.Replacement)
							: (op.OperandStart, replacement.OperandEnd, replacement.Replacement));
				}
				else if (Touches(Box(generous ? 1.2 : 0.6)))
					ctx.Edits.Add((op.OperandStart, op.OperandEnd, PdfEncoding.Latin1(op.IsArray ? "[]" : "()")));
			}
			// An inline image covers the unit square under its CTM; if any placement of it touches
			// a mark, the whole image is cut out.
			foreach (InlineImageUse op in ctx.Walk.InlineImages)
				if (ctx.Placements.Any(p => Touches(op.Ctm.Then(p).MapRect(0, 0, 1, 1))))
					ctx.Edits.Add((op.Start, op.End, Array.Empty<byte>()));
			PdfDict xobjects = file.Dict(ctx.Res["XObject"]);
			var touched = new Dictionary<string, List<Affine>>();
			var touchedUses = new Dictionary<string, List<XObjectUse>>();
			// Forms already walked as children are skipped here. Touched images are grouped by
			// name with the placements that hit. Other forms, such as those past the depth limit
			// or on a cycle, lose their whole Do when their BBox touches a mark; a form without a
			// four-number BBox is kept.
			foreach (XObjectUse use in ctx.Walk.XObjects)
			{
				if (ctx.Children.ContainsKey(use.Name))continue;
				PdfStream? stream = file.Stream(xobjects?[use.Name]);
				if (stream is null)continue;
				string? subtype = file.Resolve(stream.Dict["Subtype"])?.Name;
				var placed = ctx.Placements.Select(p => use.Ctm.Then(p)).ToList();
				if (subtype == "Image")
				{
					List<Affine> hits = placed.Where(p => Touches(p.MapRect(0, 0, 1, 1))).ToList();
					if (hits.Count == 0)continue;
					if (!touched.TryGetValue(use.Name, out var list))
					{touched[use.Name] = list = new List<Affine>();
						touchedUses[use.Name] = new List<XObjectUse>();}
					list.AddRange(hits);
					touchedUses[use.Name].Add(use);
				}
				else if (subtype == "Form")
				{
					double[]? bbox = file.Array(stream.Dict["BBox"])?.Items.Select(i => file.Num(i) ?? 0).ToArray();
					double[]? fMatrix = file.Array(stream.Dict["Matrix"])?.Items.Select(i => file.Num(i) ?? 0).ToArray();
					Affine mtx = fMatrix is { Length: 6 } ? new Affine(fMatrix[0], fMatrix[1], fMatrix[2], fMatrix[3], fMatrix[4], fMatrix[5]) : Affine.Identity;
					bool hit(Affine p) => bbox is { Length: 4 } && Touches(mtx.Then(p).MapRect(bbox[0], bbox[1], bbox[2], bbox[3]));
					if (bbox is { Length: 4 } && placed.Any(hit))
						ctx.Edits.Add((use.Start, use.End, Array.Empty<byte>()));
				}
			}
			// Image masks and images that cannot be decoded lose every touched use. Other images
			// are burned with value 0 under the hit placements and added as a new object under the
			// same name, and the original stream is left in place.
			foreach (var (name, hits) in touched)
			{
				PdfStream original = file.Stream(xobjects![name])!;
				if (file.Resolve(original.Dict["ImageMask"]) is PdfBool { Value: true }){
					// An image mask paints one colour through its shape; there is no image to darken.
					foreach (XObjectUse use in touchedUses[name])
						ctx.Edits.Add((use.Start, use.End, Array.Empty<byte>()));
					continue;
				}
				{
					ImagePixels? image = ImageBurn.Decode(file, original);
					if (image is null)
					{
						foreach (XObjectUse use in touchedUses[name])
							ctx.Edits.Add((use.Start, use.End, Array.Empty<byte>()));
						continue;
					}
					ImageBurn.Burn(image, hits, marks, 0);
					PdfObj? smask = null;
					PdfStream? smaskStream = file.Stream(original.Dict["SMask"]);
					if (smaskStream is not null)
					{
						ImagePixels? alpha = ImageBurn.Decode(file, smaskStream);
						if (alpha is not null)
						{
							// The alpha is burned with 255, which is fully opaque in a gray soft
							// mask, so the burned area is painted and not see-through.
							ImageBurn.Burn(alpha, hits, marks, 255);
							var alphaDict = new PdfDict(
							new ValueTuple<string, PdfObj>("Type", new PdfName("XObject")),
							new ValueTuple<string, PdfObj>("Subtype", new PdfName("Image")),
							new ValueTuple<string, PdfObj>("Width", new PdfNum(alpha.Width)),
							new ValueTuple<string, PdfObj>("Height", new PdfNum(alpha.Height)),
							new ValueTuple<string, PdfObj>("ColorSpace", new PdfName("DeviceGray")),
							new ValueTuple<string, PdfObj>("BitsPerComponent", new PdfNum(8)));
							// A three-channel alpha keeps only its first channel; each byte i*3
							// becomes the gray value.
							ImagePixels gray = alpha.Channels == 1 ? alpha
								: new ImagePixels(alpha.Width, alpha.Height, 1, Enumerable.Range(0, alpha.Width * alpha.Height).Select(i => alpha.Data[i * 3]).ToArray());
							smask = u.Add(PdfStream.Compressed(gray.Data, alphaDict));
						}
					}
					ctx.NewXObjects[name] = u.Add(ImageBurn.Write(image, original.Dict, smask));
				}
			}
		}

		// The root context's additions go on the page's resources; a deeper context gets its own
		// copy of its resource dictionary in New.
		PdfDict? editableRes = null;
		// Fetched once, so every write for this page goes to the same editable resources.
		PdfDict EditableRes() => editableRes ??= u.EditableResources(pageNum);
		// Each call stores a fresh clone of the XObject dictionary, or a new one, so later lookups
		// reuse the stored dictionary instead of calling this again.
		PdfDict Xobjects(PdfDict res)
		{
			var d = u.Dict(res["XObject"])?.Clone() ?? new PdfDict();
			res["XObject"] = d;
			return d;
		}

		// Children are rebuilt first, and null means neither this form nor any form below it
		// changed, so the parent keeps its original entry. Resources are deep-copied only when an
		// XObject entry changes. Because the rebuild is per context, a form reached through two
		// parents becomes two new objects.
		PdfObj? New(Ctx ctx)
		{
			List<(string Name, PdfObj Value)> newChildren = ctx.Children.Select(kv => (Name: kv.Key, Value: New(kv.Value)!)).Where(k => k.Value != null).ToList();
			if (ctx.Edits.Count == 0 && ctx.NewXObjects.Count == 0 && newChildren.Count == 0)return null;
			PdfDict dict = ctx.Info.Stream.Dict.Clone();
			if (ctx.NewXObjects.Count > 0 || newChildren.Count > 0)
			{
				var res = u.DeepCopyDirect(ctx.Res);
				PdfDict sub = Xobjects(res);
				foreach (var (name, xobject) in ctx.NewXObjects)sub[name] = xobject;
				foreach (var (name, xobject) in newChildren)sub[name] = xobject;
				dict["Resources"] = res;
			}
			return u.Add(PdfStream.Compressed(ContentWalker.Splice(ctx.Bytes, ctx.Edits), dict));
		}

		foreach (var (name, child) in root.Children)
			if (New(child) is { } xobject)Xobjects(EditableRes())[name] = xobject;
		if (root.NewXObjects.Count > 0)
		{
			PdfDict rootXobjects = EditableRes()["XObject"] as PdfDict ?? Xobjects(EditableRes());
			foreach (var (name, xobject) in root.NewXObjects)rootXobjects[name] = xobject;
		}
		// The edited page content is wrapped in q and Q so that its graphics state is restored
		// before the black mark rectangles are filled.
		string pageText = PdfEncoding.Latin1(ContentWalker.Splice(root.Bytes, root.Edits));
		{
			ContentBuilder b = new ContentBuilder().Raw("q").Raw(pageText).Raw("Q").Save().FillGray(0);
			foreach (PageRect r in marks)
				b.Rect(r.L, r.B, r.Width, r.Height);
			b.Fill().Restore();
			u.SetPageContent(pageNum, b.ToBytes(), true);
		}
		// Every mark and any annotation whose Rect lies wholly inside a mark is removed, though
		// only referenced ones are recorded as gone. Entries that resolve to no dictionary stay.
		List<PdfObj> annots = u.Annots(pageNum);
		var kept = new List<PdfObj>();
		var gone = new HashSet<int>();
		foreach (var annot in annots)
		{
			PdfDict? a = u.Dict(annot);
			if (a is null)kept.Add(annot);
			else if (IsMark(file, a) || RectOf(file, a) is { } r1 && marks.Any(m => r1.IsCoveredBy(m)))
			{
				if (annot is PdfRef rr)gone.Add(rr.Num);
			}
			else kept.Add(annot);
		}
		// A Popup whose Parent was removed is dropped too; Annots is rewritten only when the count
		// changed.
		kept = kept.Where(item =>
		{
			PdfDict? a = u.Dict(item);
			return a is null
				|| file.Resolve(a["Subtype"])?.Name != "Popup"
				|| a["Parent"] is not PdfRef parent
				|| !gone.Contains(parent.Num);
		}).ToList();
		if (kept.Count != annots.Count)u.SetAnnots(pageNum, kept);
		removedAnnots.UnionWith(gone);
	}

	/// <summary>
	/// Display names with regexes for FindPattern; they match shape only, so 99/99/9999 passes the
	/// date pattern and card numbers get no checksum test.
	/// </summary>
	public static readonly IReadOnlyList<(string Name, string Pattern)> Patterns = new[]
	{
		("Email addresses", @"[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\.[A-Za-z]{2,}"),
		("Phone numbers", @"\(?\b\d{3}\)?[-. ]?\d{3}[-. ]\d{4}\b"),
		("US SSN", @"\b\d{3}-\d{2}-\d{4}\b"),
		("Card numbers", @"\b(?:\d[ -]?){13,16}\b"),
		("Dates", @"\b\d{1,2}[/-]\d{1,2}[/-]\d{2,4}\b"),
	};

	/// <summary>
	/// One context per content stream, either the page or a form. Edits are (start, end,
	/// replacement) byte splices on Bytes, and NewXObjects holds the rewritten images by name.
	/// </summary>
	private sealed class Ctx
	{
		public string? Form;
		public ContentEditor.FormInfo? Info;
		public Dictionary<string, Ctx> Children = new Dictionary<string, Ctx>();
		/// <summary>
		/// Forms are compared by object identity, not by value, when cycles are checked.
		/// </summary>
		public HashSet<PdfStream> Ancestry = new HashSet<PdfStream>(ReferenceEqualityComparer.Instance);
		public byte[] Bytes = Array.Empty<byte>();
		public PdfDict Res = new PdfDict();
		public List<Affine> Placements = new List<Affine>();
		public ContentWalk Walk = new ContentWalk();
		public List<(int, int, byte[])> Edits = new List<(int, int, byte[])>();
		public Dictionary<string, PdfObj> NewXObjects = new Dictionary<string, PdfObj>();
	}
}
