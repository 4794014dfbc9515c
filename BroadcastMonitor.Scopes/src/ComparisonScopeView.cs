/*
 * Builds a WPF grid that compares two video sources, with a freeze toolbar at the top, a resizable
 * alignment preview pane, and the paired scopes below it. The constructor creates every control
 * and sets its defaults, then runs the initializers in a fixed order: alignment, subjects, object
 * comparison, auto-select, renderers and side-by-side pointer. Alignment edits replace the
 * `alignment` record and then go through AlignmentChanged, which redraws the preview overlays,
 * asks for auto-selection to be republished, refreshes the preview and invalidates the scope
 * render. Frozen frames live in frozenFirst and frozenSecond under freezeSync, and
 * updatingFreezeControls stops the freeze toggles' own handlers from running while SetBothFrozen
 * syncs them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using BroadcastMonitor.Segmentation;
using System.Windows.Media.Imaging;
using System.Windows.Automation;
using System.Windows.Media;
using System.Windows.Shapes;

namespace BroadcastMonitor.Scopes;
/// <summary>Two sources over one scope; alignment is previewed before analysis.</summary>
internal sealed partial class ComparisonScopeView : RealtimeScopeView, IComparisonScope, IPlaybackScope,
	IScopeResumeRequest, IScopeSelectionPause, IScopeControls {
	/// <summary>
	/// Current placement of both sources. It is replaced with `with` copies rather than changed in
	/// place, and the edits here are followed by AlignmentChanged.
	/// </summary>
	private ComparisonAlignment alignment;
	private ComparisonSplit splitSettings;
	private ComparisonScopeView.AlignmentPreview alignmentPreview;
	private readonly ToggleButton showAlignment, areaEnabled, freezeBoth;
	private ComparisonDisplay alignmentDisplay;
	/// <summary>
	/// True when the preview shows two cells side by side. AlignmentPoint, AlignmentPreviewBounds,
	/// AlignmentCellClip and the preview aspect ratio all switch on it.
	/// </summary>
	private bool SourceSideBySide => InspectionDisplay(alignmentDisplay) == ComparisonDisplay.SideBySide;
	private readonly ComparisonModeToolbar sourceModeToolbar;
	private Grid alignmentPane;
	private Grid selectionSettings;
	private Grid alignmentPreviewHost;
	/// <summary>
	/// 0 for the left half of the overlay, 1 for the right. It is recorded on mouse down, so a drag
	/// keeps mapping into the cell where it started.
	/// </summary>
	private int alignmentDragCell;
	private WrapPanel alignmentTools;
	private Canvas alignmentOverlay;
	private readonly Rectangle areaOutline, sourceOutline;
	/// <summary>
	/// True once either source's placement differs from the default, whatever the area and overlap
	/// flags are.
	/// </summary>
	private bool HasAlignmentTransform =>
		alignment.First != ComparisonAlignment.Default.First || alignment.Second != ComparisonAlignment.Default.Second;
	/// <summary>
	/// Set while SetBothFrozen writes IsChecked on the freeze toggles. While it is set,
	/// SetComparisonPairFreeze returns at once, so freezeBoth's Checked and Unchecked events do not
	/// start a second freeze.
	/// </summary>
	private bool updatingFreezeControls;
	/// <summary>
	/// Index, 0 or 1, of the source that alignment drags and wheel resizing act on.
	/// </summary>
	private int selectedSource;
	private readonly ToggleButton analyzeFullArea, analyzeOverlap;
	private readonly ToggleButton selectAlignmentFirst, selectAlignmentSecond;
	private Point dragStart;
	private Rect dragBounds;
	private bool draggingAlignment, areaSelected;
	private int areaEdges;
	private AlignmentDrag dragKind;
	private readonly Rectangle[] areaHandles;
	private double sourcePaneShare;
	private readonly WrapPanel scopeActionToolbar;
	private readonly ToggleButton[] splitControls;
	private Action UpdateSplitLayout;
	private bool comparisonAutoAllowed;
	private volatile bool comparisonAutoToolActive;
	private bool comparisonAutoSession;
	private bool comparisonAutoFrozen;
	private readonly ToggleButton autoSelectTool;
	private readonly ComboBox autoSelectSource;
	private readonly ToggleButton autoSelectColor, autoSelectFilter;
	private readonly TextBlock autoSelectStatus;
	private readonly Button autoSelectClear;
	private readonly Image autoSelectOverlay;
	private readonly HashSet<int> autoSelectFlipped;
	private ScrollViewer autoSelectControls;
	private DispatcherTimer autoSelectTimer;
	private CancellationTokenSource autoSelectWork;
	private ComparisonAutoRegions autoSelectRegions;
	private Rect autoSelectDrawnBounds;
	private uint autoSelectCategories;
	private int autoSelectVersion;
	private int autoSelectPublishedVersion;
	private bool autoSelectFailed;
	private IVideoPlayback firstAutoPlayback, secondAutoPlayback;
	private readonly HashSet<IVideoPlayback> autoPausedTransports;
	private bool autoSelectOwnsHold;
	private int? autoSelectSourceFreezeSlot;
	private readonly WaveformView firstWaveform, secondWaveform;
	private readonly GraphVerticalPan waveformPan;
	private readonly VectorscopeView firstVector, secondVector;
	private readonly ChannelPlotView firstChannelPlot, secondChannelPlot;
	private readonly QuadBalanceView firstQuadBalance, secondQuadBalance;
	private readonly GraphTwoAxisPan channelPlotPan;
	private readonly ComboBox typeSelector;
	private readonly ComboBox pictureChannelSelector;
	private VideoChannelView pictureChannel;
	private readonly ComparisonModeToolbar scopeModeToolbar;
	private readonly StackPanel selectors;
	private readonly ContentControl options;
	private SharedFrameSource firstSource, secondSource;
	/// <summary>
	/// Guards frozenFirst and frozenSecond, which SetBothFrozen disposes and replaces together.
	/// </summary>
	private readonly Lock freezeSync;
	private VideoFrame frozenFirst, frozenSecond;
	internal readonly ToggleButton freezeFirst, freezeSecond;
	private ComparisonDisplay comparisonDisplay;
	private int sourceInspection;
	private bool combined;
	private bool vectorscope;
	private bool picture;
	private bool channelPlot;
	private bool quadBalance;
	private readonly StackPanel combinedOptions;
	private readonly ContentControl combinedWaveformOptions;
	private readonly ContentControl combinedVectorOptions;
	private double pictureAspectRatio;
	private bool restoring;
	private string waveformOutputScale;
	private string vectorOutputScale;
	private string channelPlotOutputScale;
	private string quadBalanceOutputScale;
	private bool configuredGpuTrace;
	private long comparisonEpoch;
	private long lastParentEpoch;
	private (int, int, int, int) geometry;
	private ComparisonRenderer currentRenderer;
	private readonly List<ComparisonRenderer> comparisonRenderers;
	private volatile IObjectSegmenter comparisonSegmenter;
	private ScrollViewer comparisonSelectionControls;
	private FrozenObjectSelection comparisonSelection;
	private VideoFrame[] comparisonSelectionFrames;
	private VideoFrame[] comparisonInferenceImages;
	private bool comparisonAutoPause;
	private readonly LiveSelectionFrameCache[] comparisonLiveSelection;
	/// <summary>
	/// Static, so one counter is shared by every instance of this view.
	/// </summary>
	private static long nextLocalSelectionRevision;
	private long localSelectionRevision;
	private int comparisonSelectionEpoch;
	private VideoPixelFormat[] comparisonNativeFormats;
	private string comparisonSelectionHint;
	private bool selectionFirstWasFrozen, selectionSecondWasFrozen;
	private readonly ToggleButton selectObjects;
	private readonly ComboBox objectTargets;
	private readonly ComboBox comparisonObjectMode;
	private readonly Slider comparisonBrushRadius;
	private readonly TextBlock comparisonSelectionStatus;
	private readonly Canvas comparisonObjectMasks;
	private readonly VideoSampleMask[] drawnComparisonMasks;
	private readonly BitmapSource[] comparisonMaskBitmaps;
	private Image[] comparisonMaskImages;
	private Button comparisonUndo, comparisonClear, comparisonResume, comparisonClearToolbar;
	private bool comparisonBrushing, comparisonBrushErase;
	private int comparisonBrushSlot;
	private readonly List<ObjectSelectionPoint> comparisonBrushPath;
	private SharedFrameSource observedComparisonFirst, observedComparisonSecond;
	private DispatcherTimer comparisonSelectionTimer;
	private PairedPointer pairedPointer;
	private readonly ToggleButton matchFaces;
	private readonly ListBox subjectList;
	private readonly TextBlock subjectStatus;
	private readonly DispatcherTimer subjectTimer;
	private readonly Canvas subjectMasks;
	private IComparisonSubjectProvider subjectProvider;
	private int subjectGeneration;
	private int selectedSubject;
	private bool scanningSubjects;
	private bool updatingSubjects;
	private volatile bool subjectsEnabled;
	private SubjectPair subjectPair;
	private long subjectFrameRevision;
	private readonly ComparisonScopeHold subjectScopeHold;
	private ComparisonAlignment subjectTarget;
	private ComparisonSubject[] displayedSubjects;
	private bool animatingSubjects;
	private bool subjectHasAlignment;
	private long animationStamp;
	private long observationStamp;
	private long observedFirst, observedSecond;
	private double observationHz;
	private readonly ContentControl firstSourceControls, secondSourceControls, scopeSettingsControls;

	/// <summary>
	/// Builds the source toolbar above the scope row, the paired scopes the comparison renders,
	/// then the alignment pane with its face matching, object and region selection tools. Region
	/// auto-selection follows the edition's object selection.
	/// </summary>
	public ComparisonScopeView(ProductEdition edition) {
		// Every control is created before the Initialize calls below, because those methods place
		// the controls and attach handlers to them.
		freezeSync = new();
		showAlignment = new() { IsChecked = true };
		areaEnabled = new(); freezeBoth = new(); freezeFirst = new(); freezeSecond = new();
		analyzeFullArea = new(); analyzeOverlap = new(); selectAlignmentFirst = new(); selectAlignmentSecond = new();
		matchFaces = new(); selectObjects = new(); autoSelectTool = new();
		sourceOutline = new() { Stroke = Brushes.White, StrokeThickness = 1.5, IsHitTestVisible = false };
		areaOutline = new() { StrokeThickness = 1.5, StrokeDashArray = [4, 3], IsHitTestVisible = false };
		areaHandles = new Rectangle[8];
		// Six split toggles, each a separate instance.
		splitControls = [.. Enumerable.Range(0, 6).Select(_ => new ToggleButton())];
		scopeActionToolbar = new() { Orientation = Orientation.Vertical };
		// The source preview shows blue-yellow with the sources swapped, so its button reads yellow first.
		sourceModeToolbar = new(false, yellowFirst: true, includeSideBySide: true);
		scopeModeToolbar = new(false, includeSideBySide: true);
		firstWaveform = new(new LumaWaveformMode(), edition, false, true); secondWaveform = new(new LumaWaveformMode(), edition, false, true);
		firstVector = new(); secondVector = new(); firstVector.UseComparisonColors(); secondVector.UseComparisonColors();
		firstChannelPlot = new(); secondChannelPlot = new();
		firstQuadBalance = new(); secondQuadBalance = new();
		typeSelector = new() { MinWidth = 150, Margin = new(2) };
		pictureChannelSelector = new() { ItemsSource = PictureChannels, DisplayMemberPath = nameof(PictureChannelOption.Name), SelectedIndex = 0, MinWidth = 90, Margin = new(2) };
		selectors = new() { Orientation = Orientation.Horizontal };
		selectors.Children.Add(typeSelector); selectors.Children.Add(firstWaveform.PrimarySelector); selectors.Children.Add(pictureChannelSelector);
		options = new(); combinedWaveformOptions = new(); combinedVectorOptions = new();
		combinedOptions = new() { Children = { combinedWaveformOptions, combinedVectorOptions } };
		firstSourceControls = new(); secondSourceControls = new(); scopeSettingsControls = new();
		// One live-selection cache per source.
		comparisonRenderers = []; comparisonLiveSelection = [new(), new()];
		objectTargets = new() { ItemsSource = new[] { "Both sources", "Source 1", "Source 2" }, SelectedIndex = 0 };
		comparisonObjectMode = new() { ItemsSource = new[] { "Click to select", "Brush correction" }, SelectedIndex = 0 };
		comparisonBrushRadius = new() { Minimum = 1, Maximum = 128, Value = 12 };
		comparisonSelectionStatus = new() { Foreground = Brushes.WhiteSmoke, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(3) };
		comparisonObjectMasks = new() { IsHitTestVisible = false };
		drawnComparisonMasks = new VideoSampleMask[2]; comparisonMaskBitmaps = new BitmapSource[2];
		comparisonBrushPath = [];
		subjectList = new() { MaxHeight = 320 };
		subjectStatus = new() { FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(3) };
		// Ticks every 100 ms at background priority on this view's dispatcher. It is only created
		// here, not started.
		subjectTimer = new(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
		subjectMasks = new() { IsHitTestVisible = false };
		subjectScopeHold = new();
		autoSelectSource = new() { ItemsSource = new[] { "Reference: source 1", "Reference: source 2" }, SelectedIndex = 0, Margin = new(3) };
		autoSelectColor = new() { Content = "Category colours", IsChecked = true, Margin = new(3) };
		autoSelectFilter = new() { Content = "Analyze selection only", Margin = new(3) };
		autoSelectStatus = new() { Foreground = Brushes.WhiteSmoke, FontSize = 11, TextWrapping = TextWrapping.Wrap, Margin = new(3) };
		autoSelectClear = new() { Content = "Clear regions", Margin = new(3) };
		autoSelectOverlay = new() { Stretch = Stretch.Fill, IsHitTestVisible = false, Visibility = Visibility.Collapsed };
		autoSelectFlipped = []; autoPausedTransports = [];
		// Defaults: no alignment offset, split at half, source pane taking half the height, both
		// displays GreenMagenta, and every output scale "1".
		alignment = ComparisonAlignment.Default;
		splitSettings = new(.5, .5, false);
		sourcePaneShare = .5;
		comparisonDisplay = alignmentDisplay = ComparisonDisplay.GreenMagenta;
		waveformOutputScale = vectorOutputScale = channelPlotOutputScale = quadBalanceOutputScale = "1";
		// The edition decides whether comparison auto-selection may be used at all.
		comparisonAutoAllowed = EditionPolicy.AllowsObjectSelection(edition);
		// Row 0 holds the source toolbar and row 1 the scope; InitializeAlignment inserts the source
		// pane and its thumb between them, and the scope toolbar row goes in above the scope.
		RowDefinitions.Add(new() { Height = GridLength.Auto });
		RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
		ColumnDefinitions.Add(new() { Width = new(1, GridUnitType.Star) });
		ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		// Moves every child that exists at this point into row 1, the scope row, leaving row 0
		// free for the freeze toolbar.
		foreach (UIElement child in Children) Grid.SetRow(child, 1);
		// The freeze toolbar goes in row 0 and spans both columns.
		var sourceToolbar = new Grid { Margin = new(0, 2, 0, 2), Children = { freezeFirst, freezeBoth, freezeSecond } };
		Grid.SetColumnSpan(sourceToolbar, 2);
		Children.Add(sourceToolbar);
		// The pan helpers act on the presenter through these can/pan/reset callbacks.
		waveformPan = new(presenter, CanPanWaveform, PanWaveform, ResetWaveformPan);
		channelPlotPan = new(presenter, CanPanChannelPlot, PanChannelPlot, ResetChannelPlotPan);
		// InitializeAlignment shifts the rows set up above, so it must run after the freeze
		// toolbar and the scope rows exist.
		InitializeAlignment();
		InitializeSubjects();
		InitializeObjectComparison();
		InitializeAutoSelect();
		freezeFirst.Checked += OnFreezeSourceChecked; freezeFirst.Unchecked += OnFreezeSourceUnchecked;
		freezeSecond.Checked += OnFreezeSourceChecked; freezeSecond.Unchecked += OnFreezeSourceUnchecked;
		pictureChannelSelector.SelectionChanged += OnPictureChannelChanged;
		typeSelector.SelectionChanged += OnScopeTypeChanged;
		scopeModeToolbar.ModeChanged += SetComparisonDisplay;
		// The option panels of the first scopes are mirrored onto the second scopes whenever one of
		// their controls changes.
		foreach (FrameworkElement host in new[] { options, firstWaveform.PrimarySelector }) {
			host.AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(OnSettingSelectionChanged));
			host.AddHandler(ToggleButton.CheckedEvent, new RoutedEventHandler(OnSettingChecked));
			host.AddHandler(ToggleButton.UncheckedEvent, new RoutedEventHandler(OnSettingUnchecked));
			host.AddHandler(RangeBase.ValueChangedEvent, new RoutedPropertyChangedEventHandler<double>(OnSettingValueChanged));
		}
		// Routes mouse-wheel gestures to this view's zoom, intensity, width, persistence and pan
		// handlers. IsEnabled decides whether a gesture is handled.
		WheelShortcuts.Zoom = ZoomScope;
		WheelShortcuts.Intensity = AdjustIntensity;
		WheelShortcuts.Width = AdjustTraceWidth;
		WheelShortcuts.Persistence = AdjustPersistence;
		WheelShortcuts.TouchPan = PanScope;
		WheelShortcuts.IsEnabled = HandlesWheelShortcut;
		InitializeComparisonRenderers();
		InitializeSideBySidePointer();
		UpdateDisplayButton();
		// Makes the source toolbar show the same mode that alignmentDisplay starts with.
		sourceModeToolbar.SelectedMode = alignmentDisplay;
		ConfigureReferences(edition);
	}

	/// <summary>
	/// Picks the first or second frame by `primary` and passes the same flag to Extract, so each
	/// source uses its own placement.
	/// </summary>
	private static VideoFrame SampleAlignment(
		VideoFrame first, VideoFrame second, ComparisonAlignment state, bool primary
	) => state.Extract(primary ? first : second, primary);

	private void InitializeAlignment() {
		alignmentPreview = new(this);
		// Three columns: the mode rail in auto column 0, the preview in the star column, and the
		// tools rail in auto column 2.
		alignmentPane = new() { MinHeight = 120, ClipToBounds = true };
		alignmentPane.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		alignmentPane.ColumnDefinitions.Add(new());
		alignmentPane.ColumnDefinitions.Add(new() { Width = GridLength.Auto });
		alignmentPreviewHost = new() { Background = Brushes.Black };
		alignmentPreviewHost.Children.Add(alignmentPreview);
		// A transparent background, unlike a null one, makes the whole overlay hit-testable, so
		// drags register anywhere over the preview.
		alignmentOverlay = new() { Background = Brushes.Transparent, ClipToBounds = true };
		alignmentOverlay.Children.Add(sourceOutline);
		alignmentOverlay.Children.Add(areaOutline);
		alignmentPreviewHost.Children.Add(alignmentOverlay);
		alignmentPreviewHost.SizeChanged += (_, _) => UpdateAlignmentPreviewLayout();
		Grid.SetColumn(alignmentPreviewHost, 1);
		alignmentPane.Children.Add(alignmentPreviewHost);
		alignmentPane.Children.Add(CreateComparisonRail(sourceModeToolbar, "Source view modes"));
		alignmentTools = new() { Orientation = Orientation.Vertical };
		var sourceTools = CreateComparisonRail(alignmentTools, "Source view controls");
		Grid.SetColumn(sourceTools, 2);
		alignmentPane.Children.Add(sourceTools);
		// Changing the source view mode can switch between one and two cells, so the layout is
		// recomputed before the preview refreshes.
		sourceModeToolbar.ModeChanged += mode => {
			alignmentDisplay = mode;
			UpdateAlignmentPreviewLayout();
			alignmentPreview.Refresh();
		};
		ConfigureAlignmentButton(selectAlignmentFirst, "Select alignment source 1");
		ConfigureAlignmentButton(selectAlignmentSecond, "Select alignment source 2");
		selectAlignmentFirst.Click += (_, _) => SelectAlignmentSource(0);
		selectAlignmentSecond.Click += (_, _) => SelectAlignmentSource(1);
		alignmentTools.Children.Add(selectAlignmentFirst);
		alignmentTools.Children.Add(selectAlignmentSecond);
		ConfigureAlignmentButton(matchFaces, "Match faces selection mode");
		matchFaces.Content = AlignmentButtonIcon(matchFaces,
			"M 6,8 A 4,4 0 1 1 14,8 A 4,4 0 1 1 6,8 M 3,19 C 3,12 17,12 17,19 M 1,5 V 1 H 5 M 15,1 H 19 V 5");
		alignmentTools.Children.Add(matchFaces);
		ConfigureAlignmentButton(analyzeFullArea,
			"Analyze full area occupied by both images");
		ConfigureAlignmentButton(analyzeOverlap,
			"Analyze overlapping area only");
		analyzeFullArea.Content = AlignmentButtonIcon(analyzeFullArea,
			"M 1,1 H 12 V 12 H 1 Z M 8,8 H 19 V 19 H 8 Z");
		analyzeOverlap.Content = AlignmentButtonIcon(analyzeOverlap,
			"M 1,1 H 12 V 12 H 1 Z M 8,8 H 19 V 19 H 8 Z M 8,9 H 12 M 8,11 H 12");
		analyzeFullArea.Click += (_, _) => SelectAnalysisExtent(false);
		analyzeOverlap.Click += (_, _) => SelectAnalysisExtent(true);
		alignmentTools.Children.Add(analyzeFullArea);
		alignmentTools.Children.Add(analyzeOverlap);
		// Starts with the full area analysed and source 1 selected. SelectAnalysisExtent already
		// goes through AlignmentChanged, so alignmentPreview must exist by this point.
		SelectAnalysisExtent(false);
		SelectAlignmentSource(0);
		ConfigureAlignmentButton(areaEnabled,
			"Area of interest · Shift+drag in the preview to draw");
		areaEnabled.Content = AlignmentButtonIcon(areaEnabled,
			"M 2,2 H 8 M 12,2 H 18 V 8 M 18,12 V 18 H 12 M 8,18 H 2 V 12 M 2,8 V 2");
		alignmentTools.Children.Add(areaEnabled);
		var reset = new Button();
		ConfigureAlignmentButton(reset, "Reset alignment");
		reset.Content = AlignmentButtonIcon(reset, "M 4,6 A 7,7 0 1 1 3,13 M 1,2 L 4,6 L 9,3");
		// Reset clears both placements but keeps the area-of-interest toggle state and the overlap
		// choice.
		reset.Click += (_, _) => {
			alignment = ComparisonAlignment.Default with {
				UseArea = areaEnabled.IsChecked == true, OverlapOnly = alignment.OverlapOnly
			};
			AlignmentChanged();
		};
		alignmentTools.Children.Add(reset);
		areaEnabled.Checked += (_, _) => { alignment = alignment with { UseArea = true }; AlignmentChanged(); };
		areaEnabled.Unchecked += (_, _) => { alignment = alignment with { UseArea = false }; AlignmentChanged(); };
		showAlignment.Checked += (_, _) => SetAlignmentVisibility();
		showAlignment.Unchecked += (_, _) => SetAlignmentVisibility();
		InitializeSourceToolbar();
		// The pair toggle routes through SetComparisonPairFreeze, which auto-selection may take
		// over.
		freezeBoth.Checked += (_, _) => SetComparisonPairFreeze(true);
		freezeBoth.Unchecked += (_, _) => SetComparisonPairFreeze(false);
		// Pushes the scope row and anything below it down by two. The rows then become 0 freeze
		// toolbar, 1 alignment pane (star), 2 resize thumb (auto), and 3 onward the scope.
		foreach (UIElement child in Children)
			if (Grid.GetRow(child) >= 1) Grid.SetRow(child, Grid.GetRow(child) + 2);
		RowDefinitions.Insert(1, new() { Height = new(1, GridUnitType.Star) });
		RowDefinitions.Insert(2, new() { Height = GridLength.Auto });
		Grid.SetRow(alignmentPane, 1); Grid.SetColumnSpan(alignmentPane, 3); Children.Add(alignmentPane);
		var resizer = new Thumb {
			Height = 5,
			HorizontalAlignment = HorizontalAlignment.Stretch,
			Cursor = Cursors.SizeNS,
			Background = Brushes.DimGray
		};
		// Dragging the thumb passes the vertical change to ResizeComparisonPanes, which rebalances
		// the source and scope rows.
		resizer.DragDelta += (_, e) => ResizeComparisonPanes(e.VerticalChange);
		AutomationProperties.SetName(resizer, "Resize source and scope panes");
		Grid.SetRow(resizer, 2);
		Grid.SetColumnSpan(resizer, 3);
		Children.Add(resizer);
		showAlignment.Tag = resizer;
		alignmentOverlay.SizeChanged += (_, _) => DrawAlignmentOverlays();
		InitializeAreaHandles();
		// The cell is taken from the raw pointer x before normalising. In side-by-side mode, while
		// subject matching is off, a click in a cell also selects that source. Shift starts
		// drawing the area of interest instead of moving a source.
		alignmentOverlay.MouseLeftButtonDown += (_, e) => {
			var point = e.GetPosition(alignmentOverlay);
			alignmentDragCell = point.X < alignmentOverlay.ActualWidth / 2 ? 0 : 1;
			if (SourceSideBySide && !subjectsEnabled)
				SelectAlignmentSource(alignmentDragCell);
			var normalized = AlignmentPoint(point);
			BeginAlignmentDrag(
				normalized,
				Keyboard.Modifiers.HasFlag(ModifierKeys.Shift));
			// The drag flag follows the result of CaptureMouse, so a failed capture does not leave
			// a drag running.
			draggingAlignment = alignmentOverlay.CaptureMouse();
			e.Handled = true;
		};
		alignmentOverlay.MouseMove += (_, e) => {
			var point = AlignmentPoint(e.GetPosition(alignmentOverlay));
			// While dragging, moves go to the drag. Otherwise only the hover cursor is updated
			// from the area under the pointer.
			if (draggingAlignment) { MoveAlignmentDrag(point); e.Handled = true; return; }
			alignmentOverlay.Cursor = AreaCursor(point);
		};
		alignmentOverlay.MouseLeftButtonUp += (_, e) => {
			draggingAlignment = false;
			alignmentOverlay.ReleaseMouseCapture();
			e.Handled = true;
		};
		// Clears the drag if capture is taken away without a button-up, for example when focus
		// moves elsewhere.
		alignmentOverlay.LostMouseCapture += (_, _) => draggingAlignment = false;
		alignmentOverlay.MouseWheel += (_, e) => { ResizeAlignmentSource(e.Delta); e.Handled = true; };
		alignmentOverlay.ToolTip = "Drag to move selected source • wheel to resize • " +
			"select an overlapping source with the selector • Shift+drag to draw the area of interest";
		InitializeSplits();
		InitializeScopeViewToolbar();
	}

	/// <summary>
	/// The two extent toggles behave as a radio pair: exactly one is checked after every call.
	/// </summary>
	private void SelectAnalysisExtent(bool overlap) {
		alignment = alignment with { OverlapOnly = overlap };
		analyzeFullArea.IsChecked = !overlap;
		analyzeOverlap.IsChecked = overlap;
		AlignmentChanged();
	}

	private void SelectAlignmentSource(int index) {
		// Manual alignment editing replaces the face matching mode.
		matchFaces.IsChecked = false;
		// Also drops any area selection and checks exactly one source selector. Callers pass only
		// 0 or 1.
		areaSelected = false;
		selectedSource = index;
		selectAlignmentFirst.IsChecked = index == 0;
		selectAlignmentSecond.IsChecked = index == 1;
		DrawAlignment();
	}

	private static void ConfigureAlignmentButton(
		ButtonBase button, string name) {
		// Buttons are 32 pixels square. Only toggles get the toolbar toggle style; plain buttons
		// such as reset keep the default style.
		button.Width = button.Height = 32;
		button.Padding = new(5);
		button.Margin = new(2);
		button.ToolTip = name;
		AutomationProperties.SetName(button, name);
		if (button is ToggleButton)
			button.SetResourceReference(FrameworkElement.StyleProperty,
				"ToolbarToggleButtonStyle");
	}

	private void AddComparisonSelectionTool(
		ToggleButton button, string name, string iconKey, string tooltip,
		ButtonBase after) {
		// The tooltip set by ConfigureAlignmentButton is then replaced with `tooltip`, while the
		// automation name stays `name`.
		ConfigureAlignmentButton(button, name);
		var icon = new Image { Width = 18, Height = 18 };
		icon.SetResourceReference(Image.SourceProperty, iconKey);
		button.Content = icon;
		button.ToolTip = tooltip;
		// Inserts directly after `after`. If `after` is not in the panel, IndexOf gives -1 and the
		// button goes first.
		alignmentTools.Children.Insert(
			alignmentTools.Children.IndexOf(after) + 1, button);
	}

	private static Path AlignmentButtonIcon(ButtonBase button, string geometry) {
		var icon = new Path {
			Width = 20, Height = 20, Data = Geometry.Parse(geometry), Stretch = Stretch.Uniform,
			StrokeThickness = 1.5
		};
		// Binding the stroke to the button's Foreground makes the icon follow the style's hover,
		// checked and disabled colours.
		icon.SetBinding(Shape.StrokeProperty,
			new Binding(nameof(Control.Foreground)) { Source = button });
		return icon;
	}

	private void SetComparisonPairFreeze(bool enabled) {
		if (updatingFreezeControls) return;
		// Releasing a freeze held by auto-selection that it does not own
		// must also release both frames.
		bool cancelSuppression = !enabled && comparisonAutoFrozen && !autoSelectOwnsHold;
		// TrySetAutoSelectFreeze gets the first chance. Both frames are frozen or released
		// directly when it returns false, or in the release case described above.
		if (!TrySetAutoSelectFreeze(enabled) || cancelSuppression)
			SetBothFrozen(enabled);
	}

	private void SetBothFrozen(bool enabled) {
		lock (freezeSync) {
			// Old frames are disposed before new ones are acquired. Releasing (`enabled` false)
			// leaves both null.
			frozenFirst?.Dispose(); frozenSecond?.Dispose();
			frozenFirst = enabled ? firstSource?.AcquireForPresentation() : null;
			// When both sources are the same object, the second frame is another reference to the
			// first frame rather than a second presentation acquire, so both sides freeze on the
			// identical picture.
			frozenSecond = enabled
				? ReferenceEquals(firstSource, secondSource)
					? frozenFirst?.Acquire()
					: secondSource?.AcquireForPresentation()
				: null;
			updatingFreezeControls = true;
			try {
				// The toggles show whether a frame was actually obtained. A missing source leaves
				// its toggle unchecked, and freezeBoth is checked only when both frames exist.
				freezeFirst.IsChecked = frozenFirst is not null;
				freezeSecond.IsChecked = frozenSecond is not null;
				freezeBoth.IsChecked = frozenFirst is not null && frozenSecond is not null;
			} finally { updatingFreezeControls = false; }
		}
		// The refresh and render request run after the lock is released.
		alignmentPreview.Refresh();
		InvalidateRender();
	}

	private Point AlignmentPoint(Point point) {
		// Max(1, …) avoids dividing by zero before the overlay has been laid out.
		double x = point.X / Math.Max(1, alignmentOverlay.ActualWidth);
		// Side-by-side cells each take half the width. During a drag, stay in the cell where
		// the gesture started; otherwise pick the target source by pointer position.
		if (SourceSideBySide) {
			// Example: the overlay is 800 wide and the pointer is at 600. Then x = 0.75, the cell
			// is 1, and x becomes 0.5, the middle of source 2. In a drag that started in cell 0,
			// the same pointer gives 1.5, outside that cell's range.
			int cell = draggingAlignment ? alignmentDragCell : x < 0.5 ? 0 : 1;
			x = x * 2 - cell;
		}
		return new(x, point.Y / Math.Max(1, alignmentOverlay.ActualHeight));
	}

	/// <summary>
	/// Maps a rectangle in one source's normalised space into overlay space. In side-by-side mode,
	/// X and Width are halved and the second cell is offset by .5. Example: X .2 and Width .4 for
	/// source 2 become X .6 and Width .2.
	/// </summary>
	private Rect AlignmentPreviewBounds(Rect bounds, bool first) =>
		SourceSideBySide ? new((first ? 0 : .5) + bounds.X / 2, bounds.Y, bounds.Width / 2, bounds.Height) : bounds;

	/// <summary>
	/// Returns a clip in the local pixels of an element stretched over `bounds`, covering just that
	/// source's cell, [cell start, cell start + .5] × [0, 1]. Example: first cell, bounds X .1
	/// Width .2, local width 100: left = (0 − .1) / .2 × 100 = −50 and width = .5 / .2 × 100 = 250.
	/// In single-cell mode it returns null, so nothing is clipped.
	/// </summary>
	private Geometry? AlignmentCellClip(Rect bounds, bool first, double localWidth, double localHeight) => SourceSideBySide
		? new RectangleGeometry(new(((first ? 0 : .5) - bounds.X) / bounds.Width * localWidth,
			-bounds.Y / bounds.Height * localHeight, .5 / bounds.Width * localWidth,
			localHeight / bounds.Height))
		: null;

	private void UpdateAlignmentPreviewLayout() {
		// Size and mode events can fire before InitializeAlignment has built the host.
		if (alignmentPreviewHost is null) return;
		// Side by side uses exactly twice the single-cell ratio, because two cells sit in one row.
		double aspect = SourceSideBySide ? 3.5555555555555554 : 1.7777777777777777;
		// Fits the largest rectangle of that ratio into the host. Example: a host of 800×300 at
		// 1.777… gives min(800, 533.3) = 533.3 wide and 300 high. Both sizes are kept at least 1.
		double side = Math.Min(alignmentPreviewHost.ActualWidth, alignmentPreviewHost.ActualHeight * aspect);
		alignmentPreview.Width = alignmentOverlay.Width = Math.Max(1, side);
		alignmentPreview.Height = alignmentOverlay.Height = Math.Max(1, side / aspect);
		DrawAlignmentOverlays();
	}

	private void DrawAlignmentOverlays() {
		// Alignment outlines come first, then auto-selection regions, object masks and subject
		// masks, so each layer follows the newly laid-out geometry.
		DrawAlignment(); DrawComparisonAutoOverlay(); DrawComparisonObjectMasks(); DrawSubjectMasks();
	}

	private void AlignmentChanged() {
		// Beyond redrawing, an alignment change asks for auto-selection to be republished and
		// invalidates the scope render, because analysis depends on the placement.
		DrawAlignment(); DrawComparisonAutoOverlay(); RequestComparisonAutoPublication(); alignmentPreview.Refresh(); InvalidateRender();
	}
}
