/*
 * Sizes its single child to the largest box of the width-to-height AspectRatio that fits after
 * ContentInsets are reserved, then centers it. Both properties affect measure, so changing either
 * reruns layout. The validation callback rejects NaN, infinite and negative ratios. A ratio of 0
 * means the child fills the available space.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace BroadcastMonitor.App;

public sealed class AspectRatioDecorator : Decorator
{
    public static readonly DependencyProperty AspectRatioProperty = DependencyProperty.Register(
        nameof(AspectRatio),
        typeof(double),
        typeof(AspectRatioDecorator),
        new FrameworkPropertyMetadata(16d / 9d, FrameworkPropertyMetadataOptions.AffectsMeasure),
        value => value is double ratio && double.IsFinite(ratio) && ratio >= 0);

    public static readonly DependencyProperty ContentInsetsProperty = DependencyProperty.Register(
        nameof(ContentInsets),
        typeof(Thickness),
        typeof(AspectRatioDecorator),
        new FrameworkPropertyMetadata(default(Thickness), FrameworkPropertyMetadataOptions.AffectsMeasure));

    public double AspectRatio
    {
        get => (double)GetValue(AspectRatioProperty);
        set => SetValue(AspectRatioProperty, value);
    }

    public Thickness ContentInsets
    {
        get => (Thickness)GetValue(ContentInsetsProperty);
        set => SetValue(ContentInsetsProperty, value);
    }

    /// <summary>
    /// For example, a 1000x600 area with insets of 10 on each side leaves 980x580. At 16/9 the
    /// width of 980 gives a height of 551.25, so the result is 1000x571.25.
    /// </summary>
    private Size FitContent(Size available)
    {
        double horizontal = ContentInsets.Left + ContentInsets.Right;
        double vertical = ContentInsets.Top + ContentInsets.Bottom;
        Size fitted = Fit(new Size(Math.Max(0, available.Width - horizontal), Math.Max(0, available.Height - vertical)), AspectRatio);
        return new Size(fitted.Width + horizontal, fitted.Height + vertical);
    }

    protected override Size MeasureOverride(Size constraint)
    {
        // With no child the decorator asks for no space.
        if (Child == null)
            return default;
        Size size = FitContent(constraint);
        Child.Measure(size);
        return size;
    }

    protected override Size ArrangeOverride(Size arrangeSize)
    {
        if (Child == null)
            return arrangeSize;
        Size size = FitContent(arrangeSize);
        // The child is centered in the leftover space, but the decorator still reports the full
        // size, so it fills its slot.
        Child.Arrange(new Rect((arrangeSize.Width - size.Width) / 2, (arrangeSize.Height - size.Height) / 2, size.Width, size.Height));
        return arrangeSize;
    }

    private static Size Fit(Size available, double ratio)
    {
        // With no ratio the available size is used as is, and an unbounded side falls back to 640
        // wide or 360 high.
        if (ratio == 0)
            return new Size(double.IsFinite(available.Width) ? available.Width : 640, double.IsFinite(available.Height) ? available.Height : 360);
        bool finiteWidth = double.IsFinite(available.Width);
        bool finiteHeight = double.IsFinite(available.Height);
        // When both sides are unbounded, as inside a scroll viewer, a fixed 640x360 is used.
        if (!finiteWidth && !finiteHeight)
            return new Size(640, 360);
        // With only one side bounded, the other side is derived from the ratio.
        if (!finiteWidth)
            return new Size(available.Height * ratio, available.Height);
        if (!finiteHeight)
            return new Size(available.Width, available.Width / ratio);
        double width = available.Width;
        double height = width / ratio;
        // When filling the width is too tall, the height limits the box instead, so 1000x400 at
        // 16/9 gives 711.1x400.
        if (height > available.Height)
        {
            height = available.Height;
            width = height * ratio;
        }
        return new Size(Math.Max(0, width), Math.Max(0, height));
    }
}
