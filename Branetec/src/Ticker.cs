using System.Runtime.CompilerServices;
using System.Windows;

namespace Branetec;

/// <summary>Light refreshers for parts that follow state without a rebuild. Every Notify ends with
/// Tick; an element's refreshers live as long as the element and run while it is on screen.</summary>
public static class Ticker
{
    // Weak keys: a panel that was rebuilt away takes its refreshers with it.
    static readonly ConditionalWeakTable<FrameworkElement, List<Action>> refreshers = new();

    public static void Every(FrameworkElement owner, Action refresh) => refreshers.GetOrCreateValue(owner).Add(refresh);

    public static void Tick()
    {
        foreach (var (owner, list) in refreshers.ToList())
        {
            if (!owner.IsLoaded) continue;
            foreach (var refresh in list.ToList()) refresh();
        }
    }
}
