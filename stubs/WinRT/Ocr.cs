// Stand-in, off Windows, for the Windows.Media.Ocr members that ZalleTor's Ocr.cs calls: recognition is
// handed to Debian's tesseract (tesseract-ocr and its language packs), run as a process on a PNG of the bitmap.
using System.Diagnostics;
using System.Globalization;
using Windows.Foundation;
using Windows.Graphics.Imaging;
using WLanguage = Windows.Globalization.Language;

namespace Windows.Media.Ocr;

public sealed class OcrWord
{
    internal OcrWord(string text, Rect box) { Text = text; BoundingRect = box; }
    public string Text { get; }
    public Rect BoundingRect { get; }
}

public sealed class OcrLine
{
    internal OcrLine(IReadOnlyList<OcrWord> words) => Words = words;
    public IReadOnlyList<OcrWord> Words { get; }
}

public sealed class OcrResult
{
    internal OcrResult(IReadOnlyList<OcrLine> lines) => Lines = lines;
    public IReadOnlyList<OcrLine> Lines { get; }
}

public sealed class OcrEngine
{
    /// <summary>Both sides of a recognized image stay within this many pixels.</summary>
    public static uint MaxImageDimension => 10000;

    // tesseract's language code -> the language tag it stands for
    static readonly Lazy<IReadOnlyList<(string Code, WLanguage Lang)>> Installed = new(ListLanguages);

    readonly string code;
    OcrEngine(string code) => this.code = code;

    /// <summary>The installed tesseract languages; none where tesseract is missing.</summary>
    public static IReadOnlyList<WLanguage> AvailableRecognizerLanguages => Installed.Value.Select(l => l.Lang).ToList();

    public static bool IsLanguageSupported(WLanguage language) => Code(language) != null;

    public static OcrEngine? TryCreateFromLanguage(WLanguage language) =>
        Code(language) is { } c ? new OcrEngine(c) : null;

    /// <summary>An engine for the user's language (from the locale), where tesseract has it.</summary>
    public static OcrEngine? TryCreateFromUserProfileLanguages() =>
        CultureInfo.CurrentUICulture.Name is { Length: > 0 } name ? TryCreateFromLanguage(new WLanguage(name)) : null;

    public IAsyncOperation<OcrResult> RecognizeAsync(SoftwareBitmap bitmap) => new TaskOperation<OcrResult>(Task.Run(() => Recognize(bitmap)));

    // A tag matches an installed language with the same primary subtag: "en-GB" is read with "eng".
    static string? Code(WLanguage language)
    {
        string primary = language.LanguageTag.Split('-')[0];
        return Installed.Value.FirstOrDefault(l =>
            l.Lang.LanguageTag.Split('-')[0].Equals(primary, StringComparison.OrdinalIgnoreCase)).Code;
    }

    static IReadOnlyList<(string, WLanguage)> ListLanguages()
    {
        string output;
        try { output = Run("--list-langs"); }
        catch (System.ComponentModel.Win32Exception) { return []; } // no tesseract
        var cultures = CultureInfo.GetCultures(CultureTypes.NeutralCultures);
        var langs = new List<(string, WLanguage)>();
        // The first line names the data folder; "osd" is script detection, not a language.
        foreach (var code in output.Split('\n', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Skip(1))
        {
            if (code == "osd") continue;
            var c = cultures.FirstOrDefault(c => c.ThreeLetterISOLanguageName == code.Split('_')[0]);
            langs.Add((code, new WLanguage(c?.Name ?? code)));
        }
        return langs;
    }

    static string Run(params string[] args)
    {
        var psi = new ProcessStartInfo("tesseract") { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        var err = p.StandardError.ReadToEndAsync();
        string output = p.StandardOutput.ReadToEnd();
        p.WaitForExit();
        if (p.ExitCode != 0) throw new InvalidOperationException("tesseract failed: " + err.Result.Trim());
        return output;
    }

    /// <summary>Writes the bitmap as PNG and reads tesseract's TSV: one row per word with its line and box.</summary>
    OcrResult Recognize(SoftwareBitmap bitmap)
    {
        string png = Path.Combine(Path.GetTempPath(), "ocr-" + Guid.NewGuid().ToString("N") + ".png");
        try
        {
            using (var img = Pixels.ToImage(bitmap.Format, BitmapAlphaMode.Ignore, (uint)bitmap.Width, (uint)bitmap.Height, bitmap.Pixels))
                img.Write(png, ImageMagick.MagickFormat.Png);
            var tsv = Run(png, "stdout", "-l", code, "tsv");
            var lines = new List<OcrLine>();
            List<OcrWord>? words = null;
            string? lineKey = null;
            // level page block par line word left top width height conf text
            foreach (var row in tsv.Split('\n').Skip(1))
            {
                var f = row.TrimEnd('\r').Split('\t');
                if (f.Length < 12 || f[0] != "5" || string.IsNullOrWhiteSpace(f[11])) continue;
                string key = $"{f[1]}.{f[2]}.{f[3]}.{f[4]}";
                if (key != lineKey) { lines.Add(new OcrLine(words = [])); lineKey = key; }
                words!.Add(new OcrWord(f[11], new Rect(int.Parse(f[6]), int.Parse(f[7]), int.Parse(f[8]), int.Parse(f[9]))));
            }
            return new OcrResult(lines);
        }
        finally { File.Delete(png); }
    }
}
