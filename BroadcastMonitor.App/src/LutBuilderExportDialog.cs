using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Export choices for a LUT Builder grade: the camera base LUT to compose under it (or none), the
/// library name, and whether it is saved to the LUT library, written as a .cube file or sent to
/// Sony cameras.
/// </summary>
internal sealed class LutBuilderExportDialog : Window
{
    internal sealed record Choice(string OutputName);

    private readonly ComboBox bases = new() { MinWidth = 260, ToolTip = "A camera base LUT composed under the grade, or None for a grade-only LUT." };
    private readonly TextBox name = new() { Text = "Broadcast Monitor Grade", ToolTip = "The name the LUT gets in the library and on the cameras." };

    /// <summary>Raised by Send to Sony Cameras; the dialog stays open.</summary>
    internal event Action? SendToCameras;

    internal CubeLut? BaseLut => (bases.SelectedItem as ComboBoxItem)?.Tag as CubeLut;
    /// <summary>The base the accepted export uses: null after Save grade only or None.</summary>
    internal CubeLut? AcceptedBaseLut { get; private set; }
    internal string LibraryName => name.Text.Trim();
    internal bool SaveToLibrary { get; private set; }

    internal LutBuilderExportDialog(IReadOnlyList<CubeLut> library, Func<string, CubeLut> import, CubeLut? inherited, Action<Choice>? saving)
    {
        Title = "Export grade";
        Width = 520;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);

        void AddBase(string label, CubeLut? lut) => bases.Items.Add(new ComboBoxItem { Content = label, Tag = lut });
        AddBase("None (grade only)", null);
        if (inherited is not null) AddBase("Camera base: " + inherited.Name, inherited);
        foreach (var lut in library.Where(lut => !ReferenceEquals(lut, inherited))) AddBase(lut.Name, lut);
        // An inherited camera base is preselected; choose None for a grade-only LUT.
        bases.SelectedIndex = inherited is null ? 0 : 1;
        var importBase = new Button { Content = "Import…", Padding = new Thickness(8, 2, 8, 2), ToolTip = "Add a .cube file to the LUT library and use it as the base." };
        importBase.Click += (_, _) =>
        {
            var open = new Microsoft.Win32.OpenFileDialog { Filter = "3D Cube LUT (*.cube)|*.cube", CheckFileExists = true };
            if (open.ShowDialog(this) != true) return;
            try
            {
                var lut = import(open.FileName);
                AddBase(lut.Name, lut);
                bases.SelectedIndex = bases.Items.Count - 1;
            }
            catch (Exception ex) when (ex is System.IO.IOException or System.IO.InvalidDataException or UnauthorizedAccessException or ArgumentException or FormatException)
            { MessageBox.Show(this, ex.Message, "Could not import the LUT", MessageBoxButton.OK, MessageBoxImage.Error); }
        };

        var content = new StackPanel { Margin = new Thickness(20) };
        ConfigurationLayout.Field(content, "Camera base", ConfigurationLayout.Beside(bases, importBase));
        ConfigurationLayout.Field(content, "Name", name);
        content.Children.Add(new TextBlock { Text = "Export .cube writes a normalized 33 × 33 × 33 file. Save to Library asks before including a selected base. All use the grade even while bypassed.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 0) });

        var library_ = new Button { Content = "Save to Library", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Add the LUT to the LUT library under this name." };
        library_.Click += (_, _) =>
        {
            if (!ValidName()) return;
            var selected = BaseLut;
            if (selected is not null)
            {
                // A base goes into a library LUT only when confirmed; the default is the grade alone.
                var choice = new LutBaseChoiceDialog(selected.Name) { Owner = this };
                if (choice.ShowDialog() != true) return;
                if (!choice.IncludeBase) selected = null;
            }
            Accept(true, selected);
        };
        var file = new Button { Content = "Export .cube…", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), IsDefault = true, ToolTip = "Choose where to write the .cube file." };
        file.Click += (_, _) => { if (ValidName()) Accept(false, BaseLut); };
        var cameras = new Button { Content = "Send to Sony Cameras…", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), ToolTip = "Upload the LUT, with the selected base, to connected Sony cameras." };
        cameras.Click += (_, _) => { if (ValidName()) SendToCameras?.Invoke(); };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        content.Children.Add(new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 16, 0, 0), Children = { library_, file, cameras, cancel } });
        Content = content;
        DialogHelp.Install(this, nameof(LutBuilderExportDialog));

        bool ValidName()
        {
            if (LibraryName.Length is > 0 and <= 100 && LibraryName.IndexOfAny(System.IO.Path.GetInvalidFileNameChars()) < 0) return true;
            MessageBox.Show(this, "Enter a name of 1–100 characters without characters reserved for filenames.", Title, MessageBoxButton.OK, MessageBoxImage.Warning);
            return false;
        }

        void Accept(bool toLibrary, CubeLut? acceptedBase)
        {
            SaveToLibrary = toLibrary;
            AcceptedBaseLut = acceptedBase;
            saving?.Invoke(new(LibraryName));
            DialogResult = true;
        }
    }
}

/// <summary>Asks whether a library LUT includes the selected base; Save grade only is the default.</summary>
internal sealed class LutBaseChoiceDialog : Window
{
    internal bool IncludeBase { get; private set; }

    internal LutBaseChoiceDialog(string baseName)
    {
        Title = "Save to Library";
        Width = 440;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        var gradeOnly = new Button { Content = "Save grade only", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), IsDefault = true };
        gradeOnly.Click += (_, _) => DialogResult = true;
        var withBase = new Button { Content = "Include base", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3) };
        withBase.Click += (_, _) => { IncludeBase = true; DialogResult = true; };
        var cancel = new Button { Content = "Cancel", MinWidth = 80, Margin = new Thickness(4), IsCancel = true };
        Content = new StackPanel
        {
            Margin = new Thickness(20),
            Children =
            {
                new TextBlock { Text = $"Include the camera base {baseName} in the library LUT? A library LUT is usually applied after a camera's own base, so the grade alone is the usual choice.", TextWrapping = TextWrapping.Wrap },
                new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 14, 0, 0), Children = { gradeOnly, withBase, cancel } }
            }
        };
    }
}
