/*
 * Gives each tool category its display title, icon glyph, colour tint and one-line description,
 * each as an extension method on ToolCategory so callers can write cat.Title() or cat.Blurb(). All
 * lists the categories to iterate over. Every mapping is a switch with a fallback arm, so a value
 * added to ToolCategory without its own arm here still gets a result instead of throwing: its enum
 * name as the title, an empty description, and a default glyph and tint. NeedsDocument returns
 * false only for Create, Compare and Combine; every other category reports that it needs an open
 * document.
 */
using System.Windows;
using System.Windows.Controls;

namespace Branetec;

/// <summary>The groups of the Tools panel.</summary>
public static class Categories
{
    /// <summary>
    /// Enum.GetValues yields every declared value sorted by underlying value, so iterating All
    /// follows the enum's numbering, not the order of the switch arms below. The array is built
    /// once and shared, so changing one of its elements changes it for every reader.
    /// </summary>
    public static readonly ToolCategory[] All = (ToolCategory[])Enum.GetValues(typeof(ToolCategory));

    /// <summary>
    /// An unlisted category falls back to ToString, which shows the raw enum identifier. For
    /// example, a value named Foo with no arm here shows as "Foo" rather than a friendly title.
    /// </summary>
    public static string Title(this ToolCategory c) => c switch
    {
        ToolCategory.Comment => "Comment",           // Acrobat's "Review & Comment"
        ToolCategory.Edit => "Edit PDF",
        ToolCategory.FillSign => "Fill & Sign",
        ToolCategory.PrepareForm => "Prepare Form",
        ToolCategory.Organize => "Organize Pages",
        ToolCategory.Redact => "Redact",
        ToolCategory.Protect => "Protect",
        ToolCategory.Ocr => "Scan & OCR",
        ToolCategory.Export => "Export PDF",
        ToolCategory.Compress => "Compress",
        ToolCategory.Combine => "Combine Files",
        ToolCategory.Create => "Create PDF",
        ToolCategory.Compare => "Compare Files",
        ToolCategory.Stamps => "Stamp",
        ToolCategory.View => "View & Read",
        _ => c.ToString(),
    };

    /// <summary>Segoe Fluent icon - present on every Windows 11 machine, nothing to ship.</summary>
    public static string Glyph(this ToolCategory c) => c switch
    {
        ToolCategory.Comment => Ic.Comment,
        ToolCategory.Edit => Ic.Edit,
        ToolCategory.FillSign => Ic.Signature,
        ToolCategory.PrepareForm => Ic.Form,
        ToolCategory.Organize => Ic.Grid,
        ToolCategory.Redact => Ic.EyeOff,
        ToolCategory.Protect => Ic.Shield,
        ToolCategory.Ocr => Ic.Scan,
        ToolCategory.Export => Ic.Export,
        ToolCategory.Compress => Ic.Compress,
        ToolCategory.Combine => Ic.Combine,
        ToolCategory.Create => Ic.Create,
        ToolCategory.Compare => Ic.Compare,
        ToolCategory.Stamps => Ic.Stamp,
        ToolCategory.View => Ic.Book,
        _ => Ic.Document,
    };

    /// <summary>A tint per category.</summary>
    public static uint Tint(this ToolCategory c) => c switch
    {
        ToolCategory.Comment => 0xFFFFCC00,     // yellow
        ToolCategory.Edit => 0xFFFF2D55,        // pink
        ToolCategory.FillSign => 0xFFAF52DE,    // purple
        ToolCategory.PrepareForm => 0xFF0A84FF,
        ToolCategory.Organize => 0xFF34C759,    // green
        ToolCategory.Redact => U.Red,
        ToolCategory.Protect => 0xFF0A84FF,
        ToolCategory.Ocr => 0xFF30B0C7,
        ToolCategory.Export => 0xFFFF9500,      // orange
        ToolCategory.Compress => 0xFF00C7BE,    // teal
        ToolCategory.Combine => 0xFF5856D6,     // indigo
        ToolCategory.Create => U.Red,
        ToolCategory.Compare => 0xFF32ADE6,     // cyan
        ToolCategory.Stamps => 0xFFFF9500,
        ToolCategory.View => U.Muted,
        _ => U.Muted,
    };

    /// <summary>
    /// Gives one short line per category. The fallback is an empty string, so an unlisted category
    /// shows no description at all rather than failing.
    /// </summary>
    public static string Blurb(this ToolCategory c) => c switch
    {
        ToolCategory.Comment => "Highlight, note, draw and markup",
        ToolCategory.Edit => "Edit text, add images, links, watermarks",
        ToolCategory.FillSign => "Fill forms and sign",
        ToolCategory.PrepareForm => "Create fillable fields, auto-detect blanks",
        ToolCategory.Organize => "Reorder, rotate, insert, extract, split",
        ToolCategory.Redact => "Permanently remove sensitive content",
        ToolCategory.Protect => "Passwords, permissions, sanitize",
        ToolCategory.Ocr => "Make scanned pages searchable",
        ToolCategory.Export => "Word, RTF, text, HTML, images",
        ToolCategory.Compress => "Reduce file size",
        ToolCategory.Combine => "Merge files into one PDF",
        ToolCategory.Create => "From images, Word, text, clipboard",
        ToolCategory.Compare => "Find differences between versions",
        ToolCategory.Stamps => "Approved, Draft, Confidential...",
        ToolCategory.View => "Display, night mode, read aloud",
        _ => "",
    };

    /// <summary>The three categories that work without an open document.</summary>
    public static bool NeedsDocument(this ToolCategory c) => c is not (ToolCategory.Create or ToolCategory.Compare or ToolCategory.Combine);
}
