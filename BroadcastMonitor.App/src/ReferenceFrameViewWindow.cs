using System.Windows;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>One saved reference frame measured in a scope, fed from its own frame hub.</summary>
internal sealed class ReferenceFrameViewWindow : Window
{
    private readonly VideoFrameHub hub = new();
    private readonly SharedFrameSource source;

    internal IScopeView View { get; }

    internal ReferenceFrameViewWindow(ReferenceFrame frame, IScopeModule module)
    {
        Title = $"{frame.Name} · {module.DisplayName}";
        Width = 960;
        Height = 620;
        SetResourceReference(BackgroundProperty, "WindowBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
        source = new SharedFrameSource(hub);
        View = module.CreateView(AppLicensing.Edition);
        View.RestoreSettings(frame.Settings);
        View.SetSource(source);
        Content = View.Element;
        // The hub keeps the frame as its latest, so the scope measures it for as long as it is open.
        hub.Publish(frame.CreateFrame());
        Closed += (_, _) =>
        {
            (View as IDisposable)?.Dispose();
            source.Dispose();
            hub.Dispose();
        };
        DialogHelp.Install(this, nameof(ReferenceFrameViewWindow));
    }
}
