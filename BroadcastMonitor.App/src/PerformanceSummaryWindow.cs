/*
 * Shows grouped operation timing summaries in a filterable grid, taken either from live collector
 * snapshots or from saved sessions loaded in the background. The constructor builds the whole
 * layout in code, wires the events and fills the grid once. Loaded then starts a two-second timer
 * and loads the session history. RefreshRows rebuilds the power-state choices, grid rows, empty
 * message, status line and details text from whichever source the session box selects. The
 * updatingFilters flag keeps the combo box handlers from re-entering RefreshRows while the code
 * itself rewrites those boxes. The closed flag stops every refresh and reload once the window has
 * closed.
 */
using System.Collections;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal sealed class PerformanceSummaryWindow : Window
{
	/// <summary>
	/// Supplies live observations. It defaults to the shared collector but can be injected.
	/// </summary>
	private readonly Func<PerformanceSummary[]> snapshot;
	/// <summary>
	/// Runs on a thread-pool thread through Task.Run in ReloadHistoryAsync, so it must not touch
	/// any UI element.
	/// </summary>
	private readonly Func<PerformanceSessionHistory> loadHistory;
	/// <summary>
	/// Bound as the grid's ItemsSource once and then refilled in place, so the binding never has to
	/// be reset.
	/// </summary>
	private readonly SummaryRows rows = [];
	internal readonly DataGrid Table;
	internal readonly ComboBox Sessions;
	internal readonly ComboBox Power;
	internal readonly TextBox Search;
	internal readonly CheckBox Live;
	private readonly TextBlock status, empty, calibrationSummary;
	private readonly TextBox details;
	private readonly Button refresh, calibrationReview;
	/// <summary>
	/// loading stops history reloads from overlapping; closed is set by the Closed handler and
	/// checked after every await.
	/// </summary>
	private bool closed, loading;
	/// <summary>
	/// True only while code rewrites the Power or Sessions selection, so their SelectionChanged
	/// handlers skip their refresh.
	/// </summary>
	private bool updatingFilters;
	/// <summary>
	/// Count of saved sessions the last history load could not read; it is added to the status line
	/// when above zero.
	/// </summary>
	private int unreadable;
	/// <summary>
	/// Each tick refreshes only when the window is visible, not minimized, Live is checked and the
	/// live session is selected.
	/// </summary>
	private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(2) };
	private PerformanceSessionChoice? SelectedSession => Sessions.SelectedItem as PerformanceSessionChoice;
	/// <summary>
	/// Last live snapshot. While it is null, RefreshRows takes a snapshot even with live updates
	/// paused.
	/// </summary>
	private PerformanceSummary[] currentObservations = null;
	internal PerformanceSummaryWindow(Func<PerformanceSummary[]>? snapshot = null,
		Func<PerformanceSessionHistory>? loadHistory = null)
	{
		this.snapshot = snapshot ?? OperationPerformanceCollector.Shared.Snapshot;
		this.loadHistory = loadHistory ?? (() => PerformanceSummaryData.LoadHistory());
		Title = "Performance Summary"; Width = 1260; MinWidth = 940; MinHeight = 680;
		const double preferredHeight = 800, minimumUsableHeight = 680;
		var work = SystemParameters.WorkArea;
		// Clamps the height between 680 and 800. A work area of 900 gives min(800, 836) = 800,
		// while one of 700 gives max(680, 636) = 680, even though that overflows the screen.
		Height = Math.Min(preferredHeight, Math.Max(minimumUsableHeight, work.Height - 64));
		WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
		SetResourceReference(StyleProperty, typeof(Window));
		SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
		var root = new Grid { Margin = new(20) };
		// Row 4 is the only star row, so the table area takes all height the fixed rows leave.
		foreach (var height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto })
			root.RowDefinitions.Add(new() { Height = height });
		void Add(UIElement element, int row) { Grid.SetRow(element, row); root.Children.Add(element); }
		Add(new TextBlock { Text = "Performance Summary", FontSize = 26, FontWeight = FontWeights.SemiBold }, 0);
		Add(new TextBlock { Text = "Observed operation times. Stages overlap—do not add rows. GPU elapsed time differs from CPU wall time. P95 is an approximate histogram upper bound.", TextWrapping = TextWrapping.Wrap, Margin = new(0, 8, 0, 12) }, 1);
		Sessions = new() { Name = "PerformanceSessions", MinWidth = 300, Width = 700, MaxWidth = 700, HorizontalAlignment = HorizontalAlignment.Left };
		Power = new() { Name = "PerformancePower", MinWidth = 230 };
		Search = new() { Name = "PerformanceSearch", MinWidth = 220, Height = 32, Padding = new(6, 3, 6, 3) };
		Live = new() { Content = "Update live", IsChecked = true, VerticalAlignment = VerticalAlignment.Center };
		Table = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, SelectionMode = DataGridSelectionMode.Single, SelectionUnit = DataGridSelectionUnit.FullRow, EnableRowVirtualization = true, EnableColumnVirtualization = true };
		status = new() { Margin = new(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap };
		empty = new() { TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center, Margin = new(25) };
		details = new() { IsReadOnly = true, TextWrapping = TextWrapping.Wrap, Height = 110, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new(0, 10, 0, 0) };
		refresh = new() { Content = "Refresh", MinWidth = 85 };
		calibrationSummary = new() { TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 0) };
		calibrationReview = new() { Content = "Review backend calibration…", HorizontalAlignment = HorizontalAlignment.Left, Visibility = Visibility.Collapsed };
		var options = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Bottom, Children = { Live, refresh } };
		var filters = new WrapPanel { Margin = new(0, 8, 0, 0) };
		filters.Children.Add(Labeled("Search operations / devices / modes", Search));
		filters.Children.Add(Labeled("Power state", Power));
		filters.Children.Add(options);
		var key = new StackPanel { Children = { Labeled("Session", Sessions), filters, calibrationSummary, calibrationReview } };
		// The table and the empty message share one cell, so the message sits over the table
		// whenever RefreshRows makes it visible.
		Add(key, 2); Add(status, 3); Add(new Grid { Children = { Table, empty } }, 4);
		foreach (var box in new[] { Search, details }) { box.SetResourceReference(Control.BackgroundProperty, "ControlBrush"); box.SetResourceReference(Control.ForegroundProperty, "TextBrush"); box.SetResourceReference(Control.BorderBrushProperty, "BorderBrush"); }
		// Dynamic resources let theme brush changes reach cells that are already shown.
		Table.CellStyle = new(typeof(DataGridCell)); Table.CellStyle.Setters.Add(new Setter(Control.BorderThicknessProperty, new Thickness(0))); Table.CellStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(4))); Table.CellStyle.Triggers.Add(new Trigger { Property = DataGridCell.IsSelectedProperty, Value = true, Setters = { new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ToggleOnBrush")), new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")) } });
		Table.SetResourceReference(Control.BackgroundProperty, "PanelBrush"); Table.SetResourceReference(Control.ForegroundProperty, "TextBrush"); Table.SetResourceReference(DataGrid.RowBackgroundProperty, "PanelBrush"); Table.SetResourceReference(Control.BorderBrushProperty, "BorderBrush"); Table.HorizontalGridLinesBrush = Brushes.Transparent; Table.VerticalGridLinesBrush = Brushes.Transparent; Table.RowHeaderWidth = 0;
		Table.ColumnHeaderStyle = new(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader));
		Table.ColumnHeaderStyle.Setters.Add(new Setter(Control.BackgroundProperty, new DynamicResourceExtension("ControlBrush")));
		Table.ColumnHeaderStyle.Setters.Add(new Setter(Control.ForegroundProperty, new DynamicResourceExtension("TextBrush")));
		Table.ColumnHeaderStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(8)));
		Table.ItemsSource = rows;
		// Columns appear in call order, and each column sorts on the same property it displays.
		Column("Operation", "Operation", 235); Column("Timing stage", "Stage", 150); Column("Mean (ms)", "Mean", 95, "0.###");
		Column("P95 bound (ms)", "P95", 115); Column("Samples", "Samples", 80, "N0"); Column("Spread σ (ms)", "StandardDeviation", 110, "0.###");
		Column("Backend / device", "Backend", 250); Column("Power state", "Power", 280); Column("Evidence", "Evidence", 100);
		Column("Input / frames × channels", "Input", 150); Column("Target", "Target", 105); Column("Format / sample rate", "Format", 150); Column("Mode", "Mode", 230); Column("Last observed", "LastSeen", 145, "g");
		Add(details, 5);
		var close = new Button { Content = "Close", IsCancel = true, MinWidth = 85, HorizontalAlignment = HorizontalAlignment.Right, Margin = new(0, 10, 0, 0) };
		close.Click += (_, _) => Close(); Add(close, 6); Content = root;
		DialogHelp.Install(this, nameof(PerformanceSummaryWindow));
		AutomationProperties.SetName(Table, "Collected performance observations"); AutomationProperties.SetName(details, "Selected operation details");
		// The live entry is always item 0; ReloadHistoryAsync keeps it and replaces every item
		// after it.
		Sessions.Items.Add(new PerformanceSessionChoice("live", "Current session · live observations", null)); Sessions.SelectedIndex = 0;
		Power.ItemsSource = new[] { "All power states" }; Power.SelectedIndex = 0;
		// Changing the session forces a fresh snapshot, so returning to the live view never shows
		// a stale cached list.
		Search.TextChanged += (_, _) => RefreshRows(); Power.SelectionChanged += (_, _) => { if (!updatingFilters) RefreshRows(); }; Sessions.SelectionChanged += (_, _) => { if (!updatingFilters) RefreshRows(true); };
		Table.SelectionChanged += (_, _) => UpdateDetails(); Live.Checked += (_, _) => RefreshRows(); Live.Unchecked += (_, _) => RefreshRows();
		// The forced refresh updates live data at once, and the history reload ends with its own
		// RefreshRows.
		refresh.Click += async (_, _) => { RefreshRows(true); await ReloadHistoryAsync(); };
		timer.Tick += (_, _) => { if (IsVisible && WindowState != WindowState.Minimized && Live.IsChecked == true && SelectedSession?.IsLive == true) RefreshRows(); };
		// Restarting the timer is skipped after close, so the Stop in Closed stays final.
		Loaded += async (_, _) => { RefreshRows(); timer.Start(); await ReloadHistoryAsync(); }; IsVisibleChanged += (_, _) => { if (IsVisible && !closed) timer.Start(); else timer.Stop(); }; Closed += (_, _) => { closed = true; timer.Stop(); };
		PreviewKeyDown += (_, e) => { if (e.Key == Key.Escape) { Close(); e.Handled = true; } else if (e.Key == Key.F && Keyboard.Modifiers == ModifierKeys.Control) { Search.Focus(); Search.SelectAll(); e.Handled = true; } };
		// Fills the grid before Loaded, so the first layout already has rows or the empty message.
		RefreshRows();
	}
	internal void EnableCalibration(Action review, string summary) { calibrationReview.Visibility = Visibility.Visible; calibrationReview.Click += (_, _) => review(); SetCalibrationSummary(summary); }
	/// <summary>
	/// Places the new button in the same panel as the calibration button, after it.
	/// </summary>
	internal void EnableHardwareProfile(Action show) { var hardware = new Button { Content = "Hardware profile…", Name = "HardwareProfileSetup", HorizontalAlignment = HorizontalAlignment.Left }; hardware.Click += (_, _) => show(); ((Panel)calibrationReview.Parent).Children.Add(hardware); }
	internal void SetCalibrationSummary(string summary) => calibrationSummary.Text = summary;

	/// <summary>
	/// Uses the label as the control's automation name as well, so screen readers announce the same
	/// text shown above it.
	/// </summary>
	private static StackPanel Labeled(string label, Control control)
	{
		AutomationProperties.SetName(control, label);
		var panel = new StackPanel { Margin = new(0, 0, 12, 0) };
		panel.Children.Add(new TextBlock { Text = label, Margin = new(0, 0, 0, 4) });
		panel.Children.Add(control);
		return panel;
	}
	/// <summary>
	/// A format such as "0.###" becomes "{0:0.###}", so 12.34567 shows as 12.346. Null values show
	/// as a dash.
	/// </summary>
	private void Column(string title, string property, double width, string? format = null) => Table.Columns.Add(new DataGridTextColumn
	{
		Header = title,
		Binding = new Binding(property) { StringFormat = format is null ? null : $"{{0:{format}}}", TargetNullValue = "—" },
		Width = width,
		SortMemberPath = property
	});

	internal async Task ReloadHistoryAsync()
	{
		// A reload that is already running or a closed window makes this call a no-op.
		if (loading || closed) return;
		loading = true;
		refresh.IsEnabled = false;
		try
		{
			var history = await Task.Run(loadHistory);
			// The window may close while the load runs, and its controls must not be touched after
			// that.
			if (closed) return;
			// The session id is kept so the same session can be reselected after the list is
			// rebuilt.
			var selected = SelectedSession?.Id;
			updatingFilters = true;
			try
			{
				while (Sessions.Items.Count > 1) Sessions.Items.RemoveAt(1);
				// The explicit element type makes foreach cast each history entry to
				// PerformanceSessionChoice.
				foreach (PerformanceSessionChoice session in history.Sessions) Sessions.Items.Add(session);
				// Falls back to the live entry when the previous session is no longer in the
				// history.
				Sessions.SelectedItem = Sessions.Items.OfType<PerformanceSessionChoice>().FirstOrDefault(session => session.Id == selected) ?? Sessions.Items[0];
			}
			finally { updatingFilters = false; }
			unreadable = history.Unreadable;
			RefreshRows();
		}
		finally { loading = false; if (!closed) refresh.IsEnabled = true; }
	}

	internal void RefreshRows(bool force = false)
	{
		if (closed) return;
		var selected = SelectedSession;
		// A snapshot is taken only for the live view, and only when forced, when Live is checked
		// or when nothing is cached. Saved sessions never call snapshot.
		if ((selected is null || selected.IsLive) && (force || Live.IsChecked == true || currentObservations is null)) currentObservations = snapshot();
		var source = selected is null || selected.IsLive ? currentObservations : selected.Summaries;
		// The selected row and power filter are read before the rebuild so both can be restored.
		var previous = Table.SelectedItem as PerformanceSummaryRow; var selectedPower = Power.SelectedItem as string ?? "All power states";
		var powerStates = source.Select(item => PerformanceSummaryData.PowerLabel(item.Power)).Distinct().Order().ToArray();
		updatingFilters = true;
		// A power filter that no longer appears in the data falls back to all states instead of
		// leaving the box empty.
		try { Power.ItemsSource = new[] { "All power states" }.Concat(powerStates).ToArray(); Power.SelectedItem = powerStates.Contains(selectedPower) ? selectedPower : "All power states"; }
		finally { updatingFilters = false; }
		// Reads back the selection that actually took effect.
		selectedPower = (string)Power.SelectedItem!;
		// Sorts by operation, then backend, and only then filters, so filtering never changes the
		// relative order of rows.
		rows.Replace(source.OrderBy(item => item.Workload.Operation).ThenBy(item => item.Workload.Backend).Select(summary => new PerformanceSummaryRow(summary)).Where(row => row.Matches(Search.Text) && (selectedPower == "All power states" || row.Power == selectedPower)).ToArray());
		// Reselects the row by workload and power equality because the row objects are new. A
		// vanished row leaves nothing selected.
		if (previous is not null) Table.SelectedItem = rows.FirstOrDefault(row => row.Summary.Workload == previous.Summary.Workload && row.Summary.Power == previous.Summary.Power);
		// The message tells an empty source apart from a source that the filters hid entirely.
		empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed; empty.Text = source.Length == 0 ? "No observations yet. Run an input and open scopes to collect performance data." : "No groups match these filters.";
		// Saved sessions are fixed data, so the live toggle has no effect there and is disabled.
		Live.IsEnabled = selected is null || selected.IsLive;
		// For example: "3 of 10 groups · Current session · live · refreshed 14:05:12 · Current
		// power: …".
		status.Text = $"{rows.Count} of {source.Length} groups · {(selected is null || selected.IsLive ? (Live.IsChecked == true ? "Current session · live" : "Current session · live updates paused") : "Saved session (not merged)")} · refreshed {DateTime.Now:T}" +
			(selected is null || selected.IsLive ? " · Current power: " + PerformanceSummaryData.PowerLabel(OperationPerformanceCollector.Shared.PowerState) : "") +
			(unreadable > 0 ? $" · {unreadable} saved session(s) unavailable or unsupported" : "");
		UpdateDetails();
	}

	/// <summary>
	/// Rows with fewer than 20 samples get an added note that the figures are preliminary.
	/// </summary>
	private void UpdateDetails() => details.Text = Table.SelectedItem is not PerformanceSummaryRow row
					? "Select an operation to inspect its device, power state and workload. Input dimensions describe pixels for video or frames × channels for audio. Spread is sample standard deviation; a single sample has no spread estimate."
		: $"{row.Operation}\n{row.Backend}\nStage: {row.Stage} · resource: {row.Resource}\n{row.Power} · input {row.Input} · target {row.Target} · {row.Format}\nMode: {(string.IsNullOrEmpty(row.Mode) ? "Default / not classified" : row.Mode)}\n{row.Samples:N0} samples · last observed {row.LastSeen:g}. {(row.Samples < 20 ? "Few samples: treat these observations as preliminary. " : "")}Inclusive stage times may overlap with other rows. These observations do not predict device capacity or change Auto selection.";

	private sealed class SummaryRows : ObservableCollection<PerformanceSummaryRow>
	{
		/// <summary>
		/// Refills the inner Items list directly, so adding 500 rows raises one Reset instead of
		/// 500 Add notifications.
		/// </summary>
		internal void Replace(IEnumerable<PerformanceSummaryRow> values)
		{
			Items.Clear();
			foreach (var value in values) Items.Add(value);
			// Raises the same property notifications ObservableCollection raises for its own
			// changes, so bindings on Count and the indexer update.
			OnPropertyChanged(new PropertyChangedEventArgs("Count"));
			OnPropertyChanged(new PropertyChangedEventArgs("Item[]"));
			OnCollectionChanged(new NotifyCollectionChangedEventArgs(NotifyCollectionChangedAction.Reset));
		}
	}
}
