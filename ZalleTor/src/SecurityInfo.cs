using ZalleTor.Pdf;

namespace ZalleTor;

/// The encryption state of an opened document: was it encrypted, was it opened with the owner password,
/// its permissions, the security handler revision and the passwords used.
public sealed record SecurityInfo(bool WasEncrypted, bool OpenedAsOwner, Permissions Permissions, int Revision, string? UserPassword, string? OwnerPassword)
{
    /// Use is restricted only when the document was encrypted, not opened as owner, and its permissions are limited.
    public bool Restricted => WasEncrypted && !OpenedAsOwner && !Permissions.IsUnrestricted;

    /// Set when the open password is not known.
    public bool OpenPasswordUnknown { get; init; }

    /// The state of a document without encryption.
    public static readonly SecurityInfo None = new(false, true, Permissions.All, 0, null, null);
}
