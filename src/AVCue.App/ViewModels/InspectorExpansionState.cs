/*
 * Holds app-wide inspector section expansion flags; both start collapsed and Reset collapses them
 * again.
 */
namespace AVCue.App.ViewModels;

internal static class InspectorExpansionState
{
    public static bool TransitionsExpanded { get; set; }

    public static bool RoutingExpanded { get; set; }

    public static void Reset()
    {
        TransitionsExpanded = false;
        RoutingExpanded = false;
    }
}
