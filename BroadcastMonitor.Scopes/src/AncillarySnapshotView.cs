/*
 * Shows a shared frame source's ancillary and signal metadata as a key/value table, with about one
 * minute of browsable history and a per-key history view. A dispatcher timer drains the metadata
 * subscription. Capture turns each sample into a Snapshot of fields, flagged for change against
 * the previous snapshot. RegisterKey keeps every key ever seen as a persistent row, and
 * ShowSnapshot fills and filters those rows from the selected snapshot. InspectKey rebuilds the
 * same grid as one key's values across all retained snapshots until ReturnToSnapshot restores it.
 * The scroll bar, Live button and settings all lead back to RefreshHistory and ShowSnapshot.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Collections.ObjectModel;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public sealed class AncillarySnapshotView : Grid, IScopeView, IScopeControls
{
    /// <summary>
    /// Snapshots received more than this long before the newest sample are trimmed from the front
    /// of history in Update.
    /// </summary>
    private static readonly TimeSpan HistoryDuration = TimeSpan.FromMinutes(1);
    /// <summary>
    /// One displayed value; Kind drives the packet filter, and Identity, when present, gives a key
    /// that stays stable while the visible label is renumbered.
    /// </summary>
    private sealed record Field(string Key, string Value, VideoAncillaryPacketKind? Kind = null, string? Identity = null)
    {
        /// <summary>
        /// Fields without an Identity (signal, timecode and tally fields) are matched across
        /// snapshots by their label alone.
        /// </summary>
        public string Id => Identity ?? Key;
    }
    /// <summary>
    /// A persistent grid row for one discovered key; the same instance is reused for every
    /// snapshot, so only Value and HasChanged are updated and raised.
    /// </summary>
    private sealed class SnapshotRow(Field field) : INotifyPropertyChanged
    {
        /// <summary>
        /// Rows start as an em dash, the same placeholder ShowSnapshot uses for keys absent from
        /// the selected snapshot.
        /// </summary>
        private string value = "—";
        public string Key { get; } = field.Key;
        public string Id { get; } = field.Id;
        public VideoAncillaryPacketKind? Kind { get; } = field.Kind;
        public string Value => value;
        public bool HasChanged { get; private set; }
        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// Raises PropertyChanged only for the properties that actually differ, so redisplaying an
        /// unchanged snapshot causes no binding updates.
        /// </summary>
        public void UpdateValue(string next, bool changed)
        {
            if (value != next)
            {
                value = next;
                PropertyChanged?.Invoke(this, new(nameof(Value)));
            }
            if (HasChanged != changed)
            {
                HasChanged = changed;
                PropertyChanged?.Invoke(this, new(nameof(HasChanged)));
            }
        }
    }
    /// <summary>
    /// snapshotRows is the filtered, ordered subset shown in the grid. discoveredRows holds every
    /// key in first-seen order, and discoveredKeys indexes the same rows by Id.
    /// </summary>
    private readonly ObservableCollection<SnapshotRow> snapshotRows = [];
    private readonly List<SnapshotRow> discoveredRows = [];
    private readonly Dictionary<string, SnapshotRow> discoveredKeys = [];
    /// <summary>
    /// Map a packet or caption identity (without its field suffix) to the stable "Packet N" or
    /// "Caption N" label given on first discovery.
    /// </summary>
    private readonly Dictionary<string, string> packetLabels = [];
    private readonly Dictionary<string, string> captionLabels = [];
    /// <summary>
    /// One frame's value of the inspected key. The Timecode text and HasData flag are fixed when
    /// the row is added, which is why switching timecode track clears these rows.
    /// </summary>
    private sealed record KeyHistoryRow(Snapshot Snapshot, string Received, string Timecode, string Value, bool HasChanged, bool HasData)
    {
        public long Frame => Snapshot.Sequence;
    }
    private readonly ObservableCollection<KeyHistoryRow> keyHistoryRows = [];
    private readonly ICollectionView keyHistoryRowsView;
    private readonly DockPanel keyHistoryHeader = new() { Visibility = Visibility.Collapsed };
    private readonly TextBlock keyHistoryTitle = new()
    {
        Foreground = Brushes.WhiteSmoke,
        Margin = new(8),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly CheckBox followKeyHistory = new()
    {
        Content = "Follow latest",
        Foreground = Brushes.WhiteSmoke,
        IsChecked = false,
        Margin = new(8)
    };
    private readonly ToggleButton showEmptyKeyHistory = new()
    {
        Content = "Show empty rows",
        IsChecked = true,
        Margin = new(8),
        Padding = new(6, 3, 6, 3),
        ToolTip = "Show frames where this key has no data"
    };
    private string? inspectedKey;
    /// <summary>
    /// PreviousTimecodes and PreviousHasSignal keep just enough of the prior snapshot to recompute
    /// the Associated timecode change under whichever track is selected later.
    /// </summary>
    private sealed record Snapshot(long Sequence, TimeSpan Timestamp, DateTimeOffset ReceivedAt, bool HasSignal,
        Field[] Fields, HashSet<string> ChangedKeys, Field[] PreviousTimecodes, bool PreviousHasSignal, bool HasPrevious);
    private readonly List<Snapshot> history = [];
    private readonly ComboBox filter = new() { MinWidth = 130 };
    private readonly CheckBox linkTimecode = new() { Content = "Associate with source timecode" };
    private readonly ComboBox track = new() { MinWidth = 150 };
    private readonly DataGrid table = new()
    {
        IsReadOnly = true,
        AutoGenerateColumns = false,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        EnableRowVirtualization = true,
        HeadersVisibility = DataGridHeadersVisibility.Column
    };
    private readonly ScrollBar historyBar = new()
    {
        Orientation = Orientation.Horizontal,
        Minimum = 0,
        SmallChange = 1,
        LargeChange = 10,
        Height = 20,
        Margin = new(8, 0, 8, 8)
    };
    private readonly TextBlock position = new()
    {
        Foreground = Brushes.WhiteSmoke,
        Margin = new(8),
        VerticalAlignment = VerticalAlignment.Center
    };
    private readonly TextBlock status = new()
    {
        Foreground = Brushes.LightGray,
        Margin = new(8),
        TextWrapping = TextWrapping.Wrap
    };
    private readonly DispatcherTimer timer;
    private VideoMetadataSubscription? subscription;
    private SharedFrameSource? source;
    private readonly TranscriptionOptions transcriptionOptions = new();
    private Snapshot? selected;
    private long receivedAt;
    /// <summary>
    /// live means the selection tracks the newest snapshot. updatingBar stops the scroll bar's
    /// ValueChanged handler from reacting to values set by RefreshHistory.
    /// </summary>
    private bool live = true, updatingBar, suspended, disposed;
    public FrameworkElement Element => this;
    public FrameworkElement PrimarySelector => filter;
    public FrameworkElement OptionsElement { get; }
    public double DisplayAspectRatio => 0;
    public string PerformanceText => "METADATA";
    public event Action<ScopeFrame>? FrameReady { add { } remove { } }

    public AncillarySnapshotView()
    {
        Background = Brushes.Black;
        // The key history grid binds to this view, not the raw collection, so the empty-row toggle
        // can hide rows without removing them.
        keyHistoryRowsView = CollectionViewSource.GetDefaultView(keyHistoryRows);
        keyHistoryRowsView.Filter = item =>
            showEmptyKeyHistory.IsChecked == true || ((KeyHistoryRow)item).HasData;
        showEmptyKeyHistory.Checked += (_, _) => keyHistoryRowsView.Refresh();
        showEmptyKeyHistory.Unchecked += (_, _) => keyHistoryRowsView.Refresh();
        Brush header = new SolidColorBrush(Color.FromRgb(28, 28, 28));
        table.Background = table.RowBackground = header;
        table.Foreground = Brushes.WhiteSmoke;
        table.AlternatingRowBackground = new SolidColorBrush(Color.FromRgb(38, 38, 38));
        table.GridLinesVisibility = DataGridGridLinesVisibility.Horizontal;
        table.HorizontalGridLinesBrush = Brushes.DimGray;
        Style headerStyle = new(typeof(DataGridColumnHeader));
        headerStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.DimGray));
        headerStyle.Setters.Add(new Setter(Control.ForegroundProperty, Brushes.White));
        headerStyle.Setters.Add(new Setter(Control.PaddingProperty, new Thickness(6)));
        table.ColumnHeaderStyle = headerStyle;
        table.ToolTip = "Double-click a key name to inspect its history";
        Style cell = new(typeof(TextBlock));
        cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        cell.Setters.Add(new Setter(MarginProperty, new Thickness(5, 3, 5, 3)));
        table.Columns.Add(new DataGridTextColumn { Header = "Key", Binding = new Binding(nameof(SnapshotRow.Key)), Width = new(1, DataGridLengthUnitType.Star), MinWidth = 220, ElementStyle = cell });
        table.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding(nameof(SnapshotRow.Value)), Width = new(2, DataGridLengthUnitType.Star), MinWidth = 180, ElementStyle = cell, CellStyle = ChangedValueStyle() });
        // Walks up from the clicked element to its DataGridCell, using logical parents for
        // non-Visual elements such as text runs. Only the first column of a SnapshotRow qualifies,
        // so double-clicks in the key history layout, whose rows are KeyHistoryRow, are ignored.
        table.MouseDoubleClick += (_, e) =>
        {
            var origin = e.OriginalSource as DependencyObject;
            while (origin is not null && origin is not DataGridCell)
                origin = origin is Visual ? VisualTreeHelper.GetParent(origin) : LogicalTreeHelper.GetParent(origin);
            if (origin is DataGridCell { Column.DisplayIndex: 0, DataContext: SnapshotRow row })
            {
                InspectKey(row);
                e.Handled = true;
            }
        };
        // An upward scroll with an unchanged extent is taken as the user scrolling, not as rows
        // being added or trimmed, and turns off following in key history.
        table.AddHandler(ScrollViewer.ScrollChangedEvent, new ScrollChangedEventHandler((_, e) =>
        {
            if (inspectedKey is not null && e.VerticalChange < 0 && e.ExtentHeightChange == 0)
                followKeyHistory.IsChecked = false;
        }));
        filter.Items.Add("All");
        foreach (var kind in Enum.GetValues<VideoAncillaryPacketKind>()) filter.Items.Add(kind);
        filter.SelectedIndex = 0;
        track.Items.Add("Automatic");
        foreach (var value in Enum.GetValues<VideoTimecodeSource>()) track.Items.Add(value);
        track.SelectedIndex = 0;
        // The filter also decides whether transcription is requested, so the subscription is
        // refreshed as well.
        filter.SelectionChanged += (_, _) => { ShowSnapshot(); RestartSubscription(); };
        track.SelectionChanged += (_, _) =>
        {
            // Existing history rows hold Timecode text formatted for the old track, so they are
            // dropped and rebuilt by ShowSnapshot.
            if (inspectedKey is not null) keyHistoryRows.Clear();
            ShowSnapshot();
        };
        linkTimecode.Checked += (_, _) => ShowSnapshot();
        linkTimecode.Unchecked += (_, _) => ShowSnapshot();
        Button clear = new() { Content = "Clear history", Margin = new(0, 8, 0, 0) };
        clear.Click += (_, _) => ClearHistory();
        OptionsElement = ScopeOptionsLayout.Section("History",
            transcriptionOptions.Launcher,
            linkTimecode,
            ScopeOptionsLayout.Row("Timecode track", track),
            clear,
            new TextBlock
            {
                Text = "Latest frame by default. Browse the last minute of received frames below; move to the right edge or select Live to resume. Payload previews are limited to 256 bytes.",
                TextWrapping = TextWrapping.Wrap
            });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = new(1, GridUnitType.Star) });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        RowDefinitions.Add(new() { Height = GridLength.Auto });
        Button backToSnapshot = new() { Content = "← All keys", Margin = new(8) };
        backToSnapshot.Click += (_, _) => ReturnToSnapshot();
        DockPanel.SetDock(backToSnapshot, Dock.Left);
        keyHistoryHeader.Children.Add(backToSnapshot);
        DockPanel.SetDock(followKeyHistory, Dock.Right);
        keyHistoryHeader.Children.Add(followKeyHistory);
        DockPanel.SetDock(showEmptyKeyHistory, Dock.Right);
        keyHistoryHeader.Children.Add(showEmptyKeyHistory);
        keyHistoryHeader.Children.Add(keyHistoryTitle);
        // Turning follow on jumps straight to the newest visible row instead of waiting for the
        // next update.
        followKeyHistory.Checked += (_, _) =>
        {
            if (keyHistoryRowsView.Cast<KeyHistoryRow>().LastOrDefault() is { } history) table.ScrollIntoView(history);
        };
        var top = new StackPanel();
        top.Children.Add(status);
        top.Children.Add(keyHistoryHeader);
        Children.Add(top);
        Grid.SetRow(table,1);
        Children.Add(table);
        var footer = new DockPanel();
        Button liveButton = new() { Content = "Live", Margin = new(8), ToolTip = "Return to the latest source frame" };
        liveButton.Click += (_, _) => FollowLatest();
        DockPanel.SetDock(liveButton, Dock.Right);
        footer.Children.Add(liveButton);
        footer.Children.Add(position);
        Grid.SetRow(footer, 2);
        Children.Add(footer);
        Grid.SetRow(historyBar, 3);
        Children.Add(historyBar);
        AutomationProperties.SetName(historyBar, "Ancillary frame history, oldest to latest");
        historyBar.ToolTip = "Browse previous frames; the right edge follows the latest frame";
        // Maps the bar position to a history index; landing on the last index resumes live mode.
        // Values set by RefreshHistory are ignored through updatingBar.
        historyBar.ValueChanged += (_, _) => { if (updatingBar || history.Count == 0) return; int index = Math.Clamp((int)Math.Round(historyBar.Value), 0, history.Count - 1); live = index == history.Count - 1; selected = history[index]; RefreshHistory(); };
        // Polls about sixty times a second at background priority; each tick calls Update, which
        // drains whatever samples have accumulated.
        timer = new(DispatcherPriority.Background) { Interval = TimeSpan.FromMilliseconds(16) };
        timer.Tick += (_, _) => Update();
        // The subscription is disposed on Unloaded and recreated here, so reloading the view
        // resumes metadata delivery.
        Loaded += (_, _) => { if (!disposed && !suspended) timer.Start(); RestartSubscription(); };
        Unloaded += (_, _) => { transcriptionOptions.CloseConfiguration(); timer.Stop(); subscription?.Dispose(); subscription = null; };
        RefreshHistory();
    }

    /// <summary>
    /// The Caption Data scope is this view with its packet filter starting on captions.
    /// </summary>
    public AncillarySnapshotView(bool captions) : this()
    {
        // Setting SelectedItem runs the filter's SelectionChanged handler, so the table and
        // subscription pick up the caption filter straight away.
        if (captions) filter.SelectedItem = VideoAncillaryPacketKind.Caption;
    }

    /// <summary>
    /// Builds one Snapshot from a sample. Signal, timecode, tally, packet and caption fields are
    /// flattened into labelled Fields. Their Ids are then compared with the previous snapshot's to
    /// fill ChangedKeys. A null previous yields no changed keys and HasPrevious false.
    /// </summary>
    private static Snapshot Capture(VideoMetadataSample sample, Snapshot? previous)
    {
        // Timing is recorded only when the shared collector is enabled; otherwise gate stays
        // default.
        var gate = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new("Ancillary snapshot extraction", "CPU", 0, 0, "Metadata", "", 0, 0, 0))
            : default;
        try
        {
            var fields = new List<Field>();
            var data = sample.AncillaryData;
            if (sample.HasSignal && data.SignalMetadata is { } signal) AppendSignalFields(fields, signal);
            foreach (var value in data.Timecodes)
            {
                var label = $"Timecode {value.Source}";
                fields.Add(new(label, ClockView.FormatTimecode(value), VideoAncillaryPacketKind.Timecode));
                fields.Add(new(label + " flags", value.Flags.ToString(), VideoAncillaryPacketKind.Timecode));
                if (value.UserBits is { } bits) fields.Add(new(label + " user bits", $"0x{bits:X8}", VideoAncillaryPacketKind.Timecode));
            }
            if (data.Tally is { } tally)
                fields.Add(new("Tally", $"{tally.Flags} {tally.Label}".TrimEnd()));
            // packetVersions counts how often the same identity appears within this frame, so
            // identical packets get distinct Ids.
            var packetNumber=0;var packetVersions=new Dictionary<string,int>();
            foreach (var packet in data.Packets)
            {
                // The identity combines the packet's placement and identifiers, with the
                // standard's length placed before its text.
                var identity=$"packet:{packet.Kind}:{packet.Did}:{packet.Sdid}:{packet.LineNumber}:{packet.DataStreamIndex}:{packet.DataSpace}:{packet.Standard?.Length}:{packet.Standard}";
                int version=packetVersions.GetValueOrDefault(identity);
                // The first packet with a given identity gets suffix ":0", a second identical one
                // in the same frame ":1", so their rows stay separate across frames.
                packetVersions[identity]=version+1;identity+=$":{version}";
                string label = $"Packet {++packetNumber}";
                fields.Add(new(label + " type", packet.Kind.ToString(), packet.Kind, identity + ":type"));
                fields.Add(new(label + " standard", packet.Standard ?? "Unspecified", packet.Kind, identity + ":standard"));
                fields.Add(new(label + " DID / SDID", $"{packet.Did?.ToString("X2") ?? "—"} / {packet.Sdid?.ToString("X2") ?? "—"}", packet.Kind, identity + ":identifiers"));
                fields.Add(new(label + " placement", $"{packet.DataSpace} · line {packet.LineNumber?.ToString() ?? "—"} · stream {packet.DataStreamIndex?.ToString() ?? "—"}", packet.Kind, identity + ":placement"));
                fields.Add(new(label + " bytes", packet.Payload.Length.ToString(), packet.Kind, identity + ":bytes"));
                fields.Add(new(label + " payload", Preview(packet.Payload), packet.Kind, identity + ":payload"));
                IReadOnlyList<AncillaryDecodedField> decoded;
                // When more than one packet in the frame has DID 0x51 and SDID 0x52, each of them
                // gets an ambiguity status in place of decoded fields.
                if (packet.Did == 0x51 && packet.Sdid == 0x52 && data.Packets.Count(item => item.Did == 0x51 && item.Sdid == 0x52) > 1)
                    decoded = [new("decode status", "Ambiguous: multiple tally packets in one frame")];
                else decoded = VideoPayloadIdentifierDecoder.IsPacket(packet) ? VideoPayloadIdentifierDecoder.Describe(packet) : BlackmagicAncillaryDecoder.Decode(packet);
                foreach (var value in decoded) fields.Add(new($"{label} {value.Name}", value.Value, packet.Kind, $"{identity}:decoded-{value.Name}"));
            }
            var captionNumber = 0;
            var captionVersions = new Dictionary<string, int>();
            foreach (var caption in data.Captions)
            {
                var label = $"Caption {++captionNumber}";
                // Caption identities follow the same scheme as packets, with format, service
                // number and language, plus a per-frame occurrence suffix.
                var captionIdentity=$"caption:{caption.Format}:{caption.ServiceNumber}:{caption.Language?.Length}:{caption.Language}";
                var captionVersion=captionVersions.GetValueOrDefault(captionIdentity);
                captionVersions[captionIdentity]=captionVersion+1;captionIdentity+=$":{captionVersion}";
                fields.Add(new(label + " format", caption.Format.ToString(), VideoAncillaryPacketKind.Caption, captionIdentity + ":format"));
                fields.Add(new(label + " service", ((caption.ServiceNumber?.ToString() ?? "Unspecified")+" "+caption.Language).TrimEnd(), VideoAncillaryPacketKind.Caption, captionIdentity + ":service"));
                fields.Add(new(label + " payload", Preview(caption.Payload), VideoAncillaryPacketKind.Caption, captionIdentity + ":payload"));
                // Only audio-transcription captions are shown as text; their payload is decoded as
                // UTF-8.
                if (caption.Format == VideoCaptionFormat.AudioTranscription)
                    fields.Add(new(label + " text", System.Text.Encoding.UTF8.GetString(caption.Payload.Span), VideoAncillaryPacketKind.Caption, captionIdentity + ":text"));
            }
            var current = new Dictionary<string, string>();
            var previousValues = new Dictionary<string, string>();
            // TryAdd keeps the first value when two fields share an Id.
            foreach (var field in fields) current.TryAdd(field.Id, field.Value);
            if (previous is not null) foreach (var field in previous.Fields) previousValues.TryAdd(field.Id, field.Value);
            HashSet<string> changed = [];
            if (previous is not null)
            {
                // The union covers keys that appeared or disappeared. A missing side counts as
                // "—", so a key that held "A" last frame and is absent now is marked changed.
                foreach (var key in current.Keys.Union(previousValues.Keys))
                    if (current.GetValueOrDefault(key, "—") != previousValues.GetValueOrDefault(key, "—")) changed.Add(key);
                // The synthetic Frame, Source time and Signal rows are flagged from the sample's
                // own properties, not from fields.
                if (sample.Sequence != previous.Sequence) changed.Add("Frame");
                if (sample.Timestamp != previous.Timestamp) changed.Add("Source time");
                if (sample.HasSignal != previous.HasSignal) changed.Add("Signal");
            }
            return new(sample.Sequence, sample.Timestamp, sample.ReceivedAt, sample.HasSignal, [.. fields], changed,
                previous?.Fields.Where(static field => field.Key.StartsWith("Timecode ")).ToArray() ?? [],
                previous?.HasSignal ?? false, previous is not null);
        }
        catch
        {
            // On failure the gate is reset before rethrowing, so the finally block completes the
            // default value instead of the measurement begun above.
            gate = default;
            throw;
        }
        finally
        {
            gate.Complete();
        }
    }

    /// <summary>
    /// Hex-encodes at most the first 256 bytes. A 300-byte payload gives 512 hex characters plus
    /// the truncation note; a payload of 256 bytes or fewer gets no note.
    /// </summary>
    private static string Preview(ReadOnlyMemory<byte> payload) =>
        Convert.ToHexString(payload.Span[..Math.Min(payload.Length, 256)]) +
        (payload.Length > 256 ? " … (first 256 bytes)" : "");

    /// <summary>
    /// Drains pending samples, appends a snapshot for each, registers any new keys and trims old
    /// history. It then repositions the selection and refreshes the display and status text.
    /// </summary>
    private void Update()
    {
        if (disposed || suspended) return;
        if (subscription is null) { status.Text="No source frames"; return; }
        var samples = subscription.Drain(out var skipped);
        if (samples.Length == 0)
        {
            // With no new samples the text shows "waiting" before any frame has arrived, and
            // "stalled" once more than a second has passed since the last batch. Otherwise it
            // keeps its current text.
            status.Text = receivedAt == 0 ? "Waiting for source frames" : Stopwatch.GetElapsedTime(receivedAt) > TimeSpan.FromSeconds(1)
                ? "Source stalled · history retained" : status.Text;
            return;
        }
        receivedAt = Stopwatch.GetTimestamp();
        // When the subscription reports skipped samples, the first snapshot of this batch is not
        // compared with the older history, so it shows no change highlights.
        Snapshot? previous = skipped ? null : history.LastOrDefault();
        foreach (var sample in samples)
        {
            var next = Capture(sample, previous);
            previous = next;
            history.Add(next);
            // The three synthetic rows are registered first, so on a fresh key list they head the
            // table.
            RegisterKey(new("Frame", ""));
            RegisterKey(new("Source time", ""));
            RegisterKey(new("Signal", ""));
            foreach (var value in next.Fields) RegisterKey(value);
            // Trims against this sample's receive time and always keeps at least the last
            // snapshot. With snapshots at 0 s, 30 s and 61 s and this sample at 62 s, only the 0 s
            // entry is older than a minute, so one entry is removed.
            var first = 0;
            while (first < history.Count - 1 && sample.ReceivedAt - history[first].ReceivedAt > HistoryDuration) first++;
            if (first > 0) history.RemoveRange(0, first);
        }
        // While browsing, the selection stays put unless it was trimmed, in which case it moves to
        // the oldest retained snapshot.
        if (live) selected = history[^1];
        else if (!history.Contains(selected!)) selected = history[0];
        RefreshHistory();
        status.Text=skipped?"Metadata delivery interrupted · some frames are missing from history":samples[^1].HasSignal?"Source live":"No signal · history retained";
    }
    /// <summary>
    /// Syncs the scroll bar range and position with history and the selection, then redraws. The
    /// bar is disabled when there is at most one snapshot.
    /// </summary>
    private void RefreshHistory()
    {
        updatingBar = true;
        try { historyBar.Maximum = Math.Max(0, history.Count - 1); historyBar.ViewportSize = 1; historyBar.IsEnabled = history.Count > 1; historyBar.Value = selected is null ? 0 : Math.Max(0,history.IndexOf(selected)); }
        finally { updatingBar = false; }
        ShowSnapshot();
    }
    /// <summary>
    /// Fills every discovered row from the selected snapshot, or "—" when nothing is selected. It
    /// filters the rows and reorders the displayed collection in place. In key inspection mode it
    /// defers to ShowKeyHistory instead.
    /// </summary>
    private void ShowSnapshot()
    {
        if (inspectedKey is not null) { ShowKeyHistory(); return; }
        // The Associated timecode row is registered on first use, so it appears after the keys
        // already discovered.
        if (selected is not null && linkTimecode.IsChecked == true) RegisterKey(new("Associated timecode", ""));
        var values = new Dictionary<string, string>();
        if (selected is not null)
        {
            values["Frame"] = selected.Sequence.ToString();
            values["Source time"] = selected.Timestamp.ToString("c");
            values["Signal"] = selected.HasSignal ? "Present" : "Absent";
            values["Associated timecode"] = SnapshotTimecode(selected);
            foreach (var field in selected.Fields) values.TryAdd(field.Id, field.Value);
        }
        foreach (var row in discoveredRows)
            row.UpdateValue(values.GetValueOrDefault(row.Id, "—"), HasChanged(selected, row.Id));
        // Frame, Source time and Signal always show, and Associated timecode only while linking is
        // on. Other rows must match the selected kind, so rows with no Kind, such as Tally, are
        // hidden under any specific filter.
        var rows = discoveredRows.Where(row =>
            (row.Id == "Associated timecode" ? linkTimecode.IsChecked == true :
                row.Id is "Frame" or "Source time" or "Signal" ||
                (filter.SelectedItem is VideoAncillaryPacketKind kind ? row.Kind == kind : true)))
            .ToArray();
        var retained = new HashSet<SnapshotRow>(rows);
        // Removals run backwards so indices stay valid. The insert and move pass then puts the
        // remaining rows in order without replacing the collection, so existing rows keep their
        // containers and bindings.
        for (int index = snapshotRows.Count - 1; index >= 0; index--) if (!retained.Contains(snapshotRows[index])) snapshotRows.RemoveAt(index);
        for (int index = 0; index < rows.Length; index++)
            if (index >= snapshotRows.Count || !ReferenceEquals(snapshotRows[index], rows[index]))
            {
                var existing = snapshotRows.IndexOf(rows[index]);
                if (existing < 0) snapshotRows.Insert(index, rows[index]); else snapshotRows.Move(existing, index);
            }
        // Also restores the snapshot collection after ReturnToSnapshot, when the grid was still
        // bound to the key history view.
        if (!ReferenceEquals(table.ItemsSource, snapshotRows)) table.ItemsSource = snapshotRows;
        if (selected is null) { position.Text = "LIVE · No retained frames"; return; }
        // The position shows a 1-based index; the third of ten retained snapshots reads "3 / 10".
        position.Text = $"{(live ? "LIVE" : "HISTORY")} · Frame {selected.Sequence} · {selected.Timestamp:c} · {history.IndexOf(selected) + 1} / {history.Count}";
    }
    /// <summary>
    /// Creates a persistent row the first time an Id is seen. Packet and caption labels are
    /// renumbered by identity in order of discovery, so a packet keeps its row label even when its
    /// position in later frames changes.
    /// </summary>
    private void RegisterKey(Field field)
    {
        if (discoveredKeys.ContainsKey(field.Id)) return;
        if (field.Identity is not null && (field.Key.StartsWith("Packet ") || field.Key.StartsWith("Caption ")))
        {
            var labels = field.Key.StartsWith("Packet ") ? packetLabels : captionLabels;
            // Drops the last ":suffix" (such as ":type"), leaving the per-packet identity
            // including its occurrence number.
            var identity = field.Identity[..field.Identity.LastIndexOf(':')];
            if (!labels.TryGetValue(identity, out var label)) labels[identity] = label = (field.Key.StartsWith("Packet ") ? "Packet" : "Caption") + " " + (labels.Count + 1);
            // The search starts past "Packet " (7 characters) or "Caption " (8) to find the space
            // after the number. "Packet 3 DID / SDID" keeps " DID / SDID" and, if its packet was
            // the first discovered, becomes "Packet 1 DID / SDID".
            var suffixAt = field.Key.IndexOf(' ', field.Key.StartsWith("Packet ") ? 7 : 8);
            // Only the visible Key changes; Id still comes from Identity, so lookups are
            // unaffected.
            field = field with { Key = label + field.Key[suffixAt..] };
        }
        var row = new SnapshotRow(field);
        discoveredRows.Add(row);
        discoveredKeys.Add(field.Id, row);
    }
    /// <summary>
    /// Switches the grid to one key's per-frame history. The history bar and packet filter are
    /// disabled while this layout is active, and following starts off.
    /// </summary>
    internal void InspectKey(object? item)
    {
        if (item is not SnapshotRow row) return;
        inspectedKey = row.Id;
        keyHistoryTitle.Text = row.Kind is { } kind ? $"{row.Key} · {kind}" : row.Key;
        keyHistoryRows.Clear();
        followKeyHistory.IsChecked = false;
        keyHistoryHeader.Visibility = Visibility.Visible;
        historyBar.Visibility = Visibility.Collapsed;
        filter.IsEnabled = false;
        table.Columns.Clear();
        Style cell = new(typeof(TextBlock));
        cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        cell.Setters.Add(new Setter(MarginProperty, new Thickness(5, 3, 5, 3)));
        foreach (var column in new[] { ("Received (local time)", nameof(KeyHistoryRow.Received), 245d),
                 ("Timecode", nameof(KeyHistoryRow.Timecode), 190d),
                 ("Frame", nameof(KeyHistoryRow.Frame), 75d),
                 ("Value", nameof(KeyHistoryRow.Value), 300d) })
            table.Columns.Add(new DataGridTextColumn { Header = column.Item1, Binding = new Binding(column.Item2), Width = new(column.Item3), ElementStyle = cell, CellStyle = column.Item2 == nameof(KeyHistoryRow.Value) ? ChangedValueStyle() : null });
        // The last (Value) column takes the remaining width.
        table.Columns[^1].Width = new(1, DataGridLengthUnitType.Star); table.Columns[^1].MinWidth = 200;
        table.ItemsSource = keyHistoryRowsView; ShowKeyHistory();
    }
    /// <summary>
    /// Undoes InspectKey and rebuilds the same two columns as the constructor. ShowSnapshot then
    /// rebinds the grid to snapshotRows.
    /// </summary>
    internal void ReturnToSnapshot()
    {
        if (inspectedKey is null) return;
        inspectedKey = null;
        keyHistoryRows.Clear();
        keyHistoryHeader.Visibility = Visibility.Collapsed;
        historyBar.Visibility = Visibility.Visible;
        filter.IsEnabled = true;
        table.Columns.Clear();
        Style cell = new(typeof(TextBlock));
        cell.Setters.Add(new Setter(TextBlock.TextWrappingProperty, TextWrapping.Wrap));
        cell.Setters.Add(new Setter(MarginProperty, new Thickness(5, 3, 5, 3)));
        table.Columns.Add(new DataGridTextColumn { Header = "Key", Binding = new Binding(nameof(SnapshotRow.Key)), Width = new(1, DataGridLengthUnitType.Star), MinWidth = 220, ElementStyle = cell });
        table.Columns.Add(new DataGridTextColumn { Header = "Value", Binding = new Binding(nameof(SnapshotRow.Value)), Width = new(2, DataGridLengthUnitType.Star), MinWidth = 180, ElementStyle = cell, CellStyle = ChangedValueStyle() });
        ShowSnapshot();
    }
    private string SnapshotTimecode(Snapshot snapshot) => FormatTimecode(snapshot.Fields, snapshot.HasSignal);
    /// <summary>
    /// With a specific track selected, only the exact "Timecode X" field matches. Automatic takes
    /// the first timecode field that is not flags or user bits.
    /// </summary>
    private string FormatTimecode(Field[] fields, bool hasSignal)
    {
        var value = fields.FirstOrDefault(field => field.Key.StartsWith("Timecode ") &&
            (track.SelectedItem is VideoTimecodeSource source
                ? field.Key == "Timecode " + source
                : !field.Key.EndsWith(" flags") && !field.Key.EndsWith(" user bits")));
        // Key[9..] drops the "Timecode " prefix, so "Timecode X" with value V becomes "X · V". No
        // signal or no match gives "Unavailable".
        return !hasSignal || value is null ? "Unavailable" : value.Key[9..] + " · " + value.Value;
    }
    /// <summary>
    /// Nothing is flagged for a snapshot without a predecessor. Associated timecode is recomputed
    /// under the current track for both the snapshot and its stored predecessor timecodes, and all
    /// other keys use ChangedKeys.
    /// </summary>
    private bool HasChanged(Snapshot? snapshot, string key) => snapshot is { HasPrevious: true } &&
        (key == "Associated timecode" ? SnapshotTimecode(snapshot) != FormatTimecode(snapshot.PreviousTimecodes, snapshot.PreviousHasSignal)
            : snapshot.ChangedKeys.Contains(key));
    /// <summary>
    /// Used by both layouts; SnapshotRow and KeyHistoryRow each expose HasChanged for the trigger
    /// to bind.
    /// </summary>
    private static Style ChangedValueStyle()
    {
        Style style = new(typeof(DataGridCell));
        DataTrigger changed = new() { Binding = new Binding(nameof(SnapshotRow.HasChanged)), Value = true };
        changed.Setters.Add(new Setter(BackgroundProperty, new SolidColorBrush(Color.FromRgb(49, 59, 43))));
        style.Triggers.Add(changed);
        return style;
    }
    /// <summary>
    /// Updates key history incrementally: leading rows whose snapshots were trimmed are removed,
    /// then rows for new snapshots are appended. Rows already present keep their values.
    /// </summary>
    private void ShowKeyHistory()
    {
        HashSet<Snapshot> retained = [];
        foreach (var snapshot in history) retained.Add(snapshot);
        // The scroll viewer is looked up only when rows are about to be trimmed and following is
        // off, since only then does the offset need correcting.
        var scroller = followKeyHistory.IsChecked != true && keyHistoryRows.Count > 0 && !retained.Contains(keyHistoryRows[0].Snapshot) ? FindHistoryScroller(table) : null;
        double offsetBeforeTrim = scroller?.VerticalOffset ?? 0;
        int removedVisible = 0;
        while (keyHistoryRows.Count > 0 && !retained.Contains(keyHistoryRows[0].Snapshot))
        {
            // Only rows that pass the empty-row filter count, since hidden rows take no space in
            // the grid.
            if (keyHistoryRowsView.Contains(keyHistoryRows[0])) removedVisible++;
            keyHistoryRows.RemoveAt(0);
        }
        HashSet<Snapshot> present = [];
        foreach (var snapshot in keyHistoryRows.Select(row => row.Snapshot)) present.Add(snapshot);
        foreach (var snapshot in history)
        {
            if (present.Contains(snapshot)) continue;
            var value = inspectedKey switch
            {
                "Frame" => snapshot.Sequence.ToString(),
                "Source time" => snapshot.Timestamp.ToString("c"),
                "Signal" => snapshot.HasSignal ? "Present" : "Absent",
                "Associated timecode" => SnapshotTimecode(snapshot),
                _ => snapshot.Fields.FirstOrDefault(field => field.Id == inspectedKey)?.Value ?? "—"
            };
            // Frame, Source time and Signal always count as data. Associated timecode counts
            // unless it is "Unavailable", and any other key counts when the snapshot has a
            // non-blank field with that Id.
            var meaningful = inspectedKey is "Frame" or "Source time" or "Signal" ||
                (inspectedKey == "Associated timecode" ? value != "Unavailable" : snapshot.Fields.Any(field => field.Id == inspectedKey && !string.IsNullOrWhiteSpace(field.Value)));
            keyHistoryRows.Add(new(snapshot, snapshot.ReceivedAt.ToLocalTime().ToString("yyyy-MM-dd HH:mm:ss.fff zzz"), SnapshotTimecode(snapshot), value, HasChanged(snapshot, inspectedKey!), meaningful));
        }
        position.Text = $"KEY HISTORY · {keyHistoryRows.Count} retained frames · Double-click another key in All keys to inspect it";
        // Pulls the offset back one unit per visible row removed from the top, so the same frames
        // stay in view; an offset of 40 with three rows removed becomes 37.
        if (scroller is not null && removedVisible > 0)
        {
            scroller.ScrollToVerticalOffset(Math.Max(0, offsetBeforeTrim - removedVisible));
            table.UpdateLayout();
        }
        if (followKeyHistory.IsChecked == true && keyHistoryRowsView.Cast<KeyHistoryRow>().LastOrDefault() is { } latest)
            table.ScrollIntoView(latest);
    }
    /// <summary>
    /// Depth-first search of the visual tree, the parent included, returning the first ScrollViewer
    /// found.
    /// </summary>
    private static ScrollViewer? FindHistoryScroller(DependencyObject parent)
    {
        if (parent is ScrollViewer scroller) return scroller;
        for (int index = 0; index < VisualTreeHelper.GetChildrenCount(parent); index++)
            if (FindHistoryScroller(VisualTreeHelper.GetChild(parent, index)) is { } match) return match;
        return null;
    }
    /// <summary>
    /// Always drops history and returns to live, snapshot layout. With clearKeys it also forgets
    /// every discovered row and the packet and caption numbering, so labels restart at 1.
    /// </summary>
    private void ClearHistory(bool clearKeys = false)
    {
        history.Clear(); selected = null; live = true;
        if (clearKeys) { snapshotRows.Clear(); discoveredRows.Clear(); discoveredKeys.Clear(); packetLabels.Clear(); captionLabels.Clear(); }
        ReturnToSnapshot();
        RefreshHistory();
    }

    /// <summary>
    /// Replaces the subscription. receivedAt is reset so the status shows waiting for the new
    /// source, all keys are cleared, and Update runs at once to show that state.
    /// </summary>
    public void SetSource(SharedFrameSource? source)
    {
        subscription?.Dispose();
        subscription = null;
        this.source = source;
        transcriptionOptions.SetSource(source);
        RestartSubscription();
        receivedAt = 0;
        ClearHistory(clearKeys: true);
        Update();
    }

    /// <summary>
    /// RestartSubscription runs first so transcription is withdrawn while suspended and requested
    /// again on resume. The timer restarts only if the view is loaded.
    /// </summary>
    public void SetDisplaySuspended(bool value)
    {
        suspended = value;
        RestartSubscription();
        if (value) timer.Stop();
        else if (!disposed)
        {
            Update();
            if (IsLoaded) timer.Start();
        }
    }

    /// <summary>
    /// The filter is saved as "All" or an enum name, and the track as "Automatic" or an enum name;
    /// transcription settings are merged into the same dictionary.
    /// </summary>
    public IReadOnlyDictionary<string,string> CaptureSettings()=>new Dictionary<string,string>{["filter"]=filter.SelectedItem.ToString()!,["linkTimecode"]=(linkTimecode.IsChecked==true).ToString(),["timecodeTrack"]=track.SelectedItem.ToString()!,["showEmptyHistory"]=(showEmptyKeyHistory.IsChecked==true).ToString()}.Concat(transcriptionOptions.CaptureSettings()).ToDictionary(entry=>entry.Key,entry=>entry.Value);
    /// <summary>
    /// Missing keys leave controls unchanged. Unparseable or undefined enum text falls back to
    /// "All" or "Automatic", since Enum.TryParse also accepts numbers outside the defined names.
    /// Selection changes fire the controls' own handlers.
    /// </summary>
    public void RestoreSettings(IReadOnlyDictionary<string,string> settings){transcriptionOptions.RestoreSettings(settings);if(settings.TryGetValue("filter",out var f))filter.SelectedItem=Enum.TryParse<VideoAncillaryPacketKind>(f,out var kind)&&Enum.IsDefined(kind)?kind:"All";if(settings.TryGetValue("linkTimecode",out var link)&&bool.TryParse(link,out var enabled))linkTimecode.IsChecked=enabled;if(settings.TryGetValue("timecodeTrack",out var tc))track.SelectedItem=Enum.TryParse<VideoTimecodeSource>(tc,out var source)&&Enum.IsDefined(source)?source:"Automatic";if(settings.TryGetValue("showEmptyHistory",out var empty)&&bool.TryParse(empty,out var show))showEmptyKeyHistory.IsChecked=show;ShowSnapshot();}

    /// <summary>
    /// The subscription is created lazily once per source. Transcription is requested only while
    /// loaded, not suspended, and filtering on All or Caption.
    /// </summary>
    private void RestartSubscription()
    {
        if (disposed || source is null) return;
        subscription ??= source.SubscribeMetadata(false);
        subscription.SetTranscriptionRequested(IsLoaded && !suspended &&
            (filter.SelectedIndex == 0 || filter.SelectedItem is VideoAncillaryPacketKind.Caption));
    }

    /// <summary>
    /// Marks the view disposed first so that Update, RestartSubscription and the timer paths stop
    /// doing work, then releases everything and clears all rows.
    /// </summary>
    public void Dispose()
    {
        disposed = true;
        transcriptionOptions.Dispose();
        source = null;
        timer.Stop();
        subscription?.Dispose();
        subscription = null;
        ClearHistory(clearKeys: true);
    }
    /// <summary>
    /// Adds the capture signal description, all tagged as SourceMetadata, so it shows under that
    /// filter and under All.
    /// </summary>
    private static void AppendSignalFields(List<Field> fields, VideoSignalMetadata signal)
    {
        void Add(string key, string value) => fields.Add(new(key, value, VideoAncillaryPacketKind.SourceMetadata));
        Add("Capture dimensions", $"{signal.Width} × {signal.Height}");
        Add("Capture pixel format", signal.CapturePixelFormat ?? "Not reported");
        Add("Capture cadence", signal.FramesPerSecond > 0 ? signal.FramesPerSecond.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture) + " frames/s" : "Not reported");
        Add("Capture scan", signal.ScanType?.ToString() ?? "Not reported");
        // Three codes map to names; any other code is labelled unknown, and the raw code is
        // appended in hex below whenever one was reported.
        string colorspace = signal.ColorSpaceCode switch
        {
            0x72363031 => "Rec.601",
            0x72373039 => "Rec.709",
            0x32303230 => "Rec.2020",
            null => "Not reported; app interpretation may use a fallback",
            _ => "Unknown device colorspace"
        };
        Add("Reported colorspace", colorspace + (signal.ColorSpaceCode is { } code ? $" (0x{code:X8})" : ""));
        Add("HDR metadata flag", signal.HasHdrMetadata ? "Present" : "Not reported; absence does not establish SDR");
        // EOTF and mastering values are listed only when the HDR flag is set; each missing value
        // inside reads "Not reported".
        if (signal.HasHdrMetadata)
        {
            string eotf = signal.EotfCode switch
            {
                0 => "SDR",
                1 => "Traditional HDR gamma",
                2 => "PQ (SMPTE ST 2084)",
                3 => "HLG",
                null => "Not reported",
                _ => "Unknown/reserved EOTF"
            };
            Add("Reported EOTF", eotf + (signal.EotfCode is { } eotfCode ? $" ({eotfCode})" : ""));
            var hdr = signal.Hdr;
            Add("HDR mastering red x", Format(hdr?.RedX, 0, 1));
            Add("HDR mastering red y", Format(hdr?.RedY, 0, 1));
            Add("HDR mastering green x", Format(hdr?.GreenX, 0, 1));
            Add("HDR mastering green y", Format(hdr?.GreenY, 0, 1));
            Add("HDR mastering blue x", Format(hdr?.BlueX, 0, 1));
            Add("HDR mastering blue y", Format(hdr?.BlueY, 0, 1));
            Add("HDR white point x", Format(hdr?.WhiteX, 0, 1));
            Add("HDR white point y", Format(hdr?.WhiteY, 0, 1));
            // Minimum mastering luminance uses a documented range of 0.0001 to 6.5535 nits; the
            // other luminance values use 1 to 65535.
            Add("HDR mastering minimum", Format(hdr?.MinMasteringLuminance, 0.0001, 6.5535, " nits"));
            Add("HDR mastering maximum", Format(hdr?.MaxMasteringLuminance, 1, 65535, " nits"));
            Add("HDR MaxCLL", Format(hdr?.MaxCll, 1, 65535, " nits"));
            Add("HDR MaxFALL", Format(hdr?.MaxFall, 1, 65535, " nits"));
        }
        if (signal.VancCapture is not null) Add("VANC capture", signal.VancCapture);
        if (signal.HancCapture is not null) Add("HANC capture", signal.HancCapture);
        if (signal.AutomaticInterpretation is { } interpretation)
        {
            Add("Automatic colorspace", $"{interpretation.ColorSpace} · {interpretation.ColorSpaceOrigin}");
            Add("Automatic transfer", $"{interpretation.Transfer} · {interpretation.TransferOrigin}");
            Add("Automatic range", $"{interpretation.Range} · {interpretation.RangeOrigin}");
            Add("Interpretation notes", interpretation.Notes.Length == 0 ? "No metadata conflicts detected; explicit source overrides take precedence" : interpretation.Notes);
        }
    }
    /// <summary>
    /// Formats with the invariant culture. Null gives "Not reported". Zero with a positive minimum
    /// is marked unspecified: a minimum luminance of 0 gives "0 nits (unspecified)". NaN,
    /// infinities and values outside the range are marked: a MaxCLL of 70000 gives "70000 nits
    /// (outside documented range)".
    /// </summary>
    internal static string Format(double? value, double minimum, double maximum, string unit = "")
    {
        if (value is not { } number) return "Not reported";
        string text = number.ToString("G", System.Globalization.CultureInfo.InvariantCulture) + unit;
        if (number == 0 && minimum > 0) return text + " (unspecified)";
        return double.IsFinite(number) && number >= minimum && number <= maximum ? text : text + " (outside documented range)";
    }

    /// <summary>
    /// The string entries "All" and "Automatic" map to ids "all" and "automatic", and enum entries
    /// to their names. The key-history controls and return action have a condition that holds only
    /// while a key is inspected.
    /// </summary>
    IEnumerable<ScopeControl> IScopeControls.GetControls() =>
    [
        ScopeControl.Choice<object>("filter", "Packet filter", filter,
            option => option is string ? "all" : option.ToString()!, option => option.ToString()!),
        ScopeControl.Toggle("link-timecode", "Associate with source timecode", linkTimecode),
        ScopeControl.Choice<object>("timecode-track", "Timecode track", track,
            option => option is string ? "automatic" : option.ToString()!, option => option.ToString()!),
        ScopeControl.Toggle("show-empty-history", "Show empty history rows", showEmptyKeyHistory,
            () => inspectedKey is not null),
        ScopeControl.Toggle("follow-key-history", "Follow latest key history", followKeyHistory,
            () => inspectedKey is not null),
        ScopeControl.Action("clear-history", "Clear history", () => ClearHistory()),
        ScopeControl.Action("follow-latest", "Follow latest", FollowLatest),
        ScopeControl.Action("return-to-snapshot", "Return to snapshot", ReturnToSnapshot,
            () => inspectedKey is not null)
    ];

    /// <summary>
    /// In key history this turns following on, whose Checked handler scrolls to the newest row.
    /// </summary>
    private void FollowLatest() { live = true; selected = history.LastOrDefault(); if (inspectedKey is not null) followKeyHistory.IsChecked = true; RefreshHistory(); }
    /// <summary>
    /// Needs at least two snapshots. With key set, it inspects the first row whose Id starts with
    /// "Tally" and, when the grid has more than 55 items, scrolls to offset 35. Otherwise it leaves
    /// live mode and selects the middle snapshot.
    /// </summary>
    internal void InspectDocumentationHistory(bool key)
    {
        if (history.Count < 2) throw new InvalidOperationException("Ancillary fixture did not build history.");
        if (key) { var row=discoveredRows.First(item=>item.Id.StartsWith("Tally",System.StringComparison.Ordinal)); InspectKey(row); if(table.Items.Count>55){table.UpdateLayout();FindHistoryScroller(table)?.ScrollToVerticalOffset(35);table.UpdateLayout();} }
        else { selected = history[history.Count / 2]; live = false; RefreshHistory(); }
    }
}
