/*
 * Groups pdfium character boxes into lines for hit-testing. The constructor keeps the indices of
 * visible, upright, non-space glyphs. LineAt finds the kept glyph nearest a point and collects
 * every kept glyph sharing its baseline, sorted left to right. VisualLine and Cell turn that list
 * into a rectangle, text and font, and Cell further splits the line at wide gaps so one table
 * column is picked. TextIn and InkCount are static helpers that work on a raw character array.
 */
using System.Collections.Generic;
using System.Linq;
using ZalleTor.Pdfium;

namespace ZalleTor.Editing;

public sealed record LineFont(string BaseFont, double Size, uint Color, bool Bold, bool Italic);

public sealed record TextLine(PageRect Rect, string Text, LineFont Font);

/// <summary>Reading-order lines derived from pdfium char boxes.</summary>
public sealed class TextLines
{
    private readonly TextChar[] chars;
    private readonly List<int> glyphs = [];

    public TextLines(TextChar[] chars)
    {
        this.chars = chars;
        for (int i = 0; i < chars.Length; i++)
        {
            TextChar c = chars[i];
            if (c.Generated || !c.HasBox || char.IsWhiteSpace(c.Ch) || c.Ch == 0) continue;
            // Skips rotated glyphs: a sine above 0.05 means more than about 3 degrees off
            // horizontal, and a negative cosine means upside down.
            if (System.Math.Abs(System.Math.Sin(c.Angle)) > 0.05 || System.Math.Cos(c.Angle) < 0) continue;
            glyphs.Add(i);
        }
    }

    static bool SameBaseline(TextChar a, TextChar b)
    {
        double ha = a.T - a.B, hb = b.T - b.B;
        // Origins must lie within a quarter of the smaller glyph height (at least 1 unit), and the
        // boxes must overlap vertically by half that height. For example, heights 10 and 12 allow
        // an origin difference of 2.5 and require an overlap of 5.
        if (System.Math.Abs(a.OriginY - b.OriginY) > 0.25 * System.Math.Max(System.Math.Min(ha, hb), 1)) return false;
        return System.Math.Min(a.T, b.T) - System.Math.Max(a.B, b.B) >= 0.5 * System.Math.Min(ha, hb);
    }

    /// <summary>Chars of the line at point, reading order.</summary>
    public List<int> LineAt(double x, double y)
    {
        int best = -1; double bestD = double.MaxValue;
        foreach (int i in glyphs)
        {
            TextChar c = chars[i];
            // Only glyphs within 1 unit of the point vertically are candidates. The one with the
            // smallest horizontal plus vertical distance to its box wins.
            if (y < c.B - 1 || y > c.T + 1) continue;
            double dx = x < c.L ? c.L - x : x > c.R ? x - c.R : 0;
            double dy = y < c.B ? c.B - y : y > c.T ? y - c.T : 0;
            if (dx + dy < bestD) { bestD = dx + dy; best = i; }
        }
        if (best < 0) return [];
        TextChar hit = chars[best];
        // Each glyph is compared only with the hit glyph, so the line holds every kept glyph on
        // that baseline across the whole page width.
        var line = glyphs.Where(i => SameBaseline(chars[i], hit)).ToList();
        line.Sort((a, b) => chars[a].L.CompareTo(chars[b].L));
        return line;
    }

    private PageRect Bounds(IEnumerable<int> list)
    {
        PageRect r = default;
        foreach (int i in list) r = r.Union(new PageRect(chars[i].L, chars[i].B, chars[i].R, chars[i].T));
        return r;
    }

    /// <summary>The visual line at point: full visual row, segment width.</summary>
    public TextLine? VisualLine(double x, double y)
    {
        var list = LineAt(x, y);
        if (list.Count == 0) return null;
        return new TextLine(Bounds(list), TextOf(list), FontOf(list[0]));
    }

    /// <summary>The table cell at point: one text run (splits at big gaps), segment
    /// width, full cell height.</summary>
    public TextLine? Cell(double x, double y)
    {
        var line = LineAt(x, y);
        if (line.Count == 0) return null;
        PageRect full = Bounds(line);
        // A gap wider than 1.6 times the line height starts a new cell; for a 10-unit-high line
        // that is 16 units.
        double th = 1.6 * full.Height;
        var cells = new List<List<int>>();
        foreach (int i in line)
        {
            if (cells.Count > 0 && chars[i].L - chars[cells[^1][^1]].R <= th)
                cells[^1].Add(i);
            else
                cells.Add([i]);
        }
        // A cell that contains x scores 0; otherwise it scores the distance to its nearer edge, so
        // the closest run is chosen.
        var cell = cells.OrderBy(cell =>
        {
            double a = chars[cell[0]].L, b = chars[cell[^1]].R;
            return x >= a && x <= b ? 0 : System.Math.Min(System.Math.Abs(x - a), System.Math.Abs(x - b));
        }).First();
        PageRect cb = Bounds(cell);
        var rect = new PageRect(cb.L, full.B, cb.R, full.T);
        var font = FontOf(cell[0]);
        return new TextLine(rect, TextOf(cell), font);
    }

    private string TextOf(List<int> cell)
    {
        int from = cell.Min(), to = cell.Max();
        // Takes every char between the first and last index, including spaces and generated chars,
        // so the text keeps its word breaks.
        string s = new(chars.Skip(from).Take(to - from + 1).Select(c => c.Ch == 0 ? ' ' : c.Ch).ToArray());
        s = s.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ').Trim();
        // pdfium can return fewer unicode code units than glyphs (ligatures);
        // if counts don't line up, use the glyph characters.
        if (s.Count(c => !char.IsWhiteSpace(c)) == cell.Count) return s;
        return new(cell.Select(i => chars[i].Ch).ToArray());
    }

    private LineFont FontOf(int i)
    {
        TextChar g = chars[i];
        string n = g.FontName.ToLowerInvariant();
        bool bold = g.FontWeight >= 600 || n.Contains("bold") || n.Contains("heavy") || n.Contains("black");
        bool italic = n.Contains("italic") || n.Contains("oblique");
        return new LineFont(g.FontName, g.FontSize, g.Color, bold, italic);
    }

    /// <summary>True text inside a rect (reading order).</summary>
    public static string TextIn(TextChar[] chars, PageRect r) =>
        new(chars.Where(c => !c.Generated && c.HasBox && !char.IsWhiteSpace(c.Ch) && r.Contains(c.MidX, c.MidY))
            .Select(c => c.Ch).ToArray());

    /// <summary>Chars that carry ink.</summary>
    public static int InkCount(TextChar[] chars) =>
        chars.Count(c => !char.IsWhiteSpace(c.Ch) && c.Ch != 0 && (!c.Generated || c.Ch != ' '));
}
