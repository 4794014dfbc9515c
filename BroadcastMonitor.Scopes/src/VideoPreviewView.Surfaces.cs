/*
 * Nested drawing surfaces and small state records for the preview view. Each surface keeps a
 * reference to its owning view and, when rendered, reads the current picture bounds, the crop
 * rectangle and the column count from it. It splits the bounds into equal-width columns and
 * repeats its drawing once per column. The zebra surface paints a patterned brush through a bitmap
 * opacity mask. The other two map face rectangles or an overlay image through the crop into each
 * column.
 */
using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.Intrinsics;
using System.Runtime.Intrinsics.X86;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Threading;

using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView
{
    private sealed class CurveHighlightSurface : FrameworkElement
    {
        private VideoPreviewView view;
        private readonly DrawingBrush zebra;
        /// <summary>
        /// -1 means no phase has been recorded yet. RefreshPhase compares against it to skip
        /// redraws when the phase has not changed.
        /// </summary>
        private int lastPhase = -1;
        private readonly ImageBrush maskBrush;

        public CurveHighlightSurface(VideoPreviewView view)
        {
            this.view = view;
            zebra = PictureZebraPattern.CreateHighlightBrush();
            maskBrush = new ImageBrush { Stretch = Stretch.Fill };
        }

        /// <summary>
        /// A missing metadata timestamp counts as zero. Nothing is invalidated without a mask,
        /// because OnRender would draw nothing anyway.
        /// </summary>
        internal void RefreshPhase()
        {
            var phase = PictureZebraPattern.Phase(view.PresentedMetadata?.Timestamp ?? TimeSpan.Zero);
            if (Mask is null || phase == lastPhase)
                return;

            lastPhase = phase;
            InvalidateVisual();
        }

        internal BitmapSource? Mask => maskBrush.ImageSource as BitmapSource;

        /// <summary>
        /// Passing null turns the highlight off, since OnRender returns early when Mask is null.
        /// </summary>
        internal void SetMask(BitmapSource? value)
        {
            maskBrush.ImageSource = value;
            InvalidateVisual();
        }

        protected override void OnRender(DrawingContext drawing)
        {
            if (Mask is null)
                return;
            // The using declaration disposes the acquired frame when OnRender returns, including
            // on the early exits below.
            using var frame = view.AcquirePresentedFrame();
            if (frame is null)
                return;

            var phase = PictureZebraPattern.Phase(frame.Timestamp);
            var bounds = view.OverlayImageBounds(this);
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;
            // Setting the Viewbox to the crop makes the mask show the same region of the frame
            // that the picture shows.
            maskBrush.Viewbox = view.PresentationViewport.Crop;
            var columns = view.PictureColumns;
            // Each column gets an equal share of the width. For example, 1200 wide with 2 columns
            // gives 600 per column, and column 1 is then translated by 600.
            bounds.Width /= columns;
            // The brush is positioned once, against the first column's bounds. Each column then
            // reuses it through its own translation.
            PictureZebraPattern.PositionHighlightBrush(
                zebra,
                bounds,
                view.PresentationViewport.Crop,
                frame.Width,
                frame.Height,
                phase);
            for (var column = 0; column < columns; column++)
            {
                drawing.PushTransform(new TranslateTransform(column * bounds.Width, 0));
                // Pushes are undone in reverse order: the first Pop removes the mask, the second
                // the translation.
                drawing.PushOpacityMask(maskBrush);
                drawing.DrawRectangle(zebra, null, bounds);
                drawing.Pop();
                drawing.Pop();
            }
        }
    }

    private sealed class FacesSurface : FrameworkElement
    {
        private VideoPreviewView view;

        public FacesSurface(VideoPreviewView view)
        {
            this.view = view;
        }

        protected override void OnRender(DrawingContext drawing)
        {
            if (!view.FacesOverlayEnabled)
                return;
            var bounds = view.PictureImageBounds();
            var crop = view.PresentationViewport.Crop;
            if (bounds.Width <= 0 || bounds.Height <= 0)
                return;
            // PictureImageBounds is relative to the presenter, so it is shifted into this
            // surface's coordinates.
            var picture = view.presenter.TranslatePoint(new Point(), this);
            bounds.Offset(picture.X, picture.Y);
            var columns = view.PictureColumns;
            bounds.Width /= columns;
            for (var column = 0; column < columns; column++)
            {
                drawing.PushClip(new RectangleGeometry(bounds));
                foreach (var face in view.DetectedFaceAreas)
                {
                    // Face rectangles share the crop's units. With crop X 0.25 and width 0.5, a
                    // face at X 0.5 lands halfway across the column: (0.5 − 0.25) / 0.5 = 0.5.
                    var area = new Rect(
                        bounds.X + (face.X - crop.X) / crop.Width * bounds.Width,
                        bounds.Y + (face.Y - crop.Y) / crop.Height * bounds.Height,
                        face.Width / crop.Width * bounds.Width,
                        face.Height / crop.Height * bounds.Height);
                    var center = new Point(area.X + area.Width / 2, area.Y + area.Height / 2);
                    // The outline pen is drawn first and the line pen on top, with identical
                    // geometry.
                    drawing.DrawEllipse(null, ScopeDrawingResources.FaceOutline, center,
                        area.Width / 2, area.Height / 2);
                    drawing.DrawEllipse(null, ScopeDrawingResources.FaceLine, center,
                        area.Width / 2, area.Height / 2);
                }
                drawing.Pop();
                // Steps to the next column. The clip is popped first, so each column is clipped
                // independently.
                bounds.Offset(bounds.Width, 0);
            }
        }
    }

    private sealed record GradeComparison(
        bool Before,
        ComparisonSplit Split,
        Rect Crop,
        bool SideBySide = false)
    {
        /// <summary>
        /// A split in either direction counts. UsesBoth also holds for side-by-side display without
        /// any split.
        /// </summary>
        internal bool IsSplit => Split.Horizontal || Split.Vertical;
        internal bool UsesBoth => IsSplit || SideBySide;
    }

    private sealed class RememberedLut
    {
        /// <summary>
        /// A mutable holder, so every reference to the same instance sees a reassigned Effective.
        /// </summary>
        internal CubeLut? Effective;
    }

    /// <summary>
    /// Record equality compares all members, so requests differing only in Identity or SeekVersion
    /// are unequal.
    /// </summary>
    private sealed record PausedAccessoryRequest(
        SharedFrameSource Source,
        AutoSelectOptions Options,
        IVideoPlayback? Playback,
        bool Local,
        long Identity,
        long SeekVersion);

    private sealed class SelectionSurface : FrameworkElement
    {
        private VideoPreviewView view;

        public SelectionSurface(VideoPreviewView view)
        {
            this.view = view;
        }

        protected override void OnRender(DrawingContext dc)
        {
            // IsChecked is nullable, so an indeterminate toggle also suppresses drawing.
            if (view.objectOverlay is null
                || view.objectOverlayToggle.IsChecked != true)
                return;

            var area = view.PictureImageBounds();
            var crop = view.PresentationViewport.Crop;
            var picture = view.presenter.TranslatePoint(new Point(), this);
            area.Offset(picture.X, picture.Y);
            var columns = view.PictureColumns;
            area.Width /= columns;
            for (var column = 0; column < columns; column++)
            {
                dc.PushClip(new RectangleGeometry(area));
                // The image is enlarged by 1/crop size so that the crop fills the column. For
                // example, with crop X 0.25, width 0.5 and a column 400 wide, the image is 800
                // wide and starts 200 to the left.
                dc.DrawImage(
                    view.objectOverlay,
                    new Rect(
                        area.X - (crop.X / crop.Width) * area.Width,
                        area.Y - (crop.Y / crop.Height) * area.Height,
                        area.Width / crop.Width,
                        area.Height / crop.Height));
                dc.Pop();
                area.Offset(area.Width, 0);
            }
        }
    }
}
