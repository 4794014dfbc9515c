/*
 * Edits the local object selection settings in a WPF panel: the enable and pause flags, the model
 * folder and the inference device. The constructor fills the controls from a settings object and
 * keeps its own copy of it. UpdateEnabled turns controls on or off from the edition check and the
 * Enabled box. ReadSettings builds a settings object from the controls, and ReadValidatedAsync
 * also validates it and inspects the model files before returning it. Status text tells the user
 * that edits take effect only once settings are applied.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Linq;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;
using BroadcastMonitor.Segmentation;
using Controls = System.Windows.Controls;
using Media = System.Windows.Media;

namespace BroadcastMonitor.App;

internal sealed class ObjectSelectionSettingsPanel : Controls.StackPanel
{
    internal readonly Controls.CheckBox Enabled = new() { Content = "Enable local object selection", Name = "ObjectSelectionEnabled", Margin = new Thickness(0, 7, 0, 7) };
    internal readonly Controls.CheckBox PauseOnSelection = new() { Content = "Pause when selecting an object", Name = "ObjectSelectionPause", Margin = new Thickness(0, 7, 0, 7) };
    internal readonly Controls.TextBox Directory = new() { Name = "ObjectSelectionDirectory", MinWidth = 0, Margin = new Thickness(0, 5, 0, 5) };
    internal readonly Controls.ComboBox Adapter = new() { Name = "ObjectSelectionAdapter", Margin = new Thickness(0, 5, 0, 5) };
    internal readonly Controls.TextBlock Status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };
    /// <summary>
    /// Returned, copied again, by ReadSettings when the edition does not allow object selection, so
    /// an unauthorized panel hands back the settings it was given rather than its controls' values.
    /// </summary>
    private readonly ObjectSelectionSettings original;
    /// <summary>
    /// Kept as a delegate, so Authorized calls it again on each read and can reflect an edition
    /// that changes after construction.
    /// </summary>
    private readonly Func<ProductEdition> edition;
    private readonly Controls.Button browse = new() { Content = "Browse…", Margin = new Thickness(0, 0, 6, 0) };
    private readonly Controls.Button verify = new() { Content = "Check model files", Name = "ObjectSelectionCheck" };
    private readonly Controls.Button download = new() { Content = "Download models…", Name = "ObjectSelectionDownload" };

    private bool Authorized => EditionPolicy.AllowsObjectSelection(edition());

    internal ObjectSelectionSettingsPanel(ObjectSelectionSettings settings, Func<ProductEdition> edition, bool showDownload = true)
    {
        this.edition = edition;
        original = settings.Copy();
        Children.Add(new Controls.TextBlock { Text = "Object selection (Professional)", FontSize = 18, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 8) });
        Children.Add(Enabled);
        Enabled.IsChecked = settings.Enabled;
        PauseOnSelection.IsChecked = settings.PauseOnSelection;
        PauseOnSelection.ToolTip = "On by default. When off, video continues with a fixed source-space mask; objects are not tracked. Applies to new selections after applying settings. Existing selections and manual pauses keep their state.";
        Children.Add(new Controls.TextBlock { Text = "Select objects in Picture and Comparison. Images stay on this computer. Saving a model or device change clears active selections.", TextWrapping = TextWrapping.Wrap });
        var model = ConfigurationLayout.Section(this, "Model and device");
        Directory.Text = settings.ModelDirectory ?? "";
        ConfigurationLayout.Field(model, "Model folder", ConfigurationLayout.Beside(Directory, browse));
        Directory.SetResourceReference(Controls.Control.BackgroundProperty, "ControlBrush");
        Directory.SetResourceReference(Controls.Control.ForegroundProperty, "TextBrush");
        Directory.SetResourceReference(Controls.Primitives.TextBoxBase.CaretBrushProperty, "TextBrush");
        Directory.SetResourceReference(Controls.Control.BorderBrushProperty, "BorderBrush");
        Directory.BorderThickness = new Thickness(1);
        Directory.Padding = new Thickness(6, 4, 6, 4);
        Directory.SetBinding(ToolTipProperty, new System.Windows.Data.Binding("Text") { Source = Directory });
        // Auto comes first, then CPU with an empty id, then the ScopeGpuSelection options after
        // their first entry.
        var choices = new[] { new ScopeGpuOption("auto", "Auto (hardware profile; CPU until measured)"),
            new ScopeGpuOption(string.Empty, "CPU") }.Concat(ScopeGpuSelection.Options().Skip(1)).ToList();
        // A stored adapter id that is no longer listed is appended with a warning label, so the
        // user can still see it. For example, a stored "gpu-2" that is absent from choices becomes
        // a last, extra entry.
        if (!string.IsNullOrEmpty(settings.AdapterId) && !choices.Any(choice => choice.Id == settings.AdapterId))
        {
            choices.Add(new ScopeGpuOption(settings.AdapterId, "Unavailable GPU — choose another device"));
        }
        Adapter.ItemsSource = choices;
        // First throws when nothing matches. A null or empty AdapterId maps to the CPU entry, and
        // any other stored id is present because of the step above.
        Adapter.SelectedItem = choices.First(choice => choice.Id == (settings.AdapterId ?? ""));
        ConfigurationLayout.Field(model, "Inference device", Adapter);
        var buttons = new Controls.WrapPanel();
        buttons.Children.Add(verify);
        if (showDownload) buttons.Children.Add(download);
        model.Children.Add(buttons);
        model.Children.Add(Status);
        model.Children.Add(new Controls.TextBlock { Text = "Use a complete, recognized MobileSAM model pair. Press F1 for setup details.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0) });
        var behavior = ConfigurationLayout.Section(this, "Selection behavior");
        behavior.Children.Add(PauseOnSelection);

        AutomationProperties.SetName(Directory, "Object selection model folder");
        AutomationProperties.SetName(Adapter, "Object selection inference device");
        Enabled.Checked += (_, _) => UpdateEnabled();
        Enabled.Unchecked += (_, _) => UpdateEnabled();
        PauseOnSelection.Checked += PausePreferenceChanged;
        PauseOnSelection.Unchecked += PausePreferenceChanged;
        // Edits only change the status text; nothing is activated until the settings are read and
        // applied.
        Directory.TextChanged += (_, _) => Status.Text = "Choose Apply object selection settings to activate.";
        Adapter.SelectionChanged += (_, _) => Status.Text = "Choose Apply object selection settings to activate.";
        browse.Click += (_, _) =>
        {
            var dialog = new Microsoft.Win32.OpenFolderDialog { Title = "Choose the local MobileSAM model folder" };
            if (dialog.ShowDialog(Window.GetWindow(this)) == true) Directory.Text = dialog.FolderName;
        };
        // The result is discarded, so this only checks the files. Any failure from validation or
        // inspection appears in Status rather than escaping the handler.
        verify.Click += async (_, _) =>
        {
            try { await ReadValidatedAsync(); }
            catch (Exception ex) { Status.Text = ex.Message; }
        };
        download.Click += (_, _) =>
        {
            // The download window hands back the verified model folder; it is copied into the
            // controls, and Apply saves and loads it.
            var setup = new ObjectSelectionModelWindow { Owner = Window.GetWindow(this) };
            // Cancelling, or a window that returns no folder, leaves every control unchanged.
            if (setup.ShowDialog() != true || setup.ModelDirectory is not { } folder) return;
            // Setting this raises Checked, which runs UpdateEnabled and turns on the folder and
            // device controls before the folder is filled in.
            Enabled.IsChecked = true;
            Directory.Text = folder;
        };

        UpdateEnabled();
        // Set after UpdateEnabled, so an unauthorized edition always starts with this message.
        Status.Text = Authorized ? "" : "Object Selection requires Professional edition.";
    }

    private void PausePreferenceChanged(object? sender, RoutedEventArgs e)
    {
        Status.Text = "Pause preference applies to new selections after applying settings.";
    }

    private void UpdateEnabled()
    {
        // Without authorization, every interactive control is disabled, including the Enabled box
        // itself.
        if (!Authorized)
        {
            Enabled.IsEnabled = download.IsEnabled = PauseOnSelection.IsEnabled =
                verify.IsEnabled = browse.IsEnabled = Directory.IsEnabled = Adapter.IsEnabled = false;
            return;
        }
        Enabled.IsEnabled = download.IsEnabled = PauseOnSelection.IsEnabled = true;
        // A null (indeterminate) check state counts as off, so the setup controls stay disabled.
        var setup = Enabled.IsChecked == true;
        verify.IsEnabled = browse.IsEnabled = Directory.IsEnabled = Adapter.IsEnabled = setup;
    }

    internal ObjectSelectionSettings ReadSettings()
    {
        if (!Authorized)
        {
            return original.Copy();
        }
        // The folder text is trimmed. A selected item that is not a ScopeGpuOption yields an empty
        // AdapterId, which means CPU.
        return new ObjectSelectionSettings
        {
            Enabled = Enabled.IsChecked == true,
            PauseOnSelection = PauseOnSelection.IsChecked == true,
            ModelDirectory = Directory.Text.Trim(),
            AdapterId = (Adapter.SelectedItem as ScopeGpuOption)?.Id ?? ""
        };
    }

    internal async System.Threading.Tasks.Task<ObjectSelectionSettings> ReadValidatedAsync()
    {
        var next = ReadSettings();
        if (!Authorized) return next;
        // Disabled settings are returned without validation or file inspection.
        if (!next.Enabled) return next;
        // Runs before the panel is disabled, so a validation exception reaches the caller and
        // leaves the panel's enabled state unchanged.
        next.Validate();
        // Disables the whole panel while inspection is awaited. The finally block re-enables it
        // and reapplies the per-control rules, whether the inspection succeeds or fails.
        IsEnabled = false;
        Status.Text = "Checking model files…";
        try
        {
            // If inspection throws, the exception propagates to the caller and Status keeps the
            // checking message unless the caller replaces it, as the verify handler does.
            var description = await MobileSamSegmenter.InspectAsync(next.ModelDirectory);
            Status.Text = "Verified " + description + ". Choose Apply object selection settings to activate.";
            return next;
        }
        finally
        {
            IsEnabled = true;
            UpdateEnabled();
        }
    }
}
