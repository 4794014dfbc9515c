/*
 * Holds the decorated child at the size it had when a resize began and scales its rendering to
 * whatever size the panel is given, so the child is not re-laid out at every intermediate size.
 * BeginResize captures that size and wraps the child's transform, the layout overrides measure and
 * arrange the child at the held size and set the scale, and EndResize restores the transform and
 * normal layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace BroadcastMonitor.App;

internal sealed partial class AudioResizePresenter : Decorator
{
    private Transform? originalTransform;
    private ScaleTransform? resizeTransform;
    private Size heldSize;

    internal bool IsResizing => resizeTransform is not null;

    internal bool BeginResize()
    {
        // Refuses a second start or a child with no laid-out area, which keeps heldSize nonzero
        // for the scale division in ArrangeOverride.
        if (IsResizing || Child is not FrameworkElement child || child.ActualWidth <= 0 || child.ActualHeight <= 0)
            return false;
        heldSize = child.RenderSize;
        originalTransform = child.RenderTransform;
        resizeTransform = new ScaleTransform();
        // The existing transform stays first in the group so it still applies beneath the added
        // scale.
        child.RenderTransform = new TransformGroup { Children = { originalTransform, resizeTransform } };
        InvalidateMeasure();
        return true;
    }

    internal void EndResize()
    {
        if (!IsResizing)
            return;
        ((FrameworkElement)Child!).RenderTransform = originalTransform;
        originalTransform = null;
        resizeTransform = null;
        InvalidateMeasure();
    }

    protected override Size MeasureOverride(Size constraint)
    {
        if (!IsResizing)
            return base.MeasureOverride(constraint);
        Child!.Measure(heldSize);
        return new Size(
            double.IsFinite(constraint.Width) ? constraint.Width : heldSize.Width,
            double.IsFinite(constraint.Height) ? constraint.Height : heldSize.Height);
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (!IsResizing)
            return base.ArrangeOverride(arrangeSize);
        Child!.Arrange(new Rect(heldSize));
        // A child held at 200 by 100 and arranged into 300 by 150 gets a scale of 1.5 on both
        // axes.
        resizeTransform!.ScaleX = arrangeSize.Width / heldSize.Width;
        resizeTransform.ScaleY = arrangeSize.Height / heldSize.Height;
        return arrangeSize;
    }
}
