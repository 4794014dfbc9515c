/*
 * Manages the preview's picture tools and the overlays drawn on top of the picture. Tool buttons,
 * CyclePictureTool and the temporary-pan switch all go through SetPictureTool or
 * RefreshPictureTools. These replace an unavailable tool with Pan, then update button state,
 * option panels, cursor and tooltip to match the effective tool. Skin zebra settings are saved as
 * a string dictionary in invariant culture and read back with validation and clamping. GPU
 * presentation adds a skin-guide analysis step, inside a shared render slot, only when a guide or
 * overlay is needed. Two nested elements draw the alignment guides and the analysis region in the
 * image's on-screen rectangle.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using BroadcastMonitor.Core;
using NAudio.Wave;
using BroadcastMonitor;
using Rectangle = System.Drawing.Rectangle;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget,
    IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope,
    IPlaybackScope, IScopeResumeRequest,
    IScopeToolbarActions, IPictureTools
{
    private sealed partial record AutoSelectOptions(bool Enabled, ulong Categories, bool Filter, bool Color,
        bool RefineEdges, bool SubjectDetail, bool Stabilize, AutoSelectExperiment? Model = null,
        bool PausedSapiens = false);

    /// <summary>
    /// Returns the skin zebra state as string pairs. The fixed "HSV" entry under skinHueModel lets
    /// RestoreSkinZebraSettings tell these hue values apart from saved hue bounds that lack the
    /// marker.
    /// </summary>
    private Dictionary<string, string> CaptureSkinZebraSettings()
    {
        var result = new Dictionary<string, string>
        {
            ["skinHueModel"] = "HSV",
            ["skinZebra"] = skinZebra.ToString(),
            ["skinLuminosityEnabled"] = skinRanges.LuminosityEnabled.ToString(),
            ["skinDisplayMode"] = skinRanges.Display.ToString()
        };
        result["skinGuideMode"] = skinGuideMode.ToString();
        foreach ((string name, Slider slider) in skinSliders)
        {
            // Uses the "R" round-trip format with invariant culture so the value parses back
            // exactly under any locale; for example 0.1 stays "0.1" instead of becoming "0,1"
            // under a comma-decimal culture.
            result[name] = slider.Value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
        }
        return result;
    }

    /// <summary>
    /// Applies a key only when it is present and parses to a valid value. A missing or malformed
    /// entry leaves that control's current value unchanged. Results are written into the selectors,
    /// sliders and toggles, not straight into fields.
    /// </summary>
    private void RestoreSkinZebraSettings(IReadOnlyDictionary<string, string> settings)
    {
        // Enum.TryParse also accepts numeric text such as "42", so Enum.IsDefined is needed to
        // reject numbers that have no named member.
        if (settings.TryGetValue("skinGuideMode", out var guideText) &&
            Enum.TryParse(guideText, out PictureSkinGuideMode guideMode) &&
            Enum.IsDefined(guideMode))
        {
            // The Free edition is always set to WholePicture, whatever mode was saved. The
            // selector index is assumed to equal the enum value.
            skinGuideSelector.SelectedIndex = (int)(edition == ProductEdition.Free
                ? PictureSkinGuideMode.WholePicture : guideMode);
        }
        else if (settings.TryGetValue("skinFaceGuided", out var oldGuideText) &&
            bool.TryParse(oldGuideText, out bool oldGuide))
        {
            // Reached only when skinGuideMode is missing or invalid and the boolean skinFaceGuided
            // key parses. true maps to FaceGuided outside the Free edition; every other case maps
            // to WholePicture.
            skinGuideSelector.SelectedIndex = edition != ProductEdition.Free && oldGuide
                ? (int)PictureSkinGuideMode.FaceGuided : (int)PictureSkinGuideMode.WholePicture;
        }
        if (settings.TryGetValue("skinDisplayMode", out var displayText) &&
            Enum.TryParse(displayText, out PictureSkinDisplay display) &&
            Enum.IsDefined(display))
        {
            skinDisplaySelector.SelectedIndex = (int)display;
        }

        // Hue bounds saved without skinHueModel == "HSV" are not loaded; the two hue sliders are
        // reset to the defaults instead. Example: {skinHueLow:"10"} alone gives true, while the
        // same entry with skinHueModel "HSV" gives false and 10 is loaded.
        bool legacyHueRange = (settings.ContainsKey("skinHueLow") || settings.ContainsKey("skinHueHigh")) &&
                              !(settings.TryGetValue("skinHueModel", out var hueModel) && hueModel == "HSV");
        if (legacyHueRange)
        {
            skinSliders["skinHueLow"].Value = PictureSkinZebra.Default.HueLow;
            skinSliders["skinHueHigh"].Value = PictureSkinZebra.Default.HueHigh;
        }
        foreach ((string name, Slider slider) in skinSliders)
        {
            // In that case every slider whose name starts with skinHue is skipped, so the loop
            // does not overwrite the defaults just set.
            if (legacyHueRange && name.StartsWith("skinHue", StringComparison.Ordinal)) continue;
            if (settings.TryGetValue(name, out var text) &&
                double.TryParse(text, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out double value) && double.IsFinite(value))
            {
                // NaN and infinities are rejected and other values are clamped to the slider's
                // range; a saved 150 on a slider with Maximum 100 becomes 100.
                slider.Value = Math.Clamp(value, slider.Minimum, slider.Maximum);
            }
        }
        if (settings.TryGetValue("skinLuminosityEnabled", out var luminosityText) &&
            bool.TryParse(luminosityText, out bool luminosityEnabled))
        {
            skinLuminosityToggle.IsChecked = luminosityEnabled;
        }
        if (settings.TryGetValue("skinZebra", out var enabled) && bool.TryParse(enabled, out bool on))
        {
            skinZebraToggle.IsChecked = on;
        }
    }

    /// <summary>
    /// Presents directly when neither a skin guide nor an inline auto-select overlay is needed.
    /// Otherwise it computes the guide on the thread pool inside a render slot and presents only if
    /// the frame is still current. It returns false when the frame has been superseded.
    /// </summary>
    protected override async ValueTask<bool> TryPresentGpuAsync(VideoFrame frame, GpuBitmapPresenter target,
        Func<bool> isCurrent)
    {
        bool guided = UsesSkinGuide;
        if (!guided && !NeedsInlineAutoSelectOverlay(frame, autoSelect))
        {
            return TryPresentGpu(frame, target);
        }
        // When only the auto-select overlay is needed, the guide is computed in WholePicture mode.
        PictureSkinGuideMode mode = guided ? skinGuideMode : PictureSkinGuideMode.WholePicture;
        // Mode and model are read on the calling thread before any await, so the background work
        // uses the values in effect when presentation began.
        AutoSelectExperiment model = SkinModel;
        using var slot = await AnalysisRenderSlots.EnterAsync();
        // Checked after waiting for the slot, so a frame superseded while queued is dropped
        // without running the analysis.
        if (!isCurrent()) return false;
        var guide = await Task.Run(() =>
        {
            PrepareAutoSelectOverlay(frame);
            return PictureSkinGuide.For(frame, mode, model);
        });
        // Checked again because a newer frame can arrive while the background analysis runs.
        return isCurrent() && TryPresentGpu(frame, target, guide);
    }

    /// <summary>
    /// Returns the settings unchanged when no guide was computed; otherwise returns a copy with
    /// Guide set.
    /// </summary>
    private static PictureSkinZebra WithSkinGuide(PictureSkinZebra settings, PictureSkinGuide? guide) =>
        guide is null ? settings : settings with { Guide = guide };

    /// <summary>
    /// Object selection needs both edition permission and a loaded segmenter; if either is missing,
    /// SetPictureTool falls back to Pan and the button is disabled.
    /// </summary>
    private bool ObjectSelectionAvailable =>
        EditionPolicy.AllowsObjectSelection(edition) && objectSegmenter is not null;

    internal PictureTool ActivePictureTool { get; private set; } = PictureTool.Pan;

    /// <summary>
    /// Temporary pan overrides the chosen tool without replacing it, so ActivePictureTool applies
    /// again when the pan is released.
    /// </summary>
    internal PictureTool EffectivePictureTool =>
        temporaryPicturePan ? PictureTool.Pan : ActivePictureTool;

    /// <summary>
    /// Panning stays off while white balance is being picked or picture interaction is blocked,
    /// even with Pan selected.
    /// </summary>
    protected override bool PicturePanToolActive =>
        !pickingWhiteBalance && EffectivePictureTool == PictureTool.Pan && !PictureInteractionBlocked;

    /// <summary>
    /// White balance picking and reference interaction force a crosshair. Area of Interest takes
    /// its cursor from the current mouse position over the presenter. None and any other value fall
    /// back to the arrow.
    /// </summary>
    protected override System.Windows.Input.Cursor PictureToolCursor =>
        pickingWhiteBalance || PictureReferenceInteractionActive ? Cursors.Cross :
        EffectivePictureTool switch
        {
            PictureTool.Pan => Cursors.Hand,
            PictureTool.PixelInspector => Cursors.Cross,
            PictureTool.ObjectSelection => Cursors.Cross,
            PictureTool.AreaOfInterest => AnalysisRegionCursor(Mouse.GetPosition(presenter)),
            _ => Cursors.Arrow
        };

    /// <summary>
    /// Builds the Tools options section: a row of tool buttons, followed by the object-selection
    /// and Area of Interest panels. Both panels start collapsed until RefreshPictureTools shows the
    /// one for the effective tool.
    /// </summary>
    private void InitializePictureTools()
    {
        var tools = new WrapPanel();
        AddPictureTool(PictureTool.None, NoLut, "tool-selection-small", "No picture drag tool.");
        AddPictureTool(PictureTool.Pan, "Pan", "tool-move-small", "Drag a zoomed picture to pan; double-click to fit.");
        AddPictureTool(PictureTool.PixelInspector, "Pixel Inspector", "tool-color-sampler-small",
            "Inspect source pixels and highlight them in matching scopes. Click to pin; click again to release.");
        AddPictureTool(PictureTool.AreaOfInterest, "Area of Interest", "tool-select-rectangle-small",
            EditionPolicy.AllowsAnalysisRegion(edition)
                ? "Drag to select the analysis area, drag inside to move, or click outside to clear. Native YCbCr aligns to two-pixel chroma pairs."
                : "Area of Interest requires Professional edition.");
        var alignmentPanel = new StackPanel();
        alignmentPanel.Children.Add(tools);
        // Added after the row is placed in the panel, but it still goes into the same tools row.
        // Its empty tooltip is filled in later by RefreshPictureTools.
        AddPictureTool(PictureTool.ObjectSelection, "Object Selection", "tool-selection-small", "");
        // Lets the tooltip appear while the button is disabled, so the user can read why Object
        // Selection is unavailable.
        ToolTipService.SetShowOnDisabled(pictureToolButtons[PictureTool.ObjectSelection], true);
        objectSelectionControls = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        AddObjectSelectionControls(objectSelectionControls);
        alignmentPanel.Children.Add(objectSelectionControls);
        analysisRegionControls = new StackPanel { Visibility = System.Windows.Visibility.Collapsed };
        alignmentPanel.Children.Add(analysisRegionControls);
        analysisRegionControls.Children.Add(new TextBlock
        { Text = "Area of Interest display", Margin = new Thickness(3, 8, 3, 3) });
        // Both Area of Interest selectors start at the first enum value and are disabled when the
        // edition does not allow an analysis region.
        analysisRegionDisplaySelector = new ComboBox
        {
            ItemsSource = Enum.GetValues<AnalysisRegionDisplayMode>(), SelectedIndex = 0, Margin = new Thickness(3),
            IsEnabled = EditionPolicy.AllowsAnalysisRegion(edition)
        };
        AutomationProperties.SetName(analysisRegionDisplaySelector, "Area of Interest display");
        // Stores the chosen mode, passes it to the current source if there is one, and redraws;
        // with no source, only the field changes.
        analysisRegionDisplaySelector.SelectionChanged += delegate
        {
            analysisRegionDisplayMode = (AnalysisRegionDisplayMode)analysisRegionDisplaySelector.SelectedItem;
            source?.SetAnalysisRegionDisplay(analysisRegionDisplayMode);
            InvalidateRender();
        };
        analysisRegionControls.Children.Add(analysisRegionDisplaySelector);
        analysisRegionControls.Children.Add(new TextBlock
        { Text = "Area of Interest shape", Margin = new Thickness(3, 8, 3, 3) });
        analysisRegionShapeSelector = new ComboBox
        {
            ItemsSource = Enum.GetValues<AnalysisRegionShape>(), SelectedIndex = 0, Margin = new Thickness(3),
            IsEnabled = EditionPolicy.AllowsAnalysisRegion(edition),
            ToolTip = "Ellipse uses Highlight display to mark selected samples in full-frame scopes. Rectangle also supports Crop."
        };
        AutomationProperties.SetName(analysisRegionShapeSelector, "Area of Interest shape");
        // Works like the display selector: keeps the shape in a field, forwards it to any source,
        // and redraws.
        analysisRegionShapeSelector.SelectionChanged += delegate
        {
            analysisRegionShape = (AnalysisRegionShape)analysisRegionShapeSelector.SelectedItem;
            source?.SetAnalysisRegionShape(analysisRegionShape);
            InvalidateRender();
        };
        analysisRegionControls.Children.Add(analysisRegionShapeSelector);
        options.Children.Add(ScopeOptionsLayout.Section("Tools", alignmentPanel));

        // One button per tool in the tools row; the buttons share a group, so choosing one makes
        // it the active tool.
        void AddPictureTool(PictureTool tool, string name, string icon, string tooltip)
        {
            var image = new Image { Width = 18, Height = 18 };
            image.SetResourceReference(Image.SourceProperty, icon);
            // The shared group name makes WPF uncheck the other buttons. The handler is on Click,
            // not Checked, so when RefreshPictureTools sets IsChecked in code it does not call
            // SetPictureTool again.
            var button = new System.Windows.Controls.RadioButton { GroupName = pictureToolGroup, Content = image, Width = 32, Height = 32,
                Padding = new Thickness(6), Margin = new Thickness(2), ToolTip = string.IsNullOrEmpty(tooltip) ? null : tooltip };
            button.SetResourceReference(StyleProperty, "ToolbarToggleButtonStyle");
            AutomationProperties.SetName(button, name);
            button.Click += (_, _) => SetPictureTool(tool);
            // Stored by tool so RefreshPictureTools can update each button's checked state,
            // enabled state and tooltip.
            pictureToolButtons[tool] = button;
            tools.Children.Add(button);
        }
    }

    /// <summary>
    /// Walks the enum order after the active tool, wrapping around, and picks the first usable
    /// tool. With four values and the active tool at index 3, step 1 tries index 0. Tools other
    /// than Object Selection and Area of Interest always pass the check, so the loop always ends by
    /// selecting a tool.
    /// </summary>
    public void CyclePictureTool()
    {
        var tools = Enum.GetValues<PictureTool>();
        int index = Array.IndexOf(tools, ActivePictureTool);
        for (int step = 1; step <= tools.Length; step++)
        {
            var tool = tools[(index + step) % tools.Length];
            if ((tool != PictureTool.ObjectSelection || ObjectSelectionAvailable) &&
                (tool != PictureTool.AreaOfInterest || (EditionPolicy.AllowsAnalysisRegion(edition) &&
                 !PictureReferenceInteractionActive)))
            {
                SetPictureTool(tool);
                return;
            }
        }
    }

    /// <summary>
    /// Ends any object stroke, region drag and pan in progress before switching, so a gesture
    /// started under one tool does not continue under another. Repeat calls with the same state
    /// return without doing anything.
    /// </summary>
    public void SetTemporaryPicturePan(bool enabled)
    {
        if (temporaryPicturePan == enabled) return;
        EndObjectStroke(false);
        EndRegionDrag();
        EndPicturePan();
        temporaryPicturePan = enabled;
        // The inspector follows the effective tool, so temporary pan suspends pixel inspection and
        // releasing the pan restores it.
        PointInspectorEnabled = EffectivePictureTool == PictureTool.PixelInspector;
        RefreshPictureTools();
    }

    /// <summary>
    /// Undefined values throw. Object Selection or Area of Interest becomes Pan when unavailable,
    /// before any state changes.
    /// </summary>
    internal void SetPictureTool(PictureTool tool)
    {
        if (!Enum.IsDefined(tool)) throw new ArgumentOutOfRangeException(nameof(tool));
        EndObjectStroke(false);
        if (tool == PictureTool.ObjectSelection && !ObjectSelectionAvailable)
            tool = PictureTool.Pan;
        if (tool == PictureTool.AreaOfInterest && !EditionPolicy.AllowsAnalysisRegion(edition))
            tool = PictureTool.Pan;
        // Only a real change of tool clears the region the tool owns and ends panning; choosing
        // the same tool again keeps both.
        if (ActivePictureTool != tool)
        {
            ClearOwnedAnalysisRegion();
            EndPicturePan();
        }
        ActivePictureTool = tool;
        // On entering Object Selection, the current inspection is applied again with both boolean
        // arguments set to false, keeping its channel, tone and channels.
        if (tool == PictureTool.ObjectSelection)
        {
            var current = inspection;
            SetPictureInspection(current.Channel, false, false, current.Tone, current.Channels);
        }
        PointInspectorEnabled = EffectivePictureTool == PictureTool.PixelInspector;
        RefreshPictureTools();
    }

    /// <summary>
    /// Updates panels, buttons, cursor and tooltip to match the effective tool. The flag blocks
    /// re-entry while IsChecked changes, and the finally block clears it even if an update throws.
    /// </summary>
    private void RefreshPictureTools()
    {
        if (refreshingPictureTools) return;
        refreshingPictureTools = true;
        analysisRegionControls.Visibility = EffectivePictureTool == PictureTool.AreaOfInterest
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        objectSelectionControls.Visibility = EffectivePictureTool == PictureTool.ObjectSelection && ObjectSelectionAvailable
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        // The tooltip gives the first missing requirement: edition first, then a loaded model.
        pictureToolButtons[PictureTool.ObjectSelection].ToolTip = !EditionPolicy.AllowsObjectSelection(edition)
            ? "Object Selection requires Professional edition."
            : objectSegmenter is null
                ? "Enable a model in App settings → Object selection → Download models, then Save."
                : "Click to select • click outside to clear • Ctrl-click adds • Alt-click removes.";
        try
        {
            foreach (var (tool, button) in pictureToolButtons)
            {
                button.IsChecked = tool == EffectivePictureTool;
                button.IsEnabled = tool switch
                {
                    PictureTool.ObjectSelection => ObjectSelectionAvailable,
                    PictureTool.AreaOfInterest => EditionPolicy.AllowsAnalysisRegion(edition) &&
                        !PictureReferenceInteractionActive,
                    _ => true
                };
            }
        }
        finally
        {
            refreshingPictureTools = false;
        }
        // Leaves the cursor alone while the presenter holds mouse capture, so a drag in progress
        // keeps its cursor.
        if (!presenter.IsMouseCaptured) presenter.Cursor = PictureToolCursor;
        // Each tool's hint gets the same suffix for the tool-cycling and hold-to-pan keys.
        presenter.ToolTip = EffectivePictureTool switch
        {
            PictureTool.Pan => "Wheel to zoom • drag to pan • double-click to fit",
            PictureTool.PixelInspector => "Wheel to zoom • click to pin a pixel • click again to release",
            PictureTool.ObjectSelection => "Click selects • click outside clears • click again selects anew • Ctrl adds • Alt removes",
            PictureTool.AreaOfInterest => "Wheel to zoom • drag to select • drag inside to move • click outside to clear",
            _ => "Wheel to zoom"
        } + " • T to cycle tools • hold Space to pan";
    }

    /// <summary>
    /// Makes a scripted selection at fixed fractions of the image bounds: one plain click at 31%
    /// across and 24% down (595.2, 259.2 on a 1920×1080 image at the origin). When result is true,
    /// three Ctrl-clicks at 91% down refine it. Any click that does not complete throws.
    /// </summary>
    internal async Task SelectDocumentationObjectAsync(bool result)
    {
        SetPictureTool(PictureTool.ObjectSelection);
        var image = PictureImageBounds();
        if (!await SelectObjectAsync(
                new(image.X + image.Width * .31, image.Y + image.Height * .24), default))
            throw new InvalidOperationException("Documentation object selection did not complete.");
        if (result)
        {
            foreach (double fraction in (double[])[.23, .17, .30])
            {
                if (!await SelectObjectAsync(
                        new(image.X + image.Width * fraction, image.Y + image.Height * .91),
                        ModifierKeys.Control))
                    throw new InvalidOperationException("Documentation selection refinement did not complete.");
            }
        }
        PublishObjectSelection();
        // After publishing, the object mode selector is reset to its first entry and the selection
        // view is refreshed.
        objectMode.SelectedIndex = 0;
        RefreshObjectSelection();
    }

    /// <summary>
    /// The index is the overlay Mode that PictureAlignmentOverlay switches on (1 center cross
    /// through 7 Golden Spiral), so the order must not change.
    /// </summary>
    static readonly string[] AlignmentGrids =
    [
        "Off", "Center cross", "Rule of thirds", "6 × 6 grid", "Horizontal level lines",
        "Vertical plumb lines", "Golden Ratio", "Golden Spiral"
    ];

    /// <summary>
    /// The index is SpiralPosition, which defaults to 3 ("Bottom right").
    /// </summary>
    static readonly string[] SpiralPositions = ["Top left", "Top right", "Bottom left", "Bottom right"];

    static readonly double GoldenRatio = (1 + Math.Sqrt(5)) / 2;
    /// <summary>
    /// Equals 1 − 1/φ ≈ 0.382, so the golden grid lines fall at about 38.2% and 61.8% of each
    /// dimension.
    /// </summary>
    static readonly double GoldenGridInset = (3 - Math.Sqrt(5)) / 2;
    static readonly double[] GoldenGridFractions = [GoldenGridInset, 1 - GoldenGridInset];

    static readonly VideoPreviewView.ChannelOption[] ChannelOptions =
    [
        new(VideoChannelView.Rgb, "RGB"),
        new(VideoChannelView.Red, "R"),
        new(VideoChannelView.Green, "G"),
        new(VideoChannelView.Blue, "B"),
        new(VideoChannelView.Alpha, "A (alpha)"),
        new(VideoChannelView.Luminance, "Luminance (Y)"),
        new(VideoChannelView.Luma, "Luma (Y′)"),
        new(VideoChannelView.Hue, "Hue"),
        new(VideoChannelView.Saturation, "Saturation"),
        new(VideoChannelView.HueSaturation, "Hue / Saturation"),
        new(VideoChannelView.Cb, "Cb / U"),
        new(VideoChannelView.Cr, "Cr / V"),
        new(VideoChannelView.FalseColor, "False Colors A"),
        new(VideoChannelView.FalseColorB, "False Colors B"),
        new(VideoChannelView.FalseColorC, "False Colors C"),
        new(VideoChannelView.LumaTarget, "Luma Target")
    ];

    sealed class PictureAlignmentOverlay(VideoPreviewView view) : System.Windows.FrameworkElement
    {
        /// <summary>
        /// Each guide is drawn twice, a 3-pixel translucent black pen under a 1-pixel white pen, so
        /// it stays visible on both light and dark picture.
        /// </summary>
        static readonly Pen Outline = ScopeDrawingResources.FrozenPen(ScopeDrawingResources.FrozenBrush(
            System.Windows.Media.Color.FromArgb(180, 0, 0, 0)), 3);

        static readonly Pen Line = ScopeDrawingResources.FrozenPen(ScopeDrawingResources.FrozenBrush(
            System.Windows.Media.Color.FromArgb(210, 255, 255, 255)), 1);

        /// <summary>
        /// Holds the last image rectangle so RefreshImageBounds redraws only when the rectangle
        /// actually changes.
        /// </summary>
        Rect lastImage = Rect.Empty;
        public int Mode { get; set; }
        public int SpiralPosition { get; set; } = 3;

        internal void RefreshImageBounds()
        {
            var current = view.OverlayImageBounds(this);
            if (current == lastImage) return;
            lastImage = current;
            InvalidateVisual();
        }

        protected override void OnRender(System.Windows.Media.DrawingContext drawing)
        {
            void Draw(Point start, Point end)
            {
                drawing.DrawLine(Outline, start, end);
                drawing.DrawLine(Line, start, end);
            }
            base.OnRender(drawing);
            // Mode 0 (Off), or an element with no size, draws nothing.
            if (Mode <= 0 || ActualWidth <= 0.0 || ActualHeight <= 0.0) return;
            Rect image = view.OverlayImageBounds(this);
            if (image.Width <= 0.0 || image.Height <= 0.0) return;
            double width = image.Width;
            double height = image.Height;
            if (Mode == 7)
            {
                var spiral = VideoPreviewView.GoldenSpiral(image, SpiralPosition);
                drawing.DrawGeometry(null, Outline, spiral);
                drawing.DrawGeometry(null, Line, spiral);
            }
            else if (Mode == 6)
            {
                foreach (double fraction in GoldenGridFractions)
                {
                    // Both fractions are applied on each axis, giving two vertical and two
                    // horizontal lines.
                    double x = image.Left + width * fraction;
                    double y = image.Top + height * fraction;
                    Draw(new Point(x, image.Top), new Point(x, image.Bottom));
                    Draw(new Point(image.Left, y), new Point(image.Right, y));
                }
            }
            else
            {
                // Modes 1 to 3 divide each axis into 2, 3 or 6 parts; modes 4 and 5 use 8. Mode 2
                // on a 900-wide image puts vertical lines at 300 and 600, and Mode 1 gives one
                // center line on each axis.
                int divisions = Mode switch { 1 => 2, 2 => 3, 3 => 6, _ => 8 };
                for (int index = 1; index < divisions; index++)
                {
                    // Mode 5 (plumb lines) skips the horizontal lines, and Mode 4 (level lines)
                    // skips the vertical ones.
                    if (Mode != 5)
                    {
                        double y = image.Top + height * index / divisions;
                        Draw(new Point(image.Left, y), new Point(image.Right, y));
                    }
                    if (Mode != 4)
                    {
                        double x = image.Left + width * index / divisions;
                        Draw(new Point(x, image.Top), new Point(x, image.Bottom));
                    }
                }
            }
        }
    }

    /// <summary>
    /// Shades everything outside the source's analysis region and outlines the region. The region's
    /// pixel bounds are mapped through the zoom viewport into this element's coordinates.
    /// </summary>
    sealed class RegionSurface(VideoPreviewView view) : System.Windows.FrameworkElement
    {
        protected override void OnRender(System.Windows.Media.DrawingContext drawing)
        {
            var region = view.source?.AnalysisRegion;
            if (region is null) return;
            var image = view.PictureImageBounds();
            var viewport = view.PresentationViewport.Crop;
            // Image bounds are in presenter coordinates; offsetting them by the presenter's origin
            // in this element moves them into local space.
            var origin = view.presenter.TranslatePoint(new Point(), this);
            image.Offset(origin.X, origin.Y);
            var bounds = region.Bounds;
            // Converts source pixels to fractions, then into the visible viewport. Bounds X 480 in
            // a 1920-wide source gives 0.25; with viewport X 0 and Width 0.5 that becomes 0.5, the
            // middle of the drawn image.
            var mapped = new Rect(
                image.X + ((double)bounds.X / region.SourceWidth - viewport.X) / viewport.Width * image.Width,
                image.Y + ((double)bounds.Y / region.SourceHeight - viewport.Y) / viewport.Height * image.Height,
                (double)bounds.Width / region.SourceWidth / viewport.Width * image.Width,
                (double)bounds.Height / region.SourceHeight / viewport.Height * image.Height);
            // The clip keeps shading and outline inside the image when zooming pushes part of the
            // region off screen.
            drawing.PushClip(new System.Windows.Media.RectangleGeometry(image));
            System.Windows.Media.Geometry geometry = bounds.Shape == AnalysisRegionShape.Ellipse
                ? new System.Windows.Media.EllipseGeometry(mapped)
                : new System.Windows.Media.RectangleGeometry(mapped);
            // Subtracts the region shape from the image rectangle, so only the area outside the
            // region is shaded.
            var shade = new System.Windows.Media.CombinedGeometry(
                System.Windows.Media.GeometryCombineMode.Exclude,
                new System.Windows.Media.RectangleGeometry(image), geometry);
            drawing.DrawGeometry(ScopeDrawingResources.RegionShade, null, shade);
            drawing.DrawGeometry(null, ScopeDrawingResources.BlackOutline, geometry);
            drawing.DrawGeometry(null, ScopeDrawingResources.YellowLine, geometry);
            drawing.Pop();
        }
    }

    /// <summary>
    /// Packed 0xRRGGBB values.
    /// </summary>
    static readonly int[] PeakingColors =
        [0xFF0000, 0x00FF00, 0x0000FF, 0xFFFF00, 0x00FFFF, 0xFF00FF, 0xFFFFFF];

    /// <summary>
    /// Keys are held weakly, so an entry goes away with its source and the table never keeps a
    /// source alive.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<SharedFrameSource, RememberedLut>
        LastSourceLuts = new();

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<CubeLut, string> LutIds = new();
    static readonly FairRenderGate PausedAccessorySlots = new(1);
    static readonly FairRenderGate AutoColorSlots = new(1);

    void RestartFaceZoom(object sender, RoutedEventArgs e)
    {
        // Restarts face zoom only while the faces toggle is checked; the null-conditional allows
        // calls before the toggle exists.
        if (facesToggle?.IsChecked == true) faceZoomTimer.Start();
    }
}
