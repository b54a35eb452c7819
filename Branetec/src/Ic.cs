/*
 * Holds single-character string constants with private-use code points from the Segoe MDL2 Assets
 * icon font, grouped by where the icon is used. A glyph appears only where the text is drawn in
 * that font; in another font the character usually shows as a blank or a box. Several names hold
 * the same code point, so those icons look identical.
 */
namespace Branetec
{
    /// <summary>
    /// The values are strings rather than chars, so they can be assigned straight to string text
    /// properties, and as consts they are compiled into each caller's code.
    /// </summary>
    public static class Ic  // Segoe MDL2 icon glyphs
    {
        // Navigation
        public const string Home = "\uE80F";
        public const string Open = "\uE8E5";
        public const string Save = "\uE74E";
        public const string Print = "\uE749";
        public const string Search = "\uE721";
        public const string Close = "\uE711";
        public const string Add = "\uE710";
        public const string Delete = "\uE74D";
        public const string Edit = "\uE70F";

        // Tools
        public const string Highlight = "\uE7E6";
        public const string Underline = "\uE8DC";
        public const string Strike = "\uEDE0";
        public const string Note = "\uE70B";
        /// <summary>
        /// TextBox and Text hold the same code point.
        /// </summary>
        public const string TextBox = "\uE8D2";
        /// <summary>
        /// Draw and Signature hold the same code point, so the two tools cannot be told apart by
        /// icon.
        /// </summary>
        public const string Draw = "\uEE56";
        public const string Rect = "\uE739";
        public const string Oval = "\uEA3A";
        public const string Line = "\uE738";
        public const string Arrow = "\uE72A";
        public const string Eraser = "\uE75C";
        public const string Select = "\uE8B0";
        public const string Hand = "\uE7C9";
        public const string Signature = "\uEE56";
        public const string Stamp = "\uE8EC";
        public const string Link = "\uE71B";
        public const string Crop = "\uE7A8";
        public const string Image = "\uE8B9";
        public const string Rotate = "\uE7AD";
        public const string RotateLeft = "\uE80C";

        // Arrows
        public const string ChevronLeft = "\uE76B";
        public const string ChevronRight = "\uE76C";
        public const string ChevronUp = "\uE70E";
        public const string ChevronDown = "\uE70D";
        /// <summary>
        /// First and Last are adjacent code points.
        /// </summary>
        public const string First = "\uE892";
        public const string Last = "\uE893";

        // Zoom
        public const string ZoomIn = "\uE8A3";
        public const string ZoomOut = "\uE71F";

        // UI
        public const string Moon = "\uE708";
        public const string Grid = "\uE80A";
        public const string Bookmark = "\uE8A4";
        public const string Comment = "\uE90A";
        public const string Info = "\uE946";
        /// <summary>
        /// Magic reuses this code point.
        /// </summary>
        public const string Sparkle = "\uE945";
        public const string Sidebar = "\uE8A0";
        public const string Lock = "\uE72E";
        public const string Unlock = "\uE785";
        public const string Shield = "\uEA18";
        public const string Eye = "\uE890";
        public const string EyeOff = "\uED1A";
        public const string Scan = "\uE8FE";
        public const string Export = "\uEDE1";
        public const string Compress = "\uE73F";
        /// <summary>
        /// Combine is the only code point here outside the U+E000 to U+EFFF block.
        /// </summary>
        public const string Combine = "\uF0E2";
        /// <summary>
        /// Create, Document and Insert all hold this code point.
        /// </summary>
        public const string Create = "\uE8A5";
        public const string Compare = "\uE8F9";
        public const string Book = "\uE82D";
        public const string Form = "\uE8A9";
        public const string Organize = "\uE8A1";
        public const string Document = "\uE8A5";
        public const string Folder = "\uE8B7";

        // Sidebar / Properties
        public const string Undo = "\uE7A7";
        public const string Redo = "\uE7A6";
        public const string Check = "\uE73E";
        public const string Speaker = "\uE767";
        public const string Stop = "\uE71A";
        public const string FullScreen = "\uE740";

        // Pages / Edit panel
        public const string Copy = "\uE8C8";
        public const string Split = "\uE8C6";
        public const string Number = "\uE8EF";
        public const string Drop = "\uEB42";
        public const string Header = "\uE8E9";
        public const string Calendar = "\uE787";
        public const string Duplicate = "\uE8C8"; // same glyph as Copy
        public const string Insert = "\uE8A5"; // same glyph as Document
        public const string Reverse = "\uE8CB";
        /// <summary>
        /// Extract, Page and Field all hold this code point, so panels that show any of them
        /// display the same icon.
        /// </summary>
        public const string Extract = "\uE7C3";
        public const string Warning = "\uE7BA";
        public const string More = "\uE712";
        public const string Trash = "\uE74D"; // alias for Delete (trash bin)
        public const string Magic = "\uE945"; // alias for Sparkle
        public const string Send = "\uE724";
        public const string Clear = "\uE894";
        public const string Cpu = "\uE950";
        public const string Dot = "\uEA3B";
        public const string Cross = "\uE711"; // same glyph as Close
        public const string Refresh = "\uE72C";
        public const string Download = "\uE896";
        public const string Squiggly = "\uE8DC"; // same glyph as Underline
        public const string Text = "\uE8D2";
        public const string Page = "\uE7C3";
        public const string Field = "\uE7C3";
    }
}
