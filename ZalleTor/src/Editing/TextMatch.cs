using System.Collections.Generic;

namespace ZalleTor.Editing;

/// <summary>
/// A single <c>FindText</c> hit — the 0-based page it was found on and
/// the on-page rectangles (one per line of the matched run; >1 only when
/// a match wraps across lines).
/// </summary>
public sealed record TextMatch(int Page, IReadOnlyList<PageRect> Rects);
