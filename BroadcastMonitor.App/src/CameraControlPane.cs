/*
 * Shows a bordered pane that reads a camera's parameters through ICameraControl and builds one
 * grid row per parameter: a text box for ranged values or a drop-down for choice lists, with step
 * buttons and an optional sync button. Loaded starts a lifetime token, two dispatcher timers and
 * an optional change subscription, and Unloaded or closing the host window tears all of them down.
 * Each edit goes through a per-row apply routine that writes the value, can pass it on through the
 * synchronize delegate, and then re-reads every parameter. A shared busy flag keeps reads and
 * writes from overlapping, and rows and the refresh button are disabled while one runs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App
{
    /// <summary>Camera controls with one compact row per advertised parameter.</summary>
    internal sealed class CameraControlPane : UserControl
    {
        /// <summary>Compact ComboBox template with a small drop-down arrow; dims when disabled.</summary>
        private static readonly ControlTemplate CompactComboTemplate = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="ComboBox">
  <Grid>
	<ToggleButton Focusable="False" Margin="0" Padding="0" MinWidth="0" MinHeight="0" IsChecked="{Binding IsDropDownOpen, RelativeSource={RelativeSource TemplatedParent}, Mode=TwoWay}" ClickMode="Press">
	  <ToggleButton.Template>
		<ControlTemplate TargetType="ToggleButton">
		  <Border Background="{DynamicResource ControlBrush}" BorderBrush="{DynamicResource BorderBrush}" BorderThickness="1" CornerRadius="2">
			<Path Data="M0,0 L3,3 L6,0" Stroke="{Binding Foreground, RelativeSource={RelativeSource TemplatedParent}}" StrokeThickness="1" HorizontalAlignment="Right" VerticalAlignment="Center" Margin="0,0,4,0" />
		  </Border>
		</ControlTemplate>
	  </ToggleButton.Template>
	</ToggleButton>
	<ContentPresenter IsHitTestVisible="False" Content="{TemplateBinding SelectionBoxItem}" ContentTemplate="{TemplateBinding SelectionBoxItemTemplate}" Margin="3,0,14,0" VerticalAlignment="Center" />
	<Popup Name="PART_Popup" Placement="Bottom" IsOpen="{TemplateBinding IsDropDownOpen}" AllowsTransparency="True" Focusable="False">
	  <Border Background="{DynamicResource PanelBrush}" BorderBrush="{DynamicResource BorderBrush}" BorderThickness="1" MaxHeight="{TemplateBinding MaxDropDownHeight}">
		<ScrollViewer CanContentScroll="True"><ItemsPresenter KeyboardNavigation.DirectionalNavigation="Contained" /></ScrollViewer>
	  </Border>
	</Popup>
  </Grid>
  <ControlTemplate.Triggers><Trigger Property="IsEnabled" Value="False"><Setter Property="Opacity" Value="0.4" /></Trigger></ControlTemplate.Triggers>
</ControlTemplate>
""");

        private readonly ICameraControl camera;
        /// <summary>
        /// Takes a parameter id, its value and a token and returns one result per other camera.
        /// When null, each row's sync button is collapsed, so ApplyAsync(true) cannot be reached.
        /// </summary>
        private readonly Func<string, ulong, CancellationToken, Task<IReadOnlyList<CameraControlResult>>>? synchronize;
        /// <summary>
        /// Holds one Grid per parameter. RefreshAsync clears and refills it, and IsEditing and the
        /// Tab handler search its Grid children.
        /// </summary>
        private readonly WrapPanel rows = new WrapPanel();
        /// <summary>
        /// Child order matters: refresh and indicator are docked right, and the title TextBlock is
        /// added last so it fills the remaining width.
        /// </summary>
        private readonly DockPanel header = new DockPanel { Height = 18 };
        private ButtonBase? whiteBalanceButton;
        private readonly Button refresh;
        /// <summary>
        /// Re-reads every two seconds while visible and not being edited, picking up changes made
        /// outside this pane.
        /// </summary>
        private readonly DispatcherTimer poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        /// <summary>
        /// Polls the pendingChange flag every 150 ms, so a burst of change notifications turns into
        /// a single refresh.
        /// </summary>
        private readonly DispatcherTimer changes = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(150) };
        private readonly TextBlock indicator = new TextBlock { FontSize = 11, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 0, 0), Visibility = Visibility.Collapsed }; // hidden none, dot normal, ! trouble
        /// <summary>
        /// Set to 1 by CameraParametersChanged and exchanged back to 0 by the changes timer when it
        /// acts. It is only touched through Interlocked.Exchange.
        /// </summary>
        private int pendingChange;
        /// <summary>
        /// Non-null only between Loaded and StopListening. Its token goes to every camera call, and
        /// a null value makes RefreshAsync, ApplyAsync and Step return early.
        /// </summary>
        private CancellationTokenSource? lifetime;
        /// <summary>
        /// Kept so that the Closed handler is removed from the same window it was added to.
        /// </summary>
        private Window? cameraWindow;
        /// <summary>
        /// True while a read or write is in flight. Every entry point checks it and returns early,
        /// so operations started here don't overlap.
        /// </summary>
        private bool busy;

        /// <summary>
        /// Builds the header and the empty rows panel. No camera I/O happens until Loaded.
        /// </summary>
        public CameraControlPane(ICameraControl camera, Func<string, ulong, CancellationToken, Task<IReadOnlyList<CameraControlResult>>>? synchronize = null, string? cameraName = null)
        {
            ArgumentNullException.ThrowIfNull(camera);
            this.camera = camera;
            this.synchronize = synchronize;
            MinWidth = 120;
            StackPanel content = new StackPanel();
            refresh = IconButton("M2,6 A4,4 0 1 1 6,10 M2,2 V6 H6", "Refresh camera controls");
            DockPanel.SetDock(refresh, Dock.Right);
            header.Children.Add(refresh);
            // Because right-docked children stack from the right edge inward, the indicator sits
            // just left of the refresh button.
            DockPanel.SetDock(indicator, Dock.Right);
            header.Children.Add(indicator);
            header.Children.Add(new TextBlock { Text = "Camera", FontSize = 10, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, ToolTip = cameraName ?? "Camera controls" });
            content.Children.Add(header);
            content.Children.Add(rows);
            Border group = new Border { Child = content, Padding = new Thickness(3), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(3) };
            group.SetResourceReference(Border.BorderBrushProperty, "BorderBrush");
            Content = group;
            ToolTip = cameraName;
            refresh.Click += async (_, _) => await RefreshAsync();
            poll.Tick += async (_, _) =>
            {
                // Skipping while a text box has focus or a drop-down is open stops a refresh from
                // replacing the rows under the user's edit.
                if (!IsEditing && IsVisible)
                    await RefreshAsync();
            };
            changes.Tick += async (_, _) =>
            {
                // Busy, editing and visibility are checked before the exchange. A notification
                // that arrives during an operation or an edit therefore stays flagged and is
                // handled on a later tick.
                if (!busy && !IsEditing && IsVisible && Interlocked.Exchange(ref pendingChange, 0) != 0)
                    await RefreshAsync();
            };
            Loaded += async (_, _) =>
            {
                // Loaded can fire again when the control is re-added to the tree. This check runs
                // setup once per active period, and StopListening nulls lifetime so that a later
                // Loaded starts afresh.
                if (lifetime is not null) return;
                lifetime = new CancellationTokenSource();
                cameraWindow = Window.GetWindow(this);
                if (cameraWindow is not null) cameraWindow.Closed += CameraWindowClosed;
                if (camera is ICameraControlNotifications notifications) notifications.ParametersChanged += CameraParametersChanged;
                poll.Start();
                changes.Start();
                // The first read populates the rows; until it completes the pane has no parameter
                // rows.
                await RefreshAsync();
            };
            Unloaded += (_, _) => StopListening();
        }

        /// <summary>
        /// Replaces any earlier white-balance button in the header. Passing null only removes the
        /// current one.
        /// </summary>
        internal void SetWhiteBalanceButton(ButtonBase button)
        {
            if (whiteBalanceButton is not null) header.Children.Remove(whiteBalanceButton);
            whiteBalanceButton = button;
            if (button is null) return;
            button.Height = 18;
            button.MinWidth = 46;
            button.Margin = new Thickness(3, 0, 3, 0);
            button.Padding = new Thickness(4, 0, 4, 0);
            button.FontSize = 10;
            ToolTipService.SetShowOnDisabled(button, true);
            DockPanel.SetDock(button, Dock.Right);
            // Inserting before the last child keeps the title TextBlock last so it still fills.
            // With right docking the button lands just left of the indicator.
            header.Children.Insert(header.Children.Count - 1, button);
        }

        private void CameraWindowClosed(object? sender, EventArgs e) => StopListening();

        /// <summary>Cancels in-flight camera I/O and retires the subscription before the object leaves the tree or window closes.</summary>
        private void StopListening()
        {
            // Runs from both Unloaded and the window's Closed event. A second call finds
            // cameraWindow and lifetime already null and does nothing more.
            if (cameraWindow is not null) cameraWindow.Closed -= CameraWindowClosed;
            cameraWindow = null;
            if (lifetime is null) return;
            if (camera is ICameraControlNotifications notifications) notifications.ParametersChanged -= CameraParametersChanged;
            poll.Stop();
            changes.Stop();
            // Clearing the flag keeps a notification from before the stop from triggering a
            // refresh after a later Loaded.
            Interlocked.Exchange(ref pendingChange, 0);
            // The field is nulled before Cancel. Code resumed after the cancellation therefore
            // finds the pane inactive: refresh stays disabled, and RefreshAsync and ApplyAsync
            // return early.
            CancellationTokenSource expired = lifetime;
            lifetime = null;
            expired.Cancel();
            expired.Dispose();
            rows.IsEnabled = false;
        }

        private void CameraParametersChanged() => Interlocked.Exchange(ref pendingChange, 1);
        /// <summary>
        /// The pane counts as being edited when keyboard focus is on a TextBox inside this pane, or
        /// when any row's drop-down is open.
        /// </summary>
        private bool IsEditing => (Keyboard.FocusedElement is TextBox && IsKeyboardFocusWithin) || rows.Children.OfType<Grid>().SelectMany(row => row.Children.OfType<ComboBox>()).Any(choice => choice.IsDropDownOpen);
        internal bool HasParameters => rows.Children.Count > 0;

        /// <summary>
        /// Changing orientation re-applies the label-column width and margins to existing rows,
        /// because rows only pick them up when they are built.
        /// </summary>
        public Orientation Orientation { get => rows.Orientation; set { rows.Orientation = value; foreach (Grid row in rows.Children.OfType<Grid>()) ConfigureRowLayout(row); } }

        /// <summary>
        /// Fixed pixel width of the editor column for each known parameter id. Any other id gets
        /// 64.
        /// </summary>
        private static double EditorWidth(string id) => id switch
        {
            "white-balance" => 96,
            "temperature" or "preset-temperature" => 66,
            "tint" => 36,
            "iris" => 52,
            "iso" => 54,
            "gain" => 48,
            "shutter-speed" => 64,
            "shutter-angle" => 62,
            _ => 64
        };

        private Button IconButton(string geometry, string tooltip)
        {
            // The binding replaces the initial Stroke, so the glyph follows the enclosing button's
            // Foreground, for example when the button is disabled or the theme changes.
            Button button = new Button { Width = 18, Height = 20, MinWidth = 0, MinHeight = 0, Padding = new Thickness(3), Margin = new Thickness(1, 0, 0, 0), ToolTip = tooltip, Content = new Path { Width = 10, Height = 10, Stretch = Stretch.Uniform, Data = Geometry.Parse(geometry), StrokeThickness = 1.3, Stroke = Foreground } };
            ((Path)button.Content).SetBinding(Shape.StrokeProperty, new Binding("Foreground") { RelativeSource = new RelativeSource(RelativeSourceMode.FindAncestor, typeof(Button), 1) });
            AutomationProperties.SetName(button, tooltip);
            return button;
        }

        private static Button StepButton(string glyph, string tooltip)
        {
            Button button = new Button { Content = glyph, Width = 14, Height = 22, MinWidth = 0, MinHeight = 0, FontSize = 10, Padding = new Thickness(0), Margin = new Thickness(0), ToolTip = tooltip };
            AutomationProperties.SetName(button, tooltip);
            return button;
        }

        /// <summary>
        /// The glyph shows only the state. The full message goes to both the tooltip and the
        /// automation name, so assistive tools read the same text.
        /// </summary>
        private void Report(string message, bool failed) { indicator.Text = failed ? "!" : "•"; indicator.Visibility = Visibility.Visible; indicator.ToolTip = message; AutomationProperties.SetName(indicator, message); }

        /// <summary>
        /// Reads all parameters and rebuilds every row from scratch, dropping existing editors
        /// together with their handlers and closures.
        /// </summary>
        internal async Task RefreshAsync()
        {
            if (busy || lifetime is null) return;
            busy = true; refresh.IsEnabled = rows.IsEnabled = false;
            CancellationToken token = lifetime.Token;
            try
            {
                IReadOnlyList<CameraParameter> parameters = await camera.ReadParametersAsync(token);
                // A cancellation that the camera call did not raise as an exception still stops
                // the rebuild here.
                if (token.IsCancellationRequested) return;
                rows.Children.Clear();
                foreach (CameraParameter parameter in parameters) AddRow(parameter);
                // An empty list is reported as trouble, and the cleared panel is left empty. A
                // successful read does not reset the indicator, so the last report stays visible.
                if (parameters.Count == 0) Report("No camera controls available in the current mode.", true);
                rows.IsEnabled = true;
            }
            catch (OperationCanceledException) when (token.IsCancellationRequested) { }
            catch (Exception exception) { if (!token.IsCancellationRequested) Report("Camera controls unavailable: " + exception.Message, true); }
            finally { busy = false; refresh.IsEnabled = lifetime is not null; }
        }

        /// <summary>Short labels for well-known parameter ids.</summary>
        private static string ShortLabel(string id, string fallback) => id switch
        {
            "white-balance" => "WB",
            "temperature" => "K",
            "preset-temperature" => "Pre K",
            "tint" => "Tint",
            "iris" => "Iris",
            "iso" => "ISO",
            "gain" => "Gain",
            "shutter-speed" => "Time",
            "shutter-angle" => "Angle",
            _ => fallback
        };
        /// <summary>
        /// Needs column 0 to exist. In vertical layout the label column is fixed at 30 so editors
        /// line up across rows; in horizontal layout it sizes to the label, and each row gets a
        /// 12-pixel right gap.
        /// </summary>
        private void ConfigureRowLayout(Grid row)
        {
            bool vertical = Orientation == Orientation.Vertical;
            row.ColumnDefinitions[0].Width = vertical ? new GridLength(30) : GridLength.Auto;
            row.Margin = vertical ? new Thickness(0, 1, 0, 1) : new Thickness(0, 1, 12, 0);
        }

        /// <summary>
        /// Columns are 0 label, 1 decrease, 2 editor, 3 increase and 4 sync. Read-only rows use
        /// only a label and a value column.
        /// </summary>
        private void AddRow(CameraParameter parameter)
        {
            Grid row = new Grid { Height = 24, HorizontalAlignment = HorizontalAlignment.Left, ToolTip = parameter.Label + ": " + parameter.DisplayValue };
            // ConfigureRowLayout reads ColumnDefinitions[0], so it has to follow the first
            // definition.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); ConfigureRowLayout(row);
            row.Children.Add(new TextBlock { Text = ShortLabel(parameter.Id, parameter.Label), FontSize = 10, Margin = new Thickness(0, 0, 4, 0), VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
            rows.Children.Add(row);
            if (!parameter.Writable)
            {
                // Read-only parameters show their value without editing controls.
                row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                TextBlock value = new TextBlock { Text = parameter.DisplayValue, FontSize = 11, VerticalAlignment = VerticalAlignment.Center, ToolTip = "Read-only in the current camera mode" };
                Grid.SetColumn(value, 1); row.Children.Add(value);
                return;
            }
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(EditorWidth(parameter.Id)) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(14) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Raised around step so that the SelectionChanged handler does not apply the value a
            // second time. Step then applies it once.
            bool stepping = false;
            // Returns the editor's value in camera units, or throws ArgumentException with a
            // message shown directly in the indicator.
            Func<ulong>? read = null;
            Action<int>? step = null;
            Control? editor;
            if (parameter.IsRange)
            {
                TextBox number = new TextBox { Text = parameter.Number.ToString(CultureInfo.InvariantCulture), ToolTip = $"{parameter.Label}: {parameter.Minimum} to {parameter.Maximum}, step {parameter.Step}, in camera units. Tab or Enter to apply." };
                number.SetResourceReference(Control.BackgroundProperty, "ControlBrush");
                number.SetResourceReference(Control.ForegroundProperty, "TextBrush");
                number.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush");
                number.SetResourceReference(Control.BorderBrushProperty, "BorderBrush");
                editor = number;
                read = () =>
                {
                    // Example with Minimum 100, Maximum 1000 and Step 50: "250" passes because
                    // (250-100)%50 is 0, "260" fails with remainder 10, and "1050" fails as above
                    // Maximum.
                    if (!long.TryParse(number.Text, NumberStyles.Integer, CultureInfo.InvariantCulture, out long value) || value < parameter.Minimum || value > parameter.Maximum || (value - parameter.Minimum) % parameter.Step != 0)
                        throw new ArgumentException($"Enter {parameter.Minimum}–{parameter.Maximum} in steps of {parameter.Step} (camera units).");
                    return (ulong)value;
                };
                step = direction =>
                {
                    long current = (long)read(); // read throws on nonnumeric / off-grid text before stepping
                    // With Step 50 and Maximum 1000, increase from 950 gives 1000, and increase
                    // from 1000 gives Math.Min(1000, 1050) = 1000.
                    long next = direction < 0 ? Math.Max(parameter.Minimum, current - parameter.Step) : Math.Min(parameter.Maximum, current + parameter.Step);
                    number.Text = next.ToString(CultureInfo.InvariantCulture);
                };
                // If the text still equals the last read value, Tab moves focus normally. Invalid
                // text keeps focus in the box and is reported. A changed valid value is applied
                // first, and focus moves only after the refresh has rebuilt the rows.
                number.PreviewKeyDown += async (_, event_) =>
                {
                    if (event_.Key != Key.Tab) return;
                    try { if ((long)read() == parameter.Number) return; }
                    catch (Exception exception)
                    {
                        event_.Handled = true;
                        Report(exception.Message, true);
                        return;
                    }
                    event_.Handled = true;
                    // The direction is taken before the await, while the Shift state still belongs
                    // to this key press.
                    FocusNavigationDirection direction = (Keyboard.Modifiers & ModifierKeys.Shift) == 0 ? FocusNavigationDirection.Next : FocusNavigationDirection.Previous;
                    if (await ApplyAsync(false))
                    {
                        // The refresh inside ApplyAsync replaced this row, so number is no longer
                        // in the tree. The new text box is found by its automation name, which is
                        // the parameter label, then focused and moved on in the captured
                        // direction.
                        await Dispatcher.InvokeAsync(() =>
                        {
                            if (lifetime is null) return;
                            TextBox? next = rows.Children.OfType<Grid>().SelectMany(group => group.Children.OfType<TextBox>()).FirstOrDefault(field => AutomationProperties.GetName(field) == parameter.Label);
                            next?.Focus();
                            next?.MoveFocus(new TraversalRequest(direction));
                        }, DispatcherPriority.Input);
                    }
                    else if (number.IsLoaded) number.Focus();
                };
                // Unlike Tab, Enter applies even when the value has not changed.
                number.KeyDown += async (_, event_) =>
                {
                    if (event_.Key != Key.Enter) return;
                    event_.Handled = true;
                    await ApplyAsync(false);
                };
            }
            else
            {
                ComboBox choices = new ComboBox { Template = CompactComboTemplate, ItemsSource = parameter.Choices, DisplayMemberPath = nameof(CameraParameterChoice.Label), SelectedValuePath = nameof(CameraParameterChoice.Value), SelectedValue = parameter.Value };
                editor = choices;
                read = () => choices.SelectedValue is ulong value ? value : throw new ArgumentException("Select a camera value.");
                step = direction =>
                {
                    int index = choices.SelectedIndex;
                    if (index < 0) throw new ArgumentException("Select a camera value first.");
                    // The index is clamped to the list. With five choices, increase at index 4
                    // stays at 4. Setting SelectedIndex raises SelectionChanged, which the
                    // stepping flag mutes.
                    choices.SelectedIndex = Math.Clamp(index + direction, 0, parameter.Choices.Count - 1);
                };
                // IsLoaded filters out the selection set while the ComboBox is built. Comparing
                // with parameter.Value skips a selection that equals the last read value.
                choices.SelectionChanged += async (_, _) => { if (!stepping && choices.IsLoaded && choices.SelectedValue is ulong selected && selected != parameter.Value) await ApplyAsync(false); };
            }
            editor.MinWidth = 0; editor.MinHeight = 0; editor.Height = 22; editor.FontSize = 11; editor.Padding = new Thickness(2, 0, 2, 0); editor.Margin = new Thickness(0);
            // The Tab handler uses this name to find the rebuilt editor after a refresh.
            AutomationProperties.SetName(editor, parameter.Label);
            Grid.SetColumn(editor, 2); row.Children.Add(editor);
            Button decrease = StepButton("−", "Decrease " + parameter.Label), increase = StepButton("+", "Increase " + parameter.Label);
            // Used only by choice editors. Range editors take their bounds from Number instead.
            int stepIndex = parameter.Choices.ToList().FindIndex(choice => choice.Value == parameter.Value);
            // With three choices and the current value at index 0, decrease is disabled and
            // increase enabled. A value not found in the list (index -1) disables both.
            decrease.IsEnabled = parameter.IsRange ? parameter.Number > parameter.Minimum : stepIndex > 0;
            increase.IsEnabled = parameter.IsRange ? parameter.Number < parameter.Maximum : stepIndex >= 0 && stepIndex < parameter.Choices.Count - 1;
            Grid.SetColumn(decrease, 1); Grid.SetColumn(increase, 3); row.Children.Add(decrease); row.Children.Add(increase);
            // Returns true only when the camera write succeeded and the pane was still active. The
            // value is read before busy is set, so a validation error reports and leaves the pane
            // untouched.
            Task<bool> ApplyAsync(bool syncOthers)
            {
                if (busy || lifetime is null) return Task.FromResult(false);
                ulong value;
                try { value = read!(); } catch (Exception exception) { Report($"Could not set {parameter.Label}: {exception.Message}", true); return Task.FromResult(false); }
                CancellationToken token = lifetime.Token;
                // Captured before rows is disabled, and used afterwards to decide whether to give
                // focus back after a failure.
                bool previouslyFocused = editor.IsKeyboardFocusWithin;
                bool applied = false;
                busy = true;
                refresh.IsEnabled = rows.IsEnabled = false;
                async Task<bool> Operation()
                {
                    try
                    {
                        await camera.SetParameterAsync(parameter.Id, value, token);
                        // Set right after the camera write. A failure in synchronize then still
                        // counts as applied, and the rows are refreshed.
                        applied = true;
                        if (syncOthers)
                        {
                            IReadOnlyList<CameraControlResult> others = await synchronize!(parameter.Id, value, token);
                            // With three other cameras of which two succeed, this reads "Synced
                            // this camera and 2/3 other cameras." followed by one line per failing
                            // camera, and shows trouble if any camera failed.
                            if (!token.IsCancellationRequested) Report($"Synced this camera and {others.Count(result => result.Succeeded)}/{others.Count} other cameras." + string.Concat(others.Where(result => !result.Succeeded).Select(result => "\n" + result.CameraName + ": " + result.Error)), others.Any(result => !result.Succeeded));
                        }
                        else if (!token.IsCancellationRequested) Report(parameter.Label + " applied.", false);
                    }
                    catch (OperationCanceledException) when (token.IsCancellationRequested) { }
                    catch (Exception exception) { if (!token.IsCancellationRequested) Report($"Could not set {parameter.Label}: {exception.Message}", true); }
                    finally
                    {
                        // Busy must be cleared here, before the refresh below, or RefreshAsync
                        // would return without reading.
                        busy = false;
                        refresh.IsEnabled = rows.IsEnabled = lifetime is not null;
                        // Focus is reclaimed only after a failed write that the user started from
                        // this editor.
                        if (!applied && !token.IsCancellationRequested && previouslyFocused && editor.IsLoaded)
                        {
                            // Reclaim focus only while the window is active.
                            if (Window.GetWindow(this)?.IsActive == true) editor.Focus();
                        }
                    }
                    // Re-reading after a successful write shows the value the camera actually
                    // holds, and rebuilds this row with new limits and enabled states.
                    if (applied && !token.IsCancellationRequested) await RefreshAsync();
                    return applied && !token.IsCancellationRequested;
                }
                return Operation();
            }
            // Moves the editor one step and then applies it. An invalid current value, or no
            // selection, is reported and nothing is sent.
            async Task Step(int direction)
            {
                if (busy || lifetime is null) return;
                try { stepping = true; step!(direction); }
                catch (Exception exception) { Report(exception.Message, true); return; }
                finally { stepping = false; }
                await ApplyAsync(false);
            }
            decrease.Click += async (_, _) => await Step(-1);
            increase.Click += async (_, _) => await Step(1);

            Button sync = IconButton("M1,3 H10 M7,0 L10,3 L7,6 M1,9 H10 M7,6 L10,9 L7,12", "Set " + parameter.Label + " on this camera and all other attached cameras");
            // Without a synchronize delegate the button stays in column 4 but is collapsed, so it
            // takes no space.
            sync.Visibility = synchronize is null ? Visibility.Collapsed : Visibility.Visible;
            AutomationProperties.SetName(sync, "Sync " + parameter.Label + " to all attached cameras");
            Grid.SetColumn(sync, 4); row.Children.Add(sync);
            // Passes true so that the value is also pushed to the other cameras after this
            // camera's write succeeds.
            sync.Click += async (_, _) => await ApplyAsync(true);
        }
    }
}
