using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using ZalleTor.Pdf;

namespace ZalleTor.Editing;

/// <summary>One text-showing operator in a content stream: everything needed to re-encode it (the raw
/// operand span + its font state) and to group it with its neighbours into lines/paragraphs.</summary>
public sealed class TextOp
{
    public double X, Y;                     // position of the draw (text rendering matrix origin)
    public int OperandStart, OperandEnd;    // raw source extent of the Tj/TJ operand (incl. delimiters)
    public bool IsArray;                    // TJ (operand is an array) vs Tj (a single string)
    public string FontResource;             // /FontResource name active for this op (null if undetermined)
    public double FontSize;                 // effective size in user space (size × text-space scale), abs value
    public string Form;                     // the form this op lives in — null for the page content itself. Form and
                                            // page resources can share names, so a form text op's identity includes this.
    public int End;                         // raw source end of the showing operator itself
    /// <summary>Key for a font resource, qualified by its form so a form's font name never collides with the page's own.</summary>
    public string FontKey => Form == null ? FontResource ?? "" : Form + "/" + FontResource;
    public double TfSize;                   // effective Tf size (unsigned)
    public double CharSpacing, WordSpacing; // Tc/Tw in force at this op (text-space units)
    public bool IsQuote;                    // ' or " operator (mutating its leading would shift following lines)
    public byte[] Replacement;              // when set (by the editor): this op's re-encoded operand.
    public bool ReplacesOperator;           // ...and if true the edit spans the whole operator, not only its operand.
    public TextOp Clone() => (TextOp)MemberwiseClone();

    // Geometry the walker fills in so consumers (appearance generation) can reason about position:
    public Affine Tlm = Affine.Identity;    // text line matrix as of THIS op (not where the next one starts)
    public Affine Ctm = Affine.Identity;    // current transformation matrix in force
    public double HScale = 1;               // horizontal scaling (Tz / 100, so 1 = 100%)
    public Affine Trm = Affine.Identity;    // text rendering matrix for this op: Tm ∘ CTM
}

/// <summary>A <c>Do</c> (xobject draw — a form XObject or an image) in a content stream: the drawn resource name, the CTM in
/// force at that point, and the source span from the name operand through the operator.</summary>
public readonly record struct XObjectUse(string Name, Affine Ctm, int Start, int End);

/// <summary>A <c>BI … EI</c> inline image in a content stream. <c>Start..End</c> is the whole <c>BI…EI</c> span;
/// <c>Ctm</c> is the transformation in force where it is drawn.</summary>
public readonly record struct InlineImageUse(int Start, int End, Affine Ctm);

/// <summary>Result of <see cref="ContentWalker.Walk"/>: the text-showing ops, xobject draws and inline images of a content stream.</summary>
public sealed class ContentWalk
{
    public List<TextOp> Ops = new();
    /// <summary>Every <c>Do</c> draw, in stream order — forms and images, with the CTM in force at that point (so it includes any
    /// <c>cm</c> issued earlier in the same content stream).</summary>
    public List<XObjectUse> XObjects = new();
    public List<InlineImageUse> InlineImages = new();
}

/// <summary>Positioned rundown of a content stream's text-showing ops (Tj/TJ/'/"): per-text-object Tm/Td/TD tracking,
/// cm/q/Q, TL, T*, plus the stream's xobject draws and inline images.</summary>
public static class ContentWalker
{
    /// <summary>Walk a content stream, recording every text-showing op — its geometry, font state and raw operand span.
    /// <paramref name="start"/> seeds the CTM so op positions come out in the caller's space; the default (identity) gives
    /// stream-local coordinates.
    /// <paramref name="advance"/> is called with each op just recorded and returns the string's advance in text space; when it
    /// gives one, the text matrix is moved by it so a following op in the same text object starts where this one ended.</summary>
    public static ContentWalk Walk(byte[] b, Affine? start = null, Func<TextOp, double?>? advance = null)
    {
        // The seed is also what a stray Q falls back to, so an unbalanced Q resets to the caller's
        // space rather than to identity.
        Affine seed = start ?? Affine.Identity;
        var lx = new Lexer(b, 0);
        List<Token> operands = new();

        // Font, size, spacing and leading live in State so q/Q save and restore them with the CTM;
        // tm and tlm stay outside because text matrices are not part of the graphics state stack.
        var st = new State { Ctm = seed };
        Stack<State> gstack = new();
        Affine tm = Affine.Identity, tlm = Affine.Identity;
        ContentWalk ret = new();
        var outp = ret.Ops;
        while (true)
        {
            Token? maybe = lx.NextOperandOrOperator();  // null = end of stream
            if (!(maybe is { } tok)) break;
            if (tok.Kind != TokKind.Op) { operands.Add(tok); continue; }
            // The operator consumes the operands collected since the previous operator; they are cleared once it is done.
            double[] nums = operands.Where(t => t.Kind == TokKind.Number).Select(t => t.Number ?? 0).ToArray();
            switch (tok.Text)
            {
                // q/Q scope the CTM too, so transforms inside a block don't leak past its end.
                case "q": gstack.Push(st.Copy()); break;
                // An unmatched Q starts a fresh State: font, Tc, Tw and leading drop to defaults,
                // Tz to 1, and only the CTM returns to the seed.
                case "Q": st = gstack.Count > 0 ? gstack.Pop() : new State { Ctm = seed }; break;
                case "Do":
                    // the drawn object is the name operand before this operator
                    if (operands.Count > 0 && operands[^1].Kind == TokKind.Name)
                        ret.XObjects.Add(new XObjectUse(operands[^1].Text, st.Ctm, operands[^1].Start, tok.End));
                    break;
                case "cm":
                    // The new matrix is applied before the existing CTM, so "2 0 0 2 10 10 cm"
                    // under a CTM translated by (100, 0) maps the origin to (110, 10).
                    if (nums.Length == 6) st.Ctm = new Affine(nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]).Then(st.Ctm);
                    break;
                case "BT": tm = tlm = Affine.Identity; break;
                case "Tm":
                    if (nums.Length == 6) { tlm = new Affine(nums[0], nums[1], nums[2], nums[3], nums[4], nums[5]); tm = tlm; }
                    break;
                case "Td":
                    // Td moves relative to the line start, not to where the last string ended, so
                    // a width advance applied to tm is discarded here.
                    if (nums.Length == 2) { tlm = Affine.Translate(nums[0], nums[1]).Then(tlm); tm = tlm; }
                    break;
                case "TD":
                    // TD sets leading to the negated y offset: "0 -14 TD" leaves a leading of 14,
                    // which later T*, ' and " use.
                    if (nums.Length == 2) { st.Leading = -nums[1]; tlm = Affine.Translate(nums[0], nums[1]).Then(tlm); tm = tlm; }
                    break;
                case "TL": if (nums.Length == 1) st.Leading = nums[0]; break;
                case "Tc": if (nums.Length == 1) st.Tc = nums[0]; break;
                case "Tw": if (nums.Length == 1) st.Tw = nums[0]; break;
                case "Tz": if (nums.Length == 1) st.Tz = nums[0] / 100.0; break;
                case "Tf":
                    // Only one numeric operand is accepted; a Tf whose font name is missing leaves
                    // Font null rather than keeping the previous font.
                    if (nums.Length == 1)
                    {
                        st.Size = nums[0];
                        st.Font = operands.FirstOrDefault(o => o.Kind == TokKind.Name).Text;
                    }
                    break;
                case "T*": tlm = Affine.Translate(0, -st.Leading).Then(tlm); tm = tlm; break;
                case "Tj": case "TJ":
                    // The string is taken as the last operand, so for a TJ the array token itself
                    // is recorded, delimiters included.
                    Show(operands.Count > 0 ? operands[^1] : null);
                    Settle(tok);
                    break;
                case "'":
                    tlm = Affine.Translate(0, -st.Leading).Then(tlm); tm = tlm;
                    // IsQuote is set only when a string was recorded, so it never marks an earlier
                    // op whose End is already set.
                    if (Show(operands.Count > 0 ? operands[^1] : null)) { Settle(tok); outp[^1].IsQuote = true; }
                    break;
                case "\"":
                    // operands: aw ac (string)
                    if (nums.Length >= 2) { st.Tw = nums[0]; st.Tc = nums[1]; }
                    tlm = Affine.Translate(0, -st.Leading).Then(tlm); tm = tlm;
                    if (Show(operands.Count > 0 ? operands[^1] : null)) { Settle(tok); outp[^1].IsQuote = true; }
                    break;

                // Skip the inline image's data up to its EI and record its span and placement.
                case "BI":
                {
                    var biStart = tok.Start;
                    // The inline image data is binary and may contain bytes that look like
                    // operators; skipping it here stops the lexer from tokenising it.
                    lx.SkipInlineImage();
                    ret.InlineImages.Add(new InlineImageUse(biStart, lx.Pos, st.Ctm));
                    break;
                }
            }
            // Operands are cleared even for operators not handled above, so unknown operators
            // never pass operands on.
            operands.Clear();  // the operator ate its operands → none leak into the next one

            // Show the string operand of a Tj/TJ/quote: record the op at the text rendering matrix origin (Tm then CTM) with
            // its font state and raw operand span, and advance tm by the string's width when advance gave one.
            // false when there's no string to show (absent/non-string).
            bool Show(Token? op)
            {
                if (!(op is { Kind: TokKind.String or TokKind.Array } operand)) return false;
                Affine trm = tm.Then(st.Ctm);
                var (px, py) = trm.Apply(0, 0);
                outp.Add(new TextOp { X = px, Y = py, OperandStart = operand.Start, OperandEnd = operand.End,
                    IsArray = operand.Kind == TokKind.Array, FontResource = st.Font,
                    FontSize = Math.Abs(st.Size) * Math.Sqrt(trm.C * trm.C + trm.D * trm.D),
                    Tlm = tlm, Ctm = st.Ctm, TfSize = st.Size, CharSpacing = st.Tc, WordSpacing = st.Tw, HScale = st.Tz, Trm = trm });
                // The advance is added in text space before tm, so Tc, Tw and Tz are assumed to be
                // included in w by the callback.
                if (advance?.Invoke(outp[^1]) is { } w) tm = Affine.Translate(w, 0).Then(tm);
                return true;
            }

            // Stamp the operator's end on the op just recorded, if it has none yet.
            void Settle(Token op)
            {
                // End == 0 means not yet stamped, so an op never gets its End overwritten by a
                // later operator.
                if (outp.Count > 0 && outp[^1].End == 0) outp[^1].End = op.End;
            }
        }
        return ret;
    }
    /// <summary>Apply a set of (start, end, replacement bytes) edits to a content stream — edits should reference
    /// non-overlapping ranges; unlisted bytes pass through verbatim.</summary>
    public static byte[] Splice(byte[] bytes, IEnumerable<(int Start, int End, byte[] Repl)> edits)
    {
        // Among edits sharing a start, only the first one given is kept; the rest are dropped
        // without notice.
        var sorted = edits.GroupBy(e => e.Start).Select(g => g.First()).OrderBy(e => e.Start).ToList();
        using var ms = new MemoryStream(bytes.Length + 256);
        int pos = 0;
        foreach (var e in sorted)
        {
            // An edit starting inside a span already replaced is skipped whole, so the earlier
            // edit wins.
            if (e.Start < pos) continue;            // overlapping edit — ignore
            ms.Write(bytes, pos, e.Start - pos);
            ms.Write(e.Repl);
            // End is exclusive: the byte at End is copied as the start of the next untouched run.
            pos = e.End;
        }
        ms.Write(bytes, pos, bytes.Length - pos);
        return ms.ToArray();
    }

    private sealed class State
    {
        public Affine Ctm;
        public string Font;
        public double Size, Tc, Tw, Leading;
        public double Tz = 1;
        public State Copy() => (State)MemberwiseClone();
    }
}
