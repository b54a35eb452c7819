/*
 * Bundles four doubles into one immutable value with member-wise equality.
 */
namespace ZalleTor.Convert;

/// <summary>
/// Positional parameters become init-only properties, deconstructed in the same declared order.
/// </summary>
public readonly record struct PageRect(double L, double B, double R, double T);
