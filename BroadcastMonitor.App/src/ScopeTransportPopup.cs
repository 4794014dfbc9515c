/*
 * A popup shows a file transport control below a source selector once the pointer has rested on
 * the selector for 250 ms. One popup, one timer and one anchor are shared by every selector passed
 * to Attach, and moving onto a different selector closes the popup and rebinds it. Each timer tick
 * either closes an open popup when the pointer has left both the anchor and the panel, or opens
 * the popup when the selected source matches a route that has playback. While the popup is open it
 * listens to its owner window and closes when that window changes; Close undoes every subscription
 * and resets all state.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

/// <summary>
/// Reveals scope transport after a brief pointer hover over a file source selector.
/// </summary>
internal sealed class ScopeTransportPopup
{
    readonly Popup popup;
    readonly Border panel;
    readonly DispatcherTimer hoverTimer;
    SourceSelector? anchor;
    Func<InputRoute?>? getRoute;
    Window? owner;

    public ScopeTransportPopup()
    {
        popup = new Popup
        {
            Placement = PlacementMode.Bottom,
            AllowsTransparency = true
        };
        panel = new Border { Width = 336, BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(6) };
        hoverTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        panel.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
        panel.SetResourceReference(Border.BorderBrushProperty, "MutedTextBrush");
        popup.Child = panel;
        hoverTimer.Tick += (_, _) => UpdateHover();
        // Entering the panel stops the pending check, so the popup stays open while the pointer is
        // over it.
        panel.MouseEnter += (_, _) => hoverTimer.Stop();
        panel.MouseLeave += (_, _) => ScheduleHover();
        panel.LostMouseCapture += (_, _) => ScheduleHover();
        panel.PreviewKeyDown += Escape;
    }

    public void Attach(SourceSelector selector, Func<InputRoute?> readRoute)
    {
        selector.MouseEnter += (_, _) =>
        {
            // Only a change of selector closes the popup and rebinds the route source. Re-entering
            // the current anchor just restarts the timer.
            if (anchor != selector)
            {
                Close();
                anchor = selector;
                getRoute = readRoute;
            }
            ScheduleHover();
        };
        selector.MouseLeave += (_, _) =>
        {
            if (anchor == selector) ScheduleHover();
        };
        selector.SourceMenuOpening += () => CloseFor(selector);
        selector.Unloaded += (_, _) => CloseFor(selector);
        selector.IsVisibleChanged += (_, _) => { if (!selector.IsVisible) CloseFor(selector); };
    }

    public void CloseFor(SourceSelector selector)
    {
        if (anchor == selector) Close();
    }

    public void Close()
    {
        hoverTimer.Stop();
        anchor = null;
        getRoute = null;
        // Unsubscribing here keeps the owner's handlers from piling up, because each opening
        // subscribes again.
        if (owner is not null)
        {
            owner.Deactivated -= OwnerChanged;
            owner.LocationChanged -= OwnerChanged;
            owner.StateChanged -= OwnerChanged;
            owner.PreviewKeyDown -= Escape;
            owner = null;
        }
        popup.IsOpen = false;
        // The transport control is discarded on close, and a new one is built on each opening.
        panel.Child = null;
        popup.PlacementTarget = null;
    }

    void ScheduleHover()
    {
        if (anchor is null) return;
        // Restarting the timer means the check runs 250 ms after the most recent hover event.
        hoverTimer.Stop();
        hoverTimer.Start();
    }

    void UpdateHover()
    {
        hoverTimer.Stop();
        if (popup.IsOpen)
        {
            // The popup is outside the anchor's visual tree. Treat its own bounds as hot.
            if (!anchor!.IsMouseOver && !panel.IsMouseOver && !panel.IsMouseCaptureWithin)
                Close();
            return;
        }
        var route = getRoute?.Invoke();
        // The popup opens only when all of these hold: the anchor is hovered and visible, its
        // source menu is closed, its selection is a non-network descriptor, the route has playback
        // for that same descriptor id, and the window is active.
        if (anchor is not { IsMouseOver: true } or { IsVisible: false }
            || anchor.IsSourceMenuOpen
            || anchor.SelectedItem is not VideoInputDescriptor descriptor
            || descriptor.IsNetworkSource
            || route?.Playback is null
            || route.Descriptor.Id != descriptor.Id
            || Window.GetWindow(anchor) is not { IsActive: true } window)
        {
            Close();
            return;
        }
        owner = window;
        owner.Deactivated += OwnerChanged;
        owner.LocationChanged += OwnerChanged;
        owner.StateChanged += OwnerChanged;
        owner.PreviewKeyDown += Escape;
        panel.Child = new FileTransportControl(descriptor.DisplayName, route, showRemove: false,
            compact: false, showSourceName: true);
        popup.PlacementTarget = anchor;
        popup.IsOpen = true;
    }

    void OwnerChanged(object? sender, EventArgs e) => Close();

    /// <summary>
    /// This handler is attached to both the panel and the owner window. Focus returns to the
    /// selector only when it was inside the panel, because Close removes the panel's content.
    /// </summary>
    void Escape(object sender, KeyEventArgs e)
    {
        if (e.Key != Key.Escape || !popup.IsOpen) return;
        var selector = anchor;
        var hadKeyboardFocus = panel.IsKeyboardFocusWithin;
        Close();
        if (hadKeyboardFocus) selector?.Focus();
        e.Handled = true;
    }
}
