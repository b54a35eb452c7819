/*
 * Models parsed PDF values as a base class with kind accessors that default to null, plus one
 * subclass per kind. ToString and ToBytes both build their text through each subclass's Write.
 */
using System.Globalization;
using System.Text;

namespace ZalleTor.Pdf;

public abstract class PdfObj {
	public abstract void Write(StringBuilder sb);
	public virtual double? Number => null;
	public virtual string? Name => null;
	public virtual PdfRef? Ref => null;
	public PdfDict? AsDict => this as PdfDict;
	public PdfArray? AsArray => this as PdfArray;
	public PdfString? AsString => this as PdfString;
	public PdfStream? AsStream => this as PdfStream;
	/// <summary>
	/// Write emits one char per byte of string data, so strings keep their bytes through this
	/// conversion.
	/// </summary>
	public byte[] ToBytes() => PdfEncoding.Latin1(ToString()!);
	public override string ToString() {
		var sb = new StringBuilder();
		Write(sb);
		return sb.ToString();
	}
}

public sealed class PdfNum : PdfObj {
	public double Value;
	public PdfNum(double v) => Value = v;
	public override double? Number => Value;
	/// <summary>
	/// Uses Math.Round's default round-half-to-even, so 2.5 gives 2 and 3.5 gives 4.
	/// </summary>
	public int Int => (int)Math.Round(Value);
	public override void Write(StringBuilder sb) => sb.Append(Fmt(Value));
	/// <summary>
	/// Values within 1e-9 of an integer print as integers. Others print with at most six decimals
	/// and no exponent. For example, 1.0000000001 gives "1", 0.1234567 gives "0.123457", and
	/// -0.0000001 rounds to "-0", which is returned as "0".
	/// </summary>
	public static string Fmt(double v) {
		if (Math.Abs(v - Math.Round(v)) < 1e-9 && Math.Abs(v) < 1e15) {
			return ((long)Math.Round(v)).ToString(CultureInfo.InvariantCulture);
		}
		var s = v.ToString("0.######", CultureInfo.InvariantCulture);
		return s == "-0" ? "0" : s;
	}
}

public sealed class PdfName : PdfObj {
	public string Value;
	public PdfName(string v) => Value = v;
	public override string Name => Value;
	public override void Write(StringBuilder sb) => sb.Append('/').Append(Escape(Value));
	/// <summary>
	/// Works on UTF-8 bytes. Any byte outside 33..126, any delimiter and '#' itself become #XX, so
	/// "A B" becomes "A#20B".
	/// </summary>
	public static string Escape(string s) {
		var sb = new StringBuilder();
		foreach (var b in Encoding.UTF8.GetBytes(s)) {
			if (b is < 33 or > 126 || "()<>[]{}/%#".IndexOf((char)b) >= 0) {
				sb.Append('#').Append(b.ToString("X2"));
			} else {
				sb.Append((char)b);
			}
		}
		return sb.ToString();
	}
}

public sealed class PdfString : PdfObj {
	public byte[] Bytes;
	public bool Hex;
	public PdfString(byte[] b, bool hex = false) {
		Bytes = b;
		Hex = hex;
	}
	public static PdfString Text(string s) => new(PdfEncoding.EncodeText(s));
	public string Text() => PdfEncoding.DecodeText(Bytes);
	/// <summary>
	/// Hex form writes two uppercase digits per byte. Literal form escapes parentheses, backslash,
	/// LF and CR, and writes every other byte as the char of the same value.
	/// </summary>
	public override void Write(StringBuilder sb) {
		if (Hex) {
			sb.Append('<');
			foreach (var b in Bytes) {
				sb.Append(b.ToString("X2"));
			}
			sb.Append('>');
			return;
		}
		sb.Append('(');
		foreach (var b in Bytes) {
			switch (b) {
				case (byte)'(':
					sb.Append("\\(");
					break;
				case (byte)')':
					sb.Append("\\)");
					break;
				case (byte)'\\':
					sb.Append("\\\\");
					break;
				case 10:
					sb.Append("\\n");
					break;
				case 13:
					sb.Append("\\r");
					break;
				default:
					sb.Append((char)b);
					break;
			}
		}
		sb.Append(')');
	}
}

public sealed class PdfBool : PdfObj {
	public bool Value;
	public PdfBool(bool v) => Value = v;
	public override void Write(StringBuilder sb) => sb.Append(Value ? "true" : "false");
}

public sealed class PdfNull : PdfObj {
	public static readonly PdfNull Instance = new();
	public override void Write(StringBuilder sb) => sb.Append("null");
}

public sealed class PdfRef : PdfObj {
	public int Num, Gen;
	public PdfRef(int n, int g = 0) {
		Num = n;
		Gen = g;
	}
	public override PdfRef Ref => this;
	public override void Write(StringBuilder sb) => sb.Append(Num).Append(' ').Append(Gen).Append(" R");
	/// <summary>
	/// Equality and hashing use the object number only; the generation is ignored.
	/// </summary>
	public override bool Equals(object? o) => o is PdfRef r && r.Num == Num;
	public override int GetHashCode() => Num;
}

public sealed class PdfArray : PdfObj {
	public List<PdfObj> Items;
	public PdfArray(IEnumerable<PdfObj>? items = null) => Items = items?.ToList() ?? [];
	public PdfArray(params double[] nums) => Items = nums.Select(n => (PdfObj)new PdfNum(n)).ToList();
	public int Count => Items.Count;
	public PdfObj this[int i] => Items[i];
	/// <summary>
	/// Items that are not numbers count as 0.
	/// </summary>
	public double[] Numbers() => Items.Select(i => i.Number ?? 0).ToArray();
	public override void Write(StringBuilder sb) {
		sb.Append('[');
		for (var i = 0; i < Items.Count; i++) {
			if (i > 0) {
				sb.Append(' ');
			}
			Items[i].Write(sb);
		}
		sb.Append(']');
	}
}
