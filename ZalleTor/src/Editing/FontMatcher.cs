using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Win32;

namespace ZalleTor.Editing;

/// <summary>Output of <see cref="FontMatcher.Match"/>: an installed family + point size + style flags.</summary>
public sealed record FontChoice(string Family, double Size, bool Bold = false, bool Italic = false);

/// <summary>Maps a PDF base-font name (e.g. "Helvetica", "ArialMT", "BCDEEE+Calibri-Bold") to an installed font family.</summary>
public static class FontMatcher
{
    private static readonly object gate = new();
    // Style words trimmed off the end of a registry font name to get its family component.
    private static readonly string[] styleWords = { "Bold", "Italic", "Oblique", "Light", "Semilight", "SemiLight", "Semibold", "SemiBold", "Black",
                          "Regular", "Medium", "Thin", "ExtraLight", "ExtraBold", "Heavy", "Condensed", "Narrow", "Demibold", "Book" };
    private static HashSet<string>? families;
    private static Dictionary<string, string>? byKey;  // letters+digits only, lower-cased → canonical family

    /// <summary>Installed font families (lazily enumerated once).</summary>
    public static IReadOnlyCollection<string> InstalledFamilies { get { Load(); return families!; } }

    private static void Load()
    {
        lock (gate)
        {
            if (families != null) return;
            // Family names compare case-insensitively, which is what IsInstalled relies on.
            var f = new HashSet<string>(WindowsFonts.Instance.Families, StringComparer.OrdinalIgnoreCase);
            // The registry is read only when the font source returns nothing, and both machine and
            // per-user font keys are merged.
            if (f.Count == 0)               // defensive fallback
                foreach (RegistryKey hive in new[] { Registry.LocalMachine, Registry.CurrentUser })
                    try
                    {
                        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Windows NT\CurrentVersion\Fonts");
                        if (key == null) continue;
                        foreach (var name in key.GetValueNames())
                        {
                            var i = name.IndexOf(" (", StringComparison.Ordinal);
                            // Only entries with a parenthesised type tag naming TrueType or
                            // OpenType are used; the name is the text before " (".
                            if (i < 0 || !(name.Contains("TrueType") || name.Contains("OpenType"))) continue;
                            // One registry value can list several faces joined by " & ", each
                            // added on its own.
                            foreach (var part in name[..i].Split(" & "))
                            {
                                var tokens = part.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries).ToList();
                                f.Add(string.Join(" ", tokens));                                    // full name, styles included
                                while (tokens.Count > 1 && styleWords.Contains(tokens[^1], StringComparer.OrdinalIgnoreCase)) tokens.RemoveAt(tokens.Count - 1);
                                f.Add(string.Join(" ", tokens));                                    // family component only
                            }
                        }
                    }
                    catch { /* registry unavailable — fine */ }
            families = f;
            byKey = new Dictionary<string, string>();
            // TryAdd keeps the first family per key, so with shortest-first order the shorter name
            // wins when keys collide.
            foreach (var fam in f.OrderBy(x => x.Length))   // shortest first ⇒ "Helvetica" beats "Helvetica Neue"
                byKey.TryAdd(Key(fam), fam);
        }
    }
    // Letters and digits only, lower-cased — "MicrosoftYaHei" and "Microsoft YaHei" get the same key.
    private static string Key(string s) => new string(s.Where(char.IsLetterOrDigit).ToArray()).ToLowerInvariant();

    /// <summary>Does this installed family exist (case-insensitive)?</summary>
    public static bool IsInstalled(string family) { Load(); return families!.Contains(family); }

    /// <summary>Match a PDF BaseFont to an installed face, or null when nothing close enough is installed (caller picks the rendering fallback).</summary>
    public static FontChoice? Match(string? baseFont, double size)
    {
        if (size <= 0 || string.IsNullOrWhiteSpace(baseFont)) return null;
        Load();
        string name = baseFont!;
        // The prefix is stripped only when the plus sits at index 6, the length of a subset tag;
        // other plus signs stay in the name.
        int plus = name.IndexOf('+'); if (plus == 6) name = name[(plus + 1)..];   // strip "ABCDEE+" subset prefix
        string lower = name.ToLowerInvariant();
        // "Black" and "Heavy" count as bold too; a semibold name is also bold here, since
        // "semibold" contains "bold".
        bool bold = lower.Contains("bold") || lower.Contains("heavy") || lower.Contains("black");
        bool semi = lower.Contains("semibold") || lower.Contains("demi");
        bool italic = lower.Contains("italic") || lower.Contains("oblique");
        if (lower.StartsWith(".") || lower.Contains("sfns") || lower.Contains("sfui") || lower.Contains("sfpro") || lower.Contains("systemui"))   // Apple: .SFNS-Regular etc.
            return IsInstalled("Segoe UI Semibold") && semi ? new FontChoice("Segoe UI Semibold", size, false, italic)
                 : IsInstalled("Segoe UI") ? new FontChoice("Segoe UI", size, bold || semi, italic) : null;
        // Only the part before the first hyphen or comma is matched: "Arial,BoldItalic" and
        // "Arial-BoldMT" both give "Arial".
        string baseName = name.Split('-', ',')[0];
        foreach (var rep in new[] { "PSMT", "PS", "MT" })       // TimesNewRomanPSMT → TimesNewRoman
            if (baseName.Length > rep.Length && baseName.EndsWith(rep, StringComparison.Ordinal)) { baseName = baseName[..^rep.Length]; break; }
        // A name made only of punctuation yields an empty key and skips the exact lookup.
        if (Key(baseName).Length > 0 && byKey!.TryGetValue(Key(baseName), out var exact))
            return new FontChoice(exact, size, bold, italic);
        // Fragments are tested in order, so a name containing both "helvetica" and a later
        // fragment takes Arial.
        foreach (var (frag, fam) in new[] { ("helvetica","Arial"),("arial","Arial"),("times","Times New Roman"),("courier","Courier New"),
            ("calibri","Calibri"),("georgia","Georgia"),("verdana","Verdana"),("garamond","Garamond"),("cambria","Cambria"),("segoe","Segoe UI"),("tahoma","Tahoma"),("consolas","Consolas") })
            if (lower.Contains(frag) && IsInstalled(fam)) return new FontChoice(fam, size, bold, italic);
        return null;
    }
}
