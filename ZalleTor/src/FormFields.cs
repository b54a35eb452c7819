// PDF interactive forms (AcroForms): the field kinds that can be created, and
// the records that describe detected fields, field widgets, new-field options,
// field edits and document bookmarks.

namespace ZalleTor
{
    /// <summary>The kinds of interactive field that can be read and created.</summary>
    public enum FieldKind { Text, MultilineText, CheckBox, Radio, Dropdown, ListBox, Signature, Button }

    /// <summary>
    /// A detected interactive field: its page, kind, rectangle (L/B/R/T),
    /// name and label.
    /// </summary>
    public sealed record DetectedField(int Page, FieldKind Kind,
        double L, double B, double R, double T, string Name, string Label)
    {
        /// <summary>
        /// Assumes R &gt;= L and T &gt;= B; a rectangle stored the other way round gives a negative
        /// width or height here rather than being normalized.
        /// </summary>
        public double Width => R - L;
        public double Height => T - B;
    }

    /// <summary>Small props for FieldKind: the display label, the default
    /// new-field name prefix, the default widget size and font size.</summary>
    public static class FieldKinds
    {
        /// <summary>
        /// Any kind not named here, including one added to FieldKind later, falls through to
        /// "Button", so a new kind needs its own arm in each of these switches.
        /// </summary>
        public static string Label(this FieldKind k) => k switch
        {
            FieldKind.Text => "Text field",
            FieldKind.MultilineText => "Multi-line text",
            FieldKind.CheckBox => "Check box",
            FieldKind.Radio => "Radio button",
            FieldKind.Dropdown => "Dropdown",
            FieldKind.ListBox => "List box",
            FieldKind.Signature => "Signature field",
            _ => "Button",
        };
        /// <summary>Base name for a new field of this kind.</summary>
        public static string NamePrefix(this FieldKind k) => k switch
        {
            FieldKind.Text or FieldKind.MultilineText => "Text",
            FieldKind.CheckBox => "Check Box",
            FieldKind.Radio => "Group",
            FieldKind.Dropdown => "Dropdown",
            FieldKind.ListBox => "List Box",
            FieldKind.Signature => "Signature",
            _ => "Button",
        };
        /// <summary>
        /// Sizes are in PDF user-space units (points at the default scale). CheckBox and Radio
        /// share a 14 x 14 square so that both render as the same small box.
        /// </summary>
        public static (double W, double H) DefaultSize(this FieldKind k) => k switch
        {
            FieldKind.Text => (180, 22),
            FieldKind.MultilineText => (240, 66),
            FieldKind.CheckBox or FieldKind.Radio => (14, 14),
            FieldKind.Dropdown => (160, 22),
            FieldKind.ListBox => (160, 66),
            FieldKind.Signature => (200, 40),
            _ => (80, 22),
        };
        /// <summary>True for the choice kinds, whose dict needs an options list.</summary>
        public static bool NeedsOptions(this FieldKind k) => k is FieldKind.Dropdown or FieldKind.ListBox;
        /// <summary>The default font size: 12 for single-line text fields and
        /// dropdowns, 11 for every other kind.</summary>
        public static double DefaultFontSize(this FieldKind k) => k is FieldKind.Text or FieldKind.Dropdown ? 12 : 11;

        /// <summary>The kinds that can be created, in the order they are offered.</summary>
        public static readonly IReadOnlyList<FieldKind> Creatable =
        [
            FieldKind.Text, FieldKind.MultilineText, FieldKind.CheckBox, FieldKind.Radio,
            FieldKind.Dropdown, FieldKind.ListBox, FieldKind.Signature,
        ];
    }

    /// <summary>Options for adding one field: choices, export value, font
    /// size, starting value, read-only / required flags, maximum length and
    /// tooltip.</summary>
    public sealed class FieldOptions
    {
        /// <summary>
        /// Read only for kinds where NeedsOptions is true; null or an empty list leaves a dropdown
        /// or list box with nothing to pick.
        /// </summary>
        public IReadOnlyList<string>? Choices { get; init; }
        public string? ExportValue { get; init; }
        /// <summary>
        /// Null means the kind's DefaultFontSize applies, for example 12 for a Text field and 11
        /// for a CheckBox.
        /// </summary>
        public double? FontSize { get; init; }
        public string? Value { get; init; }
        public bool ReadOnly { get; init; }
        public bool Required { get; init; }
        /// <summary>
        /// Null means no length limit; the value is a character count.
        /// </summary>
        public int? MaxLength { get; init; }
        public string? Tooltip { get; init; }
    }

    /// <summary>One field modification: each non-null property replaces the
    /// field's current setting. <para><b>Name</b> renames the field.</para></summary>
    public sealed class FieldEdit
    {
        /// <summary>
        /// Null leaves the name as it is. Any non-null string, including an empty one, counts as a
        /// rename.
        /// </summary>
        public string? Name { get; init; }
        public IReadOnlyList<string>? Choices { get; init; }
        public bool? ReadOnly { get; init; }
        public bool? Required { get; init; }
        public double? FontSize { get; init; }
        public int? MaxLength { get; init; }
        public string? Tooltip { get; init; }
    }

    /// <summary>
    /// One field WIDGET: where it sits, plus the object number and on-state
    /// of the widget annotation.
    /// </summary>
    public sealed record FormWidget(int Page, double L, double B, double R, double T,
        int ObjectNumber, string? OnState)
    {
        public double Width => R - L;
        public double Height => T - B;
        /// <summary>
        /// Edges count as inside, so a point on the border hits the widget, and a point on a border
        /// shared by two adjacent widgets hits both.
        /// </summary>
        public bool Contains(double x, double y) => x >= L && x <= R && y >= B && y <= T;
    }

    /// <summary>
    /// A form field: its names, kind, current value(s), options with their
    /// export values, flags, font size, tooltip, object number and the
    /// widgets that show it.
    /// </summary>
    public sealed class FormField
    {
        public required string FullName { get; init; }
        public required string PartialName { get; init; }
        public required FieldKind Kind { get; init; }
        public required string Value { get; init; }
        /// <summary>
        /// Holds every selected value where a field allows more than one, while Value holds a
        /// single display string.
        /// </summary>
        public required IReadOnlyList<string> Values { get; init; }
        public required IReadOnlyList<string> Options { get; init; }
        /// <summary>On-state values pairing with Options index-for-index.</summary>
        public required IReadOnlyList<string> OptionExports { get; init; }
        /// <summary>
        /// Parallel lists stay in step only if built together: Options[i] pairs with
        /// OptionExports[i], so removing an entry from one list means removing it from the other.
        /// </summary>
        public required IReadOnlyList<string> ExportValues { get; init; }
        public bool ReadOnly { get; init; }
        public bool Required { get; init; }
        public int? MaxLength { get; init; }
        /// <summary>The default font size.</summary>
        public double FontSize { get; init; }
        /// <summary>The raw field flags bitmask.</summary>
        public int Flags { get; init; }
        /// <summary>The field's tooltip.</summary>
        public string? Tooltip { get; init; }
        /// <summary>The field dictionary's object number.</summary>
        public required int ObjectNumber { get; init; }
        /// <summary>
        /// One field may own several widgets, such as the buttons of a radio group, each with its
        /// own OnState.
        /// </summary>
        public required IReadOnlyList<FormWidget> Widgets { get; init; }
        public override string ToString() => $"{FullName} ({Kind}) = {Value}";
    }

    /// <summary>One PDF bookmark: the title, the target page (null when
    /// unknown), the target Y coordinate (null when unknown), whether the
    /// item is expanded, and its nested items.</summary>
    public sealed class OutlineItem
    {
        public string Title { get; set; } = "";
        /// <summary>
        /// Null Page or Top means the target was not resolved. Anything that navigates must then
        /// skip the jump or fall back instead of using 0.
        /// </summary>
        public int? Page { get; set; }
        public double? Top { get; set; }
        public bool Open { get; set; }
        /// <summary>
        /// Set only when the item is made; after that the tree is built by adding to the list in
        /// place.
        /// </summary>
        public List<OutlineItem> Children { get; init; } = new();
    }
}
