/*
 * Builds a WPF dialog for an ATEM switcher that connects through an AtemConfigurationConnection,
 * lists the switcher's inputs with program and preview tally, summarizes M/E and AUX routes, and
 * saves startup defaults. The connection's Changed event may fire often, so each burst is folded
 * into one background-priority dispatcher call to Refresh. Refresh reads the connection's current
 * state snapshot, sets button and status state, and updates the bound row collection in place
 * unless the input IDs changed. Startup settings pass through AtemStartupSettings.Normalize before
 * the caller's saveDefaults callback gets them.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using BroadcastMonitor.Core.Switching;

namespace BroadcastMonitor.App;

internal sealed class AtemConfigurationWindow : Window
{
    private readonly AtemConfigurationConnection connection;
    private readonly ObservableCollection<AtemInputDisplayRow> rows = [];
    internal readonly TextBox Address = new() { MinWidth = 180, Name = "AtemAddress" };
    internal readonly Button Connect = new() { Content = "Connect", MinWidth = 90, IsDefault = true }, Disconnect = new() { Content = "Disconnect", MinWidth = 90, Margin = new Thickness(8, 0, 0, 0) }, SaveDefaults = new() { Content = "Save as Startup Defaults", MinWidth = 180 };
    internal readonly CheckBox ConnectOnStartup = new() { Content = "Connect on startup", VerticalAlignment = System.Windows.VerticalAlignment.Center, Margin = new Thickness(0, 0, 16, 0) };
    internal readonly TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 6) }, Counts = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10), FontWeight = FontWeights.SemiBold }, Routes = new() { TextWrapping = TextWrapping.Wrap }, DefaultsStatus = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 6) };
    internal readonly DataGrid Inputs = new() { IsReadOnly = true, AutoGenerateColumns = false, CanUserAddRows = false, CanUserDeleteRows = false, RowHeaderWidth = 0, MinRowHeight = 30, EnableRowVirtualization = true, SelectionMode = DataGridSelectionMode.Single };
    private readonly TextBlock empty = new() { Text = "Connect to load the switcher's inputs and names.", HorizontalAlignment = System.Windows.HorizontalAlignment.Center, VerticalAlignment = System.Windows.VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap, Margin = new Thickness(24) };
    /// <summary>
    /// Set once the window has closed, so that late async completions and queued refreshes stop
    /// touching the controls.
    /// </summary>
    private bool closed;
    /// <summary>
    /// Acts as a 0/1 flag, changed only through Interlocked, that marks a dispatcher refresh as
    /// already queued.
    /// </summary>
    private int refreshQueued;
    /// <summary>
    /// The last snapshot drawn into the grid; Refresh compares it with == to skip row work when
    /// nothing changed.
    /// </summary>
    private SwitcherState? rendered;
    /// <summary>
    /// If saveDefaults is null, saving reports that startup settings are unavailable; defaults only
    /// pre-fill the checkbox and, as a fallback, the address.
    /// </summary>
    internal AtemConfigurationWindow(AtemConfigurationConnection connection, AtemStartupSettings? defaults = null, Action<AtemStartupSettings>? saveDefaults = null)
    {
        this.connection = connection; Title = "ATEM Configuration"; Width = 1040; Height = 740; MinWidth = 720; MinHeight = 640; WindowStartupLocation = WindowStartupLocation.CenterOwner; ShowInTaskbar = false;
        SetResourceReference(StyleProperty, typeof(Window)); SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        Grid root = new() { Margin = new Thickness(20) };
        // Eight rows, and only row 5 (the inputs grid) is star-sized, so it takes the space left
        // over and the other sections keep their natural height.
        foreach (GridLength height in new[] { GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, GridLength.Auto, new(1, GridUnitType.Star), GridLength.Auto, GridLength.Auto }) root.RowDefinitions.Add(new RowDefinition { Height = height });
        Add(new TextBlock { Text = "ATEM Configuration", FontSize = 26, FontWeight = FontWeights.SemiBold }, 0);
        Add(new TextBlock { Text = "Connect to inspect inputs, names and live tally. Red = program · Green = preview · Both tallies are labeled.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 14) }, 1);
        StackPanel connection_buttons = new() { Orientation = Orientation.Horizontal, Children = { Connect, Disconnect } };
        Grid address_row = ConfigurationLayout.Beside(Address, connection_buttons); StackPanel connection_settings = new(); ConfigurationLayout.Field(connection_settings, "Switcher address", address_row); Add(connection_settings, 2); AutomationProperties.SetName(Address, "ATEM switcher IP address or host name");
        Address.ToolTip = "IP address or host name; install Blackmagic ATEM Switchers software on this computer."; Add(Status, 3); Add(Counts, 4);
        Inputs.SetResourceReference(Control.BackgroundProperty, "PanelBrush"); Inputs.SetResourceReference(Control.ForegroundProperty, "TextBrush"); Inputs.SetResourceReference(Control.BorderBrushProperty, "BorderBrush"); Inputs.HorizontalGridLinesBrush = System.Windows.Media.Brushes.Transparent; Inputs.VerticalGridLinesBrush = System.Windows.Media.Brushes.Transparent;
        Inputs.ColumnHeaderStyle = new Style(typeof(System.Windows.Controls.Primitives.DataGridColumnHeader), null) { Setters = { new Setter(BackgroundProperty, new DynamicResourceExtension("ControlBrush")), new Setter(ForegroundProperty, new DynamicResourceExtension("TextBrush")), new Setter(PaddingProperty, new Thickness(8)) } };
        Style row_style = new(typeof(DataGridRow), null) { Setters = { new Setter(BackgroundProperty, new DynamicResourceExtension("PanelBrush")), new Setter(ForegroundProperty, new DynamicResourceExtension("TextBrush")) } };
        // Each call adds a DataTrigger on a boolean of the row's Value, painting the whole row
        // with a fixed color and white text when that boolean is true.
        ProgramRow(row_style, "ProgramActive", "#802929"); ProgramRow(row_style, "PreviewOnly", "#165B36"); Inputs.RowStyle = row_style;
        // Cells stay transparent and bind their Foreground to the parent row's, so the row
        // triggers' colors reach the text; the white border appears only on the cell with keyboard
        // focus.
        Style cell = new(typeof(DataGridCell), null) { Setters = { new Setter(BackgroundProperty, Brushes.Transparent), new Setter(ForegroundProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(DataGridRow), 1) }), new Setter(PaddingProperty, new Thickness(7, 5, 7, 5)), new Setter(BorderThicknessProperty, new Thickness(0)) },
            Triggers = { new Trigger { Property = IsKeyboardFocusedProperty, Value = true, Setters = { new Setter(BorderThicknessProperty, new Thickness(1)), new Setter(BorderBrushProperty, Brushes.White) } } } };
        Inputs.CellStyle = cell; Inputs.ItemsSource = rows;
        Column("ID", "Id", 75); Column("Short name", "ShortName", 95); Column("Long name", "LongName", new DataGridLength(1, DataGridLengthUnitType.Star)); Column("Type", "Type", 145); Column("Connector", "Connector", 100); Column("Tally", "Tally", 180);
        // The empty placeholder shares the grid cell with the DataGrid and covers it; Refresh
        // shows it only while there are no rows.
        AutomationProperties.SetName(Inputs, "ATEM inputs and live program preview tally"); Add(new Grid { Children = { Inputs, empty } }, 5);
        Add(new ScrollViewer { Content = Routes, MaxHeight = 105, VerticalScrollBarVisibility = ScrollBarVisibility.Auto, Margin = new Thickness(0, 10, 0, 6) }, 6);
        StackPanel actions = new(); ConnectOnStartup.IsChecked = defaults?.ConnectOnStartup == true;
        actions.Children.Add(new StackPanel { Orientation = Orientation.Horizontal, Children = { ConnectOnStartup, SaveDefaults } });
        actions.Children.Add(DefaultsStatus);
        SaveDefaults.Click += (_, _) => {
            // Every failure, whether the edition check, a missing callback or a Normalize
            // ArgumentException, ends in DefaultsStatus rather than escaping the click handler.
            try { if (!connection.Allowed) throw new InvalidOperationException("ATEM configuration requires Professional edition."); if (saveDefaults is null) throw new InvalidOperationException("Startup settings are unavailable."); AtemStartupSettings settings = new AtemStartupSettings(Address.Text, ConnectOnStartup.IsChecked == true).Normalize(); saveDefaults(settings); DefaultsStatus.Text = settings.ConnectOnStartup ? "Startup defaults saved. The app will connect on next startup." : "Startup defaults saved. Automatic connection is off."; }
            catch (Exception e) { DefaultsStatus.Text = "Could not save startup defaults: " + e.Message; }
        };
        actions.Children.Add(new TextBlock { Text = "AUX and M/E counts describe switcher routes, not physical output connectors. This screen does not capture video or change switcher routing.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 5, 0, 8) });
        Button close = new() { Content = "Close", MinWidth = 90, HorizontalAlignment = System.Windows.HorizontalAlignment.Right }; close.Click += (_, _) => Close(); actions.Children.Add(close);
        Add(actions, 7);
        // The address shown prefers the live connection's switcher address, then the saved
        // default, then an empty string.
        Content = root; DialogHelp.Install(this, "AtemConfiguration"); Address.Text = !string.IsNullOrWhiteSpace(connection.State.Switcher.Address) ? connection.State.Switcher.Address : defaults?.Address ?? ""; Connect.Click += async (_, _) => { try { await connection.ConnectAsync(Address.Text); } catch (Exception e) { Status.Text = e.Message; } };
        // The closed check matters because DisconnectAsync can finish after the window has closed.
        Disconnect.Click += async (_, _) => { try { await connection.DisconnectAsync(); } catch (Exception e) { if (!closed) Status.Text = e.Message; } }; connection.Changed += ConnectionChanged;
        // Unsubscribing on close stops the connection from holding and calling into a dead window.
        Closed += (_, _) => { closed = true; connection.Changed -= ConnectionChanged; }; PreviewKeyDown += (_, e) => { if (e.Key == System.Windows.Input.Key.Escape) { Close(); e.Handled = true; } };
        // The first render happens here, so the current state appears before any Changed event.
        Refresh();
        void Add(UIElement element, int row) { Grid.SetRow(element, row); root.Children.Add(element); }
    }
    /// <summary>
    /// May run on any thread. Exchange returns the old flag, so if three events arrive before the
    /// dispatcher runs, only the first queues work and a single Refresh covers all three. The flag
    /// is cleared before Refresh runs, so a change raised during that refresh queues another one.
    /// </summary>
    private void ConnectionChanged(object? sender, EventArgs e)
    {
        if (Interlocked.Exchange(ref refreshQueued, 1) != 0 || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished) return;
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () => { Interlocked.Exchange(ref refreshQueued, 0); if (!closed) Refresh(); });
    }
    internal void Refresh()
    {
        // The grid shows tallies as live only when the edition allows it and the switcher reports
        // a connection.
        AtemConfigurationState state = connection.State; SwitcherState snapshot = state.Switcher; bool allowed = connection.Allowed; bool live = allowed && snapshot.Connected;
        // Disconnect ignores the edition check, so a connection or a connect in progress can still
        // be stopped.
        SaveDefaults.IsEnabled = allowed; ConnectOnStartup.IsEnabled = allowed; Status.Text = allowed ? state.Message : "ATEM configuration requires Professional edition."; Connect.IsEnabled = allowed && !state.Connecting && !snapshot.Connected; Disconnect.IsEnabled = state.Connecting || snapshot.Connected; Address.IsEnabled = allowed && !state.Connecting && !snapshot.Connected;
        // Buttons and status above are refreshed every time; the grid and text below are redone
        // only for a new snapshot or a change in permission.
        if (rendered == snapshot && Inputs.IsEnabled == allowed) return;
        rendered = snapshot; Inputs.IsEnabled = allowed;
        AtemInputRow[] inputRows = allowed ? snapshot.Inputs.Select(input => AtemInputRow.From(input, live)).ToArray() : [];
        // When the ID sequence differs, the rows are rebuilt and selection is restored by Id,
        // falling back to none. When it matches, each row is updated in place, which keeps
        // selection and scroll position.
        if (!rows.Select(row => row.Value.Id).SequenceEqual(inputRows.Select(row => row.Id)))
        {
            long? selected = (Inputs.SelectedItem as AtemInputDisplayRow)?.Value.Id; rows.Clear(); foreach (AtemInputRow row in inputRows) rows.Add(new AtemInputDisplayRow(row));
            Inputs.SelectedItem = rows.FirstOrDefault(row => row.Value.Id == selected);
        }
        else for (int i = 0; i < inputRows.Length; i++) rows[i].Update(inputRows[i]);
        empty.Visibility = rows.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // For example, a disconnected snapshot with 20 external inputs reads "Last known · 20
        // external inputs · …"; a SourceCount of zero shows "Inventory not loaded".
        Counts.Text = snapshot.SourceCount == 0 || !allowed ? "Inventory not loaded" : $"{(live ? "" : "Last known · ")}{snapshot.ExternalInputCount} external inputs · {snapshot.SourceCount} total sources/destinations · {snapshot.AuxOutputCount} AUX routes · {snapshot.MixEffectCount} M/Es";
        // M/E indexes are zero-based and shown plus one, so index 0 reads "M/E 1"; AUX lines
        // resolve the AUX's own ID through the same Name lookup.
        Routes.Text = !allowed ? "" : string.Join("\n", snapshot.MixEffects.Select(me => $"M/E {me.Index + 1}: Program {Name(snapshot, me.ProgramSourceId)} · Preview {Name(snapshot, me.PreviewSourceId)}").Concat(snapshot.AuxOutputs.Select(aux => $"AUX {Name(snapshot, aux.Id)}: {Name(snapshot, aux.SourceId)}")));
    }
    /// <summary>
    /// Convenience overload that turns a number into a fixed pixel width.
    /// </summary>
    private void Column(string title, string property, double width) => Column(title, property, new DataGridLength(width, DataGridLengthUnitType.Pixel));
    /// <summary>
    /// Bindings target "Value.X" because each grid item is a display row wrapping the actual input
    /// row in Value.
    /// </summary>
    private void Column(string title, string property, DataGridLength width) => Inputs.Columns.Add(new DataGridTextColumn { Header = title, Binding = new Binding($"Value.{property}"), Width = width });
    /// <summary>
    /// The color string is parsed by ColorConverter, such as "#802929" for program rows.
    /// </summary>
    private static void ProgramRow(Style rowStyle, string property, string color) => rowStyle.Triggers.Add(new DataTrigger { Binding = new Binding($"Value.{property}"), Value = true, Setters = { new Setter(BackgroundProperty, new SolidColorBrush((Color)ColorConverter.ConvertFromString(color))), new Setter(ForegroundProperty, Brushes.White) } });
    /// <summary>
    /// For example, id 3 with LongName "Camera 3" gives "Camera 3 [3]"; an unknown id, or one with
    /// a null LongName, gives just "3".
    /// </summary>
    private string Name(SwitcherState state, long id) => state.Inputs.FirstOrDefault(input => input.Id == id)?.LongName is { } name ? $"{name} [{id}]" : id.ToString();
}
/// <summary>
/// Holds the address and auto-connect choice handed to the saveDefaults callback.
/// </summary>
internal sealed record AtemStartupSettings(string Address = "", bool ConnectOnStartup = false)
{
    internal AtemStartupSettings Normalize()
    {
        // A null Address becomes an empty string, and surrounding whitespace is trimmed before the
        // checks.
        string address = Address?.Trim() ?? "";
        // This rejects values over 255 characters, any inner whitespace, and any '/', such as a
        // URL. A colon passes only when the whole string parses as an IP address, so an IPv6
        // literal like "fe80::1" is accepted while "host:9910" is not.
        if (address.Length > 255 || address.Any(char.IsWhiteSpace) || address.Contains('/') || (address.Contains(':') && !System.Net.IPAddress.TryParse(address, out _))) throw new ArgumentException("Enter an IP address or host name, without a URL or port.");
        // An empty address is valid only while automatic connection is off.
        if (ConnectOnStartup && address.Length == 0) throw new ArgumentException("Enter a switcher address to connect on startup.");
        // The with expression returns a copy holding the trimmed address and the unchanged
        // ConnectOnStartup.
        return this with { Address = address };
    }
}
