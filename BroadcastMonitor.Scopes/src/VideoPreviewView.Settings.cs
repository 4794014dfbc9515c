/*
 * Holds the settings and presentation side of a video preview scope. It hands its output state to
 * another scope view, saves and restores its options as a string dictionary, picks fixed crop
 * viewports and folds option sections into expanders. It also decides, frame by frame, how a
 * picture reaches the GPU presenter. CaptureOutputState reads the state now and applies it later
 * through a delegate, while CopyOutputStateTo applies it at once. Both make the target a caption
 * follower and keep the target's own crop. RestoreSettings reads the keys CaptureSettings writes
 * and leaves the current value in place for any key that is missing or does not parse.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Globalization;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using OpenCvSharp;

namespace BroadcastMonitor.Scopes;

internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
	public override ScopeOutputState CaptureOutputState()
	{
		// The values are read into locals before the delegate is built, so changes made to this
		// view after capture do not leak into the state applied later.
		Inspection settings = inspection;
		GradeComparison comparison = gradeComparison;
		SharedFrameSource captionSource = CaptionSource;
		string? selectedCaptionChannel = captionChannelSelector.SelectedItem as string;
		string captionContent = captionText.Text;
		DateTimeOffset capturedAt = DateTimeOffset.UtcNow;
		return base.CaptureOutputState().Then(delegate (IScopeView target)
		{
			// Picture inspection reaches any IPictureInspection target, but captions and grade
			// comparison reach only another VideoPreviewView.
			if (target is IPictureInspection pictureTarget)
			{
				pictureTarget.SetPictureInspection(settings.Channel, settings.Monochrome, settings.Invert, settings.Tone, settings.Channels);
			}
			if (target is VideoPreviewView preview)
			{
				preview.SeedOutputCaptions(captionSource, selectedCaptionChannel, captionContent, capturedAt);
				// The with expression copies the comparison but takes Crop from the target's own
				// viewport, so the target keeps its framing.
				preview.SetGradeComparison(comparison with { Crop = preview.PresentationViewport.Crop });
			}
		});
	}

	public override void CopyOutputStateTo(IScopeView target)
	{
		base.CopyOutputStateTo(target);
		// Skipping self avoids making this view its own caption output source.
		if (target is VideoPreviewView preview && preview != this)
		{
			// The caption subscription and timer are torn down only when the source actually
			// changes, so repeated copies to an already linked preview leave its caption state
			// alone.
			if (!ReferenceEquals(preview.captionOutputSource, this))
			{
				preview.captionOutputSource = this;
				preview.captionSubscription?.Dispose();
				preview.captionSubscription = null;
				preview.captionTimer.Stop();
			}
			preview.UpdateCaptionOverlay();
			GradeComparison comparison = gradeComparison;
			preview.SetGradeComparison(comparison with { Crop = preview.PresentationViewport.Crop });
		}
		// Inspection is copied to every IPictureInspection target, not only to previews.
		Inspection settings = inspection;
		if (target is IPictureInspection pictureTarget)
		{
			pictureTarget.SetPictureInspection(settings.Channel, settings.Monochrome, settings.Invert, settings.Tone, settings.Channels);
		}
	}

	/// <summary>
	/// Upper-third zoom takes precedence over the grid. A grid section of 0 means no fixed crop
	/// (null). Otherwise the crop comes from the section mask in pictureGridSections.
	/// </summary>
	private PictureViewport? FixedPictureCrop
	{
		get
		{
			if (pictureUpperThirdZoom)
			{
				return PictureViewport.UpperThird;
			}
			return pictureGridSection == 0
				? null
				: PictureViewport.AverageSections(pictureGridSections, PictureViewport.GridSection);
		}
	}

	public void SetPictureGridZoom(int section, bool upperThird = false, int sections = 0)
	{
		// The mask is normalised before the comparison, so a request equal to the current state
		// after normalising does nothing.
		sections = PictureViewport.SectionMask(section, sections);
		if (pictureGridSection != section || pictureGridSections != sections || pictureUpperThirdZoom != upperThird)
		{
			pictureGridSection = section;
			pictureGridSections = sections;
			pictureUpperThirdZoom = upperThird;
			// While face zoom is active the new grid values are stored, but the viewport set by
			// face zoom is left untouched.
			if (!pictureFaceZoom)
			{
				StopFaceCamera();
				SetTemporaryPictureViewport(FixedPictureCrop);
			}
		}
	}

	private VideoChannelView EffectiveChannel => inspection.Channel ?? channel;

	/// <summary>
	/// A null source yields false through the ?. == true test, so no preparation is requested
	/// without a source.
	/// </summary>
	protected override bool RequiresSourcePreparation =>
		source?.HasPresentationLut == true && !source.DefersLutPixels;

	protected override VideoFrame? AcquireSourceFrame(SharedFrameSource? current) =>
		steadyAutoSelectPlayback ? current?.AcquireForLivePicture() : current?.AcquireForPresentation();

	/// <summary>
	/// Example: with ActualWidth 1000 and the false-colour reference visible, the width is 936
	/// minus InspectorPaneWidth when the point inspector is on. The result is clamped at 0.
	/// </summary>
	private double PictureWidth =>
		Math.Max(0, ActualWidth - (falseColorReference.Visibility == Visibility.Visible ? 64 : 0) - (PointInspectorEnabled ? InspectorPaneWidth : 0));

	/// <summary>
	/// The parameterless constructor delegates with a fixed edition and preview audio on.
	/// </summary>
	public VideoPreviewView() : this(ProductEdition.Syrono, previewAudio: true)
	{
	}

	public override FrameworkElement? PrimarySelector => toolbarControls;

	/// <summary>
	/// The section is replaced at its own index, so the option order is kept. A section that is not
	/// a direct child of options is left as is.
	/// </summary>
	private void CompactOptionsSection(StackPanel section, string title, params CheckBox[] toggles)
	{
		int index = options.Children.IndexOf(section);
		if (index < 0)
		{
			return;
		}

		options.Children.RemoveAt(index);
		options.Children.Insert(index, CollapsibleOptions(title, section, toggles));
	}

	private static Expander CollapsibleOptions(string title, StackPanel content, params CheckBox[] toggles)
	{
		// A leading TextBlock is dropped because the expander header shows the title instead.
		if (content.Children.Count > 0 && content.Children[0] is TextBlock)
		{
			content.Children.RemoveAt(0);
		}

		content.Margin = new Thickness(0, 8, 0, 0);
		var header = new TextBlock { Foreground = Brushes.WhiteSmoke, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };
		foreach (CheckBox toggle in toggles)
		{
			toggle.Checked += (_, _) => UpdateHeader();
			toggle.Unchecked += (_, _) => UpdateHeader();
		}
		UpdateHeader();

		var expander = new Expander
		{
			Foreground = Brushes.WhiteSmoke, Header = header, Content = content,
			IsExpanded = false, Padding = new Thickness(8), Margin = new Thickness(0, 0, 0, 6),
			Background = new SolidColorBrush(Color.FromRgb(52, 52, 52))
		};
		// Binding to the content's Visibility lets code that hides the section also hide the whole
		// expander.
		expander.SetBinding(VisibilityProperty, new Binding(nameof(UIElement.Visibility)) { Source = content });
		AutomationProperties.SetName(expander, title);
		ScopeSettingsGroup.SetTitle(expander, title);
		// Only a section with exactly one toggle registers that toggle with the settings group.
		if (toggles.Length == 1)
		{
			ScopeSettingsGroup.SetToggle(expander, toggles[0]);
		}
		return expander;

		void UpdateHeader()
		{
			// Example: with two toggles both unchecked the header fades to 0.6 opacity. A section
			// with no toggles always stays at 1.
			bool enabled = toggles.Any(toggle => toggle.IsChecked == true);
			header.Text = title;
			header.Opacity = toggles.Length == 0 || enabled ? 1 : 0.6;
		}
	}

	public override FrameworkElement OptionsElement => options;

	/// <summary>
	/// Read with Volatile.Read to pair with the Volatile.Write calls in TryPresentGpu.
	/// </summary>
	public override double DisplayAspectRatio => Volatile.Read(ref displayAspectRatio);

	/// <summary>
	/// Numbers are written with the invariant culture and enums by name, which matches the parsing
	/// in RestoreSettings. pointInspector duplicates the tool choice as a fallback for restore. The
	/// extra sets are merged with ToDictionary, which throws if any key appears twice across them.
	/// </summary>
	public override IReadOnlyDictionary<string, string> CaptureSettings() => new Dictionary<string, string>
	{
		["audioOutputDevice"] = audioOutputDevice,
		["pictureTool"] = ActivePictureTool.ToString(),
		["scopeHighlight"] = (scopeHighlight.IsChecked ?? false).ToString(),
		["analysisRegionDisplayMode"] = analysisRegionDisplayMode.ToString(),
		["analysisRegionShape"] = analysisRegionShape.ToString(),
		["pointInspector"] = (ActivePictureTool == PictureTool.PixelInspector).ToString(),
		["pointInspectorSampleSize"] = inspectorSampleSize.ToString(CultureInfo.InvariantCulture),
		["channel"] = channel.ToString(),
		["falseColorPreserveDetail"] = falseColorPreserveDetail.ToString(),
		["lumaTargetLower"] = lumaTargetLower.ToString(CultureInfo.InvariantCulture),
		["lumaTargetUpper"] = lumaTargetUpper.ToString(CultureInfo.InvariantCulture),
		["grayscale"] = grayscale.ToString(),
		["transparent"] = transparent.ToString(),
		["focusMode"] = (focusPeaking ? "Peaking" : "Enhancement"),
		["peakingColor"] = peakingColor.ToString(CultureInfo.InvariantCulture),
		["detailEnhancement"] = detail.ToString(),
		["detailStrength"] = detailStrength.ToString(CultureInfo.InvariantCulture),
		["detailThreshold"] = detailThreshold.ToString(CultureInfo.InvariantCulture),
		["alignmentGrid"] = alignmentGridSelector.SelectedItem.ToString()!,
		["spiralPosition"] = spiralPositionSelector.SelectedItem.ToString()!,
		["showTimecode"] = (timecodeToggle.IsChecked ?? false).ToString(),
		["showCaptions"] = (captionToggle.IsChecked ?? false).ToString(),
		["captionChannel"] = captionChannelSelector.SelectedItem.ToString()!,
		["saturationZebra"] = saturationZebra.ToString(),
		["gamutZebra"] = gamutZebra.ToString(),
		["broadcastLimits"] = broadcastLimits.ToString(),
		["zebrasEnabled"] = zebrasEnabled.ToString(),
		["saturationZebraThreshold"] = saturationThreshold.ToString(CultureInfo.InvariantCulture),
		["highZebra"] = highZebra.ToString(),
		["lowZebra"] = lowZebra.ToString(),
		["highZebraThreshold"] = highThreshold.ToString(CultureInfo.InvariantCulture),
		["lowZebraThreshold"] = lowThreshold.ToString(CultureInfo.InvariantCulture),
		["bandZebra"] = bandZebra.ToString(),
		["bandZebraLower"] = bandLower.ToString(CultureInfo.InvariantCulture),
		["bandZebraUpper"] = bandUpper.ToString(CultureInfo.InvariantCulture),
		["hueBand"] = hueBand.ToString(),
		["hueBandStart"] = hueStart.ToString(CultureInfo.InvariantCulture),
		["hueBandEnd"] = hueEnd.ToString(CultureInfo.InvariantCulture),
	}.Concat(CaptureSkinZebraSettings()).Concat(CaptureAutoSelectSettings())
	 .Concat(captionTranscriptionOptions.CaptureSettings())
	 .ToDictionary(entry => entry.Key, entry => entry.Value);

	/// <summary>
	/// Each key is optional. A missing or unparsable value leaves the current control state as it
	/// is. Most values are applied through controls rather than fields, and the render is
	/// invalidated once at the end.
	/// </summary>
	public override void RestoreSettings(IReadOnlyDictionary<string, string> settings)
	{
		if (settings.TryGetValue("audioOutputDevice", out string? selectedAudioOutput))
		{
			SetAudioOutputDevice(selectedAudioOutput);
		}
		RestoreCaptionSettings(settings);
		if (settings.TryGetValue("scopeHighlight", out string? highlightValue) && bool.TryParse(highlightValue, out bool useHighlight))
		{
			scopeHighlight.IsChecked = useHighlight;
		}
		// Enum.IsDefined rejects numeric strings such as "42", which Enum.TryParse accepts even
		// though they name no member.
		if (settings.TryGetValue("analysisRegionDisplayMode", out string? regionDisplayValue) && Enum.TryParse(regionDisplayValue, out AnalysisRegionDisplayMode regionDisplayMode) && Enum.IsDefined(regionDisplayMode))
		{
			analysisRegionDisplaySelector.SelectedItem = regionDisplayMode;
		}
		if (settings.TryGetValue("analysisRegionShape", out string? regionShapeValue) && Enum.TryParse(regionShapeValue, out AnalysisRegionShape regionShape) && Enum.IsDefined(regionShape))
		{
			analysisRegionShapeSelector.SelectedItem = regionShape;
		}
		// Only values found in the selector's own list are accepted.
		if (settings.TryGetValue("spiralPosition", out string? spiralValue) && SpiralPositions.Contains(spiralValue))
		{
			spiralPositionSelector.SelectedItem = spiralValue;
		}
		if (settings.TryGetValue("alignmentGrid", out string? alignmentGridValue) && AlignmentGrids.Contains(alignmentGridValue))
		{
			alignmentGridSelector.SelectedItem = alignmentGridValue;
		}
		if (settings.TryGetValue("pointInspectorSampleSize", out string? inspectorSampleSizeValue) &&
			int.TryParse(inspectorSampleSizeValue, out int sampleSize))
		{
			SetInspectorSampleSize(sampleSize);
		}
		// pictureTool wins. The boolean pointInspector is read only when pictureTool is absent or
		// invalid, and it maps to either the pixel inspector or pan.
		if (settings.TryGetValue("pictureTool", out string? toolValue) && Enum.TryParse(toolValue, out PictureTool tool) &&
			Enum.IsDefined(tool))
		{
			SetPictureTool(tool);
		}
		else if (settings.TryGetValue("pointInspector", out string? inspectorValue) &&
			bool.TryParse(inspectorValue, out bool pointInspector))
		{
			SetPictureTool(pointInspector ? PictureTool.PixelInspector : PictureTool.Pan);
		}
		// Both limits are clamped to 0..100 and then sorted. Example: saved lower 90 and upper 20
		// become lower 20 and upper 90, and both text inputs are rewritten to match.
		int loweredLimit = RestoreTargetLimit(settings, "lumaTargetLower", lumaTargetLower);
		int raisedLimit = RestoreTargetLimit(settings, "lumaTargetUpper", lumaTargetUpper);
		lumaTargetLower = Math.Min(loweredLimit, raisedLimit);
		lumaTargetUpper = Math.Max(loweredLimit, raisedLimit);
		lumaTargetLowerInput.Text = lumaTargetLower.ToString(CultureInfo.InvariantCulture);
		lumaTargetUpperInput.Text = lumaTargetUpper.ToString(CultureInfo.InvariantCulture);
		if (settings.TryGetValue("falseColorPreserveDetail", out string? falseColorDetailValue) && bool.TryParse(falseColorDetailValue, out bool preserveFalseColorDetail))
		{
			falseColorDetailToggle.IsChecked = preserveFalseColorDetail;
		}
		// Parsing ignores case. A channel not offered in availableChannels falls back to the first
		// available entry.
		if (settings.TryGetValue("channel", out string? channelValue) && Enum.TryParse(channelValue, ignoreCase: true, out VideoChannelView restoredChannel))
		{
			channelSelector.SelectedItem = availableChannels.FirstOrDefault(x => x.Value == restoredChannel) ?? availableChannels[0];
		}
		if (settings.TryGetValue("grayscale", out string? grayscaleValue) && bool.TryParse(grayscaleValue, out bool monochrome))
		{
			grayscaleToggle.IsChecked = monochrome;
		}
		if (settings.TryGetValue("transparent", out string? transparentValue) && bool.TryParse(transparentValue, out bool transparentPicture))
		{
			transparentToggle.IsChecked = transparentPicture;
		}
		if (settings.TryGetValue("showTimecode", out string? timecodeValue) && bool.TryParse(timecodeValue, out bool showTimecode))
		{
			timecodeToggle.IsChecked = showTimecode;
		}
		// The palette is rebuilt once from the current channel, detail flag and target limits
		// after they have been restored.
		falseColorReference.SetPalette(channel, falseColorPreserveDetail, lumaTargetLower, lumaTargetUpper);

		RestoreZebra(settings, "saturationZebra", "saturationZebraThreshold", saturationZebraToggle, saturationZebraSlider);
		if (settings.TryGetValue("gamutZebra", out string? gamutValue) && bool.TryParse(gamutValue, out bool showGamut))
		{
			gamutZebraToggle.IsChecked = showGamut;
		}
		RestoreSkinZebraSettings(settings);
		RestoreAutoSelectSettings(settings);

		// Any value other than "Peaking", including a missing key, selects index 0.
		focusModeSelector.SelectedIndex = settings.TryGetValue("focusMode", out string? modeValue) && modeValue == "Peaking" ? 1 : 0;
		if (settings.TryGetValue("peakingColor", out string? colorValue) && int.TryParse(colorValue, out int color))
		{
			// A colour that is not found in PeakingColors selects the first entry.
			int colorIndex = Array.IndexOf(PeakingColors, color);
			peakingColorSelector.SelectedIndex = colorIndex >= 0 ? colorIndex : 0;
		}
		// Both calls read the same detailEnhancement toggle key, each paired with a different
		// value key and slider.
		RestoreZebra(settings, "detailEnhancement", "detailStrength", detailToggle, detailStrengthSlider);
		RestoreZebra(settings, "detailEnhancement", "detailThreshold", detailToggle, detailThresholdSlider);
		if (settings.TryGetValue("broadcastLimits", out string? limitsValue) && bool.TryParse(limitsValue, out bool limits))
		{
			broadcastLimitsToggle.IsChecked = limits;
		}
		RestoreZebra(settings, "highZebra", "highZebraThreshold", highZebraToggle, highZebraSlider);
		RestoreZebra(settings, "lowZebra", "lowZebraThreshold", lowZebraToggle, lowZebraSlider);
		if (settings.TryGetValue("bandZebra", out string? bandValue) && bool.TryParse(bandValue, out bool bandZebra))
		{
			bandZebraToggle.IsChecked = bandZebra;
		}
		// The band limits are ordered so the lower slider never exceeds the upper one. Example:
		// 200 and 50 restore as lower 50 and upper 200.
		int restoredLower = RestoreBandLimit(settings, "bandZebraLower", bandLower);
		int restoredUpper = RestoreBandLimit(settings, "bandZebraUpper", bandUpper);
		bandLowerSlider.Value = Math.Min(restoredLower, restoredUpper);
		bandUpperSlider.Value = Math.Max(restoredLower, restoredUpper);
		if (settings.TryGetValue("hueBand", out string? hueValue) && bool.TryParse(hueValue, out bool hueZebra))
		{
			hueBandToggle.IsChecked = hueZebra;
		}
		hueStartSlider.Value = RestoreHueLimit(settings, "hueBandStart", hueStart);
		hueEndSlider.Value = RestoreHueLimit(settings, "hueBandEnd", hueEnd);

		// This runs after every restore, so editions without full picture always end with these
		// eight overlays off. High zebra and broadcast limits are left as restored.
		if (!EditionPolicy.AllowsFullPicture(edition))
		{
			timecodeToggle.IsChecked = lowZebraToggle.IsChecked = bandZebraToggle.IsChecked = hueBandToggle.IsChecked = saturationZebraToggle.IsChecked = gamutZebraToggle.IsChecked = skinZebraToggle.IsChecked = detailToggle.IsChecked = false;
		}
		// An explicit master switch wins. Otherwise, if any single zebra key is present, the
		// master follows the current zebra fields.
		if (settings.TryGetValue("zebrasEnabled", out string? zebraMasterValue) && bool.TryParse(zebraMasterValue, out bool enableZebras))
		{
			zebrasToggle.IsChecked = enableZebras;
		}
		else if (new[] { "highZebra", "lowZebra", "bandZebra", "hueBand", "saturationZebra", "gamutZebra", "skinZebra" }.Any(settings.ContainsKey))
		{
			// this.bandZebra is needed because the local bandZebra parsed above shadows the field.
			zebrasToggle.IsChecked = highZebra || lowZebra || this.bandZebra || hueBand || saturationZebra || gamutZebra || skinZebra;
		}
		InvalidateRender();
	}

	protected override void OnFramePresented(VideoAncillaryData? ancillaryData, bool hasSignal)
	{
		// Without a signal the timecode is cleared. With a signal the first ancillary timecode is
		// used, which is null when none is present.
		presentedTimecode = hasSignal ? ancillaryData?.Timecodes.FirstOrDefault() : null;
		UpdateTimecodeOverlay();
		PresentAutoSelectOverlay(hasSignal);
		RefreshGradePairOverlays();
		if (hasSignal)
		{
			RefreshCurveHighlight();
		}
		else
		{
			ResetCurveHighlightMask();
		}
		// Losing the signal also resets the caption decoder and the curve highlight mask.
		if (!hasSignal)
		{
			ResetCaptionDecoder();
		}
	}

	/// <summary>
	/// Parsing uses the invariant culture and then clamps to 0..100. Example: "150" gives 100,
	/// while "abc" or a missing key returns the fallback.
	/// </summary>
	private static int RestoreTargetLimit(IReadOnlyDictionary<string, string> settings, string key, int fallback)
	{
		return settings.TryGetValue(key, out string? value) &&
			int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out int limit)
			? Math.Clamp(limit, 0, 100)
			: fallback;
	}

	private void UpdateFalseColorDetail()
	{
		falseColorPreserveDetail = falseColorDetailToggle.IsChecked ?? false;
		falseColorReference.SetPalette(channel, falseColorPreserveDetail, lumaTargetLower, lumaTargetUpper);
	}

	private void UpdateTimecodeOverlay()
	{
		timecodeText.Text = presentedTimecode is null ? string.Empty : ClockView.FormatTimecode(presentedTimecode);
		timecodeOverlay.Visibility = timecodeToggle.IsChecked == true && presentedTimecode is not null
			? Visibility.Visible
			: Visibility.Collapsed;
		// The picture is fitted to PictureWidth by ActualHeight at the display aspect ratio.
		// Example: width 1600, height 1000 and ratio 16/9 give a display of 1600 by 900, an inset
		// of 22.5, a font size of 40.5 and a bottom margin of 72.5.
		double displayHeight = Math.Min(ActualHeight, PictureWidth / DisplayAspectRatio);
		double displayWidth = Math.Min(PictureWidth, displayHeight * DisplayAspectRatio);
		double inset = displayHeight * 0.025;
		// The font size is kept at 1 or above, so a collapsed view still gets a valid size.
		timecodeText.FontSize = Math.Max(1, displayHeight * 0.045);
		timecodeOverlay.Padding = new Thickness(inset * 0.6, inset * 0.2, inset * 0.6, inset * 0.2);
		timecodeOverlay.MaxWidth = displayWidth;
		timecodeOverlay.Margin = new Thickness(0, 0, 0, (ActualHeight - displayHeight) / 2 + inset);
		UpdateCaptionLayout();
		alignmentOverlay?.InvalidateVisual();
	}

	/// <summary>
	/// The base path presents without a skin guide.
	/// </summary>
	protected override bool TryPresentGpu(VideoFrame frame, GpuBitmapPresenter target) =>
		TryPresentGpu(frame, target, null);

	private bool TryPresentGpu(VideoFrame frame, GpuBitmapPresenter target, PictureSkinGuide? guide)
	{
		// The comparison and inspection are copied once into locals, so the whole frame is built
		// from one consistent set of values.
		GradeComparison comparison = gradeComparison;
		VideoFrame? comparisonInput = ComparisonInput(frame, comparison);
		bool sideBySide = comparison.SideBySide && comparisonInput is not null;
		// A before-only view without UsesBoth shows the frame from before the creative LUT.
		if (comparison is { Before: true, UsesBoth: false })
		{
			frame = frame.BeforeCreativeLut;
		}
		Inspection pictureInspection = inspection;
		VideoChannelView pictureChannel = pictureInspection.Channel ?? channel;
		// Grayscale applies only when no RGB channels are isolated. With an inspection channel
		// override only the inspection monochrome flag counts. Otherwise either global grayscale
		// or inspection monochrome enables it.
		bool displayGrayscale = pictureInspection.Channels == RgbChannels.None && (pictureInspection.Channel.HasValue ? pictureInspection.Monochrome : grayscale || pictureInspection.Monochrome);
		bool zebras = zebrasEnabled;
		// plainPicture is true only when no overlay, LUT, colour conversion, channel change or
		// zebra needs processing.
		bool plainPicture = !broadcastLimits && !transparent && !DisplayColor.NeedsDisplayP3Conversion(frame) && frame.SourceLut is null &&
			pictureChannel == VideoChannelView.Rgb && pictureInspection.Channels == RgbChannels.None &&
			pictureInspection.Tone == 0 && !pictureInspection.Invert && !displayGrayscale &&
			(!zebras || !highZebra && !lowZebra && !bandZebra && !hueBand && !saturationZebra && !gamutZebra && !skinZebra) && !detail;
		// Plain V210 frames of at least 3840 by 2160 are declined when auto-select is off and no
		// comparison is shown, unless the environment variable is "1".
		if (comparisonInput is null && plainPicture && !autoSelect.Enabled && frame.PixelFormat == VideoPixelFormat.V210 &&
			frame.Width >= 3840 && frame.Height >= 2160 && DiagnosticEnvironment.GetVariable("BROADCASTMONITOR_GPU_PICTURE") != "1")
		{
			return false;
		}
		// A tightly packed BGRA frame is wrapped directly (rows exactly width times 4 bytes, for
		// example 7680 bytes at width 1920). frame.Acquire() is passed to the wrapper, and the
		// using statement disposes the wrapper after submitting.
		if (comparisonInput is null && plainPicture && frame.PixelFormat == VideoPixelFormat.Bgra8 && frame.RowBytes == frame.Width * 4)
		{
			using ScopeFrame bitmap = ScopeFrame.Wrap(
				frame.Width,
				frame.Height,
				frame.PixelMemory,
				frame.Acquire(),
				frame.DisplayAspectRatio,
				frame.Sequence,
				frame.Timestamp,
				frame.HasSignal,
				frame.ColorSpace,
				frame.TransferFunction);
			target.Submit(bitmap);
			Volatile.Write(ref displayAspectRatio, frame.DisplayAspectRatio);
			return true;
		}
		// Zebra overlays are gated by the master zebras switch. Detail, peaking, limits and
		// transparency do not depend on it.
		bool showHighZebra = zebras == true && highZebra;
		bool showLowZebra = zebras == true && lowZebra;
		bool showBandZebra = zebras == true && bandZebra;
		int zebraHighThreshold = highThreshold;
		int zebraLowThreshold = lowThreshold;
		int zebraBandLower = bandLower;
		int zebraBandUpper = bandUpper;
		bool showDetail = detail;
		int pictureDetailStrength = detailStrength;
		int pictureDetailThreshold = detailThreshold;
		// Both are fixed at false on this path.
		bool displayPeaking = false;
		bool displayAdaptiveLut = false;
		bool showBroadcastLimits = broadcastLimits;
		bool showTransparent = transparent;
		bool showFocusPeaking = focusPeaking;
		int picturePeakingColor = peakingColor;
		bool showHueBand = zebras == true && hueBand;
		int zebraHueStart = hueStart;
		int zebraHueEnd = hueEnd;
		bool showSaturationZebra = zebras == true && saturationZebra;
		int zebraSaturationThreshold = saturationThreshold;
		bool preserveFalseColorDetail = falseColorPreserveDetail;
		int targetLower = lumaTargetLower;
		int targetUpper = lumaTargetUpper;
		int tone = pictureInspection.Tone;
		bool invert = pictureInspection.Invert;
		// Monochrome is kept only for false colour, hue-saturation or RGB isolation views. Plain
		// grayscale is carried separately in displayGrayscale.
		bool pictureMonochrome = pictureInspection.Monochrome &&
			(PictureFalseColor.IsFalseColor(pictureChannel) || pictureChannel == VideoChannelView.HueSaturation || pictureInspection.Channels != RgbChannels.None);
		RgbChannels pictureRgbChannels = pictureInspection.Channels;
		bool showGamutZebra = zebras == true && gamutZebra;
		// The skin guide exists only when both the master zebras switch and skin zebra are on.
		PictureSkinZebra? skinGuide = zebras == true && skinZebra ? WithSkinGuide(skinRanges, guide) : null;
		GpuPictureSettings settings = new GpuPictureSettings(pictureChannel, displayGrayscale, showHighZebra, showLowZebra, showBandZebra, zebraHighThreshold, zebraLowThreshold, zebraBandLower, zebraBandUpper, showDetail, pictureDetailStrength, pictureDetailThreshold, displayPeaking, displayAdaptiveLut, default, 0, 0, showHueBand, zebraHueStart, zebraHueEnd, showSaturationZebra, zebraSaturationThreshold, preserveFalseColorDetail, targetLower, targetUpper, tone, invert, pictureMonochrome, pictureRgbChannels, showGamutZebra, skinGuide, showFocusPeaking, picturePeakingColor, showTransparent, showBroadcastLimits);
		// If submission fails the method returns false and the stored aspect ratio is left
		// unchanged.
		if (!target.TrySubmitPicture(frame, settings, comparisonInput, comparison.Split, sideBySide))
		{
			return false;
		}
		// Side by side shows two pictures across the width, so the ratio doubles. Example: 16/9
		// becomes 32/9.
		Volatile.Write(ref displayAspectRatio, frame.DisplayAspectRatio * (sideBySide ? 2 : 1));
		return true;
	}

	protected override bool HasPicturePriority => true;

	/// <summary>
	/// An analysis slot is needed for the skin guide, or when auto-select is enabled with its model
	/// ready outside steady auto-select playback.
	/// </summary>
	protected override bool RequiresAnalysisSlot =>
		UsesSkinGuide || (!steadyAutoSelectPlayback && autoSelect.Enabled && AutoModelReady);
}
