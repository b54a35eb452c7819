/*
 * Turns the /P integer into named flags, all true by default so a new instance grants everything.
 * FromBits tests single bits; form filling and assembly also follow the commenting and editing
 * bits.
 */
namespace ZalleTor.Pdf;

/// <summary>Document permissions granted by the /P entry of the encrypt dictionary.</summary>
public sealed record Permissions
{
    public bool Printing { get; init; } = true;
    public bool HighQualityPrinting { get; init; } = true;
    public bool Copying { get; init; } = true;
    public bool Editing { get; init; } = true;
    public bool Assembly { get; init; } = true;
    public bool Commenting { get; init; } = true;
    public bool FormFilling { get; init; } = true;
    public bool Accessibility { get; init; } = true;

    /// <summary>
    /// With p = 4 only bit 2 is set, so only Printing is true.
    /// </summary>
    public static Permissions FromBits(int p) => new()
    {
        Printing = (p & 1 << 2) != 0,
        HighQualityPrinting = (p & 1 << 11) != 0,
        Editing = (p & 1 << 3) != 0,
        Copying = (p & 1 << 4) != 0,
        Commenting = (p & 1 << 5) != 0,
        FormFilling = (p & 1 << 8) != 0 || (p & 1 << 5) != 0,
        Accessibility = (p & 1 << 9) != 0,
        Assembly = (p & 1 << 10) != 0 || (p & 1 << 3) != 0
    };

    /// <summary>
    /// Record equality compares all eight flags with All.
    /// </summary>
    public bool IsUnrestricted => this == All;

    public static readonly Permissions All = new();
}
