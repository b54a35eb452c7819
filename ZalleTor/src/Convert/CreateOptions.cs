/*
 * Holds settings for creating an image PDF, with defaults, and turns them into typesetting
 * options; the exception carries failures with an optional inner cause.
 */
namespace ZalleTor.Convert;

using System;
using ZalleTor.Pdf;

/// <summary>The create-image-PDF dialog's settings.</summary>
public sealed record CreateOptions
{
    public PaperSize Paper { get; init; } = PaperSize.A4;
    public ImageFit ImageFit { get; init; } = ImageFit.Fill;
    public bool MonospaceText { get; init; }
    public double FontSize { get; init; } = 11;
    public double Margin { get; init; } = 72;

    /// <summary>
    /// Starts from the paper's own defaults, then overrides font size and margin; plain input gets
    /// no paragraph spacing, otherwise 0.6.
    /// </summary>
    internal TypesetOptions Typeset(bool plain) =>
        TypesetOptions.For(Paper) with { FontSize = FontSize, Margin = Margin, ParagraphSpacing = plain ? 0 : 0.6 };
}

public class CreateException(string m, Exception? inner = null) : Exception(m, inner);
