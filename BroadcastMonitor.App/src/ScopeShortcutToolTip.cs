/*
 * A WPF tooltip that shows a scope's keyboard shortcuts as a two-column table, with an
 * instructions note below it. Attach wires a button so the tooltip's Refresh callback runs once
 * before each showing, whether the tooltip opens from the button or is opened directly. Present
 * builds the content and rebuilds it only when its arguments change. Shortcuts assembles the rows
 * for one scope from the interfaces the view implements, the module id and the edition, and
 * ApplicationShortcuts does the same for app-wide keys.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>Discoverable hold-to-apply shortcuts for the focused scope applet.</summary>
internal sealed class ScopeShortcutToolTip : ToolTip
{
    internal const string Hint = "About this scope (F1) · Hover for keyboard shortcuts";

    internal ScopeShortcutToolTip()
    {
        Placement = System.Windows.Controls.Primitives.PlacementMode.Top;
        Focusable = false;
        Padding = new Thickness(12);
        BorderThickness = new Thickness(1);
        // Resource references are resolved dynamically, so the tooltip's brushes follow later
        // changes to these theme resources.
        SetResourceReference(BackgroundProperty, "PanelBrush");
        SetResourceReference(ForegroundProperty, "TextBrush");
        SetResourceReference(BorderBrushProperty, "BorderBrush");
        // Refresh runs here only when the button's ToolTipOpening handler has not already run it.
        // The flag is then cleared so that the next showing is refreshed again.
        Opened += delegate
        {
            if (!preparedForOpening) Refresh?.Invoke();
            preparedForOpening = false;
        };
    }

    internal Action? Refresh { get; set; }

    internal string HintText { get; set; } = Hint;

    internal static void Attach(Button button, ScopeShortcutToolTip tip)
    {
        button.ToolTip = tip;
        // ToolTipOpening fires before the tooltip is shown, so the content is current on display.
        // Setting the flag stops the Opened handler from refreshing a second time.
        button.ToolTipOpening += delegate
        {
            tip.Refresh?.Invoke();
            tip.preparedForOpening = true;
        };
        // Times are in milliseconds. The tooltip appears after 650 ms of hover and stays for up to
        // 60 s, which leaves time to read a long table. A follow-up tooltip shown within 200 ms
        // appears without the full delay.
        ToolTipService.SetInitialShowDelay(button, 650);
        ToolTipService.SetShowDuration(button, 60000);
        ToolTipService.SetBetweenShowDelay(button, 200);
        // A press on the button closes the tooltip, and so does unloading the button, so the
        // tooltip is not left open over or after it.
        button.PreviewMouseDown += delegate { tip.IsOpen = false; };
        button.Unloaded += delegate { tip.IsOpen = false; };
    }

    internal void Present(
        string name,
        IReadOnlyList<(string Keys, string Action)> shortcuts,
        string instructions = "Period uses the scope under the pointer; other inspection keys use the focused pane. Hold keys; release to restore.\nCommon shortcuts: hover over the app status-bar i. Click here for the full scope guide.")
    {
        // The content is reused when the name, the instructions and every shortcut are equal to
        // the cached values. SequenceEqual compares element by element, so a new list with the
        // same entries in the same order counts as unchanged. The Content check forces a build on
        // the first call.
        if (Content is not null && cachedName == name
            && cachedInstructions == instructions
            && shortcuts.SequenceEqual(cachedShortcuts!))
        {
            return;
        }
        cachedName = name;
        cachedInstructions = instructions;
        // The shortcuts are copied into an array, so later changes to the caller's list cannot
        // alter the cached comparison.
        cachedShortcuts = shortcuts.ToArray();

        var panel = new StackPanel();
        panel.Children.Add(new TextBlock
        {
            Text = $"{name} shortcuts",
            FontWeight = FontWeights.SemiBold,
            Margin = new Thickness(0, 0, 0, 8)
        });
        // The table is 440 wide, the same width as the instructions' MaxWidth. Keys get 164 and
        // actions get the remaining star width.
        var table = new Grid { Width = 440 };
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(164) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        // The heading row is always row 0. An empty shortcut list therefore produces a table that
        // holds only the heading.
        AddRow("Key", "Action", heading: true);
        foreach (var (keys, action) in shortcuts) AddRow(keys, action, heading: false);
        panel.Children.Add(table);
        panel.Children.Add(new TextBlock
        {
            Text = instructions,
            TextWrapping = TextWrapping.Wrap,
            MaxWidth = 440,
            FontSize = 11,
            Margin = new Thickness(0, 8, 0, 0)
        });
        // The height is the work area minus 80, clamped to the range 160 to 640. For example, a
        // work area of 1040 gives 960, which clamps to 640, and a work area of 200 gives 120,
        // which rises to 160. Horizontal scrolling is disabled so the text wraps within the fixed
        // width instead.
        Content = new ScrollViewer
        {
            Content = panel,
            MaxHeight = Math.Max(160, Math.Min(640, SystemParameters.WorkArea.Height - 80)),
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled
        };

        // The new row's index is the row count before the row is added, so rows are numbered in
        // call order. The key cell keeps the default column 0.
        void AddRow(string keys, string action, bool heading)
        {
            var row = table.RowDefinitions.Count;
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var keyCell = new TextBlock
            {
                Text = keys,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 12, 3),
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
            };
            var actionCell = new TextBlock
            {
                Text = action,
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 3, 0, 3),
                FontWeight = heading ? FontWeights.SemiBold : FontWeights.Normal
            };
            Grid.SetRow(keyCell, row);
            Grid.SetRow(actionCell, row);
            Grid.SetColumn(actionCell, 1);
            table.Children.Add(keyCell);
            table.Children.Add(actionCell);
        }
    }

    /// <summary>
    /// Rows are added in a fixed order. The period lens entry is always first, and the
    /// file-playback keys are included only when the edition allows video files.
    /// </summary>
    internal static IReadOnlyList<(string Keys, string Action)> Shortcuts(
        IScopeView view,
        string moduleId,
        ProductEdition edition)
    {
        var shortcuts = new List<(string, string)>();
        shortcuts.Add(("Hold . (period)", "3× lens over the hovered scope; no focus click needed; release to dismiss"));
        if (EditionPolicy.AllowsVideoFiles(edition))
        {
            shortcuts.Add(("Ctrl+P / Media Play/Pause", "Play/pause the focused scope's primary file source"));
            shortcuts.Add(("Alt+Left / Alt+Right", "Skip file playback back / forward 5 seconds"));
            shortcuts.Add(("Media Stop / Previous / Next", "Stop / skip back 5 seconds / skip forward 5 seconds"));
        }
        if (view is VectorscopeView)
        {
            shortcuts.Add(("C", "Temporarily expand low saturation (hold)"));
            // A layout value of Semicircular or Sector makes the wheel rotate hue. A missing or
            // different value gives the zoom and gain text.
            var semi = view.CaptureSettings().GetValueOrDefault("layout") is "Semicircular" or "Sector";
            shortcuts.Add(("Wheel", semi ? "Rotate hue by 5° per notch" : "Adjust zoom / gain"));
        }
        if (view is IComparisonScope)
        {
            shortcuts.Add(("1 / 2", "Hold to show only source 1 / 2 in both panes"));
        }
        if (view is IPictureTools)
        {
            shortcuts.Add(("T", "Cycle picture tools"));
            shortcuts.Add(("Space", "Hold to pan the picture"));
        }
        // Picture views take this branch alone. A view that implements IPictureInspection never
        // gets the IChannelInspection or IScopeColorInspection rows below.
        if (view is IPictureInspection picture)
        {
            if (view is VideoPreviewView && EditionPolicy.AllowsLut(edition))
                shortcuts.Add(("C", "Cycle LUT comparison views when a LUT is active"));
            shortcuts.Add(("' / R / G / B", "Inspect luma / red / green / blue; RGB keys combine"));
            if (EditionPolicy.AllowsPictureChannel(edition, "Luminance"))
                shortcuts.Add(("Y", "Inspect linear luminance"));
            shortcuts.Add(("E / A", "Inspect hue / saturation"));
            shortcuts.Add(("H / S / M", "Expand highlight / shadow / midtone detail"));
            shortcuts.Add(("Shift / Ctrl", "Monochrome / inverted picture; combine both"));
            shortcuts.Add(("Z / numpad +", "2× upper-third crop"));
            if (picture.FaceZoomAvailable)
                shortcuts.Add(("F / top-row 1–6", "Frame all detected faces / numbered face"));
            shortcuts.Add((
                "Double-tap an inspection key",
                "Lock a channel, tone or crop within one second; tap the same key to unlock"));
        }
        else
        {
            if (view is IChannelInspection channels)
            {
                if (channels.SupportsInspectionChannel(VideoChannelView.Luma))
                    shortcuts.Add(("'", "Inspect encoded luma"));
                if (channels.SupportsLuminanceInspection)
                    shortcuts.Add(("Y", "Inspect linear luminance"));
                // Each candidate is a key, a channel and a label, and only the channels the view
                // supports are listed. For example, a supported Red gives ("R", "Inspect red; RGB
                // keys combine"), while Hue gives "Inspect hue" with no suffix.
                foreach (var candidate in new[]
                {
                    ("R", VideoChannelView.Red, "red"), ("G", VideoChannelView.Green, "green"),
                    ("B", VideoChannelView.Blue, "blue"), ("E", VideoChannelView.Hue, "hue"),
                    ("A", VideoChannelView.Saturation, "saturation")
                })
                {
                    if (channels.SupportsInspectionChannel(candidate.Item2))
                        shortcuts.Add((candidate.Item1, $"Inspect {candidate.Item3}{(candidate.Item2 is VideoChannelView.Red or VideoChannelView.Green or VideoChannelView.Blue ? "; RGB keys combine" : "")}"));
                }
                // The same H, S and M keys are described differently depending on whether the
                // module id is "vectorscope".
                shortcuts.Add(("H / S / M", moduleId == "vectorscope"
                    ? "Isolate highlights / shadows / midtones"
                    : "Inspect upper / lower / middle signal third (level modes)"));
            }
            if (view is IScopeColorInspection { SupportsColorInspection: true } colored)
            {
                shortcuts.Add(("Shift / Ctrl", "Monochrome / inverted graph; combine both"));
                if (colored.SupportsWhiteTrace) shortcuts.Add(("W", "White traces, width 1, intensity 100%"));
            }
        }
        // The && binds tighter than ||. Grid-crop rows therefore appear for picture views, or for
        // views whose region inspection reports support for region 5.
        if (view is IPictureInspection
            || view is IScopeRegionInspection regions && regions.SupportsScopeRegion(5))
        {
            shortcuts.Add(("Numpad 1–9", moduleId == "quad-balance"
                ? "2× quadrant crop; 2/4/6/8 rotate 45°; 5 centers"
                : "3× grid crop; Num Lock on"));
            shortcuts.Add(("789 / UIO / JKL", "Same top / middle / bottom grid; combine keys to average centers"));
        }
        // Reference editing keys are listed only when the view supports references, the edition
        // allows them, and the module id is not one of the listed ids.
        if (view is IScopeReferences && EditionPolicy.AllowsScopeReferences(edition)
            && moduleId is not ("clock" or "faces" or "shot-evaluator" or "video-violations" or "ancillary" or "captions" or "diagnostics" or "av-sync"))
        {
            shortcuts.Add(("Delete / Esc", "Delete selected reference / cancel reference drag"));
        }
        if (shortcuts.Count == 0)
            shortcuts.Add(("—", "No additional shortcuts; see the app status-bar i for common controls."));
        return shortcuts;
    }

    /// <summary>
    /// There are seven fixed rows that apply in every edition. The compliance row and the workspace
    /// rows are added only when the edition permits them.
    /// </summary>
    internal static IReadOnlyList<(string Keys, string Action)> ApplicationShortcuts(ProductEdition edition)
    {
        var shortcuts = new List<(string, string)>
        {
            ("Ctrl+Tab / Ctrl+Shift+Tab", "Focus next / previous visible pane"),
            ("F1", "Open the focused scope's guide"),
            ("F2", "Rename the focused pane"),
            ("Hold F11", "Show the focused scope fullscreen until release"),
            ("Ctrl+C", "Copy the focused scope; editors copy selected text"),
            ("Ctrl+Space", "Freeze / resume the focused scope (where available)"),
            ("Alt+1–9 / Alt+0", "Select toolbar view 1–9 / 10 (when available)")
        };
        if (EditionPolicy.AllowsSignalCompliance(edition))
            shortcuts.Add(("V", "Hold to flag violations in the focused scope (where available)"));
        if (EditionPolicy.AllowsWorkspaces(edition))
        {
            shortcuts.Add(("Ctrl+Left / Ctrl+Right", "Switch to previous / next workspace"));
            shortcuts.Add(("Ctrl+1–9 / Ctrl+0", "Select workspace 1–9 / 10; focused inspection keys take priority"));
            shortcuts.Add(("Ctrl+=", "Add a workspace"));
        }
        return shortcuts;
    }

    /// <summary>
    /// This flag is set by the button's ToolTipOpening handler and cleared by Opened. The cached
    /// fields hold the arguments of the last Present call that built content.
    /// </summary>
    bool preparedForOpening;
    string? cachedName;
    string? cachedInstructions;
    (string Keys, string Action)[]? cachedShortcuts;
}
