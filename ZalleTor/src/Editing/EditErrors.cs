namespace ZalleTor.Editing;

/// <summary>
/// Why a save could not be written.
/// </summary>
public enum EditErrorKind
{
    /// <summary>
    /// Kinds are matched by name when no message is given, since the exception text falls back to
    /// the kind.
    /// </summary>
    Open,
    Format,
    Download,
    Pick,
    Install,
    Cancelled,
    Unreadable,
    NoTextFound,
    TextStillPresent,
    WouldRemoveOtherText,
}

/// <summary>
/// A failed write or open, carrying its kind and message.
/// </summary>
public sealed class EditException(EditErrorKind kind, string? message = null)
    : Exception(message ?? kind.ToString())
{
    /// <summary>
    /// Lets callers branch on the failure, such as treating Cancelled differently from real errors.
    /// </summary>
    public EditErrorKind Kind { get; } = kind;
}
