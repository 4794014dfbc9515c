using System.Windows;
using System.Windows.Controls;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// Renders one more scope from the conversation's retained frame, with its options, and attaches
/// the rendered image to the conversation when accepted.
/// </summary>
internal sealed class AiAdditionalScopeWindow : Window
{
    private readonly VideoFrameHub hub = new();
    private readonly SharedFrameSource source;

    internal AiScopeAttachment? Result { get; private set; }

    /// <summary>Scopes that can be rendered from one captured frame, as for reference frames, in this edition.</summary>
    internal static IReadOnlyList<IScopeModule> Modules(ProductEdition edition) =>
        [.. BuiltInScopes.All.Where(module => ReferenceFramesWindow.Applicable(module.Id) && EditionPolicy.AllowsScope(edition, module.Id))];

    internal AiAdditionalScopeWindow(AiCapture capture, IScopeModule module, Func<ProductEdition> edition,
        IReadOnlyDictionary<string, string>? settings)
    {
        Title = "Add " + module.DisplayName;
        Width = 980;
        Height = 640;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        var frame = capture.NativeFrame ?? throw new InvalidOperationException("This conversation has no retained video frame.");
        source = new SharedFrameSource(hub);
        var view = module.CreateView(edition());
        if (settings is not null) view.RestoreSettings(settings);
        view.SetSource(source);
        hub.Publish(frame.CreateFrame());

        var status = new TextBlock { Margin = new Thickness(0, 0, 10, 0), VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };
        var attach = new Button { Content = "Attach to conversation", Margin = new Thickness(4), Padding = new Thickness(10, 3, 10, 3), IsDefault = true,
            ToolTip = "Attach this scope, as shown, to the next message." };
        attach.Click += async (_, _) =>
        {
            attach.IsEnabled = false;
            try
            {
                // The edition is read again: a licence change while the window was open applies.
                if (!EditionPolicy.AllowsScope(edition(), module.Id)) throw new InvalidOperationException(module.DisplayName + " is not available in this edition.");
                var image = await ScopeSnapshot.CaptureAsync(view);
                var applied = string.Join(", ", view.CaptureSettings().Select(setting => $"{setting.Key}={setting.Value}"));
                Result = new AiScopeAttachment(module.DisplayName, image,
                    $"{module.DisplayName} rendered from the conversation's retained frame ({capture.FrameIndicator}). Settings: {applied}", null);
                DialogResult = true;
            }
            catch (Exception ex) { status.Text = ex.Message; attach.IsEnabled = true; }
        };
        var cancel = new Button { Content = "Cancel", MinWidth = 90, Margin = new Thickness(4), IsCancel = true };
        var bottom = new DockPanel { Margin = new Thickness(10) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Children = { attach, cancel } };
        DockPanel.SetDock(buttons, Dock.Right);
        bottom.Children.Add(buttons);
        bottom.Children.Add(status);
        var panel = new DockPanel();
        DockPanel.SetDock(bottom, Dock.Bottom);
        panel.Children.Add(bottom);
        var options = new ScrollViewer { Content = view.OptionsElement, Width = 260, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        DockPanel.SetDock(options, Dock.Right);
        panel.Children.Add(options);
        panel.Children.Add(view.Element);
        Content = panel;
        Closed += (_, _) =>
        {
            (view as IDisposable)?.Dispose();
            source.Dispose();
            hub.Dispose();
        };
        DialogHelp.Install(this, nameof(AiAdditionalScopeWindow));
    }
}
