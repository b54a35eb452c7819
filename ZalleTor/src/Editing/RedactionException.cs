using System;

namespace ZalleTor.Editing;

/// <summary>
/// Thrown when the apply step fails (a region looked redactable but
/// couldn't be mutated) — surfaced verbatim so the user sees *why*, never
/// a silently half-scrubbed file.
/// </summary>
public sealed class RedactionException : Exception
{
    /// <summary>
    /// The message is kept as given, since it is shown to the user unchanged.
    /// </summary>
    public RedactionException(string m) : base(m) { }
}
