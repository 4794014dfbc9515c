/*
 * Connects the pane to a source-tally service so it can show, and let the operator route, the
 * source feeding the current output. It also turns keyboard shortcuts into temporary scope and
 * picture-inspection modes. Routing state lives in fields that the presenter reads through
 * lambdas, so replacing a callback only needs a refresh, not a rebuild. Key-down handlers add keys
 * to pictureInspectionKeys and set held flags, and key-up handlers remove them. Each change goes
 * through UpdatePictureInspection, which either folds the held keys into view state or resets
 * everything when the pane loses focus or its window is deactivated.
 */
using System.Text.Json;
using System.Net.WebSockets;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Transport;
using BroadcastMonitor.Scopes;
using Zenvarex.Transport;
namespace BroadcastMonitor.App;
public partial class ScopePane : UserControl, IAsyncDisposable
{
    internal Func<InputRoute, Task>? SaveInputDefaults { get; set; }

    /// <summary>
    /// The presenter reads this field through a lambda, so the new callback takes effect on the
    /// refresh without rebuilding the presenter.
    /// </summary>
    internal void SetOutputRoutingProtection(Func<string, string?>? protection)
    {
        outputRoutingProtection = protection;
        outputSourcePresenter?.Refresh();
    }

    private OutputSourceDisplayMode GetOutputSourceDisplay()
    {
        // A preferred input id, when set, takes precedence over the current InputId. The tally
        // service's display mode is copied into the field only when there is no pane-level
        // setting, and the cached value is then reused on later calls. If nothing is available,
        // the enum's zero value is returned.
        string? inputId = preferredInputId ?? InputId;
        if (outputSourceDisplay is null && sourceTally is not null && inputId is not null)
            outputSourceDisplay = sourceTally.Get(inputId).OutputDisplay;
        return outputSourceDisplay ?? default(OutputSourceDisplayMode);
    }

    private void RestoreOutputSourceDisplay(IReadOnlyDictionary<string, string>? settings)
    {
        // Enum.TryParse also accepts numeric strings, for example "42", so IsDefined rejects
        // values with no named member. A null result lets GetOutputSourceDisplay fall back to the
        // tally service's setting on its next call.
        outputSourceDisplay = Enum.TryParse(settings?.GetValueOrDefault(OutputDisplaySetting), out OutputSourceDisplayMode parsed) &&
            Enum.IsDefined(parsed)
            ? parsed
            : null;
        outputSourcePresenter?.Refresh();
    }

    internal void SetOutputSourceDisplay(OutputSourceDisplayMode mode)
    {
        // Ignored after disposal, when no permission callback is set or it returns false, and for
        // undefined enum values.
        if (disposed || tallyAllowed?.Invoke() != true || !Enum.IsDefined(mode)) return;
        outputSourceDisplay = mode;
        outputSourcePresenter?.Refresh();
    }

    internal void SetSourceTally(SourceTallyService service, Func<bool> allowed)
    {
        // The old border is disposed before the new one is created, so two borders never watch the
        // same service.
        paneTallyBorder?.Dispose();
        sourceTally = service;
        tallyAllowed = allowed;
        outputSourcePresenter?.Dispose();
        paneTallyBorder = new PaneTallyBorder(SwitcherTallyBorder, service, () => InputId, allowed);
        // The presenter and border receive lambdas rather than values, so later changes to
        // InputId, tallyAllowed and selectOutputSource are seen without rebuilding them. In the
        // enable predicate, && binds tighter than ||, so it is true when tally is allowed and a
        // video input is selected, or when no routing callback is set. Routing with no callback
        // completes at once and does nothing.
        outputSourcePresenter = new OutputSourcePresenter(
            OutputSourcesLeft, OutputSourcesTop, OutputSourcesBottom,
            OutputSourceLabelHost, OutputSourceLabel,
            service, () => InputId, () => tallyAllowed?.Invoke() == true,
            (input, selection, token) => selectOutputSource?.Invoke(input, selection, token) ?? Task.CompletedTask,
            () => tallyAllowed?.Invoke() == true && InputSelector.SelectedItem is VideoInputDescriptor ||
                selectOutputSource is null,
            error => PaneStatus.Text = error,
            GetOutputSourceDisplay,
            input => outputRoutingProtection?.Invoke(input));
    }

    internal void SetOutputSourceRouting(Func<string, SwitcherOutputSelection, CancellationToken, Task> select)
    {
        selectOutputSource = select;
        outputSourcePresenter?.Refresh();
    }

    private void AddOutputSourceCommand(ContextMenu menu)
    {
        // The menu is added only for inputs whose assignment is Output, Program or Preview. A
        // non-null presenter means SetSourceTally already ran, which is why sourceTally is assumed
        // set here. The assignment is looked up by InputId, not by the preferred input id.
        if (disposed || outputSourcePresenter is null || tallyAllowed?.Invoke() != true ||
            sourceTally!.Get(InputId).Kind is not
                (SwitcherAssignmentKind.Output or SwitcherAssignmentKind.Program or
                SwitcherAssignmentKind.Preview)) return;
        var current = InputSelector.SelectedItem as VideoInputDescriptor;
        if (current is null || !SourceTallySettings.Supports(current)) return;
        var display = new MenuItem { Header = "Output source display" };
        foreach (var (mode, name) in new[]
        {
            (OutputSourceDisplayMode.DontShowSource, "Don't Show Source"),
            (OutputSourceDisplayMode.ShowSource, "Show Source"),
            (OutputSourceDisplayMode.SelectSourceOnTop, "Select Source on Top"),
            (OutputSourceDisplayMode.SelectSourceOnLeft, "Select Source on Left"),
            (OutputSourceDisplayMode.SelectSourceOnBottom, "Select Source on Bottom"),
        })
        {
            // Each item is checked against the effective mode at the moment the menu is built, and
            // each click closure captures its own loop mode.
            var item = new MenuItem
            {
                Header = name,
                IsCheckable = true,
                IsChecked = GetOutputSourceDisplay() == mode
            };
            item.Click += (_, _) => SetOutputSourceDisplay(mode);
            display.Items.Add(item);
        }
        menu.Items.Add(display);
        menu.Items.Add(outputSourcePresenter.CreateSourceMenu());
    }

    internal string CaptionForControl => ScopeTypeLabel.Text;
    internal event Action<ScopePane>? TitleChanged;

    private void ResetPictureInspection(bool clearLock = false)
    {
        // Held modes and held keys are always cleared, while a tap lock survives unless clearLock
        // is passed. When an external inspection is active, the view's inspection settings are
        // left as they are.
        vectorCenterHeld = false;
        (view as VectorscopeView)?.SetTemporaryCenterExpansion(false);
        comparisonInspectionKeys.Reset(view as IComparisonScope);
        complianceKeyHeld = false;
        UpdateComplianceHighlight();
        picturePanHeld = false;
        (view as IPictureTools)?.SetTemporaryPicturePan(false);
        pictureInspectionKeys.Clear();
        pictureInspectionLock.CancelTap();
        if (clearLock) pictureInspectionLock.Clear();
        if (externalInspection.Active is not null) return;
        (view as IScopeColorInspection)?.SetScopeColors(false, false, false);
        if (view is IScopeRegionInspection region) region.SetScopeRegion(0, 0);
        if (view is IChannelInspection channel) channel.SetChannelInspection(null, false, 0, 0, false);
        if (view is not IPictureInspection inspection) return;
        // With the held keys already cleared, re-applying leaves only the locked key in effect, so
        // the locked view stays on screen instead of being wiped.
        if (pictureInspectionLock.LockedKey != Key.None)
        {
            ApplyPictureInspection(ModifierKeys.None);
            return;
        }
        inspection.SetPictureInspection(null, false, false, 0, 0);
        inspection.SetPictureGridZoom(0, false, 0);
        inspection.SetPictureFaceZoom(false, 0, true);
    }

    private void AttachPictureInspectionWindow()
    {
        // Detaching first prevents double subscription when the pane is re-attached to the same or
        // another window. GetWindow returns null when the pane is not in a window.
        DetachPictureInspectionWindow();
        pictureInspectionWindow = Window.GetWindow(this);
        if (pictureInspectionWindow is null) return;
        pictureInspectionWindow.Deactivated += PictureInspectionWindow_Deactivated;
        pictureInspectionWindow.Activated += PictureInspectionWindow_Activated;
    }

    private void DetachPictureInspectionWindow()
    {
        if (pictureInspectionWindow is null) return;
        pictureInspectionWindow.Deactivated -= PictureInspectionWindow_Deactivated;
        pictureInspectionWindow.Activated -= PictureInspectionWindow_Activated;
        pictureInspectionWindow = null;
    }

    /// <summary>
    /// Keys released while another window is active would never reach this pane, so deactivation
    /// drops every held mode.
    /// </summary>
    private void PictureInspectionWindow_Deactivated(object? sender, EventArgs e) => ResetPictureInspection();

    private void PictureInspectionWindow_Activated(object? sender, EventArgs e) => UpdatePictureInspection();

    private void UpdatePictureInspection()
    {
        // Inspection needs keyboard focus on the pane itself and an active host window. Otherwise,
        // all temporary state is reset.
        if (!IsKeyboardFocused || pictureInspectionWindow?.IsActive != true)
        {
            ResetPictureInspection();
            return;
        }
        if (externalInspection.Active is not null) return;
        // Modifiers pass through inspectionModifiers.Filter before they affect the Shift and
        // Control flags.
        ApplyPictureInspection(inspectionModifiers.Filter(Keyboard.Modifiers));
    }

    private void ApplyPictureInspection(ModifierKeys modifiers)
    {
        // Folds the held keys, plus any locked key, into one state. For the channel, offset and
        // face settings, a key later in the sequence overrides earlier ones, while region keys
        // build up a bitmask.
        if (view is not IPictureInspection && view is not IChannelInspection &&
            view is not IScopeRegionInspection && view is not IScopeColorInspection) return;
        VideoChannelView? channel = null;
        int offset = 0, region = 0, mask = 0, regionKeys = 0; bool faceGrid = false, fullGrid = false;
        bool luminanceFallback = false;
        // Tap locks apply only to picture-inspection views. A locked key that is not also held
        // goes first, so every held key overrides it.
        Key lockedKey = view is IPictureInspection ? pictureInspectionLock.LockedKey : Key.None;
        var resolvedKeys = lockedKey == Key.None || pictureInspectionKeys.Contains(lockedKey)
            ? pictureInspectionKeys
            : pictureInspectionKeys.Prepend(lockedKey);
        foreach (var key in resolvedKeys)
        {
            var inspectedChannel = ScopePaneShortcuts.InspectionChannel(key);
            if (inspectedChannel is not null)
            {
                channel = inspectedChannel;
                luminanceFallback = ScopePaneShortcuts.InspectionUsesLuminance(key);
            }
            // H gives 1, S gives -1 and M gives 2. The last of these in the sequence wins, except
            // for the H plus S case handled below.
            if (key == Key.H) offset = 1;
            if (key == Key.S) offset = -1;
            if (key == Key.M) offset = 2;
            int section = ScopePaneShortcuts.RegionSection(key);
            if (section != 0)
            {
                region = section;
                // Section n sets bit n-1. For example, holding sections 1 and 3 gives mask 1|4 =
                // 5, and region is whichever of the two came last.
                mask |= 1 << (section - 1);
                faceGrid = false;
                fullGrid = false;
            }
            // Z or Add clears the single region and turns on the full grid, but the mask keeps
            // bits from earlier region keys.
            if (key is Key.Z or Key.Add)
            {
                region = 0;
                fullGrid = true;
                faceGrid = false;
            }
            if (key == Key.F)
            {
                faceGrid = true;
                regionKeys = 0;
            }
            if (key is >= Key.D1 and <= Key.D6)
            {
                faceGrid = true;
                // Key arithmetic maps D1 through D6 to face 1 through 6. For example, D3 gives D3
                // - D1 + 1 = 3. F alone selects the face grid with face 0.
                regionKeys = key - Key.D1 + 1;
            }
        }
        // H and S held together without M cancel out, so holding H then S gives offset 0 rather
        // than -1.
        if (resolvedKeys.Contains(Key.H) && resolvedKeys.Contains(Key.S) && !resolvedKeys.Contains(Key.M)) offset = 0;
        // Collects every held R, G or B key into a colour mask, for example R plus G gives
        // Red|Green.
        RgbChannels channels = 0;
        foreach (var key in resolvedKeys)
            channels |= key switch
            {
                Key.R => RgbChannels.Red,
                Key.G => RgbChannels.Green,
                Key.B => RgbChannels.Blue,
                _ => 0
            };
        // When the chosen channel is a single primary but the mask is not exactly one colour, such
        // as Red|Green, the view switches to combined RGB using the mask. In every other case the
        // mask is discarded.
        if (channel is VideoChannelView.Red or VideoChannelView.Green or VideoChannelView.Blue &&
            channels is not (RgbChannels.Red or RgbChannels.Green or RgbChannels.Blue))
            channel = VideoChannelView.Rgb;
        else channels = 0;
        (view as IScopeColorInspection)?.SetScopeColors((modifiers & ModifierKeys.Shift) != 0,
            (modifiers & ModifierKeys.Control) != 0,
            pictureInspectionKeys.Contains(Key.W));
        // Region selection reaches non-picture views here. Picture views get it through grid zoom
        // instead.
        if (view is not IPictureInspection && view is IScopeRegionInspection scopeRegion)
            scopeRegion.SetScopeRegion(region, mask);
        if (view is not IPictureInspection && view is not IChannelInspection) return;
        // A view that takes channel inspection gets only the channel settings and returns before
        // the picture calls.
        if (view is IChannelInspection targetedChannel)
        {
            targetedChannel.SetChannelInspection(
                channel, (modifiers & ModifierKeys.Shift) != 0, offset, channels, luminanceFallback);
            return;
        }
        if (view is IPictureInspection picture)
        {
            // For picture views, the luminance flag replaces the channel with Luminance. Channel
            // views receive the flag itself instead.
            picture.SetPictureInspection(
                luminanceFallback ? VideoChannelView.Luminance : channel,
                (modifiers & ModifierKeys.Shift) != 0,
                (modifiers & ModifierKeys.Control) != 0,
                offset, channels);
            picture.SetPictureGridZoom(region, fullGrid, mask);
            // The face index is forced to 0 whenever the face grid is off.
            picture.SetPictureFaceZoom(faceGrid, faceGrid ? regionKeys : 0, false);
        }
    }

    private void Pane_InspectionKeyUp(object sender, KeyEventArgs e)
    {
        // Keys pressed with Alt arrive as Key.System, so the real key is read from SystemKey.
        var key = e.Key == Key.System ? e.SystemKey : e.Key;
        if (comparisonInspectionKeys.KeyUp(view as IComparisonScope, key))
            e.Handled = true;
        if (key == Key.C && vectorCenterHeld &&
            view is VectorscopeView centeredScope)
        {
            vectorCenterHeld = false;
            centeredScope.SetTemporaryCenterExpansion(false);
            e.Handled = true;
        }
        if (key == Key.V && complianceKeyHeld)
        {
            complianceKeyHeld = false;
            UpdateComplianceHighlight();
            e.Handled = true;
        }
        if (key == Key.Space && picturePanHeld)
        {
            picturePanHeld = false;
            (view as IPictureTools)?.SetTemporaryPicturePan(false);
            e.Handled = true;
        }
        // With NumLock off, numpad keys report navigation keys, so releasing the navigation key
        // also drops the matching numpad key from the held set.
        Key oppositeKey = key switch
        {
            Key.End => Key.NumPad1,
            Key.Down => Key.NumPad2,
            Key.PageDown => Key.NumPad3,
            Key.Left => Key.NumPad4,
            Key.Clear => Key.NumPad5,
            Key.Right => Key.NumPad6,
            Key.Home => Key.NumPad7,
            Key.Up => Key.NumPad8,
            Key.PageUp => Key.NumPad9,
            _ => Key.None
        };
        bool removed = pictureInspectionKeys.Remove(key);
        // The lock is told about a release only when the key was actually held and the view
        // supports picture inspection. The event timestamp is passed along.
        if (removed && view is IPictureInspection) pictureInspectionLock.Release(key, e.Timestamp);
        if (oppositeKey != Key.None) removed |= pictureInspectionKeys.Remove(oppositeKey);
        // Releasing Shift or Control re-applies the state so modifier-dependent flags update. The
        // event is marked handled only when an inspection key was removed.
        if (removed || key is >= Key.LeftShift and <= Key.RightCtrl)
        {
            UpdatePictureInspection();
            if (removed) e.Handled = true;
        }
    }

    private void Pane_ShortcutKeyDown(object sender, KeyEventArgs e)
    {
        // The handlers below run in order, and the first one that matches marks the event handled
        // and returns, so reordering them changes which shortcut wins.
        if (disposed || e.Handled) return;
        Key key = e.Key == Key.System ? e.SystemKey : e.Key;
        // The F11 event is handled on every repeat, but full screen is requested only on the first
        // press, so holding the key does not toggle it repeatedly.
        if (key == Key.F11 && IsKeyboardFocused &&
            Keyboard.Modifiers == ModifierKeys.None && FullScreenRequested is not null)
        {
            e.Handled = true;
            if (!e.IsRepeat) FullScreenRequested.Invoke(this);
            return;
        }
        // A pending tap is cancelled by any fresh press that could not start or continue a plain,
        // unmodified inspection tap.
        if (view is IPictureInspection && !e.IsRepeat && (!IsKeyboardFocused ||
            !IsPictureInspectionKey(key) || Keyboard.Modifiers != ModifierKeys.None ||
            externalInspection.Active is not null ||
            IsFaceInspectionKey(key) && !PictureFaceInspectionAvailable))
            pictureInspectionLock.CancelTap();
        if (key == Key.Escape && view is IPictureWhiteBalanceTarget whiteBalanceTarget &&
            whiteBalanceTarget.CancelWhiteBalancePick())
        {
            e.Handled = true;
            return;
        }
        if (comparisonInspectionKeys.KeyDown(view as IComparisonScope, key, Keyboard.Modifiers, IsKeyboardFocused))
        {
            e.Handled = true;
            return;
        }
        // C expands the vectorscope centre only while held. The key-up handler undoes it.
        if (IsKeyboardFocused && key == Key.C && Keyboard.Modifiers == ModifierKeys.None &&
            view is VectorscopeView expandedScope)
        {
            vectorCenterHeld = true;
            expandedScope.SetTemporaryCenterExpansion(true);
            e.Handled = true;
            return;
        }
        // V is accepted with or without Control or Shift, but not with Alt or Windows.
        if (IsKeyboardFocused && key == Key.V &&
            (Keyboard.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
        {
            complianceKeyHeld = true;
            UpdateComplianceHighlight();
            e.Handled = true;
            return;
        }
        // F1 and F2 work without the pane having keyboard focus.
        if (key == Key.F1 && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            if (!e.IsRepeat) Info_Click(sender, e);
            return;
        }
        if (key == Key.F2 && Keyboard.Modifiers == ModifierKeys.None)
        {
            e.Handled = true;
            if (!e.IsRepeat) RenameScope();
            return;
        }
        if (IsKeyboardFocused && key == Key.Space && Keyboard.Modifiers == ModifierKeys.None &&
            view is IPictureTools pictureToolsView)
        {
            picturePanHeld = true;
            pictureToolsView.SetTemporaryPicturePan(true);
            e.Handled = true;
            return;
        }
        if (ScopePaneShortcuts.CyclePictureTool(view, key, Keyboard.Modifiers, IsKeyboardFocused, e.IsRepeat))
        {
            e.Handled = true;
            return;
        }
        if (ScopePaneShortcuts.CyclePictureLutComparison(
            view, key, Keyboard.Modifiers, IsKeyboardFocused, e.IsRepeat))
        {
            e.Handled = true;
            return;
        }
        // Pressing a modifier re-applies the state, but does not return.
        if (IsKeyboardFocused && key is >= Key.LeftShift and <= Key.RightCtrl) UpdatePictureInspection();
        if (IsKeyboardFocused && view is IPictureInspection inspection &&
            IsPictureInspectionKey(key) &&
            (!IsFaceInspectionKey(key) || inspection.FaceZoomAvailable) &&
            (Keyboard.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
        {
            if (!e.IsRepeat && !pictureInspectionKeys.Contains(key))
            {
                // A key can arm a tap lock only when it is the first key held, with no modifiers
                // and no external inspection. Luminance keys also require the edition to allow the
                // Luminance channel.
                pictureInspectionLock.Press(key, e.Timestamp,
                    Keyboard.Modifiers == ModifierKeys.None && pictureInspectionKeys.Count == 0 &&
                    externalInspection.Active is null &&
                    (!ScopePaneShortcuts.InspectionUsesLuminance(key) ||
                    EditionPolicy.AllowsPictureChannel(edition, "Luminance")));
                pictureInspectionKeys.Add(key);
                UpdatePictureInspection();
            }
            // Auto-repeats are marked handled too, so they do not fall through to later shortcuts.
            e.Handled = true;
            return;
        }
        if (IsKeyboardFocused && view is IChannelInspection targetedChannel &&
            (Keyboard.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
        {
            VideoChannelView? channel = ScopePaneShortcuts.InspectionChannel(key);
            // H, M and S are accepted for any channel view. Channel keys must be supported, and
            // luminance keys also need luminance support.
            if (key is (Key.H or Key.M or Key.S) ||
                channel is not null && targetedChannel.SupportsInspectionChannel(channel.Value) &&
                (!ScopePaneShortcuts.InspectionUsesLuminance(key) ||
                    targetedChannel.SupportsLuminanceInspection))
            {
                if (!pictureInspectionKeys.Contains(key)) pictureInspectionKeys.Add(key);
                UpdatePictureInspection();
                e.Handled = true;
                return;
            }
        }
        int section = ScopePaneShortcuts.RegionSection(key);
        if (IsKeyboardFocused && section != 0 && view is IScopeRegionInspection region &&
            region.SupportsScopeRegion(section) &&
            (Keyboard.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
        {
            if (!pictureInspectionKeys.Contains(key)) pictureInspectionKeys.Add(key);
            UpdatePictureInspection();
            e.Handled = true;
            return;
        }
        if (IsKeyboardFocused && key == Key.W && view is IScopeColorInspection colors &&
            colors.SupportsWhiteTrace && (Keyboard.Modifiers & ~(ModifierKeys.Control | ModifierKeys.Shift)) == ModifierKeys.None)
        {
            if (!pictureInspectionKeys.Contains(key)) pictureInspectionKeys.Add(key);
            UpdatePictureInspection();
            e.Handled = true;
            return;
        }
        // Plain Space was already taken for panning above, so only Control plus Space reaches
        // here. Setting IsChecked does not raise Click, so the click handler is called directly.
        if (key == Key.Space && Keyboard.Modifiers == ModifierKeys.Control &&
            FreezeButton.Visibility == Visibility.Visible && FreezeButton.IsEnabled)
        {
            e.Handled = true;
            if (e.IsRepeat) return;
            FreezeButton.IsChecked = FreezeButton.IsChecked != true;
            Freeze_Click(FreezeButton, new RoutedEventArgs());
            return;
        }
        // As a last resort, the key and modifiers are mapped to a view index, and the event is
        // handled when SelectView reports success.
        if (ScopePaneShortcuts.SelectView(view.PrimarySelector,
            ScopePaneShortcuts.ViewIndex(key, Keyboard.Modifiers))) e.Handled = true;
    }

    private void Title_ContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        // The context menu opens only when the pointer is over the title label, tested in the
        // label's own coordinates.
        if (!new Rect(ScopeTypeLabel.RenderSize).Contains(Mouse.GetPosition(ScopeTypeLabel)))
            e.Handled = true;
    }

    private void RenameScope_Click(object sender, RoutedEventArgs e) => RenameScope();

    internal void SetScopeTitle(string? title)
    {
        // A blank or whitespace-only title clears the custom title and reverts to the module's
        // display name. TitleChanged is raised even when the text is unchanged.
        customTitle = string.IsNullOrWhiteSpace(title) ? null : title.Trim();
        ScopeTypeLabel.Text = customTitle ?? scopeModule.DisplayName;
        TitleChanged?.Invoke(this);
    }
}
