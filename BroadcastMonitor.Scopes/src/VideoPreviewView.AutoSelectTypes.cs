/*
 * Holds the auto-select state records for the video preview view and a control that draws the
 * current auto-selection overlay on top of the picture. The control reads the view's displayed
 * selection, its image bounds, crop and column count. It draws the overlay once per picture
 * column, scaled so it lines up with the cropped, zoomed image.
 */
using System.Windows;
using System.Windows.Media.Imaging;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
    #region Auto-Select State
    private sealed partial record AutoSelectOptions
    {
        internal bool ColorOnly => Color && !Filter;
    }

    private sealed record AutoSelectAnalysis(AutoSelectOptions Options, PictureRegionHistory History, PictureSubjectTracker Tracker);
    private sealed record AutoSelectPresentation(long Identity, AutoSelectOptions Options, BitmapSource Overlay, PictureExposedSkin.Regions Regions, PictureAutoSelectFreshness? Freshness = null)
    {
        internal string? Error => Regions.Error;
    }

    private sealed class AutoSelectSurface(VideoPreviewView view) : FrameworkElement
    {
        protected override void OnRender(System.Windows.Media.DrawingContext dc)
        {
            // Nothing is drawn until a selection with an overlay is displayed.
            BitmapSource? overlay = view.displayedAutoSelection?.Overlay;
            if (overlay is null)
            {
                return;
            }
            System.Windows.Rect bounds = view.PictureImageBounds();
            System.Windows.Rect crop = view.PresentationViewport.Crop;
            // An empty image area leaves nothing to draw into, so rendering stops before the
            // column split and crop scaling.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }
            // Translate presenter-local image bounds into this overlay control's coordinate
            // space, then clip to the image area so the overlay never bleeds outside it.
            System.Windows.Point origin = view.presenter.TranslatePoint(default, this);
            bounds.Offset(origin.X, origin.Y);
            var columns = view.PictureColumns;
            // Each column gets an equal share of the width. For example, 1200 wide with 2 columns
            // gives two 600-wide tiles, each drawing the same overlay.
            bounds.Width /= columns;
            for (var column = 0; column < columns; column++)
            {
                dc.PushClip(new System.Windows.Media.RectangleGeometry(bounds));
                // The overlay is scaled up by one over the crop size and shifted back by the crop
                // origin, so only the cropped part fills the tile. For example, crop X 0.25 and
                // width 0.5 on a 600 tile draws the image 1200 wide, starting 300 to the left.
                dc.DrawImage(overlay, new System.Windows.Rect(
                    bounds.X - crop.X / crop.Width * bounds.Width,
                    bounds.Y - crop.Y / crop.Height * bounds.Height,
                    bounds.Width / crop.Width,
                    bounds.Height / crop.Height));
                // Popping the clip before the offset keeps each column's clip from stacking onto
                // the next one.
                dc.Pop();
                bounds.Offset(bounds.Width, 0);
            }
        }
    }
    #endregion

    private sealed record Inspection(VideoChannelView? Channel = null, bool Monochrome = false, bool Invert = false, int Tone = 0, RgbChannels Channels = RgbChannels.None);

    private sealed record ChannelOption(VideoChannelView Value, string Name)
    {
        /// <summary>
        /// Returning Name means anything that shows this option through ToString displays its label
        /// instead of the record's default member listing.
        /// </summary>
        public override string ToString()
        {
            return Name;
        }
    }

    private sealed record CurveHighlight(LutCurveKind Kind, float Target, LutGlobalGrade Global, CubeLut OriginalLut, LutBuilderGrade Adjustments);
}
