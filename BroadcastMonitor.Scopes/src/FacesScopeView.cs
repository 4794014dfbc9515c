/*
 * Detects faces in frames from a shared frame source, tracks them into up to sixteen panes, and
 * shows skin exposure, hue and chroma readings for each face alongside camera guidance. Either a
 * 100 ms dispatcher timer or an optional coordinated scheduler calls Tick on the UI thread. Tick
 * copies the current settings, runs Process on a worker task, and marshals the resulting Snapshot
 * back to Present and PublishOutput. An epoch counter, bumped by source, freeze, suspension,
 * layout, pin and unload changes, ensures a worker result is presented only if its starting epoch
 * is still current. A separate resetVersion decides when the worker-owned tracker and histories
 * are cleared, and the busy flag keeps at most one analysis in flight.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes
{
	public sealed class FacesScopeView : Grid, IScopeView, IScopeFrameSource, IDisposable, IScopeControls
	{
		/// <summary>
		/// Sizes every per-pane array and the tracker; since visiblePanes is columns * 2 and
		/// columns is clamped to 2–8, all sixteen panes are shown only at eight columns.
		/// </summary>
		private const int MaximumPanes = 16;
		private readonly Grid faceGrid = new Grid();
		private readonly Border[] paneBorders = new Border[MaximumPanes];
		/// <summary>
		/// columns is changed only by the SizeChanged handler; visiblePanes is always columns * 2
		/// and is copied into each Tick's work item.
		/// </summary>
		private int columns = 2;
		private int visiblePanes = 4;
		private readonly TextBlock whiteBalanceIndicator = Text("—  Waiting");
		private readonly TextBlock exposureIndicator = Text("—  Waiting");
		private readonly TextBlock temperatureIndicator = Text("—  Waiting");
		/// <summary>
		/// Worker-owned quick guidance, reused unchanged in every snapshot until the next 3-second
		/// recommendation or frozen-frame evaluation replaces it.
		/// </summary>
		private FacesQuickGuidance stableQuick;
		private readonly ToggleButton[] pins = new ToggleButton[MaximumPanes];
		/// <summary>
		/// Copy-on-write: the UI thread clones, edits and swaps the whole array with
		/// Volatile.Write, so the worker's Volatile.Read always sees a complete array.
		/// </summary>
		private FacesTracker.Track[] pinnedTracks = new FacesTracker.Track[MaximumPanes];
		private readonly Image[] pictures = new Image[MaximumPanes];
		private readonly TextBlock[] readings = new TextBlock[MaximumPanes];
		private readonly Border[] swatches = new Border[MaximumPanes];
		private readonly TextBlock status = Text("Experimental • SDR Rec.709 • assumes neutral lighting and correct white balance");
		private readonly TextBlock overall = Text("");
		private readonly Border overallSwatch = new Border
		{
			Width = 48,
			Height = 48,
			Margin = new Thickness(8),
			VerticalAlignment = VerticalAlignment.Center,
			BorderBrush = Brushes.DimGray,
			BorderThickness = new Thickness(1),
			Visibility = Visibility.Hidden,
			ToolTip = "Median of visible faces’ latest median skin colors; each face has equal weight"
		};
		/// <summary>
		/// Worker-owned median colour of the current faces, recomputed alongside stableOverall and
		/// cleared by ResetTracking.
		/// </summary>
		private Color? stableOverallColor;
		/// <summary>
		/// resetVersion is bumped whenever tracking must start over; Process compares it with
		/// workerResetVersion, whose initial -1 forces a reset on the first run.
		/// </summary>
		private int resetVersion;
		private int workerResetVersion = -1;
		private readonly ToggleButton freeze = new ToggleButton { Content = "Freeze analysis", Padding = new Thickness(6, 2, 6, 2) };
		private readonly CheckBox growSamples = new CheckBox { Content = "Grow agreeing skin samples (experimental)", IsChecked = true };
		private readonly CheckBox mask = new CheckBox { Content = "Show sampled regions", IsChecked = true };
		private readonly Dictionary<string, TextBox> targetInputs = new Dictionary<string, TextBox>();
		private FacesTargets targets = new FacesTargets(20, 80, 10, 45, 10, 55);
		/// <summary>
		/// Fires every 100 ms at Background priority, re-evaluating the scheduling mode and ticking
		/// only when no optional schedule is registered.
		/// </summary>
		private readonly DispatcherTimer timer;
		/// <summary>
		/// Non-null while the coordinated scheduler owns the calls to Tick; the timer then skips
		/// its own Tick so analysis is not requested twice.
		/// </summary>
		private IDisposable optionalSchedule;
		private bool coordinatedAdmission;
		private readonly FacesTracker tracker = new FacesTracker(MaximumPanes);
		private FacesDetector detector;
		/// <summary>
		/// Last live tile for each slot; it is reshown with Held set when the face disappears or
		/// when Hold answers for a missing signal.
		/// </summary>
		private readonly Tile[] heldTiles = new Tile[MaximumPanes];
		/// <summary>
		/// Entries of (seconds, track id, measurements) kept for 3 seconds and averaged per track
		/// when a stable recommendation is built.
		/// </summary>
		private readonly Queue<(double, int, FaceMeasurements)> history = new Queue<(double, int, FaceMeasurements)>();
		/// <summary>
		/// Scene luminance readings paired with their time, trimmed to the same 3-second window and
		/// averaged into one scene for guidance.
		/// </summary>
		private readonly Queue<(double, FacesSceneLuminance)> sceneHistory = new Queue<(double, FacesSceneLuminance)>();
		/// <summary>
		/// Clock time in seconds at which the next averaged recommendation may be built; setting it
		/// to now forces one on the next live frame.
		/// </summary>
		private double nextRecommendation;
		private string stableOverall = "Collecting stable guidance…";
		private Snapshot presentedSnapshot;
		private SharedFrameSource source;
		private bool suspended;
		private bool frozen;
		private bool disposed;
		private bool outputEnabled;
		/// <summary>
		/// 0 when idle, 1 while a worker run is in flight; set by CompareExchange in Tick and
		/// cleared only in the dispatcher callback or its failure handler.
		/// </summary>
		private int busy;
		/// <summary>
		/// Generation counter: each Tick records it, and the worker result is dropped unless the
		/// value is unchanged when the result reaches the UI thread.
		/// </summary>
		private int epoch;
		/// <summary>
		/// lastIdentity -1 means no frame has been seen this generation; the sequence, timestamp
		/// and size fields detect discontinuities between consecutive frames.
		/// </summary>
		private long lastIdentity = -1;
		private long lastSequence = -1;
		private TimeSpan lastTimestamp;
		private int lastWidth;
		private int lastHeight;
		/// <summary>
		/// Time of the last frame with a new identity, used to decide when a repeating identity
		/// counts as a lost signal.
		/// </summary>
		private double lastFresh;
		private string performance = "YuNet + SFace • CPU SIMD • 10 Hz";
		private readonly Stopwatch clock = Stopwatch.StartNew();
		/// <summary>
		/// When set, this view runs no analysis of its own and mirrors the snapshot presented by
		/// that view.
		/// </summary>
		private FacesScopeView analysisSource;
		/// <summary>
		/// Last mirrored snapshot, kept so the same reference is not presented and published again
		/// on every tick.
		/// </summary>
		private Snapshot sharedSnapshot;
		/// <summary>
		/// workerEpoch is the generation the worker last ran under; snapshotEpoch is the epoch
		/// current at the last Present, which lets ResetAnalysisRegion skip its placeholder.
		/// </summary>
		private int workerEpoch = -1;
		private int snapshotEpoch = -1;

		public FrameworkElement Element => this;

		public FrameworkElement PrimarySelector => freeze;

		public FrameworkElement OptionsElement { get; }

		public double DisplayAspectRatio => 0;

		public string PerformanceText => performance;

		public event Action<ScopeFrame> FrameReady;

		internal bool UsesSharedAnalysis => analysisSource != null;

		/// <summary>
		/// Builds three rows: a 32 px status line, the face grid, and a 184 px summary holding the
		/// overall text, the combined colour swatch and the two recommendation boxes.
		/// </summary>
		public FacesScopeView()
		{
			Background = Brushes.Black;
			RowDefinitions.Add(new RowDefinition { Height = new GridLength(32) });
			RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
			RowDefinitions.Add(new RowDefinition { Height = new GridLength(184) });
			status.TextWrapping = TextWrapping.NoWrap;
			status.TextTrimming = TextTrimming.CharacterEllipsis;
			// Binding the tooltip to the status text lets a status trimmed by the ellipsis be read
			// in full.
			status.SetBinding(ToolTipProperty, new Binding("Text") { Source = status });
			Children.Add(status);
			// The face grid always has 2 rows and 8 columns; ApplyPaneLayout gives unused columns
			// zero width instead of removing them.
			for (int row = 0; row < 2; row++)
			{
				faceGrid.RowDefinitions.Add(new RowDefinition());
			}
			for (int column = 0; column < 8; column++)
			{
				faceGrid.ColumnDefinitions.Add(new ColumnDefinition());
			}
			for (int p = 0; p < MaximumPanes; p++)
			{
				var grid = new Grid { Margin = new Thickness(3) };
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
				grid.RowDefinitions.Add(new RowDefinition { Height = new GridLength(116) });
				pictures[p] = new Image { Stretch = Stretch.Uniform };
				readings[p] = Text($"Face {p + 1} • waiting");
				var info = new Grid();
				info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
				info.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(50) });
				swatches[p] = new Border
				{
					Width = 40,
					Height = 40,
					Margin = new Thickness(5),
					VerticalAlignment = VerticalAlignment.Center,
					BorderBrush = Brushes.DimGray,
					BorderThickness = new Thickness(1),
					Visibility = Visibility.Hidden,
					ToolTip = "Latest median sampled skin color (median RGB; SDR Rec.709)"
				};
				var readingViewer = new ScrollViewer { Content = readings[p], VerticalScrollBarVisibility = ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
				info.Children.Add(readingViewer);
				info.Children.Add(swatches[p]);
				Grid.SetColumn(swatches[p], 1);
				grid.Children.Add(pictures[p]);
				grid.Children.Add(info);
				Grid.SetRow(info, 1);
				// Copies the loop index so each handler refers to its own pane rather than the
				// final value of p.
				int slot = p;
				var pinIcon = new Image { Width = 16, Height = 16, Stretch = Stretch.Uniform };
				pinIcon.SetResourceReference(Image.SourceProperty, "pin-small");
				pinIcon.SetResourceReference(FrameworkElement.StyleProperty, "ToolbarIconStyle");
				pins[p] = new ToggleButton
				{
					Content = pinIcon,
					Width = 32,
					Height = 32,
					Padding = new Thickness(4),
					HorizontalAlignment = HorizontalAlignment.Right,
					VerticalAlignment = VerticalAlignment.Top,
					Margin = new Thickness(4),
					IsEnabled = false,
					ToolTip = "Pin this person to this pane",
					Opacity = 0.85,
					Background = new SolidColorBrush(Color.FromRgb(60, 60, 60))
				};
				pins[p].SetResourceReference(FrameworkElement.StyleProperty, "ToolbarToggleButtonStyle");
				pins[p].Checked += (_, _) =>
				{
					pinIcon.SetResourceReference(Image.SourceProperty, "pinned-small");
					pins[slot].ToolTip = "Unpin this pane to allow another person";
				};
				pins[p].Unchecked += (_, _) =>
				{
					pinIcon.SetResourceReference(Image.SourceProperty, "pin-small");
					pins[slot].ToolTip = "Pin this person to this pane";
				};
				AutomationProperties.SetName(pins[p], $"Pin face {p + 1}");
				// Replaces the pin array with one whose slot holds the track shown in that pane
				// when checked, or null when unchecked. Bumping epoch discards any result computed
				// under the old pins, and Present later resynchronises IsChecked from
				// pinnedTracks.
				pins[p].Click += (_, _) =>
				{
					var tracks = (FacesTracker.Track[])pinnedTracks.Clone();
					tracks[slot] = pins[slot].IsChecked.GetValueOrDefault() ? presentedSnapshot?.Tiles[slot]?.Owner : null;
					Volatile.Write(ref pinnedTracks, tracks);
					epoch++;
				};
				grid.Children.Add(pins[p]);
				var pane = new Border
				{
					Child = grid,
					BorderBrush = Brushes.DimGray,
					BorderThickness = new Thickness(1),
					Margin = new Thickness(2)
				};
				paneBorders[p] = pane;
				// The first four panes fill a 2×2 block row by row; later panes go down the
				// columns, so p = 4 lands at row 0, column 2 and p = 5 at row 1, column 2, and
				// each added column reveals exactly two panes.
				Grid.SetRow(pane, p < 4 ? p / 2 : p % 2);
				Grid.SetColumn(pane, p < 4 ? p % 2 : p / 2);
				faceGrid.Children.Add(pane);
			}
			Grid.SetRow(faceGrid, 1);
			Children.Add(faceGrid);
			ApplyPaneLayout();
			SizeChanged += (_, _) =>
			{
				// One column per 400 px, clamped to 2–8. Growing applies at once, but shrinking
				// waits until the width falls 24 px below the current threshold: with 3 columns,
				// 1190 px keeps 3 (1190 ≥ 1176) while 1170 px drops to 2.
				int next = Math.Clamp((int)(ActualWidth / 400), 2, 8);
				if (next == columns || next < columns && ActualWidth >= columns * 400 - 24)
				{
					return;
				}
				columns = next;
				// Bumping epoch drops any result built for the old pane count, and re-presenting
				// the last snapshot fills newly visible panes immediately.
				Volatile.Write(ref visiblePanes, columns * 2);
				epoch++;
				ApplyPaneLayout();
				if (presentedSnapshot != null)
				{
					Present(presentedSnapshot);
				}
			};
			var overallViewer = new ScrollViewer { Content = overall, VerticalScrollBarVisibility = ScrollBarVisibility.Visible, HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled };
			var summary = new Grid();
			summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(64) });
			summary.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(340) });
			summary.Children.Add(overallViewer);
			summary.Children.Add(overallSwatch);
			Grid.SetColumn(overallSwatch, 1);
			var recommendations = new UniformGrid { Rows = 1, Columns = 2, VerticalAlignment = VerticalAlignment.Center };
			// The temperature indicator is the box's main line and the tint indicator is appended
			// below it at a smaller size; RecommendationBox has already set the temperature
			// indicator to 20, which Present later reduces to 16.
			Border whiteBalance = RecommendationBox("White balance", temperatureIndicator, "Temperature (camera Kelvin): ↑ warmer for a blue cast; ↓ cooler for an orange cast. Estimated from bright near-neutral scene areas and cross-checked against skin hue; colored objects can bias this estimate. Tint: ↑ magenta; ↓ green, from skin hue. Confirm with a neutral reference.");
			whiteBalanceIndicator.FontSize = 16;
			((StackPanel)whiteBalance.Child).Children.Add(whiteBalanceIndicator);
			recommendations.Children.Add(whiteBalance);
			recommendations.Children.Add(RecommendationBox("Exposure", exposureIndicator, "↑ increase exposure; ↓ decrease exposure. Uses skin guides and scene highlight/shadow detail. Check means lighting or measurements conflict; inspect the detailed guidance."));
			summary.Children.Add(recommendations);
			Grid.SetColumn(recommendations, 2);
			var summaryBorder = new Border
			{
				Child = summary,
				BorderBrush = Brushes.DimGray,
				BorderThickness = new Thickness(0, 1, 0, 0),
				Margin = new Thickness(2)
			};
			Grid.SetRow(summaryBorder, 2);
			Children.Add(summaryBorder);
			// Setting frozen stops Tick from starting work, and bumping epoch makes any in-flight
			// result fail the presentation check, so the displayed snapshot stays as it is.
			freeze.Checked += (_, _) =>
			{
				frozen = true;
				epoch++;
				status.Text = "Frozen analysis • images, measurements and recommendations held";
			};
			// The new epoch makes Process reset lastIdentity, so the first frame after resuming is
			// analysed even if it is unchanged; tracks survive because resetVersion is unchanged.
			freeze.Unchecked += (_, _) =>
			{
				frozen = false;
				epoch++;
			};
			var options = new StackPanel();
			options.Children.Add(Text("Editable guides, not complexion-independent ideals. Hue uses source RGB HSV degrees (red 0°, yellow 60°); tiles show measured chroma radius. The chroma guide compensates brightness to a 50 IRE reference; it does not change measured pixels. Ranges show P10–P90."));
			AddTarget(options, "exposureLow", "Exposure minimum (IRE)", targets.ExposureLow);
			AddTarget(options, "exposureHigh", "Exposure maximum (IRE)", targets.ExposureHigh);
			AddTarget(options, "hueLow", "HSV hue minimum (degrees)", targets.HueLow);
			AddTarget(options, "hueHigh", "HSV hue maximum (degrees)", targets.HueHigh);
			AddTarget(options, "saturationLow", "Chroma guide minimum (% at 50 IRE)", targets.SaturationLow);
			AddTarget(options, "saturationHigh", "Chroma guide maximum (% at 50 IRE)", targets.SaturationHigh);
			var apply = new Button { Content = "Apply targets", Margin = new Thickness(4) };
			TextBlock validation = Text("");
			apply.Click += (_, _) =>
			{
				// ApplyTargets leaves the previous targets in force when it rejects the input.
				validation.Text = ApplyTargets() ? "Targets applied; guidance refreshes every 3 seconds." : "Enter ordered finite ranges: IRE −20–120, HSV hue 0–360, chroma 0–150.";
			};
			options.Children.Add(apply);
			options.Children.Add(validation);
			options.Children.Add(mask);
			options.Children.Add(growSamples);
			options.Children.Add(Text("478-point mesh guides forehead/upper-cheek patches and excludes eyes, brows, nose and lips; YuNet geometry is used when the mesh is unreliable. Hair, makeup, glasses, facial hair and profiles may contaminate samples; inspect the overlay. No facial identity is stored."));
			OptionsElement = options;
			timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher) { Interval = TimeSpan.FromMilliseconds(100) };
			// Re-evaluating the schedule on each timer tick picks up eligibility changes that
			// raise no event, such as a FrameReady subscription, within 100 ms.
			timer.Tick += (_, _) =>
			{
				UpdateOptionalSchedule();
				if (optionalSchedule == null)
				{
					Tick();
				}
			};
			// Returns immediately after disposal so a later reload cannot restart the timer. The
			// coordinated-evaluator setting is read once per load.
			Loaded += (_, _) =>
			{
				if (disposed)
				{
					return;
				}
				coordinatedAdmission = ScopeScheduling.CoordinatedEvaluators;
				timer.Start();
				UpdateOptionalSchedule();
			};
			// Stops both tick paths and invalidates any in-flight result. RetireDetector does
			// nothing while a worker is busy; that worker's completion then retires the detector
			// because IsLoaded is false.
			Unloaded += (_, _) =>
			{
				optionalSchedule?.Dispose();
				optionalSchedule = null;
				timer.Stop();
				epoch++;
				RetireDetector();
			};
			IsVisibleChanged += (_, _) => UpdateOptionalSchedule();
		}

		/// <summary>
		/// Registers Tick with the scheduler only while nothing needs independent updates: no
		/// output, no FrameReady subscriber and no shared analysis. In any other state the
		/// registration is disposed and the timer path takes over. The registered predicate also
		/// requires that no analysis is in flight and that the source does not report
		/// NeedsDecodeHeadroom.
		/// </summary>
		private void UpdateOptionalSchedule()
		{
			bool eligible = coordinatedAdmission && IsLoaded && IsVisible && !disposed && !suspended && !frozen
				&& source != null && !outputEnabled && FrameReady == null && analysisSource == null;
			if (!eligible)
			{
				optionalSchedule?.Dispose();
				optionalSchedule = null;
				return;
			}
			if (optionalSchedule == null)
			{
				optionalSchedule = ScopeScheduler.RegisterOptional(Dispatcher, Tick, 10, () =>
					!disposed && !suspended && !frozen && source != null && IsVisible && !outputEnabled
					&& FrameReady == null && Volatile.Read(ref busy) == 0 && !source.NeedsDecodeHeadroom);
			}
		}

		/// <summary>
		/// With columns = 3, columns 0–2 share the width, columns 3–7 get zero width, and panes 0–5
		/// are visible while panes 6–15 are collapsed.
		/// </summary>
		private void ApplyPaneLayout()
		{
			for (int column = 0; column < 8; column++)
			{
				faceGrid.ColumnDefinitions[column].Width = column < columns ? new GridLength(1, GridUnitType.Star) : new GridLength(0);
			}
			for (int pane = 0; pane < MaximumPanes; pane++)
			{
				paneBorders[pane].Visibility = pane < visiblePanes ? Visibility.Visible : Visibility.Collapsed;
			}
		}

		private static TextBlock Text(string value)
		{
			return new TextBlock { Text = value, Foreground = Brushes.WhiteSmoke, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(5) };
		}

		/// <summary>
		/// Also sets the indicator's font size to 20 as a side effect; callers that need another
		/// size set it afterwards.
		/// </summary>
		private static Border RecommendationBox(string label, TextBlock indicator, string help)
		{
			var panel = new StackPanel();
			panel.Children.Add(Text(label));
			indicator.FontSize = 20;
			panel.Children.Add(indicator);
			return new Border
			{
				Child = panel,
				BorderBrush = Brushes.DimGray,
				BorderThickness = new Thickness(1),
				Margin = new Thickness(5, 3, 5, 3),
				ToolTip = help
			};
		}

		/// <summary>
		/// balance selects the tint wording. Tint increases are violet and tint decreases light
		/// green, any other non-okay state is gold, and Okay or Waiting is white.
		/// </summary>
		private static void PresentAdjustment(TextBlock indicator, FaceAdjustment adjustment, bool balance)
		{
			indicator.Text = adjustment switch
			{
				FaceAdjustment.Okay => balance ? "☑  Tint · okay" : "☑  Okay",
				FaceAdjustment.Increase => balance ? "↑  Tint · magenta" : "↑  Increase",
				FaceAdjustment.Decrease => balance ? "↓  Tint · green" : "↓  Decrease",
				FaceAdjustment.Check => balance ? "!  Tint · check" : "!  Check",
				_ => balance ? "—  Tint · waiting" : "—  Waiting"
			};
			indicator.Foreground = adjustment switch
			{
				FaceAdjustment.Increase when balance => Brushes.Violet,
				FaceAdjustment.Decrease when balance => Brushes.LightGreen,
				FaceAdjustment.Increase or FaceAdjustment.Decrease or FaceAdjustment.Check => Brushes.Gold,
				_ => Brushes.White
			};
			AutomationProperties.SetName(indicator, (balance ? "White balance tint: " : "Exposure: ") + indicator.Text);
		}

		private void AddTarget(StackPanel options, string key, string label, double value)
		{
			// The "0.##" format shows at most two decimals; the key is what ApplyTargets,
			// RestoreSettings and FaceTarget use to find this box, and a repeated key throws.
			var input = new TextBox { Text = value.ToString("0.##", CultureInfo.InvariantCulture), MinWidth = 75 };
			targetInputs.Add(key, input);
			options.Children.Add(ScopeOptionsLayout.Row(label, input));
		}

		/// <summary>
		/// Parses all six boxes with the invariant culture and rejects non-finite values. Each pair
		/// must be strictly ordered within its bounds, so hue 45–45 or exposure −25–80 fails. On
		/// success the targets are replaced by a new object, which the next Tick copies for its
		/// worker.
		/// </summary>
		private bool ApplyTargets()
		{
			string[] keys = { "exposureLow", "exposureHigh", "hueLow", "hueHigh", "saturationLow", "saturationHigh" };
			double[] values = new double[6];
			for (int i = 0; i < 6; i++)
			{
				if (!double.TryParse(targetInputs[keys[i]].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out values[i]) || !double.IsFinite(values[i]))
				{
					return false;
				}
			}
			if (values[0] < -20 || values[1] > 120 || values[0] >= values[1]
				|| values[2] < 0 || values[3] > 360 || values[2] >= values[3]
				|| values[4] < 0 || values[5] > 150 || values[4] >= values[5])
			{
				return false;
			}
			targets = new FacesTargets(values[0], values[1], values[2], values[3], values[4], values[5]);
			return true;
		}

		/// <summary>
		/// Targets use the "R" format so they round-trip exactly; guideVersion and hueModel are
		/// markers that RestoreSettings checks.
		/// </summary>
		public IReadOnlyDictionary<string, string> CaptureSettings()
		{
			FacesTargets current = targets;
			return new Dictionary<string, string>
			{
				["exposureLow"] = current.ExposureLow.ToString("R", CultureInfo.InvariantCulture),
				["exposureHigh"] = current.ExposureHigh.ToString("R", CultureInfo.InvariantCulture),
				["hueLow"] = current.HueLow.ToString("R", CultureInfo.InvariantCulture),
				["hueHigh"] = current.HueHigh.ToString("R", CultureInfo.InvariantCulture),
				["saturationLow"] = current.SaturationLow.ToString("R", CultureInfo.InvariantCulture),
				["saturationHigh"] = current.SaturationHigh.ToString("R", CultureInfo.InvariantCulture),
				["guideVersion"] = "3",
				["hueModel"] = "HSV",
				["sampleOverlay"] = mask.IsChecked.GetValueOrDefault().ToString(),
				["growSamples"] = growSamples.IsChecked.GetValueOrDefault().ToString()
			};
		}

		/// <summary>
		/// Copies matching keys into the text boxes and then validates them all at once. Without a
		/// guideVersion entry, an exposure pair of exactly 40 and 75 is replaced by 20 and 80. Hue
		/// values without an HSV hueModel marker are replaced by 10 and 45. If validation fails,
		/// the boxes are rewritten from the targets currently in force.
		/// </summary>
		public void RestoreSettings(IReadOnlyDictionary<string, string> settings)
		{
			foreach (KeyValuePair<string, TextBox> input in targetInputs)
			{
				if (settings.TryGetValue(input.Key, out string text))
				{
					input.Value.Text = text;
				}
			}
			if (!settings.ContainsKey("guideVersion")
				&& double.TryParse(targetInputs["exposureLow"].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double low) && low == 40
				&& double.TryParse(targetInputs["exposureHigh"].Text, NumberStyles.Float, CultureInfo.InvariantCulture, out double high) && high == 75)
			{
				targetInputs["exposureLow"].Text = "20";
				targetInputs["exposureHigh"].Text = "80";
			}
			if (settings.ContainsKey("hueLow") || settings.ContainsKey("hueHigh"))
			{
				if (!settings.TryGetValue("hueModel", out string hueModel) || hueModel != "HSV")
				{
					targetInputs["hueLow"].Text = 10d.ToString(CultureInfo.InvariantCulture);
					targetInputs["hueHigh"].Text = 45d.ToString(CultureInfo.InvariantCulture);
				}
			}
			if (!ApplyTargets())
			{
				IReadOnlyDictionary<string, string> current = CaptureSettings();
				foreach (KeyValuePair<string, TextBox> input in targetInputs)
				{
					input.Value.Text = current[input.Key];
				}
			}
			if (settings.TryGetValue("sampleOverlay", out string overlayText) && bool.TryParse(overlayText, out bool overlayValue))
			{
				mask.IsChecked = overlayValue;
			}
			if (settings.TryGetValue("growSamples", out string growText) && bool.TryParse(growText, out bool growValue))
			{
				growSamples.IsChecked = growValue;
			}
		}

		/// <summary>
		/// Moves the event subscriptions to the new source. Bumping both epoch and resetVersion
		/// makes the next Process clear all tracking, while pins are cleared and freeze is released
		/// here on the UI thread before an empty waiting snapshot is shown.
		/// </summary>
		public void SetSource(SharedFrameSource next)
		{
			if (source != null)
			{
				source.AnalysisRegionChanged -= ResetAnalysisRegion;
				source.AnalysisSelectionChanged -= ResetAnalysisRegion;
				source.LutChanged -= ResetAnalysisRegion;
			}
			source = next;
			epoch++;
			resetVersion++;
			UpdateOptionalSchedule();
			if (source != null)
			{
				source.AnalysisRegionChanged += ResetAnalysisRegion;
				source.AnalysisSelectionChanged += ResetAnalysisRegion;
				source.LutChanged += ResetAnalysisRegion;
			}
			Volatile.Write(ref pinnedTracks, new FacesTracker.Track[MaximumPanes]);
			freeze.IsChecked = false;
			Present(new Snapshot(new Tile[MaximumPanes], "Experimental • waiting for SDR Rec.709 faces", ""));
		}

		/// <summary>
		/// Uses Interlocked increments and posts the placeholder through the dispatcher, so the
		/// counters and UI are updated correctly whichever thread raises the source event. The
		/// placeholder appears only if no newer change has bumped epoch and no snapshot has been
		/// presented for that epoch yet.
		/// </summary>
		private void ResetAnalysisRegion()
		{
			Interlocked.Increment(ref resetVersion);
			int generation = Interlocked.Increment(ref epoch);
			if (!disposed && !Dispatcher.HasShutdownStarted)
			{
				Dispatcher.BeginInvoke(DispatcherPriority.Background, new Action(() =>
				{
					if (!disposed && epoch == generation && snapshotEpoch != generation)
					{
						Present(new Snapshot(
							new Tile[MaximumPanes],
							frozen ? "Analysis changed • Faces held • resume Faces analysis" : "Analysis changed • waiting for selected skin samples",
							"No current face measurements"));
					}
				}));
			}
		}

		public void SetDisplaySuspended(bool value)
		{
			// Bumping epoch discards any result started before the change, whether the view is
			// being suspended or resumed.
			suspended = value;
			epoch++;
			UpdateOptionalSchedule();
		}

		public void SetOutputEnabled(bool value)
		{
			outputEnabled = value;
			UpdateOptionalSchedule();
		}

		/// <summary>
		/// Captures the freeze state, snapshot and status text now; the returned action applies
		/// them to another FacesScopeView later and does nothing for other view types.
		/// </summary>
		public ScopeOutputState CaptureOutputState()
		{
			bool held = frozen;
			Snapshot snapshot = presentedSnapshot;
			string text = status.Text;
			return new ScopeOutputState((IScopeView target) =>
			{
				if (target is not FacesScopeView view)
				{
					return;
				}
				// Checking freeze triggers the Checked handler, which overwrites the status text,
				// and Present then writes the snapshot's status; restoring the captured text
				// afterwards keeps the original wording.
				view.freeze.IsChecked = held;
				if (held && snapshot != null)
				{
					view.Present(snapshot);
					view.status.Text = text;
					view.PublishOutput();
				}
			}, Array.Empty<IDisposable>());
		}

		/// <summary>
		/// Same transfer as CaptureOutputState, but applied immediately with the current state of
		/// this view.
		/// </summary>
		public void CopyOutputStateTo(IScopeView target)
		{
			if (target is not FacesScopeView view)
			{
				return;
			}
			view.freeze.IsChecked = frozen;
			if (frozen && presentedSnapshot != null)
			{
				view.Present(presentedSnapshot);
				view.status.Text = status.Text;
				view.PublishOutput();
			}
		}

		/// <summary>
		/// Sharing is accepted only before loading, on the same dispatcher, from another view that
		/// is not itself mirroring, so mirrors never chain.
		/// </summary>
		public bool TryShareAnalysis(IScopeView source)
		{
			Dispatcher.VerifyAccess();
			if (!IsLoaded && source is FacesScopeView shared && shared != this && shared.analysisSource == null && shared.Dispatcher == Dispatcher)
			{
				analysisSource = shared;
				return true;
			}
			return false;
		}

		private void Tick()
		{
			// Mirror path: presents and publishes only a new snapshot reference, and only while
			// both views use the same source.
			if (analysisSource != null)
			{
				if (disposed || suspended || frozen || source != analysisSource.source)
				{
					return;
				}
				Snapshot shared = analysisSource.presentedSnapshot;
				if (shared != null && shared != sharedSnapshot)
				{
					sharedSnapshot = shared;
					Present(shared);
					PublishOutput();
				}
				return;
			}
			// Analysis is skipped when nothing consumes it, meaning the view is hidden with no
			// output or FrameReady subscriber.
			if (disposed || suspended || frozen || source == null || !IsVisible && !outputEnabled && FrameReady == null)
			{
				return;
			}
			if (Interlocked.CompareExchange(ref busy, 1, 0) != 0)
			{
				EvaluatorActivity.Current?.Record(EvaluatorConsumer.Faces, EvaluatorEvent.BusySkips);
				return;
			}
			EvaluatorActivity.Current?.Record(EvaluatorConsumer.Faces, EvaluatorEvent.Requests);
			// Everything the worker needs is copied here on the UI thread, because WPF controls
			// such as the check boxes may only be read on their own thread.
			int generation = epoch;
			SharedFrameSource selected = source;
			FacesTargets selectedTargets = targets;
			int selectedResetVersion = resetVersion;
			bool overlay = mask.IsChecked.GetValueOrDefault();
			bool expandSamples = growSamples.IsChecked.GetValueOrDefault();
			int selectedPaneCount = visiblePanes;
			var workload = new PerformanceWorkload("Faces evaluator", "CPU and selected inference", 0, 0, "",
				coordinatedAdmission && !outputEnabled && FrameReady == null ? "Coordinated" : "Independent", 0, 0, 0);
			OperationPerformanceCollector.Sample endToEnd = OperationPerformanceCollector.Shared.Begin(workload with { Stage = PerformanceStage.EndToEnd });
			OperationPerformanceCollector.Sample admissionTime = OperationPerformanceCollector.Shared.Begin(workload with { Stage = PerformanceStage.Admission });
			Task.Run(async () =>
			{
				Snapshot snapshot;
				bool fresh = false;
				try
				{
					using (await RealtimeScopeView.AnalysisRenderSlots.EnterAsync(false).ConfigureAwait(false))
					{
						admissionTime.Complete();
						EvaluatorActivity.Current?.Record(EvaluatorConsumer.Faces, EvaluatorEvent.Starts);
						OperationPerformanceCollector.Sample analysis = OperationPerformanceCollector.Shared.Begin(workload with { Stage = PerformanceStage.Processing });
						// A generation that changed while waiting for an analysis slot skips
						// Process entirely; a null snapshot then presents nothing.
						snapshot = generation == Volatile.Read(ref epoch)
							? Process(selected, generation, selectedResetVersion, selectedTargets, overlay, expandSamples, selectedPaneCount, out fresh)
							: null;
						if (snapshot != null)
						{
							analysis.Complete();
						}
					}
				}
				catch (Exception ex)
				{
					EvaluatorActivity.Current?.Record(EvaluatorConsumer.Faces, EvaluatorEvent.Failures);
					// A failed analysis still yields a held snapshot carrying the exception text,
					// which Present puts into the status tooltip.
					snapshot = Hold("Experimental • analysis interrupted • last detected faces held") with { Error = ex.ToString() };
				}
				OperationPerformanceCollector.Sample dispatch = OperationPerformanceCollector.Shared.Begin(workload with { Stage = PerformanceStage.Synchronization });
				try
				{
					await Dispatcher.InvokeAsync(() =>
					{
						dispatch.Complete();
						try
						{
							// Presentation needs the starting generation to still be current,
							// analysis not frozen and a non-null snapshot; Process returns null
							// for repeated frames.
							if (!disposed && generation == epoch && !frozen && snapshot != null)
							{
								OperationPerformanceCollector.Sample presentation = OperationPerformanceCollector.Shared.Begin(workload with { Stage = PerformanceStage.Publication });
								Present(snapshot);
								PublishOutput();
								presentation.Complete();
								endToEnd.Complete();
								if (fresh)
								{
									EvaluatorActivity.Current?.Record(EvaluatorConsumer.Faces, EvaluatorEvent.PublishedUpdates);
								}
							}
						}
						finally
						{
							// busy is always cleared here, and if the view was disposed or
							// unloaded while running, the detector is retired now that nothing is
							// using it.
							Volatile.Write(ref busy, 0);
							if (disposed || !IsLoaded)
							{
								RetireDetector();
							}
						}
					}, DispatcherPriority.Background);
				}
				catch (Exception)
				{
					// If the dispatcher call itself fails during shutdown or disposal, the
					// detector is disposed on this worker thread because no UI callback will run.
					if (disposed || Dispatcher.HasShutdownStarted)
					{
						detector?.Dispose();
						detector = null;
					}
					Volatile.Write(ref busy, 0);
				}
			});
		}

		/// <summary>
		/// Clears all worker-owned state. The next recommendation is pushed 3 seconds out so
		/// guidance waits for a full history window.
		/// </summary>
		private void ResetTracking()
		{
			tracker.Reset();
			Array.Clear(heldTiles);
			history.Clear();
			sceneHistory.Clear();
			detector?.Reset();
			stableOverallColor = null;
			stableQuick = null;
			nextRecommendation = clock.Elapsed.TotalSeconds + 3;
			stableOverall = "Collecting stable guidance…";
			lastSequence = -1;
			lastWidth = lastHeight = 0;
		}

		private Snapshot Process(SharedFrameSource selected, int generation, int sourceVersion, FacesTargets guides, bool overlay, bool expandSamples, int paneCount, out bool fresh)
		{
			fresh = false;
			// A new generation always forgets the last frame identity and restarts the
			// stale-signal clock. Tracking is reset only when resetVersion changed, so freeze, pin
			// and layout changes keep existing tracks while source or region changes drop them.
			if (workerEpoch != generation)
			{
				if (workerResetVersion != sourceVersion)
				{
					ResetTracking();
					workerResetVersion = sourceVersion;
				}
				workerEpoch = generation;
				lastIdentity = -1;
				lastFresh = clock.Elapsed.TotalSeconds;
			}
			double now = clock.Elapsed.TotalSeconds;
			tracker.ExpireAppearance(now);
			using (VideoFrame frame = selected.AcquireForAnalysis(true))
			{
				// Returns a held snapshot when there is no frame or signal, or when a live frame's
				// identity has not changed for 10 seconds or more. For example, with lastFresh at
				// 5 s and the same identity still present at 15.2 s, the faces are held.
				if (frame == null || !frame.HasSignal || !frame.IsAnalysisFrozen && frame.Identity == lastIdentity && now - lastFresh >= 10)
				{
					return Hold("Experimental • no current signal • last detected faces held");
				}
				// A repeated identity within the 10-second window, or any repeated frozen frame,
				// returns null so nothing new is presented.
				if (frame.Identity == lastIdentity)
				{
					return null;
				}
				lastIdentity = frame.Identity;
				lastFresh = now;
				// A sample mask that includes no pixels gives an empty snapshot rather than held
				// tiles; a null mask skips this test.
				if (frame.SampleMask?.IncludedPixels == 0)
				{
					return new Snapshot(new Tile[MaximumPanes], "Frozen selection • no samples", "No selected skin samples");
				}
				if (!VectorscopeReference.SupportsSkinGuide(frame))
				{
					return Hold("Experimental • SDR Rec.709 only. HDR/log or other primaries require a suitable transform.");
				}
				OperationPerformanceCollector.Sample complete = OperationPerformanceCollector.Shared.IsEnabled
					? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload("Faces complete analysis", "CPU and selected inference", frame.Width, frame.Height, frame.PixelFormat.ToString(), paneCount.ToString(), 0, 0, 0))
					: default;
				Stopwatch elapsed = Stopwatch.StartNew();
				// The detector is created lazily on the worker; RetireDetector sets the field back
				// to null only when no worker is busy.
				if (detector == null)
				{
					detector = new FacesDetector(EvaluatorConsumer.Faces);
				}
				FaceDetection[] faces = detector.Detect(frame, true);
				// Under a sample mask, faces for which Measure returns null are dropped before
				// tracking, so they never receive a pane.
				if (frame.SampleMask != null)
				{
					faces = faces.Where(face => FacesAnalysis.Measure(frame, face, false, null) != null).ToArray();
				}
				// A shot change, a sequence or timestamp running backwards, or a size change
				// invalidates motion, empties both histories and requests a recommendation on this
				// frame. The lastSequence guard skips the comparison on the first frame after a
				// reset.
				if (detector.ShotChanged || lastSequence >= 0 && (frame.Sequence < lastSequence || frame.Timestamp < lastTimestamp || frame.Width != lastWidth || frame.Height != lastHeight))
				{
					tracker.InvalidateMotion();
					history.Clear();
					sceneHistory.Clear();
					nextRecommendation = now;
				}
				lastSequence = frame.Sequence;
				lastTimestamp = frame.Timestamp;
				lastWidth = frame.Width;
				lastHeight = frame.Height;
				tracker.Update(faces, now, Volatile.Read(ref pinnedTracks), paneCount);
				FacesSceneLuminance scene = FacesAnalysis.MeasureScene(frame, null);
				// Frozen analysis frames are kept out of the time histories, which hold only live
				// data.
				if (!frame.IsAnalysisFrozen)
				{
					sceneHistory.Enqueue((now, scene));
				}
				while (sceneHistory.TryPeek(out var oldestScene) && now - oldestScene.Item1 > 3)
				{
					sceneHistory.Dequeue();
				}
				// Crops read from this BGRA copy, and Crop assumes four bytes per pixel.
				using (VideoFrame display = VideoFrameConverter.Convert(frame, VideoPixelFormat.Bgra8))
				{
					var tiles = new Tile[MaximumPanes];
					for (int slot = 0; slot < MaximumPanes; slot++)
					{
						FacesTracker.Track track = tracker.Slots[slot];
						// Each slot takes one of three outcomes: an empty tracker slot forgets its
						// held tile; a slot beyond the visible panes or with an unseen track
						// reuses the held tile marked Held; otherwise the face is measured and
						// cropped.
						if (track == null)
						{
							heldTiles[slot] = null;
							continue;
						}
						if (slot >= paneCount || !track.Visible)
						{
							tiles[slot] = heldTiles[slot] == null ? null : heldTiles[slot] with { Held = true };
							continue;
						}
						FaceMeasurements measurements = FacesAnalysis.Measure(frame, track.Face, expandSamples, null);
						if (measurements != null && !frame.IsAnalysisFrozen)
						{
							history.Enqueue((now, track.Id, measurements));
						}
						tiles[slot] = new Tile(
							track.Id,
							Crop(display, track.Face, track.CropBounds, overlay, measurements?.SelectedRegions ?? FaceSkinRegion.None, measurements?.Growth),
							measurements,
							false,
							track);
					}
					// Trimming runs after this frame's entries are added, so every track measured
					// now has at least one history entry.
					while (history.TryPeek(out var oldest) && now - oldest.Item1 > 3)
					{
						history.Dequeue();
					}
					// For a frozen frame, guidance comes from this frame's measurements alone and
					// is rebuilt on every frozen frame, since there is no time window to average.
					if (frame.IsAnalysisFrozen)
					{
						FaceMeasurements[] current = tiles
							.Where(tile => tile != null && !tile.Held && tile.Measurements != null)
							.Select(tile => tile.Measurements)
							.ToArray();
						stableOverall = FacesAnalysis.RecommendCamera(current, guides, scene) + "\nStatic selected samples • temporal stability unavailable";
						stableQuick = FacesAnalysis.QuickGuidance(current, guides, scene);
						stableOverallColor = FacesAnalysis.CombinedMedianColor(current);
					}
					else if (now >= nextRecommendation)
					{
						// Each live tile's track history over the last 3 seconds is averaged into
						// one measurement; tracks whose average is null are omitted.
						FaceMeasurements[] averaged = tiles
							.Where(tile => tile != null && !tile.Held && tile.Measurements != null)
							.Select(tile => Average(history.Where(item => item.Item2 == tile.TrackId).Select(item => item.Item3).ToArray()))
							.Where(sample => sample != null)
							.ToArray();
						FacesSceneLuminance[] scenes = sceneHistory
							.Select(item => item.Item2)
							.Where(sample => sample != null)
							.ToArray();
						FaceRange[] casts = scenes
							.Select(sample => sample.TemperatureCast)
							.Where(cast => cast != null)
							.ToArray();
						// Exposure median, low and high are averaged, High99 takes the maximum,
						// and the percentages are averaged. A temperature cast is kept only when
						// at least half the scenes have one: 14 casts in 30 scenes gives none,
						// while 15 gives the mean median with the widest low–high span.
						FacesSceneLuminance averageScene = scenes.Length == 0 ? null : new FacesSceneLuminance(
							new FaceRange(
								scenes.Average(sample => sample.Exposure.Median),
								scenes.Average(sample => sample.Exposure.Low),
								scenes.Average(sample => sample.Exposure.High)),
							scenes.Max(sample => sample.High99),
							scenes.Average(sample => sample.NearBlackPercent),
							scenes.Average(sample => sample.NearClipPercent),
							casts.Length * 2 < scenes.Length || casts.Length == 0 ? null : new FaceRange(
								casts.Average(cast => cast.Median),
								casts.Min(cast => cast.Low),
								casts.Max(cast => cast.High)));
						stableOverall = FacesAnalysis.RecommendCamera(averaged, guides, averageScene);
						stableQuick = FacesAnalysis.QuickGuidance(averaged, guides, averageScene);
						// The combined swatch uses the current tiles' measurements rather than the
						// averaged history.
						stableOverallColor = FacesAnalysis.CombinedMedianColor(tiles
							.Where(tile => tile != null && !tile.Held && tile.Measurements != null)
							.Select(tile => tile.Measurements));
						nextRecommendation = now + 3;
					}
					// Only live tiles replace held ones, so a held tile keeps the last real
					// measurement.
					for (int slot = 0; slot < MaximumPanes; slot++)
					{
						if (tiles[slot] != null && !tiles[slot].Held)
						{
							heldTiles[slot] = tiles[slot];
						}
					}
					complete.Complete();
					EvaluatorActivity.Current?.Record(EvaluatorConsumer.Faces, EvaluatorEvent.ProcessedFrames);
					fresh = true;
					// Written on the worker and read through PerformanceText.
					performance = $"{detector.DetectionStatus} • {detector.AppearanceStatus} • {detector.LandmarkStatus} • CPU SIMD • {elapsed.Elapsed.TotalMilliseconds:0} ms • ≤10 Hz";
					return new Snapshot(
						tiles,
						frame.IsAnalysisFrozen ? "Frozen selection • static SDR Rec.709 • median [P10–P90] • no motion tracking" : "Experimental • SDR Rec.709 • median [P10–P90] • neutral lighting / correct WB assumed",
						stableOverall,
						stableOverallColor,
						null,
						stableQuick);
				}
			}
		}

		/// <summary>
		/// Clears motion and both histories so guidance restarts from fresh data when the signal
		/// returns. Every held tile is reissued with Held set, and the snapshot has no quick
		/// guidance, so the indicators show Waiting.
		/// </summary>
		private Snapshot Hold(string message)
		{
			tracker.InvalidateMotion();
			history.Clear();
			sceneHistory.Clear();
			return new Snapshot(
				heldTiles.Select(tile => tile == null ? null : tile with { Held = true }).ToArray(),
				message,
				"No current skin analysis • last detected faces held");
		}

		private static FaceMeasurements Average(FaceMeasurements[] samples)
		{
			// Averages median, low and high separately over the non-null ranges, returning null
			// when none remain.
			FaceRange Combine(IEnumerable<FaceRange> values)
			{
				FaceRange[] ranges = values.Where(value => value != null).ToArray();
				if (ranges.Length != 0)
				{
					return new FaceRange(
						ranges.Average(value => value.Median),
						ranges.Average(value => value.Low),
						ranges.Average(value => value.High));
				}
				return null;
			}
			if (samples.Length == 0)
			{
				return null;
			}
			FaceRange exposure = Combine(samples.Select(sample => sample.Exposure));
			// Each hue range passes through HsvHue.Near with 27.5 before the ranges are averaged,
			// and the combined range is normalised afterwards.
			FaceRange hue = HsvHue.Normalize(Combine(samples.Select(sample => HsvHue.Near(sample.Hue, 27.5))));
			FaceRange saturation = Combine(samples.Select(sample => sample.Saturation));
			// Sample counts are summed, regions come from the newest sample, and reference
			// fallback holds when at least half the samples used it; with 4 samples, 2 fallbacks
			// is enough.
			int count = samples.Sum(sample => sample.Samples);
			FaceSkinRegion regions = samples[samples.Length - 1].SelectedRegions;
			bool referenceFallback = samples.Count(sample => sample.ReferenceFallback) * 2 >= samples.Length;
			FaceRange normalizedChroma = Combine(samples.Select(sample => sample.ExposureNormalizedChroma));
			return new FaceMeasurements(exposure, hue, saturation, count, regions, referenceFallback, null, null, false, normalizedChroma);
		}

		/// <summary>
		/// Inflate adds 18% of the size to each side: a 100×120 crop becomes 136×163.2 before
		/// clipping to the frame. The output is at most 256 wide with the aspect kept and the
		/// height clamped to 1–384, so here it is 136×163.
		/// </summary>
		private static BitmapSource Crop(VideoFrame display, FaceDetection face, Rect crop, bool overlay, FaceSkinRegion selected, FaceSampleGrowth growth)
		{
			Rect area = crop;
			area.Inflate(area.Width * 0.18, area.Height * 0.18);
			area.Intersect(new Rect(0, 0, display.Width, display.Height));
			if (area.IsEmpty || area.Width < 1 || area.Height < 1)
			{
				return null;
			}
			int width = Math.Min(256, (int)area.Width);
			int height = Math.Max(1, (int)(width * area.Height / area.Width));
			height = Math.Min(384, height);
			byte[] pixels = new byte[width * height * 4];
			for (int y = 0; y < height; y++)
			{
				for (int x = 0; x < width; x++)
				{
					// Nearest-neighbour sampling: each output pixel maps back to one source pixel,
					// clamped inside the frame.
					int sourceX = Math.Clamp((int)(area.X + x * area.Width / width), 0, display.Width - 1);
					int sourceY = Math.Clamp((int)(area.Y + y * area.Height / height), 0, display.Height - 1);
					int offset = (y * width + x) * 4;
					ReadOnlySpan<byte> sourcePixels = display.Pixels;
					sourcePixels.Slice(sourceY * display.RowBytes + sourceX * 4, 4).CopyTo(pixels.AsSpan(offset, 4));
					// Alpha is forced opaque regardless of the source alpha.
					pixels[offset + 3] = 255;
					if (overlay
						&& (display.SampleMask == null || display.SampleMask.Includes(sourceX, sourceY))
						&& (FacesAnalysis.IsSkinPatch(face, sourceX, sourceY, selected) || growth?.Contains(sourceX, sourceY) == true))
					{
						// Sampled pixels are tinted by scaling BGR to 65% and adding 89 to green;
						// the brightest value, 255 × 0.65 + 89 = 254.75, still fits a byte.
						pixels[offset] = (byte)(pixels[offset] * 0.65);
						pixels[offset + 1] = (byte)(pixels[offset + 1] * 0.65 + 89);
						pixels[offset + 2] = (byte)(pixels[offset + 2] * 0.65);
					}
				}
			}
			// A horizontal DPI of 96 divided by the pixel aspect ratio makes non-square source
			// pixels display with their intended shape.
			BitmapSource bitmap = BitmapSource.Create(width, height, 96 / display.PixelAspectRatio, 96, PixelFormats.Bgra32, null, pixels, width * 4);
			// Freezing is required because the bitmap is created on the worker thread and shown on
			// the UI thread.
			bitmap.Freeze();
			return bitmap;
		}

		private void Present(Snapshot snapshot)
		{
			string Range(FaceRange range, string unit)
			{
				if (range != null)
				{
					return $"{range.Median:0.0} [{range.Low:0.0}–{range.High:0.0}] {unit}";
				}
				return "unreliable";
			}
			// Recording the epoch here is what lets ResetAnalysisRegion tell whether its
			// placeholder has been superseded.
			snapshotEpoch = epoch;
			presentedSnapshot = snapshot;
			if (snapshot.Error != null)
			{
				status.ToolTip = "Last analysis error:\n" + snapshot.Error;
			}
			status.Text = snapshot.Status;
			overall.Text = snapshot.Overall;
			PresentAdjustment(whiteBalanceIndicator, snapshot.Quick?.WhiteBalance ?? FaceAdjustment.Waiting, true);
			PresentAdjustment(exposureIndicator, snapshot.Quick?.Exposure ?? FaceAdjustment.Waiting, false);
			FaceAdjustment temperature = snapshot.Quick?.Temperature ?? FaceAdjustment.Waiting;
			// PresentAdjustment provides the default handling, and then the text, size, colour and
			// accessible name are overwritten with temperature wording: warmer is orange and
			// cooler is light sky blue.
			PresentAdjustment(temperatureIndicator, temperature, false);
			temperatureIndicator.Text = temperature switch
			{
				FaceAdjustment.Increase => "↑  Temp · warmer",
				FaceAdjustment.Decrease => "↓  Temp · cooler",
				FaceAdjustment.Okay => "☑  Temp · okay",
				FaceAdjustment.Check => "!  Temp · check",
				_ => "—  Temp · waiting"
			};
			temperatureIndicator.FontSize = 16;
			temperatureIndicator.Foreground = temperature switch
			{
				FaceAdjustment.Check => Brushes.Gold,
				FaceAdjustment.Decrease => Brushes.LightSkyBlue,
				FaceAdjustment.Increase => Brushes.Orange,
				_ => Brushes.White
			};
			AutomationProperties.SetName(temperatureIndicator, "White balance " + temperatureIndicator.Text);
			if (snapshot.OverallColor is Color overallColor)
			{
				var brush = new SolidColorBrush(overallColor);
				brush.Freeze();
				overallSwatch.Background = brush;
				overallSwatch.Visibility = Visibility.Visible;
			}
			else
			{
				overallSwatch.Background = null;
				overallSwatch.Visibility = Visibility.Hidden;
			}
			for (int pane = 0; pane < MaximumPanes; pane++)
			{
				// Snapshots with fewer tiles than panes leave the remaining panes waiting.
				Tile tile = pane < snapshot.Tiles.Length ? snapshot.Tiles[pane] : null;
				pictures[pane].Source = tile?.Picture;
				// Pins are enabled only where a tile exists, and their checked state follows
				// pinnedTracks rather than the button's own toggled state.
				pins[pane].IsEnabled = tile != null;
				pins[pane].IsChecked = pinnedTracks[pane] != null;
				pins[pane].ToolTip = pinnedTracks[pane] != null ? "Unpin this pane to allow another person" : "Pin this person to this pane";
				if (tile?.Measurements?.MedianColor is Color skinColor)
				{
					var brush = new SolidColorBrush(skinColor);
					brush.Freeze();
					swatches[pane].Background = brush;
					swatches[pane].Visibility = Visibility.Visible;
				}
				else
				{
					swatches[pane].Background = null;
					swatches[pane].Visibility = Visibility.Hidden;
				}
				if (tile == null)
				{
					readings[pane].Text = $"Face {pane + 1} • waiting";
				}
				else
				{
					string detail;
					if (tile.Measurements != null)
					{
						FaceSampleGrowth growth = tile.Measurements.Growth;
						detail = string.Concat(
							" • ",
							RegionLabel(tile.Measurements.SelectedRegions),
							tile.Measurements.MeshGuided ? " • mesh" : "",
							tile.Measurements.ReferenceFallback ? " (skin-reference fallback)" : "",
							growth != null && growth.Count > 0 ? $" • +{growth.Count} grown samples" : "");
					}
					else
					{
						detail = "";
					}
					readings[pane].Text = $"Face {pane + 1}{(tile.Held ? " • lost / holding" : "")}{detail}\nY′ {Range(tile.Measurements?.Exposure, "IRE")}\nHue {Range(tile.Measurements?.Hue, "° HSV")}\nChroma {Range(tile.Measurements?.Saturation, "%")}";
				}
			}
		}

		/// <summary>
		/// Only the exact flag combinations listed get a label; any other combination, including
		/// none, reads as no usable regions.
		/// </summary>
		private static string RegionLabel(FaceSkinRegion regions)
		{
			switch (regions)
			{
				case FaceSkinRegion.All:
					return "3 regions";
				case FaceSkinRegion.Cheeks:
					return "both cheeks";
				case FaceSkinRegion.Forehead | FaceSkinRegion.LeftCheek:
					return "forehead + left cheek";
				case FaceSkinRegion.Forehead | FaceSkinRegion.RightCheek:
					return "forehead + right cheek";
				case FaceSkinRegion.Forehead:
					return "forehead only";
				case FaceSkinRegion.LeftCheek:
					return "left cheek only";
				case FaceSkinRegion.RightCheek:
					return "right cheek only";
				default:
					return "no usable regions";
			}
		}

		/// <summary>
		/// Renders the whole control, capped at 1280×1080 pixels, and passes the frame to
		/// FrameReady subscribers. The DPI is scaled so the content fits the cap: an ActualWidth of
		/// 1600 gives width 1280 and DPI 96 × 1280 / 1600 = 76.8. The frame is disposed as soon as
		/// the handlers return.
		/// </summary>
		private void PublishOutput()
		{
			if (FrameReady == null || ActualWidth < 1 || ActualHeight < 1)
			{
				return;
			}
			int width = Math.Min(1280, Math.Max(1, (int)ActualWidth));
			int height = Math.Min(1080, Math.Max(1, (int)ActualHeight));
			var bitmap = new RenderTargetBitmap(width, height, 96 * width / ActualWidth, 96 * height / ActualHeight, PixelFormats.Pbgra32);
			bitmap.Render(this);
			using (ScopeFrame frame = ScopeFrame.Rent(width, height, (double)width / height, lastSequence, lastTimestamp, true, VideoColorSpace.Rec709, VideoTransferFunction.Sdr))
			{
				bitmap.CopyPixels(frame.WritableBuffer, width * 4, 0);
				FrameReady?.Invoke(frame);
			}
		}

		/// <summary>
		/// Does nothing while a worker is busy because that worker may be using the detector; the
		/// worker's completion calls this again once unloaded or disposed. Disposal runs on the
		/// thread pool so the UI thread does not wait for it.
		/// </summary>
		private void RetireDetector()
		{
			if (Volatile.Read(ref busy) != 0)
			{
				return;
			}
			FacesDetector previous = detector;
			detector = null;
			if (previous != null)
			{
				Task.Run(previous.Dispose);
			}
		}

		public void Dispose()
		{
			// The disposed flag blocks later presentation, and the new epoch invalidates any
			// in-flight result before the source is released.
			disposed = true;
			epoch++;
			optionalSchedule?.Dispose();
			optionalSchedule = null;
			timer.Stop();
			if (source != null)
			{
				source.AnalysisRegionChanged -= ResetAnalysisRegion;
				source.AnalysisSelectionChanged -= ResetAnalysisRegion;
				source.LutChanged -= ResetAnalysisRegion;
			}
			source = null;
			RetireDetector();
		}

		/// <summary>
		/// Each bound is evaluated when the control state is read. BitDecrement and BitIncrement
		/// keep the low target strictly below the high one, matching ApplyTargets: with an exposure
		/// maximum of 80, the largest allowed minimum is the double just below 80.
		/// </summary>
		IEnumerable<ScopeControl> IScopeControls.GetControls()
		{
			return
			[
				ScopeControl.Toggle("freeze-analysis", "Freeze analysis", freeze, null),
				ScopeControl.Toggle("sample-overlay", "Show sampled regions", mask, null),
				ScopeControl.Toggle("grow-samples", "Grow agreeing skin samples", growSamples, null),
				FaceTarget("exposure-low", "Minimum exposure", "exposureLow",
					() => targets.ExposureLow, () => -20, () => Math.BitDecrement(targets.ExposureHigh),
					value => targets with { ExposureLow = value }, "IRE"),
				FaceTarget("exposure-high", "Maximum exposure", "exposureHigh",
					() => targets.ExposureHigh, () => Math.BitIncrement(targets.ExposureLow), () => 120,
					value => targets with { ExposureHigh = value }, "IRE"),
				FaceTarget("hue-low", "Minimum hue", "hueLow",
					() => targets.HueLow, () => 0, () => Math.BitDecrement(targets.HueHigh),
					value => targets with { HueLow = value }, "°"),
				FaceTarget("hue-high", "Maximum hue", "hueHigh",
					() => targets.HueHigh, () => Math.BitIncrement(targets.HueLow), () => 360,
					value => targets with { HueHigh = value }, "°"),
				FaceTarget("chroma-low", "Minimum chroma", "saturationLow",
					() => targets.SaturationLow, () => 0, () => Math.BitDecrement(targets.SaturationHigh),
					value => targets with { SaturationLow = value }, "%"),
				FaceTarget("chroma-high", "Maximum chroma", "saturationHigh",
					() => targets.SaturationHigh, () => Math.BitIncrement(targets.SaturationLow), () => 150,
					value => targets with { SaturationHigh = value }, "%")
			];
		}

		/// <summary>
		/// The setter replaces targets through a with copy and mirrors the value into the matching
		/// text box, so a later Apply or CaptureSettings sees the same number.
		/// </summary>
		private ScopeControl FaceTarget(string id, string label, string key, Func<double> read, Func<double> min, Func<double> max, Func<double, FacesTargets> update, string unit)
		{
			return new ScopeControl(
				() => new ScopeControlState(id, label, "number", true, read(), min(), max(), 1d, unit, (IReadOnlyList<ScopeControlChoice>)null, false),
				(object value) =>
				{
					targets = update((double)value);
					targetInputs[key].Text = ((double)value).ToString(CultureInfo.InvariantCulture);
				});
		}

		/// <summary>
		/// Owner is the tracker track shown in the pane; a pin click stores it in pinnedTracks.
		/// </summary>
		private sealed record Tile(int TrackId, BitmapSource Picture, FaceMeasurements Measurements, bool Held, FacesTracker.Track Owner = null);

		/// <summary>
		/// Immutable result handed from the worker to the UI thread; a null Quick shows every
		/// indicator as Waiting, and a non-null Error sets the status tooltip.
		/// </summary>
		private sealed record Snapshot(Tile[] Tiles, string Status, string Overall, Color? OverallColor = null, string Error = null, FacesQuickGuidance Quick = null);
	}
}
