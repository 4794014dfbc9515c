using BroadcastMonitor.Core;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace BroadcastMonitor.Scopes;

internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope, IScopeResumeRequest, IScopeSelectionPause, IScopeControls
{
    private enum AlignmentDrag { Source, DrawArea, MoveArea, ResizeArea }
    private delegate ScopeFrame RenderComparisonSource(bool primary, VideoFrame frame, int width, int height, ScopeFrame other, bool guides, ComparisonCanvas canvas, ComparisonDisplay display);

    private void ApplySplitToggle(ToggleButton button, int index)
    {
        bool on = button.IsChecked.GetValueOrDefault();
        // ComparisonSplit is copied out, changed and written back whole, so the layout callback
        // and the next render only ever see a complete set of split flags.
        ComparisonSplit split = splitSettings;
        switch (index)
        {
            case 0: split.Horizontal = on; break;
            case 1: split.Vertical = on; break;
            case 2: split.SwapHorizontal = on; break;
            case 3: split.SwapVertical = on; break;
            case 4: split.FlipHorizontal = on; break;
            // Any index above 4 lands on FlipVertical, so toggles must be numbered 0 to 5 in this
            // order.
            default: split.FlipVertical = on; break;
        }
        splitSettings = split;
        UpdateSplitLayout?.Invoke();
        InvalidateRender();
    }

    private void SetAutoSelectCategory(int category, bool enabled)
    {
        // Category must be 0 to 31; a larger shift count wraps in C# and would toggle the wrong
        // bit.
        uint bit = 1u << category;
        autoSelectCategories = enabled ? autoSelectCategories | bit : autoSelectCategories & ~bit;
        if (autoSelectRegions != null)
            autoSelectFlipped.RemoveWhere(region => autoSelectRegions.CategoryOf(region) == category);
        RequestComparisonAutoPublication();
    }
}
