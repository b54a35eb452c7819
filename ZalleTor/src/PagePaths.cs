using ZalleTor.Pdf;

namespace ZalleTor;

/// <summary>
/// Vector paths of a page as (near-)axis-aligned line segments.
/// Tables in many PDFs are
/// drawn with vector ruling lines and fills instead of text tables; extracting them
/// lets <see cref="TableCells"/> rebuild the cell grid for borderless tables too.
/// Curves and arbitrary matrices are ignored (logos, charts).
/// </summary>
internal static class PagePaths
{
    public readonly record struct HLine(double Y, double X0, double X1);
    public readonly record struct VLine(double X, double Y0, double Y1);

    /// <summary>Axis-aligned box (rect op), e.g. a table cell with fill or stroke.</summary>
    public readonly record struct Box(double L, double B, double R, double T);

    public sealed record Result(List<HLine> Lines, List<VLine> Verticals, List<Box> Boxes);

    public static Result Read(PdfFile f, int pageObj)
    {
        var res = new Result(new(), new(), new());
        var raw = new List<HLine>();
        // Walking starts from the identity matrix at depth 0; any parse failure keeps whatever was
        // collected so far.
        try { Walk(f, f.PageContent(pageObj), f.PageResources(pageObj),
                   new double[] { 1, 0, 0, 1, 0, 0 }, res, raw, 0); }
        catch { /* vector paths are best-effort */ }
        // Two parallel horizontals that are a cell's height apart and
        // share (nearly) the same x-extent, with verticals touching both
        // ends, make a cell. Promote those to Boxes so `TableCells` can
        // split sub-tables that only the paint ops show.
        var used = new System.Collections.Generic.HashSet<int>();
        // Pairing is greedy in index order: once a line is used it cannot join a later, possibly
        // better, pair.
        for (int i = 0; i < raw.Count; i++)
            for (int j = 0; j < raw.Count; j++)
            {
                if (i == j || used.Contains(i) || used.Contains(j)) continue;
                var top = raw[i]; var bot = raw[j];
                double dy = top.Y - bot.Y;
                // Only gaps of 6 to 150 units count as a row; closer horizontals are double rules
                // or borders, farther ones are unrelated.
                if (dy < 6 || dy > 150) continue;               // a cell has height
                // Both ends must agree within 3 units, so a full-width rule is not paired with a
                // single column's rule.
                if (System.Math.Abs(top.X0 - bot.X0) > 3 || System.Math.Abs(top.X1 - bot.X1) > 3) continue;
                double x0 = System.Math.Min(top.X0, bot.X0), x1 = System.Math.Max(top.X1, bot.X1);
                // both ends closed by a vertical
                bool HasV(double x) => res.Verticals.Any(v => System.Math.Abs(v.X - x) <= 3
                    && v.Y0 <= bot.Y + 3 && v.Y1 >= top.Y - 3);
                // A vertical must reach within 3 units of both lines at each end; otherwise the
                // pair stays as plain lines.
                if (!HasV(x0) || !HasV(x1)) continue;
                res.Boxes.Add(new Box(x0, bot.Y, x1, top.Y));
                used.Add(i); used.Add(j);
            }
        // Horizontals consumed by a promoted box are not reported again as lines.
        for (int i = 0; i < raw.Count; i++)
            if (!used.Contains(i)) res.Lines.Add(raw[i]);
        return res;
    }

    /// <summary>
    /// Product of two PDF matrices stored as [a b c d e f]; the last row is implied (0 0 1), so e
    /// and f pick up n's translation.
    /// </summary>
    static double[] Mul(double[] m, double[] n) => new[]
    { m[0]*n[0]+m[1]*n[2], m[0]*n[1]+m[1]*n[3], m[2]*n[0]+m[3]*n[2],
      m[2]*n[1]+m[3]*n[3], m[4]*n[0]+m[5]*n[2]+n[4], m[4]*n[1]+m[5]*n[3]+n[5] };

    static void Walk(PdfFile f, byte[] content, PdfDict resources, double[] start,
                     Result res, List<HLine> hs, int depth)
    {
        var ctm = start;
        var stack = new Stack<double[]>();
        var nums = new List<double>();
        string? name = null;
        var sub = new List<(double, double)>();          // current subpath vertices
        var subpaths = new List<(List<(double, double)> pts, bool isRect)>();
        bool sawCurve = false;
        (double, double) Pt(double x, double y) =>
            (ctm[0] * x + ctm[2] * y + ctm[4], ctm[1] * x + ctm[3] * y + ctm[5]);
        void EndSub() { if (sub.Count > 0) subpaths.Add((sub, false)); sub = new(); }
        var lx = new Lexer(content);
        while (true)
        {
            var t = lx.NextOperandOrOperator();
            if (t is null) break;
            var tk = t.Value;
            if (tk.Kind == TokKind.Number) { nums.Add(tk.Number ?? 0); continue; }
            if (tk.Kind == TokKind.Name) { name = tk.Text; continue; }
            if (tk.Kind != TokKind.Op) continue;
            switch (tk.Text)
            {
                // The matrix arrays are never mutated, only replaced, so pushing the reference
                // saves the state.
                case "q": stack.Push(ctm); break;
                // An unbalanced Q is ignored rather than throwing, leaving the matrix unchanged.
                case "Q": if (stack.Count > 0) ctm = stack.Pop(); break;
                case "cm":
                    // PDF concatenates as cm × CTM, so the new matrix is applied before the
                    // current one; reversing the order would misplace paths drawn after a nested
                    // cm.
                    if (nums.Count >= 6) ctm = Mul(nums.TakeLast(6).ToArray(), ctm);
                    break;
                case "m": EndSub(); if (nums.Count >= 2) sub.Add(Pt(nums[^2], nums[^1])); break;
                case "l": if (nums.Count >= 2) sub.Add(Pt(nums[^2], nums[^1])); break;
                // Dropping control points is harmless because any subpath with a curve is
                // discarded at paint time.
                case "c": case "v": case "y":   // curves: only the end point is kept
                    sawCurve = true; if (nums.Count >= 2) sub.Add(Pt(nums[^2], nums[^1])); break;
                case "h":
                    // Closing repeats the first vertex, giving a 5-point loop that Paint can
                    // recognise as a rectangle.
                    if (sub.Count > 0) sub.Add(sub[0]); break;
                case "re":
                    if (nums.Count >= 4) { EndSub(); double x = nums[^4], y = nums[^3], w = nums[^2], h = nums[^1];
                        subpaths.Add((new() { Pt(x, y), Pt(x + w, y), Pt(x + w, y + h), Pt(x, y + h), Pt(x, y) }, true)); }
                    break;
                case "S": case "s": case "B": case "B*": case "b": case "b*":
                case "f": case "F": case "f*": case "n":   // conclusion ops
                {
                    EndSub();
                    bool stroke = tk.Text is "S" or "s" or "B" or "B*" or "b" or "b*";
                    bool fill = tk.Text is "f" or "F" or "f*" or "B" or "B*" or "b" or "b*";
                    // An n op ends the path without painting, and curved paths are skipped whole.
                    if (!sawCurve && tk.Text != "n")
                        foreach (var (pts, isRect) in subpaths)
                            Paint(pts, isRect, stroke, fill, res, hs);
                    subpaths.Clear(); sawCurve = false; break;
                }
                case "BI": lx.SkipInlineImage(); break;
                case "Do":
                {
                    // Nesting of form XObjects stops at depth 4, which bounds recursion on
                    // self-referencing forms.
                    if (depth >= 4 || name == null) break;
                    var xo = f.Dict(resources["XObject"]);
                    var obj = xo?[name];
                    if (obj == null) break;
                    var s = f.Stream(obj);
                    if (s == null || s.Dict.NameOf("Subtype") != "Form") break;
                    var mat = f.Array(s.Dict["Matrix"]);
                    double[] m = mat?.Items.Select(i => f.Num(i) ?? 0).ToArray() ?? new double[] { 1, 0, 0, 1, 0, 0 };
                    // A short or missing Matrix falls back to identity so the form still draws in
                    // page space.
                    if (m.Length < 6) m = new double[] { 1, 0, 0, 1, 0, 0 };
                    // A form without its own Resources inherits the caller's.
                    var res2 = f.Dict(s.Dict["Resources"]) ?? resources;
                    byte[] data;
                    try { data = f.Decode(s); } catch { break; }
                    // The form matrix is applied before the current matrix, the same order as cm.
                    Walk(f, data, res2, Mul(m, ctm), res, hs, depth + 1);
                    break;
                }
            }
            // Operands belong to one operator only; clearing here keeps stale numbers from feeding
            // the next op.
            nums.Clear();
            name = null;
        }
    }

    static void Paint(List<(double, double)> pts, bool isRect, bool stroke, bool fill,
                      Result res, List<HLine> hs)
    {
        if (pts.Count < 2) return;
        double minx = pts.Min(p => p.Item1), maxx = pts.Max(p => p.Item1);
        double miny = pts.Min(p => p.Item2), maxy = pts.Max(p => p.Item2);
        // Rectangles: either a `re` op, or a closed 4/5-point loop whose
        // vertices are each at a min/max of the bbox (editors writing the
        // cell border as drawn `m`/`l` ops rather than `re`).
        bool rect = isRect || ((pts.Count is 4 or 5)
            && pts.All(p => (Math.Abs(p.Item1 - minx) < 0.5 || Math.Abs(p.Item1 - maxx) < 0.5)
                         && (Math.Abs(p.Item2 - miny) < 0.5 || Math.Abs(p.Item2 - maxy) < 0.5)));
        // A rectangle at most 2.5 units thick and at least 6 long is a ruling line, e.g. a 200×0.5
        // fill becomes a horizontal at its middle.
        if (rect && pts.Count >= 4)
        {
            double w = maxx - minx, h = maxy - miny;
            if (h <= 2.5 && w >= 6) hs.Add(new HLine((miny + maxy) / 2, minx, maxx));
            else if (w <= 2.5 && h >= 6) res.Verticals.Add(new VLine((minx + maxx) / 2, miny, maxy));
            else if (stroke || fill) res.Boxes.Add(new Box(minx, miny, maxx, maxy));
            return;
        }
        // Unfilled polylines only count when stroked; a filled non-rectangle is ignored.
        if (!stroke) return;
        for (int i = 0; i + 1 < pts.Count; i++)          // polyline → segments
        {
            var (ax, ay) = pts[i]; var (bx, by) = pts[i + 1];
            // Segments under 6 units or tilted beyond 0.5 units are dropped as noise.
            if (Math.Abs(by - ay) < 0.5 && Math.Abs(bx - ax) >= 6)
                hs.Add(new HLine(ay, Math.Min(ax, bx), Math.Max(ax, bx)));
            else if (Math.Abs(bx - ax) < 0.5 && Math.Abs(by - ay) >= 6)
                res.Verticals.Add(new VLine(ax, Math.Min(ay, by), Math.Max(ay, by)));
        }
    }
}
