/*
 * Declares the enums that choose the right-side panel mode, the active annotation or editing tool,
 * and the tool category, each a plain enum numbered from zero.
 */
namespace Branetec
{
    /// <summary>Right-panel modes.</summary>
    public enum RightPanel { Thumbnails, Bookmarks, Comments, Search, Properties, AI }

    /// <summary>Annotation/edit tools.</summary>
    public enum Tool
    {
        Select, Hand, Highlight, Underline, Strikeout, Squiggly, Note, Text, Draw,
        Rectangle, Oval, Line, Arrow, Place, EditText, Link, RedactArea, Crop, Eraser, FormField
    }

    public enum ToolCategory
    {
        Comment, Edit, FillSign, PrepareForm, Organize, Redact, Protect, Ocr, Export,
        Compress, Combine, Create, Compare, Stamps, View
    }
}
