/*
 * Draws a two-axis scatter scope in which each sampled pixel of a video frame becomes a point
 * whose X and Y are two chosen channel values, and the density of hits is tone-mapped into a
 * square BGRA image. The constructor builds the axis pickers, log toggles, presets and option
 * panels, and their handlers copy each choice into fields that Render, the inspector projection
 * and the hover text read. Render either hands the work to the GPU trace or bins samples on the
 * CPU in per-worker buffers, merges them, and then draws the hue background and grid. ToPlot,
 * FromPlot and ScaleUnit are the shared mapping between channel values and 0..1 plot coordinates,
 * so binning, drawing, hover readouts and reference planes stay aligned.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using System.Runtime.Intrinsics;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes
{
    internal sealed class ChannelVsChannelView : RealtimeScopeView, IScopeControls
    {
        /// <summary>
        /// Display names are indexed by the numeric value of PlotChannel, here and in the tooltips,
        /// hover text and grid labels, so the order of these entries must follow the enum's numeric
        /// order.
        /// </summary>
        private static readonly string[] Labels =
        {
            "Y (Linear luminance)",
            "Y′ (Luma)",
            "R′",
            "G′",
            "B′",
            "Cr",
            "Cb",
            "Hue",
            "HSV Saturation",
            "RGB Min",
            "RGB Max / Value",
            "RGB Lightness",
            "RGB Chroma",
            "HSL Saturation",
            "Chroma Magnitude",
            "R",
            "G",
            "B"
        };

        /// <summary>
        /// Combo-box items appear in the order listed here, but each label is looked up by the
        /// channel's numeric value, not by its position in this list.
        /// </summary>
        private static readonly ChannelChoice[] ChannelChoices = new[]
        {
            PlotChannel.Y, PlotChannel.Luma, PlotChannel.LinearR, PlotChannel.LinearG,
            PlotChannel.LinearB, PlotChannel.R, PlotChannel.G, PlotChannel.B, PlotChannel.H,
            PlotChannel.S, PlotChannel.HslSaturation, PlotChannel.Cb, PlotChannel.Cr,
            PlotChannel.ChromaMagnitude, PlotChannel.Minimum, PlotChannel.Maximum,
            PlotChannel.Midrange, PlotChannel.Chroma
        }.Select(channel => new ChannelChoice(channel, Labels[(int)channel])).ToArray();

        /// <summary>
        /// Named axis pairs offered as radio buttons. X is the horizontal channel and Y the
        /// vertical one, so "Green vs Red" puts R on X and G on Y.
        /// </summary>
        internal static readonly PlotPreset[] Presets =
        {
            new("Linear Green vs Red", PlotChannel.LinearR, PlotChannel.LinearG),
            new("Green vs Red", PlotChannel.R, PlotChannel.G),
            new("RGB Maximum vs Minimum", PlotChannel.Minimum, PlotChannel.Maximum),
            new("Cr vs Cb", PlotChannel.Cb, PlotChannel.Cr),
            new("Chroma Magnitude vs Luma", PlotChannel.Luma, PlotChannel.ChromaMagnitude),
            new("Chroma vs Lightness", PlotChannel.Midrange, PlotChannel.Chroma),
            new("HSV Saturation vs Value", PlotChannel.Maximum, PlotChannel.S),
            new("HSL Saturation vs Lightness", PlotChannel.Midrange, PlotChannel.HslSaturation),
            new("Value vs Hue", PlotChannel.H, PlotChannel.Maximum),
            new("Lightness vs Hue", PlotChannel.H, PlotChannel.Midrange),
            new("Hue vs HSV Saturation", PlotChannel.H, PlotChannel.S)
        };

        private readonly ScopeGridIntensity gridIntensity = new();
        private readonly DensityToneMap toneMap = new();
        private readonly System.Windows.Controls.ComboBox xSelector;
        private readonly System.Windows.Controls.ComboBox ySelector;
        private readonly StackPanel selector;
        private readonly StackPanel options;
        private readonly TraceWidth traceWidth;
        private readonly TracePersistence persistence;
        private readonly Slider intensity;
        private readonly CheckBox color;
        private readonly CheckBox grid;
        private readonly CheckBox full;
        private readonly CheckBox half;
        private readonly CheckBox crt;
        private readonly System.Windows.Controls.Primitives.ToggleButton logX;
        private readonly System.Windows.Controls.Primitives.ToggleButton logY;
        private readonly System.Windows.Controls.Primitives.ToggleButton hueBackground;
        private bool showHueBackground;
        /// <summary>
        /// Records the size and log setting the cached hue colors were built for. It is null until
        /// the first build, so the first ApplyHueBackground call always fills the cache.
        /// </summary>
        private (int Size, bool Logarithmic)? hueBackgroundKey;
        /// <summary>
        /// Per-position hue colors, stored in blue, green, red order to match the BGRA output
        /// bytes.
        /// </summary>
        private (byte Blue, byte Green, byte Red)[] hueBackgroundColors = Array.Empty<(byte, byte, byte)>();
        private PlotChannel xChannel = PlotChannel.H;
        private PlotChannel yChannel = PlotChannel.S;
        private int traceIntensity = 100;
        private bool colorTrace = true;
        private bool showGrid = true;
        private bool native;
        private bool gpuTrace = true;
        private bool logarithmicX;
        private bool logarithmicY;
        private readonly List<RadioButton> presetButtons = new();
        /// <summary>
        /// Per-worker accumulation buffers that are reused across frames. Each plot cell takes four
        /// longs: the hit count, then the blue, green and red sums.
        /// </summary>
        private long[][] bins = Array.Empty<long[]>();

        protected override bool SupportsColorInspection => true;
        protected override bool SupportsRegionInspection => true;

        /// <summary>
        /// Builds the controls, wires each one to the field Render reads, and lays them out. The
        /// initial H/S selection matches the xChannel and yChannel defaults.
        /// </summary>
        public ChannelVsChannelView()
        {
            xSelector = new ComboBox
            {
                ItemsSource = ChannelChoices,
                DisplayMemberPath = nameof(ChannelChoice.Label),
                SelectedValuePath = nameof(ChannelChoice.Channel),
                SelectedValue = PlotChannel.H,
                MinWidth = 60
            };
            ySelector = new ComboBox
            {
                ItemsSource = ChannelChoices,
                DisplayMemberPath = nameof(ChannelChoice.Label),
                SelectedValuePath = nameof(ChannelChoice.Channel),
                SelectedValue = PlotChannel.S,
                MinWidth = 60
            };
            selector = new StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
            options = new StackPanel();
            traceWidth = new TraceWidth();
            persistence = new TracePersistence();
            intensity = new Slider { Minimum = 0, Maximum = 300, Value = 100, Width = 120 };
            color = new CheckBox { Content = "Color trace", IsChecked = true };
            grid = new CheckBox { Content = "Grid", IsChecked = true };
            full = new CheckBox { Content = "Full input sampling" };
            half = new CheckBox { Content = "Half frame rate" };
            crt = new CheckBox { Content = "CRT trace (GPU)", IsChecked = true };
            logX = AxisLogButton("X");
            logY = AxisLogButton("Y");
            hueBackground = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = new Image { Width = 18, Height = 18, Source = HueBackgroundIcon() },
                Width = 30,
                Height = 30,
                Padding = new Thickness(5),
                Margin = new Thickness(3, 0, 0, 0),
                ToolTip = "Hue background: show a dim hue reference along the hue axis"
            };
            PreserveAspectRatio = true;
            AutomationProperties.SetName(hueBackground, "Hue background");
            hueBackground.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarToggleButtonStyle");

            selector.Children.Add(new TextBlock { Text = "X: ", VerticalAlignment = VerticalAlignment.Center });
            selector.Children.Add(xSelector);
            selector.Children.Add(logX);
            selector.Children.Add(new TextBlock { Text = "  Y: ", VerticalAlignment = VerticalAlignment.Center });
            selector.Children.Add(ySelector);
            selector.Children.Add(logY);
            hueBackground.Checked += (_, _) => showHueBackground = true;
            hueBackground.Unchecked += (_, _) => showHueBackground = false;
            // Switching either axis scale resets persistence, because cells kept from earlier
            // frames were placed with the old mapping.
            logX.Checked += (_, _) =>
            {
                logarithmicX = true;
                persistence.Reset();
            };
            logX.Unchecked += (_, _) =>
            {
                logarithmicX = false;
                persistence.Reset();
            };
            logY.Checked += (_, _) =>
            {
                logarithmicY = true;
                persistence.Reset();
            };
            logY.Unchecked += (_, _) =>
            {
                logarithmicY = false;
                persistence.Reset();
            };
            selector.ToolTip = "Y/R/G/B: linear light · Y′/R′/G′/B′: encoded signal · " +
                "RGB Lightness: (max+min)/2, not perceptual lightness · RGB Chroma: max-min · " +
                "Value: RGB maximum, including excursions · HSV/HSL saturation: bounded RGB · " +
                "Chroma Magnitude: sqrt(Cb²+Cr²), with Cb/Cr centered on zero";
            // The pattern check skips a null or non-channel SelectedValue. A real change updates
            // the field, drops persisted trails, and re-syncs the preset buttons and the
            // hue-background visibility.
            xSelector.SelectionChanged += (_, _) =>
            {
                if (xSelector.SelectedValue is not PlotChannel channel)
                    return;
                xChannel = channel;
                persistence.Reset();
                UpdatePresetSelection();
            };
            ySelector.SelectionChanged += (_, _) =>
            {
                if (ySelector.SelectedValue is not PlotChannel channel)
                    return;
                yChannel = channel;
                persistence.Reset();
                UpdatePresetSelection();
            };

            // Creates one radio button per preset and tags it with that preset, so
            // UpdatePresetSelection can compare it with the current axes.
            foreach (PlotPreset preset in Presets)
            {
                RadioButton button = new()
                {
                    Content = preset.Name,
                    ToolTip = $"X: {Labels[(int)preset.X]} · Y: {Labels[(int)preset.Y]}",
                    Tag = preset
                };
                button.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                // Setting both selectors fires their SelectionChanged handlers only when the
                // values differ. The final call re-syncs even when neither value changed, for
                // example when the active preset is clicked again.
                button.Click += (_, _) =>
                {
                    xSelector.SelectedValue = preset.X;
                    ySelector.SelectedValue = preset.Y;
                    UpdatePresetSelection();
                };
                presetButtons.Add(button);
            }
            // Initial sync: H vs S matches the "Hue vs HSV Saturation" preset, so that button
            // starts checked and the hue-background toggle starts visible.
            UpdatePresetSelection();

            traceContrast.Changed += InvalidateRender;
            options.Children.Add(ScopeOptionsLayout.Section("Presets", presetButtons.Cast<FrameworkElement>().ToArray()));
            TextBlock readout = new() { Text = "100%", Width = 42 };
            // Slider values are rounded to whole percent, so 150.6 becomes 151 and is shown as
            // "151%".
            intensity.ValueChanged += (_, _) =>
            {
                traceIntensity = (int)Math.Round(intensity.Value);
                readout.Text = $"{traceIntensity}%";
            };
            color.Checked += (_, _) => colorTrace = true;
            color.Unchecked += (_, _) => colorTrace = false;
            grid.Checked += (_, _) => showGrid = true;
            grid.Unchecked += (_, _) => showGrid = false;
            full.Checked += (_, _) => native = true;
            full.Unchecked += (_, _) => native = false;
            crt.ToolTip = "Connected traces; switches to density after 5 s of slow rendering. Toggle to retry.";
            // Re-checking the CRT toggle also calls RetryGpuTrace, so a view that had switched to
            // density tries the GPU path again.
            crt.Checked += (_, _) =>
            {
                gpuTrace = true;
                RetryGpuTrace();
            };
            crt.Unchecked += (_, _) => gpuTrace = false;
            half.Checked += (_, _) => SetHalfFrameRate(true);
            half.Unchecked += (_, _) => SetHalfFrameRate(false);
            options.Children.Add(ScopeOptionsLayout.Section("Reference", grid));
            FrameworkElement hueSection = ScopeOptionsLayout.Section("Hue background", hueBackground);
            ScopeSettingsGroup.SetToggle(hueSection, hueBackground);
            ScopeSettingsGroup.SetHasFlyout(hueSection, false);
            options.Children.Add(hueSection);
            ConfigureTraceSizing(traceWidth);
            options.Children.Add(ScopeOptionsLayout.Section("Trace", traceWidth.Control, gridIntensity.Control,
                ScopeOptionsLayout.SliderRow("Intensity", intensity, readout), traceContrast.Control,
                persistence.Control, color, crt));
            options.Children.Add(ScopeOptionsLayout.Section("Performance", full, half));
            ObserveRenderSettings(selector, options);
            WheelShortcuts.Configure(intensity, traceWidth, null, xSelector, persistence);
            EnableGraphNavigation();
        }

        /// <summary>
        /// Shows the hue-background toggle only when either axis is hue. It checks exactly the
        /// presets whose X and Y both match; with any other pair, every button is unchecked.
        /// </summary>
        private void UpdatePresetSelection()
        {
            hueBackground.Visibility = xChannel == PlotChannel.H || yChannel == PlotChannel.H
                ? Visibility.Visible : Visibility.Collapsed;
            foreach (RadioButton button in presetButtons)
            {
                PlotPreset preset = (PlotPreset)button.Tag;
                button.IsChecked = preset.X == xChannel && preset.Y == yChannel;
            }
        }

        public override FrameworkElement PrimarySelector => selector;
        public override FrameworkElement OptionsElement => options;
        public override double DisplayAspectRatio => 1;
        protected override VideoPixelFormat? RequestedFormat => null;

        /// <summary>
        /// Serializes the axis choices, toggles and sub-control settings as strings, wrapped by the
        /// base navigation capture. Half frame rate is read from its check box because no field
        /// mirrors it.
        /// </summary>
        public override IReadOnlyDictionary<string, string> CaptureSettings() => CaptureGraphNavigation(new Dictionary<string, string>
        {
            ["xChannel"] = xChannel.ToString(),
            ["yChannel"] = yChannel.ToString(),
            ["logX"] = logarithmicX.ToString(),
            ["logY"] = logarithmicY.ToString(),
            ["hueBackground"] = showHueBackground.ToString(),
            ["traceWidth"] = traceWidth.Setting,
            ["autoTraceSize"] = traceWidth.AutoSetting,
            ["persistence"] = persistence.Setting,
            ["gridIntensity"] = gridIntensity.Setting,
            ["traceContrast"] = traceContrast.Setting,
            ["traceIntensity"] = traceIntensity.ToString(),
            ["colorTrace"] = colorTrace.ToString(),
            ["grid"] = showGrid.ToString(),
            ["fullInputResolution"] = native.ToString(),
            ["halfFrameRate"] = (half.IsChecked ?? false).ToString(),
            ["gpuTrace"] = gpuTrace.ToString()
        });

        /// <summary>
        /// Applies saved values through the controls rather than the fields, so the same change
        /// handlers run as for user input. Missing or unparsable entries leave the current value in
        /// place.
        /// </summary>
        public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
        {
            void RestoreAxis(string key, System.Windows.Controls.ComboBox control)
            {
                // Enum.TryParse also accepts numeric strings outside the enum, so IsDefined
                // rejects values that name no channel and therefore have no Labels entry.
                if (settings.TryGetValue(key, out string? text) &&
                    Enum.TryParse(text, out PlotChannel channel) && Enum.IsDefined(channel))
                    control.SelectedValue = channel;
            }
            void RestoreToggle(string key, System.Windows.Controls.Primitives.ToggleButton control)
            {
                if (settings.TryGetValue(key, out string? text) && bool.TryParse(text, out bool value))
                    control.IsChecked = value;
            }
            gridIntensity.Restore(settings);
            traceContrast.Restore(settings);
            RestoreGraphNavigation(settings);
            RestoreAxis("xChannel", xSelector);
            RestoreAxis("yChannel", ySelector);
            RestoreToggle("logX", logX);
            RestoreToggle("logY", logY);
            RestoreToggle("hueBackground", hueBackground);
            // Trace width and persistence are restored after the axis and log toggles, whose
            // change handlers call persistence.Reset.
            traceWidth.Restore(settings);
            persistence.Restore(settings);
            // Out-of-range intensities are clamped to the slider's 0..300 range, so a saved "500"
            // restores as 300.
            if (settings.TryGetValue("traceIntensity", out string? traceValue) &&
                int.TryParse(traceValue, out int traceBrightness))
                intensity.Value = Math.Clamp(traceBrightness, (int)intensity.Minimum, (int)intensity.Maximum);
            RestoreToggle("colorTrace", color);
            RestoreToggle("grid", grid);
            RestoreToggle("fullInputResolution", full);
            RestoreToggle("halfFrameRate", half);
            RestoreToggle("gpuTrace", crt);
        }

        /// <summary>
        /// Looks up one channel value for an already decoded pixel, through the calculator chosen
        /// for the frame.
        /// </summary>
        internal static double Value(PlotChannel channel, VideoFrame frame, int x, int y, LuminanceTransform transform,
            int red, int green, int blue)
        {
            return ChannelValueCalculator.For(frame).Value(channel, frame, x, y, red, green, blue);
        }

        /// <summary>
        /// The inspector uses the same projection as captures, so its marker lands where the
        /// pixel's channel values map on the plot.
        /// </summary>
        protected override IEnumerable<Point> InspectorPoints(VideoFrame frame, int x, int y)
        {
            return CaptureSampleProjection(frame)(x, y);
        }

        /// <summary>
        /// Returns a function that maps a source pixel to its plot position. The axes and log flags
        /// are copied when this is called, so points computed later still match the settings in
        /// force at that moment.
        /// </summary>
        protected override Func<int, int, IEnumerable<Point>> CaptureSampleProjection(VideoFrame frame)
        {
            PlotChannel selectedX = xChannel;
            PlotChannel selectedY = yChannel;
            bool logX = logarithmicX;
            bool logY = logarithmicY;
            return (x, y) =>
            {
                ChannelValueCalculator calculator = ChannelValueCalculator.For(frame);
                LuminanceTransform transform = calculator.Transform;
                // Unclamped RGB is read whenever either axis can leave 0..1, so excursion values
                // reach the plot instead of being clipped.
                ReadPlotRgb(frame, transform, frame.Pixels.Slice(y * frame.RowBytes, frame.RowBytes), x, frame.PixelFormat,
                    HasExcursionRange(selectedX) || HasExcursionRange(selectedY), out int red, out int green, out int blue);
                calculator.Pair(selectedX, selectedY, frame, x, y, red, green, blue, out double rawX, out double rawY);
                // Y is flipped because plot row 0 is the top, while channel value 1 belongs at the
                // top.
                return new[]
                {
                    new Point(ToPlot(selectedX, rawX, logX), 1 - ToPlot(selectedY, rawY, logY))
                };
            };
        }

        internal static bool HasExcursionRange(PlotChannel channel) => ChannelValueCalculator.IsExtrema(channel);

        /// <summary>
        /// Channels with an excursion range map -0.25..1.25 onto 0..1: a value of 1 gives (1 +
        /// 0.25) / 1.5 ≈ 0.833, and -0.25 gives 0. The optional log scale is applied after that
        /// offset.
        /// </summary>
        internal static double ToPlot(PlotChannel channel, double value, bool logarithmic = false) =>
            ScaleUnit(HasExcursionRange(channel) ? (value + 0.25) / 1.5 : value, logarithmic);

        /// <summary>
        /// Inverse of ToPlot, applying the steps in the opposite order. It first undoes the log
        /// curve (plot 0.279 gives (10^0.279 - 1) / 9 ≈ 0.1), then the excursion offset.
        /// </summary>
        internal static double FromPlot(PlotChannel channel, double value, bool logarithmic = false)
        {
            if (logarithmic)
                value = Math.CopySign((Math.Pow(10, Math.Abs(value)) - 1) / 9, value);
            return HasExcursionRange(channel) ? value * 1.5 - 0.25 : value;
        }

        /// <summary>
        /// Converts normalized channel values to the units shown to the user: hue 0.25 becomes 90
        /// degrees, Cr or Cb 0.5 becomes 0, and other channels pass through unchanged.
        /// </summary>
        internal static double ToAxisUnit(PlotChannel channel, double value) => channel switch
        {
            PlotChannel.H => value * 360,
            PlotChannel.Cr or PlotChannel.Cb => value - 0.5,
            _ => value
        };

        /// <summary>
        /// A log scale that keeps 0 and ±1 fixed: log10(1 + 9|v|) maps 0.1 to log10(1.9) ≈ 0.279
        /// and 1 to 1. The sign is kept, so negative excursion values mirror below zero.
        /// </summary>
        internal static double ScaleUnit(double value, bool logarithmic) =>
            logarithmic ? Math.CopySign(Math.Log10(1 + 9 * Math.Abs(value)), value) : value;

        /// <summary>
        /// Gives the same mapping as ToPlot, but uses the lookup table for the log curve inside the
        /// per-sample loop. The linear case simply calls ToPlot.
        /// </summary>
        internal static double ToPlotFast(PlotChannel channel, double value, bool logarithmic) =>
            logarithmic ? AxisLogLookup.Forward(HasExcursionRange(channel) ? (value + 0.25) / 1.5 : value)
                : ToPlot(channel, value, logarithmic);

        /// <summary>
        /// Table of log10(1 + 9t) at 4097 evenly spaced t from 0 to 1, with linear interpolation
        /// between neighbouring entries.
        /// </summary>
        private static class AxisLogLookup
        {
            private const int Steps = 4096;
            private static readonly double[] Values = Enumerable.Range(0, Steps + 1)
                .Select(index => Math.Log10(1 + 9 * index / (double)Steps)).ToArray();

            internal static double Forward(double value)
            {
                double magnitude = Math.Abs(value);
                // The negated test sends magnitudes above 1 to the exact formula, and also NaN,
                // for which every comparison is false.
                if (!(magnitude <= 1)) return ScaleUnit(value, logarithmic: true);
                double cell = magnitude * Steps;
                // Capping the lower index at Steps - 1 keeps magnitude 1 in range: cell 4096 gives
                // lower 4095 and fraction 1, which returns Values[4096]. For 0.5, cell is 2048
                // with fraction 0, so the result is Values[2048] = log10(5.5) ≈ 0.740.
                int lower = Math.Min((int)cell, Steps - 1);
                return Math.CopySign(Values[lower] + (Values[lower + 1] - Values[lower]) * (cell - lower), value);
            }
        }

        /// <summary>
        /// Chooses between the transform's unclamped and regular RGB reads. Callers pass extrema as
        /// true when either axis has an excursion range.
        /// </summary>
        private static void ReadPlotRgb(VideoFrame frame, LuminanceTransform transform, ReadOnlySpan<byte> row,
            int x, VideoPixelFormat format, bool extrema, out int r, out int g, out int b)
        {
            if (extrema) transform.ReadRgbUnclamped(frame, row, x, format, out r, out g, out b);
            else transform.ReadRgb(frame, row, x, format, out r, out g, out b);
        }

        /// <summary>
        /// Axis end labels for the grid text: excursion channels span -0.25..1.25, Cr and Cb are
        /// centred on zero, and hue's top end reads 360.
        /// </summary>
        private static string Low(PlotChannel channel) => HasExcursionRange(channel) ? "-0.25"
            : channel is PlotChannel.Cr or PlotChannel.Cb ? "-0.5" : "0";

        private static string High(PlotChannel channel) => HasExcursionRange(channel) ? "1.25"
            : channel is PlotChannel.Cr or PlotChannel.Cb ? "+0.5" : channel == PlotChannel.H ? "360" : "1";

        /// <summary>
        /// Produces one square frame. On the GPU path it draws the background and grid into the
        /// buffer and passes settings to the GPU trace. On the CPU path it bins sampled pixels per
        /// worker, merges and tone-maps the counts, then applies white trace, width expansion,
        /// persistence, hue background and grid, in that order.
        /// </summary>
        protected override ScopeFrame Render(VideoFrame frame, int targetWidth, int targetHeight)
        {
            traceWidth.SetPlotSize(targetWidth, targetHeight);
            bool useGpu = gpuTrace && GpuTraceAvailable && GpuTraceProcessor.Supports(frame);
            // The plot side is the smaller target dimension, capped at 512 on the CPU and 16384 on
            // the GPU, and at least 1; an 800x600 target on the CPU gives 512. The checked
            // multiply on the next line makes an oversized product throw instead of wrapping.
            int size = Math.Max(1, Math.Min(Math.Min(targetWidth, targetHeight), useGpu ? 16384 : 512));
            int length = checked(size * size);
            ScopeFrame output = ScopeFrame.Rent(size, size, 1, frame.Sequence, frame.Timestamp,
                frame.HasSignal, VideoColorSpace.Unknown, VideoTransferFunction.Unknown);
            byte[] pixels = output.WritableBuffer;
            // Clears the size*size BGRA bytes this frame draws into; every later step writes onto
            // this cleared area.
            Array.Clear(pixels, 0, length * 4);
            bool lx = logarithmicX, ly = logarithmicY;
            if (useGpu)
            {
                ApplyHueBackground(pixels, size, xChannel, yChannel, lx, ly);
                DrawReferences(pixels, size, xChannel, yChannel, lx, ly);
                // White-trace mode forces 100% intensity and a trace width of 1. The axes are
                // passed as their enum numbers, along with the log flags and whether either axis
                // needs linear decoding.
                SetAnalysisTrace(output, frame, new GpuTraceSettings(
                    false, ChannelValueCalculator.NeedsLinear(xChannel) || ChannelValueCalculator.NeedsLinear(yChannel), colorTrace, false, false, native,
                    1, WhiteTrace ? 100 : traceIntensity, false, false, persistence.Percent,
                    PersistenceEpoch, 0, WhiteTrace ? 1 : traceWidth.Value, 0, 0, -1, 0, false, 0, false,
                    33, 67, (int)xChannel, (int)yChannel, ChannelLogX: lx, ChannelLogY: ly,
                    VectorTraceColor: -1));
                // The CPU persistence history is reset on every GPU frame.
                persistence.Reset();
                return output;
            }
            // Without full sampling, rows are decimated to roughly one per plot row. For example,
            // 1080 rows at size 512 gives step (1080 + 511) / 512 = 3 and rows (1080 + 2) / 3 =
            // 360, each sampled at its middle row (row*3 + 1).
            int step = native ? 1 : Math.Max(1, (frame.Height + size - 1) / size);
            int rows = (frame.Height + step - 1) / step;
            // Workers never exceed the row count. The bins are rebuilt only when the worker count
            // or plot size changes; otherwise each worker's buffer is reused and cleared when that
            // worker starts.
            int workers = Math.Min(ScopeParallel.MaxDegree, rows);
            if (bins.Length != workers || bins.Any(buffer => buffer.Length != length * 4))
                bins = Enumerable.Range(0, workers).Select(_ => new long[length * 4]).ToArray();
            ChannelValueCalculator calculator = ChannelValueCalculator.For(frame);
            LuminanceTransform transform = calculator.Transform;
            CropRectangle? highlight = HighlightBounds(frame);
            PlotChannel xc = xChannel, yc = yChannel;
            // Colour sums are needed for colour traces and for the highlight tint; only plain
            // monochrome traces without a highlight skip them.
            bool accumulateColor = colorTrace || highlight is not null;
            bool excursions = HasExcursionRange(xc) || HasExcursionRange(yc);
            // Component axes keep the selected format's exact luma/chroma samples and decode no RGB at all.
            bool directYuv = !accumulateColor && ChannelValueCalculator.IsNativeYuv(xc) &&
                ChannelValueCalculator.IsNativeYuv(yc) && frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
            VideoSampleMask? nativeMask = HasSampleMask ? frame.SampleMask : null;
            // Batched 8-pixel reads of wide RGB formats are used only with SIMD support, no
            // SampleMask, and a native mask that, if present, can be walked block by block.
            // Otherwise the generic paths below run.
            bool extendedBatches = ExtendedRgbReader.SupportsInterleaved(frame.PixelFormat)
                && LuminanceTransform.IsSimdSupported && SampleMask is null
                && (!HasSampleMask || SelectedRgbBlocks.Matches(frame, nativeMask));

            // Rows are dealt out round-robin: worker w handles rows w, w + workers, w + 2·workers
            // and so on. Each worker writes only its own bins, so no locking is needed.
            Parallel.For(0, workers, ScopeParallel.Options,
                worker =>
                {
                    long[] local = bins[worker];
                    Array.Clear(local);
                    // When the mask selects no pixels, the worker leaves its cleared bins empty.
                    if (extendedBatches && nativeMask?.IncludedPixels == 0) return;
                    for (int row = worker; row < rows; row += workers)
                    {
                        int sourceY = Math.Min(frame.Height - 1, row * step + step / 2);
                        ReadOnlySpan<byte> sourceRow = frame.Pixels.Slice(sourceY * frame.RowBytes, frame.RowBytes);
                        int x = 0;
                        // Bins one sample. It skips the sample if excluded (unless the caller
                        // already knows it is included), maps both values to plot units, and drops
                        // points outside 0..1. The cell row is round((1 - ey)·(size - 1)) and the
                        // column is round(ex·(size - 1)); at size 512, ex = 1 and ey = 1 land in
                        // row 0, column 511.
                        void Add(int x, int y, int r, int g, int b, bool knownIncluded = false)
                        {
                            if (!knownIncluded && !IncludesSample(x, y)) return;
                            calculator.Pair(xc, yc, frame, x, y, r, g, b, out double ex, out double ey);
                            ex = ToPlotFast(xc, ex, lx);
                            ey = ToPlotFast(yc, ey, ly);
                            if (accumulateColor)
                            {
                                // Positions were already computed from the unclamped levels; only
                                // the colour sums use clamped levels, so the averaged tint stays
                                // within 0..Scale.
                                r = Math.Clamp(r, 0, transform.Scale); g = Math.Clamp(g, 0, transform.Scale);
                                b = Math.Clamp(b, 0, transform.Scale);
                            }
                            if (ex < 0 || ex > 1 || ey < 0 || ey > 1) return;
                            int index = ((int)Math.Round((1 - ey) * (size - 1)) * size + (int)Math.Round(ex * (size - 1))) * 4;
                            // With a highlight region, samples are drawn white in white-trace mode
                            // or with a fixed 225/245/225 tint in monochrome mode. Samples inside
                            // the region are made yellow: full red and green, zero blue.
                            if (highlight is not null)
                            {
                                if (WhiteTrace) r = g = b = transform.Scale;
                                else if (!colorTrace) { r = b = transform.Scale * 225 / 255; g = transform.Scale * 245 / 255; }
                                if (InHighlight(highlight, x, y)) { b = 0; r = g = transform.Scale; }
                            }
                            local[index]++;
                            // Sums are stored at offsets 1, 2 and 3 as blue, green and red,
                            // matching the BGRA output layout.
                            if (accumulateColor) { local[index + 1] += b; local[index + 2] += g; local[index + 3] += r; }
                        }

                        // Decodes eight consecutive pixels at once and bins only the lanes set in
                        // the mask. It takes the lowest set bit first and clears it with lanes &
                        // (lanes - 1), so mask 0b1010 bins lanes 1 and 3.
                        void AddBatch(ReadOnlySpan<byte> source, int batchX, int batchY, uint lanes)
                        {
                            Vector256<int> r = default, g = default, b = default;
                            if (frame.PixelFormat == VideoPixelFormat.BgraFloat)
                                PackedRgbSimd.ReadFloatCodes(source, batchX, out r, out g, out b);
                            else
                                PackedRgbSimd.ReadBgra16Codes(source, batchX, out r, out g, out b);
                            while (lanes != 0)
                            {
                                int lane = BitOperations.TrailingZeroCount(lanes);
                                Add(batchX + lane, batchY, r.GetElement(lane), g.GetElement(lane), b.GetElement(lane), true);
                                lanes &= lanes - 1;
                            }
                        }

                        // Single-pixel form of AddBatch, used for row tails and blocks with one
                        // active lane; inclusion is already settled by the caller.
                        void AddScalar(ReadOnlySpan<byte> source, int scalarX, int scalarY)
                        {
                            ExtendedRgbReader.ReadLevels(frame, source, scalarX,
                                frame.PixelFormat, out int r, out int g, out int b);
                            Add(scalarX, scalarY, r, g, b, true);
                        }

                        if (extendedBatches)
                        {
                            if (nativeMask is null)
                            {
                                // Processes full 8-pixel blocks first, then the remaining 0..7
                                // pixels one by one; a 1921-pixel row does 240 batches and one
                                // scalar pixel.
                                for (; x <= frame.Width - 8; x += 8) AddBatch(sourceRow, x, sourceY, 0xffu);
                                for (; x < frame.Width; x++) AddScalar(sourceRow, x, sourceY);
                            }
                            else
                            {
                                SelectedRgbBlocks selected = new(nativeMask, sourceY);
                                while (selected.MoveNext(out int blockX, out uint activeLanes))
                                {
                                    // A batch requires the whole 8-pixel block to lie inside the
                                    // row and more than one active lane. A mask that is a power of
                                    // two, meaning a single lane, goes through AddScalar instead.
                                    if (blockX <= frame.Width - 8 && !BitOperations.IsPow2(activeLanes))
                                    {
                                        AddBatch(sourceRow, blockX, sourceY, activeLanes);
                                        continue;
                                    }
                                    while (activeLanes != 0)
                                    {
                                        AddScalar(sourceRow, blockX + BitOperations.TrailingZeroCount(activeLanes), sourceY);
                                        activeLanes &= activeLanes - 1;
                                    }
                                }
                            }
                            // Extended formats are fully handled above; continue skips the generic
                            // paths for this row.
                            continue;
                        }

                        // V210 decodes 6 pixels per packed group, hence x / 6 as the group index;
                        // other formats decode 8 pixels. Leftover pixels fall through to the
                        // scalar loop, which continues from the current x. Direct-YUV mode skips
                        // this decode entirely.
                        if (!directYuv && LuminanceTransform.SupportsSimd(frame.PixelFormat))
                        {
                            int lanes = frame.PixelFormat == VideoPixelFormat.V210 ? 6 : 8;
                            while (x <= frame.Width - lanes)
                            {
                                Vector256<int> br, bg, bb;
                                if (lanes == 6)
                                    transform.ReadV210Rgb(sourceRow, x / 6, out br, out bg, out bb, excursions);
                                else
                                    transform.ReadEightRgb(sourceRow, x, frame.PixelFormat, out br, out bg, out bb, excursions);
                                for (int lane = 0; lane < lanes; lane++)
                                    Add(x + lane, sourceY, br.GetElement(lane), bg.GetElement(lane), bb.GetElement(lane));
                                x += lanes;
                            }
                        }

                        for (; x < frame.Width; x++)
                        {
                            int red = 0, green = 0, blue = 0;
                            // In direct-YUV mode no RGB is decoded, and zeros are passed in its
                            // place.
                            if (!directYuv) ReadPlotRgb(frame, transform, sourceRow, x, frame.PixelFormat, excursions, out red, out green, out blue);
                            Add(x, sourceY, red, green, blue);
                        }
                    }
                });

            // The gain compares all frame pixels with those actually sampled (width × rows), so
            // decimated rows do not dim the trace. It is given to the tone map together with
            // intensity and contrast.
            int density = DensityRaster.SampleGain((long)frame.Width * frame.Height, (long)frame.Width * rows);
            toneMap.Configure(density, WhiteTrace ? 100 : traceIntensity, TraceContrastPercent);
            Parallel.For(0, length, ScopeParallel.Options,
                index =>
                {
                    long count = 0, r = 0, g = 0, b = 0;
                    // Merges all workers' bins for one cell. The local names r and b hold the sums
                    // from offsets 1 and 3, so output byte 0 receives the blue average and byte 2
                    // the red average, keeping BGRA order.
                    foreach (var buffer in bins) { count += buffer[index * 4]; if (accumulateColor) { r += buffer[index * 4 + 1]; g += buffer[index * 4 + 2]; b += buffer[index * 4 + 3]; } }
                    if (count == 0) return;
                    // The count is scaled by 65536 before tone mapping, and highlighted white
                    // traces use full strength. Each colour byte is the strength times the cell's
                    // mean level over Scale, or a fixed ratio (225/255 or 245/255) for monochrome
                    // traces.
                    int strength = WhiteTrace && highlight is not null ? 255 : toneMap.Strength(count * 65536L);
                    pixels[index * 4] = (byte)(strength * ((colorTrace || highlight is not null) ? (double)r / (count * transform.Scale) : .88235294117647058823529411764706));
                    pixels[index * 4 + 1] = (byte)(strength * ((colorTrace || highlight is not null) ? (double)g / (count * transform.Scale) : .96078431372549019607843137254902));
                    pixels[index * 4 + 2] = (byte)(strength * ((colorTrace || highlight is not null) ? (double)b / (count * transform.Scale) : .88235294117647058823529411764706));
                    pixels[index * 4 + 3] = 255;
                });
            // Post-processing runs in this order: white trace, width expansion (skipped in white
            // mode), persistence, and only then hue background and grid. The references are
            // therefore drawn onto the finished frame rather than passed through persistence.
            ApplyWhiteTrace(pixels, size, size);
            if (!WhiteTrace) traceWidth.Expand(pixels, size, size);
            persistence.Apply(pixels, size, size, frame, PersistenceEpoch);
            ApplyHueBackground(pixels, size, xc, yc, lx, ly);
            DrawReferences(pixels, size, xc, yc, lx, ly);

            return output;
        }

        /// <summary>
        /// Creates an axis log toggle with the shared toolbar icon, tooltip text, and spacing
        /// beside its combo box.
        /// </summary>
        private static System.Windows.Controls.Primitives.ToggleButton AxisLogButton(string axis)
        {
            var button = ScopeToolbarIcons.CreateLogToggle($"Logarithmic {axis} axis",
                $"{axis} axis: on = logarithmic, off = linear. Log expands the low end; centered and excursion ranges are offset before scaling.", false);
            button.Margin = new Thickness(5, 0, 3, 0);
            return button;
        }

        /// <summary>
        /// Builds an 18x18 icon of six 3-pixel hue bands at hue codes 0, 256, …, 1280 on the same
        /// 1536-step scale ApplyHueBackground uses. Freezing makes the drawing immutable, so WPF
        /// can share it across threads.
        /// </summary>
        private static System.Windows.Media.DrawingImage HueBackgroundIcon()
        {
            System.Windows.Media.DrawingGroup drawing = new();
            for (int band = 0; band < 6; band++)
            {
                ComponentReader.HueColor(band * 256, out int r, out int g, out int b);
                drawing.Children.Add(new System.Windows.Media.GeometryDrawing(
                    new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb((byte)r, (byte)g, (byte)b)), null,
                    new System.Windows.Media.RectangleGeometry(new Rect(band * 3, 0, 3, 18))));
            }
            drawing.Freeze();
            return new System.Windows.Media.DrawingImage(drawing);
        }

        /// <summary>
        /// Paints a dim hue strip behind the plot along whichever axis is hue, choosing X when both
        /// are. Colors per plot position are cached by size and log flag; orientation is applied at
        /// lookup, so it needs no cache key.
        /// </summary>
        private void ApplyHueBackground(byte[] pixels, int size, PlotChannel xc, PlotChannel yc, bool lx, bool ly)
        {
            if (!showHueBackground || (xc != PlotChannel.H && yc != PlotChannel.H)) return;
            bool horizontal = xc == PlotChannel.H;
            bool logarithmic = horizontal ? lx : ly;
            if (hueBackgroundKey != (size, logarithmic))
            {
                hueBackgroundColors = new (byte, byte, byte)[size];
                for (int index = 0; index < size; index++)
                {
                    // Each position is mapped back to a hue fraction through FromPlot, honouring
                    // the log axis, then to one of 1536 steps. The modulo folds the top end onto
                    // 0, so at size 512 both index 511 and index 0 get step 0.
                    ComponentReader.HueColor((int)Math.Round(FromPlot(PlotChannel.H,
                        index / (double)Math.Max(1, size - 1), logarithmic) * 1536) % 1536,
                        out int r, out int g, out int b);
                    // Colors are scaled to 30/255 of their level, so a full-level 255 channel
                    // becomes 30.
                    hueBackgroundColors[index] = ((byte)(b * 30 / 255), (byte)(g * 30 / 255), (byte)(r * 30 / 255));
                }
                hueBackgroundKey = (size, logarithmic);
            }
            Parallel.For(0, size, ScopeParallel.Options, y =>
            {
                for (int x = 0; x < size; x++)
                {
                    // On the vertical axis the index is flipped because row 0 is the top, where
                    // the highest hue value sits.
                    var (blue, green, red) = hueBackgroundColors[horizontal ? x : size - 1 - y];
                    int i = (y * size + x) * 4;
                    // Max preserves trace luminance, never dims and can't blow out a dense burst.
                    pixels[i] = Math.Max(pixels[i], blue);
                    pixels[i + 1] = Math.Max(pixels[i + 1], green);
                    pixels[i + 2] = Math.Max(pixels[i + 2], red);
                    pixels[i + 3] = 255;
                }
            });
        }

        /// <summary>
        /// Draws grid lines, the identity diagonal and the axis labels. With a log axis, lines are
        /// drawn as polylines so they follow the curved mapping.
        /// </summary>
        private void DrawReferences(byte[] pixels, int size, PlotChannel xc, PlotChannel yc, bool lx, bool ly)
        {
            int X(double value) => (int)Math.Round(ToPlot(xc, value, lx) * (size - 1));
            int Y(double value) => (int)Math.Round((1 - ToPlot(yc, value, ly)) * (size - 1));
            void Line(double x1, double y1, double x2, double y2) => Curve(x1, y1, x2, y2, true);
            // raw selects whether endpoints are channel values mapped through ToPlot, or plot-unit
            // values that are only log-scaled. Linear axes draw one segment with GridLine; log
            // axes use size clamped to 32..1024 segments, each rasterized step by step with
            // blended pixels.
            void Curve(double x1, double y1, double x2, double y2, bool raw)
            {
                int segments = lx | ly ? Math.Clamp(size, 32, 1024) : 1;
                int px = 0, py = 0;
                for (int index = 0; index <= segments; index++)
                {
                    double t = index / (double)segments;
                    double rawX = x1 + (x2 - x1) * t, rawY = y1 + (y2 - y1) * t;
                    int x = (int)Math.Round((raw ? ToPlot(xc, rawX, lx) : ScaleUnit(rawX, lx)) * (size - 1));
                    int y = (int)Math.Round((1 - (raw ? ToPlot(yc, rawY, ly) : ScaleUnit(rawY, ly))) * (size - 1));
                    if (segments == 1 && index > 0) gridIntensity.GridLine(pixels, size, size, px, py, x, y);
                    else if (segments > 1 && index == 0) gridIntensity.Blend(pixels, size, size, x, y, 48, 58, 48, 180);
                    else if (index > 0)
                    {
                        // Integer Bresenham walk from the previous vertex, where the error term
                        // picks X, Y or diagonal steps. The start pixel is skipped because the
                        // previous segment, or the index 0 blend, already drew it.
                        int cx = px, cy = py, dx = Math.Abs(x - cx), dy = -Math.Abs(y - cy);
                        int stepX = cx < x ? 1 : -1, stepY = cy < y ? 1 : -1, err = dx + dy;
                        while (cx != x || cy != y)
                        {
                            int e2 = err * 2;
                            if (e2 >= dy) { err += dy; cx += stepX; }
                            if (e2 <= dx) { err += dx; cy += stepY; }
                            gridIntensity.Blend(pixels, size, size, cx, cy, 48, 58, 48, 180);
                        }
                    }
                    px = x; py = y;
                }
            }
            if (showGrid)
            {
                // For RGB Lightness vs RGB Chroma, in-range RGB satisfies chroma ≤ 2·min(L, 1 -
                // L), the triangle (0,0)-(0.5,1)-(1,0). Lines from (s/2, s) to (s, 0) keep max = L
                // + C/2 = s, constant Value; lines from the origin to (1 - s/2, s) keep chroma/max
                // = s, constant HSV saturation. This case returns early, so the default grid is
                // not drawn.
                if (xc == PlotChannel.Midrange && yc == PlotChannel.Chroma)
                {
                    // RGB limits in the midrange-vs-saturation plane.
                    for (int step = 0; step <= 4; step++)
                    {
                        double saturation = step / 4.0;
                        Line(saturation / 2, saturation, saturation, 0);
                        if (step > 0) Line(0, 0, 1 - saturation / 2, saturation);
                        if (step > 0) gridIntensity.Text(pixels, size, size, X(1 - saturation / 2) + 3,
                            Y(saturation), $"{step * 25}% S");
                        if (step > 0) gridIntensity.Text(pixels, size, size, X(saturation / 2) + 3,
                            Y(saturation) - 12, $"{step * 25}% V");
                    }
                    Line(0, 0, .5, 1); Line(.5, 1, 1, 0); Line(0, 0, 1, 0);
                    gridIntensity.Text(pixels, size, size, 5, 5, "Chroma vs Lightness - RGB limits");
                    gridIntensity.Text(pixels, size, size, 5, Math.Max(0, size - 14),
                        $"RGB Lightness{(lx ? " Log" : "")} / Chroma{(ly ? " Log" : "")} - not Y");
                    return;
                }
                // The default grid is an identity diagonal in plot units plus five lines per axis
                // at quarters of the scaled range. With a log axis, the 25% line sits at
                // log10(3.25) ≈ 0.512 of the width.
                Curve(0, 0, 1, 1, false);
                for (int step = 0; step <= 4; step++)
                {
                    int x = (int)Math.Round(ScaleUnit(step / 4.0, lx) * (size - 1));
                    int y = (int)Math.Round((1 - ScaleUnit(step / 4.0, ly)) * (size - 1));
                    gridIntensity.GridLine(pixels, size, size, x, 0, x, size - 1);
                    gridIntensity.GridLine(pixels, size, size, 0, y, size - 1, y);
                }
                gridIntensity.Text(pixels, size, size, 5, 5, $"Y{(ly ? " Log" : "")}: {Labels[(int)yc]} {High(yc)}");
                gridIntensity.Text(pixels, size, size, 5, Math.Max(0, size - 14),
                    $"{Low(xc)}   X{(lx ? " Log" : "")}: {Labels[(int)xc]}   {High(xc)}");
            }
        }

        /// <summary>
        /// Exposes the view's controls for automation under fixed ids. Axis choices are keyed by
        /// the enum name and display their label.
        /// </summary>
        IEnumerable<ScopeControl> IScopeControls.GetControls()
        {
            List<ScopeControl> controls = new();
            controls.AddRange(PictureNavigationControls());
            controls.Add(ScopeControl.Choice<ChannelChoice>("x-axis", "X axis", xSelector, channel => channel.Channel.ToString(), channel => channel.Label));
            controls.Add(ScopeControl.Choice<ChannelChoice>("y-axis", "Y axis", ySelector, channel => channel.Channel.ToString(), channel => channel.Label));
            controls.Add(ScopeControl.Toggle("log-x", "Logarithmic X axis", logX));
            controls.Add(ScopeControl.Toggle("log-y", "Logarithmic Y axis", logY));
            controls.Add(ScopeControl.Toggle("color-trace", "Color trace", color));
            controls.Add(ScopeControl.Toggle("grid", "Grid", grid));
            controls.Add(ScopeControl.Toggle("full-resolution", "Full input sampling", full));
            controls.Add(ScopeControl.Toggle("half-frame-rate", "Half frame rate", half));
            controls.Add(ScopeControl.Toggle("gpu-trace", "CRT trace (GPU)", crt));
            controls.Add(ScopeControl.Number("intensity", "Trace intensity", intensity, "%"));
            controls.Add(traceContrast.AutomationControl());
            controls.Add(traceWidth.AutomationControl());
            controls.Add(traceWidth.AutoControl());
            controls.Add(gridIntensity.AutomationControl());
            controls.Add(persistence.AutomationControl());
            return controls;
        }

        /// <summary>
        /// The hover position is in plot units with Y growing downward, so Y is flipped before
        /// FromPlot converts both coordinates to channel values.
        /// </summary>
        protected override string FormatGraphHover(Point position, VideoFrame frame)
        {
            return $"Cursor · X {Labels[(int)xChannel]}:{ScopeHoverCoordinates.Axis(xChannel, FromPlot(xChannel, position.X, logarithmicX))} · " +
                $"Y {Labels[(int)yChannel]}:{ScopeHoverCoordinates.Axis(yChannel, FromPlot(yChannel, 1 - position.Y, logarithmicY))}";
        }

        /// <summary>
        /// Describes the plot as a reference plane in user units: degrees for hue, centred Cr/Cb,
        /// and -0.25..1.25 for excursion channels. The forward delegate converts these units back
        /// to normalized values before ToPlot, and the inverse applies FromPlot and then
        /// ToAxisUnit. The axes and log flags are copied, so the delegates keep the settings in
        /// force when the property is read.
        /// </summary>
        protected override IReadOnlyList<ReferencePlane>? ReferencePlanes
        {
            get
            {
                static double LowUnit(PlotChannel channel) => HasExcursionRange(channel) ? -.25
                    : channel is PlotChannel.Cr or PlotChannel.Cb ? -.5 : 0;
                static double HighUnit(PlotChannel channel) => HasExcursionRange(channel) ? 1.25
                    : channel == PlotChannel.H ? 360 : channel is PlotChannel.Cr or PlotChannel.Cb ? .5 : 1;
                double xLow = LowUnit(xChannel), xHigh = HighUnit(xChannel), yLow = LowUnit(yChannel), yHigh = HighUnit(yChannel);
                var xc = xChannel; var yc = yChannel; var lx = logarithmicX; var ly = logarithmicY;
                return
                    new[]
                    {
                    new ReferencePlane($"channel:{xChannel}:{yChannel}", Labels[(int)xChannel] + " / " + Labels[(int)yChannel],
                        xChannel == PlotChannel.H ? "degrees" : "normalized", yChannel == PlotChannel.H ? "degrees" : "normalized",
                        xLow, xHigh, yLow, yHigh,
                        p => new Point((ToPlot(xc, xc == PlotChannel.H ? p.X / 360
                            : xc is PlotChannel.Cr or PlotChannel.Cb ? p.X + .5 : p.X, lx)), 1 - ToPlot(yc, yc == PlotChannel.H ? p.Y / 360
                            : yc is PlotChannel.Cr or PlotChannel.Cb ? p.Y + .5 : p.Y, ly)),
                        p => new Point(ToAxisUnit(xc, FromPlot(xc, p.X, lx)), ToAxisUnit(yc, FromPlot(yc, 1 - p.Y, ly))),
                        true, true)
                    };
            }
        }
        /// <summary>
        /// Combo-box item whose ToString returns the label, so the item displays that text.
        /// </summary>
        private sealed record ChannelChoice(PlotChannel Channel, string Label)
        {
            public override string ToString() => Label;
        }

        /// <summary>
        /// Axis pair for a preset; UpdatePresetSelection compares X and Y with the current
        /// channels.
        /// </summary>
        internal sealed record PlotPreset(string Name, PlotChannel X, PlotChannel Y);
    }
}
