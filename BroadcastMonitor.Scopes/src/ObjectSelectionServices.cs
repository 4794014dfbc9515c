/*
 * Holds the app-wide segmenter and the pause setting; the setter raises SegmenterChanged only when
 * a different reference is assigned, so assigning the same instance or null twice stays silent.
 */
using System;
using BroadcastMonitor.Segmentation;

namespace BroadcastMonitor.Scopes;

/// <summary>Whole-app Object Selection controls from the shared settings page.</summary>
public static class ObjectSelectionServices
{
    /// <summary>
    /// Marked volatile, so reads on other threads see the latest assignment.
    /// </summary>
    static volatile IObjectSegmenter segmenter;
    internal static event Action? SegmenterChanged;
    public static IObjectSegmenter? Segmenter
    {
        get => segmenter;
        set
        {
            if (ReferenceEquals(segmenter, value)) return;
            segmenter = value;
            SegmenterChanged?.Invoke();
        }
    }
    public static bool PauseOnSelection { get; set; } = true;
}
