/*
 * Shows the selected source's picture as a scope view with its option panels, overlays and
 * automation controls, and manages an analysis region drawn with the pointer. The constructor
 * creates every control and wires its toggles, sliders and selectors so that each change writes a
 * volatile field and asks for a redraw. It then lays out the option sections the edition allows
 * and runs the feature initializers, and only after that shifts every child one grid column right
 * to make room for the false-colour strip. GetControls and OverlayAutomationControls expose the
 * same controls under string keys, and full-picture editions get the longer list. The alignment
 * overlay draws guides, one of which is the geometry built by GoldenSpiral. The analysis-region
 * code uses presenter mouse events and a timer firing about 30 times a second; the timer keeps the
 * source's region consistent with the current frame and removes the region this view placed once
 * it no longer applies.
 */
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using NAudio.Wave;
using Microsoft.Win32;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Full-picture view of the selected source.
/// </summary>
internal sealed partial class VideoPreviewView : RealtimeScopeView, IScopeControls, IPictureWhiteBalanceTarget, IScopeWhiteBalanceRequest, IDisposable, ISeparateAudioScope, IPictureInspection, IAudioPlaybackScope, IPlaybackScope, IScopeResumeRequest, IScopeToolbarActions, IPictureTools
{
	private const string NoLut = "None";
	private const string LoadLut = "Load LUT…";

	private readonly ComboBox alignmentGridSelector;
	private readonly ComboBox spiralPositionSelector;
	private PictureAlignmentOverlay? alignmentOverlay;
	/// <summary>
	/// Last grid mode other than 0 ("off") that was selected, so the "alignment-grid-enabled"
	/// automation toggle can turn the same grid back on; it starts at 0.
	/// </summary>
	private int lastAlignmentGrid;
	private RegionSurface? regionSurface;
	/// <summary>
	/// Region this view put on regionSource. ClearOwnedAnalysisRegion removes the source's region
	/// only while it still equals this one, so a region set by other code is left in place.
	/// </summary>
	private AnalysisRegion ownedRegion;
	private Point regionStart;
	private Point regionPointerStart;
	private CropRectangle movingRegion;
	private bool regionDragging;
	/// <summary>
	/// Frame size in pixels that RegionPixelPosition scales normalized pointer positions by, and
	/// clamps them to.
	/// </summary>
	private int regionWidth;
	private int regionHeight;
	private int regionXStep;
	/// <summary>
	/// Source that ownedRegion was placed on; when the view's source no longer matches it, the
	/// timer clears the owned region.
	/// </summary>
	private SharedFrameSource regionSource;
	private readonly StackPanel toolbarControls;
	private readonly ToggleButton listen;
	private SharedFrameSource audioSource;
	private bool separateAudio;
	private CancellationTokenSource? audioCancellation;
	private AudioMonitorOutput audioOutput;
	private string? audioOutputDevice;
	private bool disposed;
	private volatile AutoSelectOptions autoSelect;
	private volatile AutoSelectAnalysis autoAnalysis;
	private volatile AutoSelectPresentation preparedAutoSelection;
	private AutoSelectPresentation displayedAutoSelection;
	private readonly CheckBox autoToggle;
	private readonly CheckBox autoFilter;
	private readonly CheckBox autoColor;
	private readonly CheckBox autoRefineEdges;
	private readonly CheckBox autoSubjectDetail;
	private readonly CheckBox autoStabilize;
	private readonly StackPanel autoCategories;
	private readonly List<CheckBox> autoCategoryToggles;
	private readonly Dictionary<string, ulong> autoModelSelections;
	private AutoSelectExperiment autoModel;
	private readonly TextBlock autoNote;
	private readonly Button autoModelSetup;
	private AutoSelectSurface? autoSurface;
	private DispatcherTimer? autoSelectionTimer;
	private SharedFrameSource autoRoutedSource;
	private volatile object? autoRouteOwner;
	private long autoLastIdentity;
	private int autoRouteRevision;
	private bool autoBusy;
	private bool autoRestoring;
	private volatile bool steadyAutoSelectPlayback;
	private Func<WhiteBalanceReference, Task>? pictureWhiteBalanceAction;
	private bool pickingWhiteBalance;
	private readonly Button pictureWhiteBalanceButton;
	private readonly TextBlock pictureWhiteBalancePrompt;
	private readonly CheckBox captionToggle;
	private readonly TranscriptionOptions captionTranscriptionOptions;
	private readonly ComboBox captionChannelSelector;
	private readonly TextBlock captionText;
	private Border? captionOverlay;
	private DispatcherTimer? captionTimer;
	private VideoMetadataSubscription captionSubscription;
	private SharedFrameSource captionMetadataSource;
	private readonly CaptionTextDecoder captionDecoder;
	private readonly SpeechCaptionFeed speechCaptionDisplay;
	private bool captionsSuspended;
	private VideoPreviewView? captionOutputSource;
	private bool outputCaptionSeeded;
	private string? outputCaptionSeed;
	private DateTimeOffset outputCaptionSeedAt;
	private SharedFrameSource outputCaptionSeedSource;
	private string? outputCaptionSeedChannel;
	private DateTimeOffset lastCaptionReceipt;
	private volatile Inspection inspection;
	private readonly CheckBox falseColorDetailToggle;
	private volatile bool falseColorPreserveDetail;
	private volatile int lumaTargetLower;
	private volatile int lumaTargetUpper;
	private readonly TextBox lumaTargetLowerInput;
	private readonly TextBox lumaTargetUpperInput;
	private readonly PictureFalseColorReference falseColorReference;
	private readonly StackPanel options;
	private readonly ProductEdition edition;
	private readonly ChannelOption[] availableChannels;
	private readonly CheckBox highZebraToggle;
	private readonly CheckBox zebrasToggle;
	private volatile bool zebrasEnabled;
	private volatile bool broadcastLimits;
	private readonly CheckBox broadcastLimitsToggle;
	private readonly CheckBox lowZebraToggle;
	private readonly Slider highZebraSlider;
	private readonly Slider lowZebraSlider;
	private readonly CheckBox bandZebraToggle;
	private readonly Slider bandLowerSlider;
	private readonly Slider bandUpperSlider;
	private readonly CheckBox saturationZebraToggle;
	private readonly Slider saturationZebraSlider;
	private volatile bool saturationZebra;
	private volatile bool gamutZebra;
	private readonly CheckBox gamutZebraToggle;
	private volatile int saturationThreshold;
	private readonly CheckBox hueBandToggle;
	private readonly Slider hueStartSlider;
	private readonly Slider hueEndSlider;
	private volatile bool hueBand;
	private volatile int hueStart;
	private volatile int hueEnd;
	private volatile bool bandZebra;
	private volatile int bandLower;
	private volatile int bandUpper;
	private volatile bool highZebra;
	private volatile bool lowZebra;
	private volatile int highThreshold;
	private volatile int lowThreshold;
	private readonly ComboBox channelSelector;
	private readonly CheckBox grayscaleToggle;
	private VideoChannelView channel;
	private bool grayscale;
	private volatile bool transparent;
	private readonly CheckBox transparentToggle;
	private volatile bool detail;
	private volatile bool focusPeaking;
	private volatile int peakingColor;
	private readonly ComboBox focusModeSelector;
	private readonly ComboBox peakingColorSelector;
	private volatile int detailStrength;
	private volatile int detailThreshold;
	private readonly CheckBox detailToggle;
	private readonly Slider detailStrengthSlider;
	private readonly Slider detailThresholdSlider;
	private readonly CheckBox timecodeToggle;
	private readonly TextBlock timecodeText;
	private readonly Border timecodeOverlay;
	private VideoTimecode presentedTimecode;
	private double displayAspectRatio;
	private CurveHighlight curveHighlight;
	private CurveHighlight processedHighlight;
	private CurveHighlightSurface? curveHighlightSurface;
	private long highlightIdentity;
	private long highlightStarted;
	private bool highlightBusy;
	private CheckBox? facesToggle;
	private FacesSurface? faceOverlay;
	private int pictureGridSection;
	private int pictureGridSections;
	private int pictureFaceNumber;
	private bool pictureFaceZoom;
	private bool faceZoomBusy;
	private bool faceZoomFailed;
	private bool pictureUpperThirdZoom;
	private int faceZoomGeneration;
	private long faceZoomIdentity;
	private FacesDetector faceZoomDetector;
	private DispatcherTimer? faceZoomTimer;
	private DispatcherTimer? faceZoomMotionTimer;
	private readonly PictureCameraMotion faceCamera;
	private bool faceZoomAnimating;
	private bool faceZoomFirstCrop;
	private long faceZoomMotionTime;
	private volatile GradeComparison gradeComparison;
	private Canvas? gradeSplitOverlay;
	private Thumb? gradeVerticalGuide;
	private Thumb? gradeHorizontalGuide;
	private Rect gradeGuideBounds;
	private bool lastGradePairPresented;
	private StackPanel lutComparisonOptions;
	private const double GradeGuideHitWidth = 10d;
	private ComboBox lutSelector;
	private CheckBox lutInvert;
	private int lutRequest;
	private TextBlock lutStatus;
	private SharedFrameSource lutSource;
	private bool updatingLut;
	private DispatcherTimer? pausedAccessoryTimer;
	private IVideoPlayback? autoSelectPlayback;
	private bool localPicturePause;
	private CancellationTokenSource? pausedAccessoryWork;
	private PausedAccessoryRequest pausedAccessoryAttempt;
	private AutoSelectPresentation pausedAccessoryPresentation;
	private const double InspectorPaneWidth = 206d;
	private PixelInformationPane pixelInformation;
	private Border? inspectorPane;
	private readonly ToggleButton scopeHighlight;
	private CurveHighlightSurface? scopeHighlightSurface;
	private SharedFrameSource highlightSource;
	private IObjectSegmenter? objectSegmenter;
	private readonly object objectOwner;
	private FrozenObjectSelection objectController;
	private SharedFrameSource objectSource;
	private SharedFrameSource observedObjectSource;
	private int objectWidth;
	private int objectHeight;
	private int objectEpoch;
	private VideoPixelFormat objectFormat;
	private bool objectStopped;
	private bool objectDrawing;
	private bool objectErase;
	private bool objectAutoPause;
	private readonly List<ObjectSelectionPoint> objectStroke;
	private readonly TextBlock objectStatus;
	private readonly TextBlock objectBadgeText;
	private Border? objectBadge;
	private Button? objectUndo;
	private Button? objectClear;
	private Button? objectResume;
	private Button? objectClearToolbar;
	private ComboBox? objectMode;
	private Slider? objectRadius;
	private readonly CheckBox objectOverlayToggle;
	private SelectionSurface? objectSurface;
	private DispatcherTimer? objectTimer;
	private VideoSampleMask drawnObjectMask;
	private BitmapSource? objectOverlay;
	private ShotEvaluatorView? shotEvaluator;
	private ShotEvaluatorView.PictureShotOverlay shotOverlay;
	private volatile bool skinZebra;
	private volatile PictureSkinGuideMode skinGuideMode;
	private readonly ComboBox skinGuideSelector;
	private readonly TextBlock skinGuideNote;
	private readonly Button skinModelSetup;
	private volatile PictureSkinZebra skinRanges;
	private readonly CheckBox skinZebraToggle;
	private readonly CheckBox skinLuminosityToggle;
	private readonly Dictionary<string, Slider> skinSliders;
	private readonly ComboBox skinDisplaySelector;
	private readonly Dictionary<PictureTool, ToggleButton> pictureToolButtons;
	private readonly string pictureToolGroup;
	private ComboBox? analysisRegionDisplaySelector;
	private ComboBox? analysisRegionShapeSelector;
	private AnalysisRegionShape analysisRegionShape;
	private AnalysisRegionDisplayMode analysisRegionDisplayMode;
	private bool refreshingPictureTools;
	private StackPanel? objectSelectionControls;
	private StackPanel? analysisRegionControls;
	private bool temporaryPicturePan;

	/// <summary>
	/// True only while the constructor is building and wiring controls, including the initial
	/// selections and the SetPictureTool call at its end.
	/// </summary>
	private bool loadingSettings;

	/// <summary>
	/// Builds the picture's toolbar, options and overlays in one column over the presented
	/// picture, then puts the false-colour reference strip to its left and the pixel inspector to
	/// its right. The edition decides which overlays and tools are offered; previewAudio adds the
	/// listen toggle for the picture's own audio.
	/// </summary>
	public VideoPreviewView(ProductEdition edition, bool previewAudio)
	{
		// Raised before anything else and cleared on the constructor's last line, so every setup
		// step below runs with it set.
		loadingSettings = true;
		this.edition = edition;
		// Gates the timecode toggle, the low, band, hue, saturation, gamut and skin zebras, the
		// Focus section and the extra automation controls.
		bool fullPicture = EditionPolicy.AllowsFullPicture(edition);
		// Only channels the edition allows are offered; channelSelector is bound to this filtered
		// array and starts at its index 0.
		availableChannels = ChannelOptions.Where(option => EditionPolicy.AllowsPictureChannel(edition, option.Value.ToString())).ToArray();
		channel = VideoChannelView.Rgb;
		displayAspectRatio = 16d / 9;
		inspection = new();
		autoSelect = new(false, 3UL << 2, false, false, false, false, false);
		gradeComparison = new(false, new ComparisonSplit(.5, .5, false), new Rect(0, 0, 1, 1));
		skinRanges = PictureSkinZebra.Default;
		(highThreshold, lowThreshold, bandLower, bandUpper) = (100, 0, 65, 75);
		(hueStart, hueEnd, saturationThreshold) = (20, 80, 5);
		(lumaTargetLower, lumaTargetUpper) = (40, 60);
		(detailStrength, detailThreshold, peakingColor) = (200, 2, PeakingColors[0]);
		objectOwner = new();
		objectStroke = [];
		faceCamera = new();
		autoCategoryToggles = [];
		autoModelSelections = [];
		skinSliders = [];
		pictureToolButtons = [];
		// A Guid formatted with "N" is 32 hex digits without hyphens, which makes the group name
		// unique to each view instance.
		pictureToolGroup = "picture-tools-" + Guid.NewGuid().ToString("N");
		captionTranscriptionOptions = new();
		captionDecoder = new();
		speechCaptionDisplay = new();
		falseColorReference = new();
		options = new();
		toolbarControls = new() { Orientation = Orientation.Horizontal };
		listen = new() { Content = ScopeToolbarIcons.CreateListenIcon(), MinWidth = 32 };
		// Put in the toolbar only when previewAudio is false; with audio preview,
		// InitializeListening runs in its place.
		channelSelector = new() { ItemsSource = availableChannels, SelectedIndex = 0, MinWidth = 120, ToolTip = "Picture channel" };
		AutomationProperties.SetName(channelSelector, "Picture channel");
		grayscaleToggle = new() { Content = "Grayscale" };
		transparentToggle = new() { Content = "Show transparency", ToolTip = "Composite the picture over a checkerboard using its alpha." };
		broadcastLimitsToggle = new() { Content = "Limit to broadcast levels" };
		timecodeToggle = new() { Content = "Show timecode" };
		timecodeText = new() { Foreground = Brushes.White, FontFamily = new FontFamily("Consolas") };
		// Black at alpha 190 of 255, bottom-centred, collapsed until enabled and not hit-testable,
		// so it never takes pointer input from the picture under it.
		timecodeOverlay = new() { Child = timecodeText, Background = new SolidColorBrush(Color.FromArgb(190, 0, 0, 0)),
			HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom,
			Visibility = Visibility.Collapsed, IsHitTestVisible = false };
		alignmentGridSelector = new() { ItemsSource = AlignmentGrids, SelectedIndex = 0 };
		// Index 3 is the entry the automation list names "bottom-right".
		spiralPositionSelector = new() { ItemsSource = SpiralPositions, SelectedIndex = 3 };
		falseColorDetailToggle = new() { Content = "Preserve detail in false colours" };
		// The boxes start at the same 40 and 60 held in lumaTargetLower and lumaTargetUpper, so
		// the text and the stored bounds agree before any edit.
		lumaTargetLowerInput = new() { Text = "40", Width = 48 };
		lumaTargetUpperInput = new() { Text = "60", Width = 48 };
		zebrasToggle = new() { Content = "Enable zebras" };
		highZebraToggle = new() { Content = "High zebras" };
		lowZebraToggle = new() { Content = "Low zebras" };
		bandZebraToggle = new() { Content = "Exposure band" };
		hueBandToggle = new() { Content = "Hue band" };
		saturationZebraToggle = new() { Content = "Low saturation" };
		gamutZebraToggle = new() { Content = "Out of gamut" };
		skinZebraToggle = new() { Content = "Skin tones" };
		skinLuminosityToggle = new() { Content = "Limit luminosity", Margin = new Thickness(20, 6, 0, 0) };
		// Each slider is created from its current threshold field, so the slider and the value the
		// renderers read start out the same.
		highZebraSlider = ZebraSlider(highThreshold);
		lowZebraSlider = ZebraSlider(lowThreshold);
		bandLowerSlider = ZebraSlider(bandLower);
		bandUpperSlider = ZebraSlider(bandUpper);
		hueStartSlider = HueSlider(hueStart);
		hueEndSlider = HueSlider(hueEnd);
		// Snapped to whole percent between 0 and 100; the readout at the zebra section shows it as
		// "below N%".
		saturationZebraSlider = new() { Minimum = 0, Maximum = 100, Value = saturationThreshold, TickFrequency = 1, IsSnapToTickEnabled = true,
			VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(5, 0, 5, 0), ToolTip = "HSV saturation below this percentage is marked." };
		skinGuideSelector = new() { Margin = new Thickness(20, 3, 0, 3) };
		skinDisplaySelector = new() { ItemsSource = Enum.GetValues<PictureSkinDisplay>(), SelectedIndex = 0, Margin = new Thickness(20, 3, 0, 3) };
		skinGuideNote = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(20, 3, 0, 3) };
		skinModelSetup = new() { Content = "Set up model…", Margin = new Thickness(20, 3, 0, 3), HorizontalAlignment = HorizontalAlignment.Left };
		detailToggle = new() { Content = "Focus aid" };
		// Index 1, "Peaking", sets focusPeaking; any other index means enhancement.
		focusModeSelector = new() { ItemsSource = new[] { "Enhancement", "Peaking" }, SelectedIndex = 0 };
		// The names follow PeakingColors by index, because the selection handler indexes that
		// array with SelectedIndex.
		peakingColorSelector = new() { ItemsSource = new[] { "Red", "Green", "Blue", "Yellow", "Cyan", "Magenta", "White" }, SelectedIndex = 0 };
		// Strength runs from 0 to 400 percent and threshold from 0 to 64, shown as a fraction of
		// 255; both snap to whole steps.
		detailStrengthSlider = new() { Minimum = 0, Maximum = 400, Value = detailStrength, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
		detailThresholdSlider = new() { Minimum = 0, Maximum = 64, Value = detailThreshold, TickFrequency = 1, IsSnapToTickEnabled = true, VerticalAlignment = VerticalAlignment.Center };
		captionToggle = new() { Content = "Show captions" };
		captionChannelSelector = new() { MinWidth = 140 };
		captionText = new() { Foreground = Brushes.White, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center };
		autoToggle = new() { Content = "Auto-Select" };
		autoFilter = new() { Content = "Analyze selected samples only" };
		autoColor = new() { Content = "Category colours" };
		autoRefineEdges = new() { Content = "Refine edges" };
		autoSubjectDetail = new() { Content = "Subject detail" };
		autoStabilize = new() { Content = "Stabilize" };
		autoCategories = new();
		autoNote = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11 };
		autoModelSetup = new() { HorizontalAlignment = HorizontalAlignment.Left, Margin = new Thickness(0, 3, 0, 3) };
		pictureWhiteBalanceButton = new() { Content = "Auto WB", Visibility = Visibility.Collapsed, ToolTip = "Pick a neutral patch for camera white balance" };
		pictureWhiteBalancePrompt = new() { Foreground = Brushes.White, Background = new SolidColorBrush(Color.FromArgb(200, 0, 0, 0)),
			Padding = new Thickness(8), TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
			VerticalAlignment = VerticalAlignment.Top, Visibility = Visibility.Collapsed, IsHitTestVisible = false };
		scopeHighlight = new();
		objectStatus = new() { TextWrapping = TextWrapping.Wrap, FontSize = 11, Margin = new Thickness(3) };
		objectBadgeText = new() { Foreground = Brushes.White, Margin = new Thickness(6, 3, 6, 3) };
		// Starts checked, so the object selection overlay is shown until the user turns it off.
		objectOverlayToggle = new() { Content = "Show object selection overlay", IsChecked = true, Margin = new Thickness(3) };

		// The picture's own toggles and sliders write the fields the renderers read.
		void Toggle(CheckBox toggle, Action<bool> apply)
		{
			// Both directions store the new state and then call InvalidateRender, so the next
			// drawn picture uses it.
			toggle.Checked += (_, _) => { apply(true); InvalidateRender(); };
			toggle.Unchecked += (_, _) => { apply(false); InvalidateRender(); };
		}
		TextBlock Readout(Slider slider, Func<double, string> format, Action<int> apply)
		{
			// The readout is created with the slider's current formatted value and stays in step
			// with every later change.
			var readout = ZebraReadout(format(slider.Value));
			// The slider value is rounded to a whole number before it is stored, e.g. 64.6 becomes
			// 65, and then a redraw is requested.
			slider.ValueChanged += (_, _) => { readout.Text = format(slider.Value); apply((int)Math.Round(slider.Value)); InvalidateRender(); };
			return readout;
		}
		Toggle(grayscaleToggle, value => grayscale = value);
		Toggle(transparentToggle, value => transparent = value);
		Toggle(broadcastLimitsToggle, value => broadcastLimits = value);
		Toggle(zebrasToggle, value => zebrasEnabled = value);
		Toggle(highZebraToggle, value => highZebra = value);
		Toggle(lowZebraToggle, value => lowZebra = value);
		Toggle(bandZebraToggle, value => bandZebra = value);
		Toggle(hueBandToggle, value => hueBand = value);
		Toggle(saturationZebraToggle, value => saturationZebra = value);
		Toggle(gamutZebraToggle, value => gamutZebra = value);
		Toggle(detailToggle, value => detail = value);
		// The bool is ignored here; UpdateFalseColorDetail reads whatever it needs itself, and a
		// redraw follows.
		Toggle(falseColorDetailToggle, _ => UpdateFalseColorDetail());
		// Timecode changes only refresh the overlay; they do not request a new render.
		timecodeToggle.Checked += (_, _) => UpdateTimecodeOverlay();
		timecodeToggle.Unchecked += (_, _) => UpdateTimecodeOverlay();
		focusModeSelector.SelectionChanged += (_, _) => { focusPeaking = focusModeSelector.SelectedIndex == 1; InvalidateRender(); };
		// Math.Max maps SelectedIndex -1 (no selection) to the first colour, so the array is never
		// indexed with -1.
		peakingColorSelector.SelectionChanged += (_, _) => { peakingColor = PeakingColors[Math.Max(0, peakingColorSelector.SelectedIndex)]; InvalidateRender(); };
		channelSelector.SelectionChanged += (_, _) =>
		{
			// A null or non-ChannelOption selection falls back to RGB. The palette is rebuilt with
			// the current detail and luma targets, and the reference strip is shown only for
			// false-colour channels.
			channel = (channelSelector.SelectedItem as ChannelOption)?.Value ?? VideoChannelView.Rgb;
			falseColorReference.SetPalette(channel, falseColorPreserveDetail, lumaTargetLower, lumaTargetUpper);
			falseColorReference.Visibility = PictureFalseColor.IsFalseColor(channel) ? Visibility.Visible : Visibility.Collapsed;
			InvalidateRender();
		};
		// Luma target bounds are whole IRE from 0 to 100, applied in order when a box loses focus.
		foreach (var input in new[] { lumaTargetLowerInput, lumaTargetUpperInput })
			input.LostFocus += (_, _) =>
			{
				// Both boxes are read whenever either loses focus. Text that does not parse keeps
				// the stored bound, and parsed values are clamped to 0..100, so "150" becomes 100.
				int lower = int.TryParse(lumaTargetLowerInput.Text, out var low) ? Math.Clamp(low, 0, 100) : lumaTargetLower;
				int upper = int.TryParse(lumaTargetUpperInput.Text, out var high) ? Math.Clamp(high, 0, 100) : lumaTargetUpper;
				(lumaTargetLower, lumaTargetUpper) = (Math.Min(lower, upper), Math.Max(lower, upper));
				// The stored bounds are ordered, so typing 70 as the lower and 30 as the upper
				// gives 30–70. The boxes are rewritten in invariant culture so they show the
				// clamped, ordered values.
				lumaTargetLowerInput.Text = lumaTargetLower.ToString(System.Globalization.CultureInfo.InvariantCulture);
				lumaTargetUpperInput.Text = lumaTargetUpper.ToString(System.Globalization.CultureInfo.InvariantCulture);
				falseColorReference.SetPalette(channel, falseColorPreserveDetail, lumaTargetLower, lumaTargetUpper);
				InvalidateRender();
			};

		// Children are added in display order: the three toggles, the timecode toggle in
		// full-picture editions only, the false-colour detail toggle, the luma target row, then
		// the alignment grid rows.
		var display = ScopeOptionsLayout.Section("Display", grayscaleToggle, transparentToggle, broadcastLimitsToggle);
		if (fullPicture) display.Children.Add(timecodeToggle);
		display.Children.Add(falseColorDetailToggle);
		display.Children.Add(ScopeOptionsLayout.Row("Luma target", new StackPanel { Orientation = Orientation.Horizontal,
			Children = { lumaTargetLowerInput, new TextBlock { Text = " – ", VerticalAlignment = VerticalAlignment.Center }, lumaTargetUpperInput } }));
		InitializeAlignmentGrid(display);
		options.Children.Add(display);
		var zebras = ScopeOptionsLayout.Section("Zebras", zebrasToggle);
		ScopeSettingsGroup.SetHasFlyout(zebras, true);
		// High zebras are offered in every edition; the other zebra kinds are added only for
		// full-picture editions.
		zebras.Children.Add(ZebraOptions(highZebraToggle, highZebraSlider, Readout(highZebraSlider, value => $"{value:0} IRE", value => highThreshold = value)));
		if (fullPicture)
		{
			zebras.Children.Add(ZebraOptions(lowZebraToggle, lowZebraSlider, Readout(lowZebraSlider, value => $"{value:0} IRE", value => lowThreshold = value)));
			zebras.Children.Add(ZebraOptions(bandZebraToggle, bandLowerSlider, Readout(bandLowerSlider, value => $"from {value:0} IRE", value => bandLower = value)));
			zebras.Children.Add(ZebraThreshold(bandUpperSlider, Readout(bandUpperSlider, value => $"to {value:0} IRE", value => bandUpper = value)));
			zebras.Children.Add(ZebraOptions(hueBandToggle, hueStartSlider, Readout(hueStartSlider, value => $"from {value:0}°", value => hueStart = value)));
			zebras.Children.Add(ZebraThreshold(hueEndSlider, Readout(hueEndSlider, value => $"to {value:0}°", value => hueEnd = value)));
			zebras.Children.Add(ZebraOptions(saturationZebraToggle, saturationZebraSlider, Readout(saturationZebraSlider, value => $"below {value:0}%", value => saturationThreshold = value)));
			zebras.Children.Add(ZebraOptions(gamutZebraToggle));
			zebras.Children.Add(InitializeSkinZebra());
			// Set after InitializeSkinZebra has built the skin section, selecting the index equal
			// to PictureSkinGuideMode.WholePicture's integer value.
			skinGuideSelector.SelectedIndex = (int)PictureSkinGuideMode.WholePicture;
		}
		options.Children.Add(zebras);
		if (fullPicture)
		{
			var focus = ScopeOptionsLayout.Section("Focus", detailToggle, ScopeOptionsLayout.Row("Mode", focusModeSelector), ScopeOptionsLayout.Row("Peaking", peakingColorSelector),
				ScopeOptionsLayout.SliderRow("Strength", detailStrengthSlider, Readout(detailStrengthSlider, value => $"{value:0}%", value => detailStrength = value)),
				ScopeOptionsLayout.SliderRow("Threshold", detailThresholdSlider, Readout(detailThresholdSlider, value => $"{value:0}/255", value => detailThreshold = value)));
			options.Children.Add(focus);
			CompactOptionsSection(focus, "Focus", detailToggle);
		}
		// Focus is compacted only in full-picture editions, where it exists; Zebras is compacted
		// in every edition.
		CompactOptionsSection(zebras, "Zebras", zebrasToggle);

		// Added to the shared first column so that, like the picture, it moves right with the
		// column shift below.
		Children.Add(timecodeOverlay);
		if (previewAudio) InitializeListening();
		else toolbarControls.Children.Add(channelSelector);
		// All of these initializers add their overlays to Children before the column shift, so
		// every one of them moves into the picture's column along with it.
		InitializePictureTools();
		InitializeAnalysisRegion();
		InitializeObjectSelection();
		InitializeLutOptions();
		InitializeCaptionOverlay();
		InitializeAutoSelect();
		InitializeFacesOverlay();
		InitializeFaceZoom();
		InitializePictureWhiteBalance();
		InitializeScopeHighlight(fullPicture);
		// Everything so far shares one column; the false-colour strip goes in a new first column,
		// so the picture and its overlays move to column 1, and the inspector takes column 2.
		ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		ColumnDefinitions.Insert(0, new ColumnDefinition { Width = GridLength.Auto });
		// Every child added so far moves one column right, e.g. from column 0 to 1. The
		// false-colour strip is added afterwards with the default column 0, so it stays in the new
		// first column.
		foreach (UIElement child in Children) Grid.SetColumn(child, Grid.GetColumn(child) + 1);
		Children.Add(falseColorReference);
		InitializeInspectorPane();
		// The timecode overlay is recomputed on every size change.
		SizeChanged += (_, _) => UpdateTimecodeOverlay();
		// Pan is the starting tool. It is applied while loadingSettings is still true.
		SetPictureTool(PictureTool.Pan);
		loadingSettings = false;
	}

	/// <summary>
	/// Navigation, LUT and overlay controls come first, then the controls every edition has.
	/// Full-picture editions get the timecode, remaining zebra and focus controls appended after
	/// those.
	/// </summary>
	IEnumerable<ScopeControl> IScopeControls.GetControls()
	{
		var controls = new List<ScopeControl>();
		controls.AddRange(PictureNavigationControls());
		controls.AddRange(LutAutomationControls());
		controls.AddRange(OverlayAutomationControls());
		// The choice is stored as the option's Value string and shown by its Name.
		controls.Add(ScopeControl.Choice<ChannelOption>("channel", "Channel", channelSelector, option => option.Value.ToString(), option => option.Name));
		controls.Add(ScopeControl.Toggle("grayscale", "Grayscale", grayscaleToggle));
		controls.Add(ScopeControl.Toggle("transparent", "Transparent", transparentToggle));
		controls.Add(ScopeControl.Toggle("broadcast-limits", "Limit to broadcast levels", broadcastLimitsToggle));
		controls.Add(ScopeControl.Toggle("zebras", "Enable zebras", zebrasToggle));
		controls.Add(ScopeControl.Toggle("high-zebra", "High zebras", highZebraToggle));
		controls.Add(ScopeControl.Number("high-zebra-threshold", "High zebra threshold", highZebraSlider, "%"));
		// Key names follow the selector's indices, so "off" is index 0 and "golden-spiral" is
		// index 7, the mode that shows the spiral row.
		controls.Add(ScopeControl.IndexedChoice("alignment-grid", "Alignment grid", alignmentGridSelector, "off", "center-cross", "thirds", "grid-6x6", "level", "plumb", "golden-ratio", "golden-spiral"));
		controls.Add(ScopeControl.IndexedChoice("spiral-position", "Spiral position", spiralPositionSelector, "top-left", "top-right", "bottom-left", "bottom-right"));
		ScopeControl[] setupControls = controls.ToArray();
		// Editions without the full picture stop at the setup controls, which match the option
		// sections the constructor built for them.
		if (!EditionPolicy.AllowsFullPicture(edition))
			return setupControls;
		return [.. setupControls,
			ScopeControl.Toggle("timecode", "Show timecode", timecodeToggle),
			ScopeControl.Toggle("low-zebra", "Low zebras", lowZebraToggle),
			ScopeControl.Number("low-zebra-threshold", "Low zebra threshold", lowZebraSlider, "%"),
			ScopeControl.Toggle("exposure-band", "Exposure band", bandZebraToggle),
			ScopeControl.Number("exposure-band-lower", "Exposure band lower", bandLowerSlider, "%"),
			ScopeControl.Number("exposure-band-upper", "Exposure band upper", bandUpperSlider, "%"),
			ScopeControl.Toggle("hue-band", "Hue band", hueBandToggle),
			ScopeControl.Number("hue-band-start", "Hue band start", hueStartSlider, "°"),
			ScopeControl.Number("hue-band-end", "Hue band end", hueEndSlider, "°"),
			ScopeControl.Toggle("low-saturation", "Low saturation", saturationZebraToggle),
			ScopeControl.Number("low-saturation-threshold", "Low saturation threshold", saturationZebraSlider, "%"),
			ScopeControl.Toggle("gamut-zebra", "Out of gamut", gamutZebraToggle),
			ScopeControl.Toggle("skin-zebra", "Skin tone zebras", skinZebraToggle),
			ScopeControl.Toggle("focus", "Focus aid", detailToggle),
			ScopeControl.IndexedChoice("focus-mode", "Focus mode", focusModeSelector, "enhancement", "peaking"),
			ScopeControl.Number("detail-strength", "Detail strength", detailStrengthSlider, "%"),
			ScopeControl.Number("detail-threshold", "Detail threshold", detailThresholdSlider, "/255"),
			ScopeControl.IndexedChoice("peaking-color", "Peaking color", peakingColorSelector, "red", "green", "blue", "yellow", "cyan", "magenta", "white")];
	}

	/// <summary>
	/// This is a lazy iterator, so the edition checks and the facesToggle null check run each time
	/// the sequence is enumerated, not when the method is called.
	/// </summary>
	private IEnumerable<ScopeControl> OverlayAutomationControls()
	{
		// Reports enabled while the view is not disposed, and on while any grid other than "off"
		// is selected.
		yield return new ScopeControl(() => new ScopeControlState("alignment-grid-enabled",
			"Alignment grid enabled", "boolean", !disposed, alignmentGridSelector.SelectedIndex > 0),
			value =>
			{
				// Turning the toggle on restores the last grid used. Because lastAlignmentGrid
				// starts at 0, turning it on before any grid was ever chosen leaves the grid off.
				alignmentGridSelector.SelectedIndex = (bool)value ? lastAlignmentGrid : 0;
			});
		if (EditionPolicy.AllowsCaptionOverlay(edition))
		{
			yield return ScopeControl.Toggle("captions", "Show caption overlay", captionToggle);
			// Caption sources are plain strings, used as both the stored value and the label.
			yield return ScopeControl.Choice<string>("caption-channel", "Caption source",
				captionChannelSelector, item => item, item => item);
		}
		if (facesToggle is not null)
			yield return ScopeControl.Toggle("face-overlay", "Show detected face areas", facesToggle);
		if (EditionPolicy.AllowsObjectSelection(edition))
			yield return ScopeControl.Toggle("selection-overlay", "Show object selection overlay", objectOverlayToggle);
	}

	/// <summary>
	/// A single plane measured in percent of the picture's width and height from 0 to 100. Its
	/// converters divide by 100 and multiply back, so (50, 25) maps to (0.5, 0.25) and back again.
	/// </summary>
	protected override IReadOnlyList<ReferencePlane> ReferencePlanes => [
		new("picture", "Picture", "% picture width", "% picture height", 0, 100, 0, 100,
			point => new Point(point.X / 100d, point.Y / 100d), point => new Point(point.X * 100d, point.Y * 100d),
			true, true, false, true)];

	/// <summary>
	/// Adds a non-hit-testable overlay that redraws on resize and refreshes its image bounds on
	/// every layout pass. It then adds the grid and spiral rows, both with 130-wide label columns.
	/// </summary>
	private void InitializeAlignmentGrid(StackPanel displayOptions)
	{
		alignmentOverlay = new PictureAlignmentOverlay(this) { IsHitTestVisible = false };
		base.Children.Add(alignmentOverlay);
		alignmentOverlay.SizeChanged += (_, _) => alignmentOverlay.InvalidateVisual();
		alignmentOverlay.LayoutUpdated += (_, _) => alignmentOverlay.RefreshImageBounds();
		AutomationProperties.SetName(alignmentGridSelector, "Alignment grid");
		alignmentGridSelector.ToolTip = "Use horizontal and vertical guides to level and compose the camera image.";
		System.Windows.Controls.Grid row = ScopeOptionsLayout.Row("Alignment grid", alignmentGridSelector);
		row.ColumnDefinitions[0].Width = new GridLength(130);
		displayOptions.Children.Add(row);
		System.Windows.Controls.Grid spiralRow = ScopeOptionsLayout.Row("Spiral focus", spiralPositionSelector);
		spiralRow.ColumnDefinitions[0].Width = new GridLength(130);
		// The spiral row is hidden until the grid selector picks mode 7.
		spiralRow.Visibility = Visibility.Collapsed;
		displayOptions.Children.Add(spiralRow);
		AutomationProperties.SetName(spiralPositionSelector, "Golden Spiral focus position");
		spiralPositionSelector.ToolTip = "Place the tight end of the spiral toward this corner.";
		spiralPositionSelector.SelectionChanged += (_, _) =>
		{
			alignmentOverlay.SpiralPosition = spiralPositionSelector.SelectedIndex;
			alignmentOverlay.InvalidateVisual();
		};
		alignmentGridSelector.SelectionChanged += (_, _) =>
		{
			alignmentOverlay.Mode = alignmentGridSelector.SelectedIndex;
			// Only modes other than 0 are remembered, so turning the grid off keeps the previous
			// choice for the automation toggle to restore.
			if (alignmentOverlay.Mode > 0) lastAlignmentGrid = alignmentOverlay.Mode;
			spiralRow.Visibility = alignmentOverlay.Mode == 7 ? Visibility.Visible : Visibility.Collapsed;
			alignmentOverlay.InvalidateVisual();
		};
	}

	/// <summary>
	/// Builds the golden spiral as one open, unfilled path of twelve quarter arcs inside the
	/// largest rectangle of ratio GoldenRatio that fits centred in the image. position selects the
	/// corner, using the same index order as the spiral selector.
	/// </summary>
	internal static StreamGeometry GoldenSpiral(Rect image, int position)
	{
		double phi = GoldenRatio;
		// The rectangle takes the full width unless that would make it taller than the image; then
		// it takes the full height, e.g. a wide image gets the full height and is centred
		// horizontally.
		double width = Math.Min(image.Width, image.Height * phi);
		double height = width / phi;
		Rect rectangle = new(image.X + (image.Width - width) / 2, image.Y + (image.Height - height) / 2, width, height);
		// Position 3 draws the geometry unmirrored. Positions 0 and 2 mirror it across the
		// vertical centre line, and 0 and 1 across the horizontal one; Map reflects points about
		// the image's centre.
		bool flipX = position is 0 or 2;
		bool flipY = position is 0 or 1;
		Point Map(Point point) => new(flipX ? image.Left + image.Right - point.X : point.X,
			flipY ? image.Top + image.Bottom - point.Y : point.Y);
		var geometry = new StreamGeometry();
		using (StreamGeometryContext c = geometry.Open())
		{
			// Twelve steps make three turns of four squares. Each step cuts a square off the
			// remaining rectangle, from the left, top, right and bottom in turn.
			for (int i = 0; i < 12; i++)
			{
				int square = i % 4;
				// The square's side is the rectangle's height on even steps and its width on odd
				// steps, and the arc is centred on the inner corner of that square.
				double size = square % 2 == 0 ? rectangle.Height : rectangle.Width;
				Point center = square switch
				{
					0 => new Point(rectangle.Left + size, rectangle.Bottom),
					1 => new Point(rectangle.Left, rectangle.Top + size),
					2 => new Point(rectangle.Right - size, rectangle.Top),
					_ => new Point(rectangle.Right, rectangle.Bottom - size),
				};
				double start = Math.PI + i * Math.PI / 2;
				// Only the first arc begins the figure, so all twelve arcs join into one
				// continuous stroke.
				if (i == 0) c.BeginFigure(Map(new Point(center.X + size * Math.Cos(start), center.Y + size * Math.Sin(start))), false, false);
				double end = start + Math.PI / 2;
				c.ArcTo(Map(new Point(center.X + size * Math.Cos(end), center.Y + size * Math.Sin(end))),
					new Size(size, size), 0, false, flipX != flipY ? SweepDirection.Counterclockwise : SweepDirection.Clockwise, true, false);
				// The square just drawn is removed, leaving the smaller rectangle that the next,
				// tighter arc uses.
				rectangle = square switch
				{
					0 => new Rect(rectangle.Left + size, rectangle.Top, rectangle.Width - size, rectangle.Height),
					1 => new Rect(rectangle.Left, rectangle.Top + size, rectangle.Width, rectangle.Height - size),
					2 => new Rect(rectangle.Left, rectangle.Top, rectangle.Width - size, rectangle.Height),
					_ => new Rect(rectangle.Left, rectangle.Top, rectangle.Width, rectangle.Height - size),
				};
			}
		}
		// A frozen geometry cannot change and can be used from threads other than the one that
		// built it.
		geometry.Freeze();
		return geometry;
	}

	/// <summary>
	/// The region tool works only with the area-of-interest tool in effect, in an edition that
	/// allows analysis regions, and while picture interaction is not blocked.
	/// </summary>
	private bool RegionToolAvailable => EffectivePictureTool == PictureTool.AreaOfInterest
		&& EditionPolicy.AllowsAnalysisRegion(edition) && !PictureInteractionBlocked;

	private void InitializeAnalysisRegion()
	{
		// Without the feature, regionSurface stays null, and UpdateAnalysisRegionTool returns at
		// once.
		if (!EditionPolicy.AllowsAnalysisRegion(edition)) return;
		regionSurface = new RegionSurface(this) { IsHitTestVisible = false };
		base.Children.Add(regionSurface);
		// The Preview events tunnel, so these handlers see the presenter's mouse input before its
		// own handlers do.
		presenter.PreviewMouseLeftButtonDown += RegionMouseDown;
		presenter.PreviewMouseMove += RegionMouseMove;
		// Release is handled only during a drag: a last move at the release point, then the drag
		// ends and the event is marked handled.
		presenter.PreviewMouseLeftButtonUp += (_, args) =>
		{
			if (!regionDragging) return;
			RegionMouseMove(presenter, args);
			EndRegionDrag();
			args.Handled = true;
		};
		// Capture is already gone here, so only the flag is cleared and EndRegionDrag is not
		// called.
		presenter.LostMouseCapture += (_, _) => regionDragging = false;
		// Background priority with a 33 ms interval gives about 30 checks and redraws of the
		// region surface per second.
		System.Windows.Threading.DispatcherTimer timer = new(System.Windows.Threading.DispatcherPriority.Background, Dispatcher)
		{ Interval = TimeSpan.FromMilliseconds(33) };
		timer.Tick += (_, _) =>
		{
			UpdateAnalysisRegionTool();
			regionSurface.InvalidateVisual();
		};
		Loaded += (_, _) => timer.Start();
		// Leaving the tree stops the timer and takes down the region this view placed, so it does
		// not stay on the source after the view is gone.
		Unloaded += (_, _) =>
		{
			timer.Stop();
			ClearOwnedAnalysisRegion();
		};
	}

	/// <summary>
	/// Runs on each timer tick. It drops the owned region when the tool is no longer usable, and
	/// drops the source's current region, whoever set it, when that region no longer fits the
	/// latest frame.
	/// </summary>
	private void UpdateAnalysisRegionTool()
	{
		if (regionSurface is null) return;
		RefreshPictureTools();
		// Clears the owned region when the tool is unavailable and no temporary pan is active,
		// while a reference interaction is in progress, or after the view has switched to a
		// different source.
		if ((!RegionToolAvailable && !temporaryPicturePan) || PictureReferenceInteractionActive
			|| (regionSource is not null && regionSource != source)) ClearOwnedAnalysisRegion();
		AnalysisRegion? region = source?.AnalysisRegion;
		if (region is null) return;
		using VideoFrame? frame = source!.AcquireForViewing();
		if (frame is null) return;
		// && binds tighter than ||, so the odd-position test applies only to Crop mode. Uyvy8 and
		// V210 share chroma between pixel pairs, so a crop there must start on an even column and
		// span an even width; (X | Width) & 1 is non-zero when either is odd, e.g. X=10 with
		// Width=7 is dropped, while Width=8 is kept.
		if (region.SourceWidth != frame.Width || region.SourceHeight != frame.Height
			|| region.DisplayMode == AnalysisRegionDisplayMode.Crop
			&& (frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210)
			&& ((region.Bounds.X | region.Bounds.Width) & 1) != 0)
		{
			source!.SetAnalysisRegion(null);
			ClearOwnedAnalysisRegion();
		}
	}

	private void EndRegionDrag()
	{
		// The drag state is read before it is cleared, so capture is released only when a drag was
		// running and the presenter still holds the capture.
		bool captured = regionDragging;
		regionDragging = false;
		if (captured && presenter.IsMouseCaptured) presenter.ReleaseMouseCapture();
	}

	private void ClearOwnedAnalysisRegion()
	{
		EndRegionDrag();
		// The source's region is cleared only if it still equals the one this view set; ownership
		// and the remembered source are forgotten in every case.
		if (ownedRegion is not null && regionSource?.AnalysisRegion == ownedRegion)
			regionSource.SetAnalysisRegion(null);
		ownedRegion = null;
		regionSource = null;
		regionSurface?.InvalidateVisual();
	}

	/// <summary>
	/// Maps a pointer position on the presenter to source pixels. The fraction across the displayed
	/// image is placed inside the viewport's visible crop, scaled by the frame size and clamped to
	/// it. E.g. image X=100 and width 800, crop X=0.25 and width 0.5, pointer X=500: 0.5 across
	/// gives 0.25 + 0.25 = 0.5, which is 960 of a 1920-wide frame.
	/// </summary>
	private Point RegionPixelPosition(Point pointer)
	{
		Rect image = PictureImageBounds();
		Rect visible = PresentationViewport.Crop;
		return new Point(
			Math.Clamp((visible.X + (pointer.X - image.X) / image.Width * visible.Width) * regionWidth, 0, regionWidth),
			Math.Clamp((visible.Y + (pointer.Y - image.Y) / image.Height * visible.Height) * regionHeight, 0, regionHeight));
	}
}
