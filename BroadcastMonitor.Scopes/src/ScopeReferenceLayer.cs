/*
 * Lays user-drawn reference markers (horizontal and vertical bands, circles and points) over a
 * scope graph and lets the user add, drag, resize, edit and delete them. The host supplies,
 * through delegates, the graph's screen rectangle, the crop it shows, the available planes and the
 * sample dots, and it is told of each edit through `changed`. Mouse and key handling is attached
 * in the preview phase to the host element, so presses on a reference or a gutter are taken before
 * the graph sees them. A left press starts a drag or creates a reference, moves update it, and a
 * release or loss of capture ends it. A 100 ms timer keeps the gutters, the plane selector and the
 * samples current, and all drawing goes through DrawReferenceOverlay.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using BroadcastMonitor.Core;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using ComboBox = System.Windows.Controls.ComboBox;
using ToolTip = System.Windows.Controls.ToolTip;
using Cursors = System.Windows.Input.Cursors;
using FontWeights = System.Windows.FontWeights;
using MenuItem = System.Windows.Controls.MenuItem;
using Rect = System.Windows.Rect;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using DataTemplate = System.Windows.DataTemplate;
using DispatcherTimer = System.Windows.Threading.DispatcherTimer;
using HorizontalAlignment = System.Windows.HorizontalAlignment;
using IInputElement = System.Windows.IInputElement;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using Point = System.Windows.Point;
using Key = System.Windows.Input.Key;
using NumberFormatInfo = System.Globalization.NumberFormatInfo;
using NumberStyles = System.Globalization.NumberStyles;
using Orientation = System.Windows.Controls.Orientation;
using Pen = System.Windows.Media.Pen;
using ReferenceList = System.Collections.Generic.IReadOnlyList<BroadcastMonitor.Core.ScopeReference>;
using ReferenceListControl = System.Windows.Controls.ComboBox;
using ReferenceSelectionChangedEventArgs = System.Windows.Controls.SelectionChangedEventArgs;
using Rectangle = System.Windows.Shapes.Rectangle;
using Size = System.Windows.Size;
using Style = System.Windows.Style;
using StreamGeometry = System.Windows.Media.StreamGeometry;
using StreamGeometryContext = System.Windows.Media.StreamGeometryContext;
using TextBox = System.Windows.Controls.TextBox;
using Thickness = System.Windows.Thickness;
using VerticalAlignment = System.Windows.VerticalAlignment;
using Window = System.Windows.Window;

namespace BroadcastMonitor.Scopes;

internal sealed class ScopeReferenceLayer : Grid, IScopeReferences
{
    /// <summary>
    /// Element whose preview mouse and key events drive all interaction. It gets focus and mouse
    /// capture during drags, and its cursor shows whether a shape is armed.
    /// </summary>
    private readonly FrameworkElement eventHost;
    /// <summary>
    /// Read again on every access through ReferencePlanes, so the list can change between two
    /// calls; the timer notices such changes by comparing key strings.
    /// </summary>
    private readonly Func<IReadOnlyList<ReferencePlane>> planes;
    /// <summary>
    /// Screen rectangle of the graph in this layer's coordinates; ReferencePointer and
    /// ReferenceScreen map between it and the crop rectangle below.
    /// </summary>
    private readonly Func<Rect> bounds;
    private readonly Func<Rect> crop;
    /// <summary>
    /// When true, BeginReference and CanOpenReferenceContext refuse, so no reference can be
    /// created, dragged or given a context menu.
    /// </summary>
    private readonly Func<bool> blocked;
    /// <summary>
    /// Sample dots whose positions are already in crop coordinates; they are drawn through the
    /// screen mapping without plane projection.
    /// </summary>
    private readonly Func<IReadOnlyList<(Point Position, Color Color)>> samples;
    private readonly Action changed;
    private readonly Action refreshSamples;
    private readonly Action<Thickness> setGutter;
    /// <summary>
    /// Mixed into ReferenceOverlayRevision so that changes outside this layer also alter the
    /// revision.
    /// </summary>
    private readonly Func<int> contextRevision;
    private readonly Func<bool> gutter;
    /// <summary>
    /// Bumped by each reference edit and by RefreshVisual; one input to ReferenceOverlayRevision.
    /// </summary>
    private int referenceRevision;
    /// <summary>
    /// Shows the name of the reference under the pointer. It opens at the mouse and stays open
    /// while hovering, and it is closed on mouse leave, on popups and menus, and when editing
    /// starts.
    /// </summary>
    private readonly ToolTip hoverName = new()
    {
        Placement = PlacementMode.Mouse,
        StaysOpen = true
    };
    /// <summary>
    /// Created in InitializeReferences, hence the null-forgiving initializer; the selector and list
    /// below only exist after ReferenceOptions is first read, which is why code touching them
    /// checks first.
    /// </summary>
    private Popup referencePopup = null!;
    private ContextMenu? referenceContextMenu;
    private Border referencePanel = null!;
    private Button referenceButton = null!;
    private ReferenceSurface referenceSurface = null!;
    private StackPanel referenceOptions = null!;
    private ComboBox referencePlaneSelector = null!;
    private ReferenceListControl referenceList = null!;
    /// <summary>
    /// Replaced by a new array on every edit and never changed in place. Later entries are drawn on
    /// top and are found first, because hit tests use LastOrDefault. Creation paths stop at 256
    /// entries.
    /// </summary>
    private ScopeReference[] references = [];
    /// <summary>
    /// Shape armed by ArmReference; the next click inside the bounds creates it. It is cleared by
    /// that creation or by CancelReferenceDrag.
    /// </summary>
    private ScopeReferenceShape? addingReference;
    private string? addingPlaneKey;
    /// <summary>
    /// Id of the reference being dragged; while set, the host holds mouse capture.
    /// </summary>
    private Guid? draggedReference;
    /// <summary>
    /// True while a drag changes a circle's radius instead of its position: either its edge handle
    /// was pressed, or the circle was just created.
    /// </summary>
    private bool resizingReference;
    /// <summary>
    /// Snapshot taken at press time. Moves are computed as offsets from it, and a restoring cancel
    /// writes it back.
    /// </summary>
    private ScopeReference? dragOriginal;
    /// <summary>
    /// Set when the drag began by creating the reference, so a restoring cancel removes it instead
    /// of putting back dragOriginal.
    /// </summary>
    private bool dragWasNew;
    /// <summary>
    /// Reference the Delete key removes; it is set by presses and by the context menu.
    /// </summary>
    private Guid? selectedReference;
    private bool referencesAllowed = true;
    private readonly List<System.Windows.Controls.Button> addButtons = new();
    /// <summary>
    /// Pipe-joined plane keys last loaded into the selector; the timer reloads the selector only
    /// when this string differs.
    /// </summary>
    private string? planeKeys;
    /// <summary>
    /// Press position in plane coordinates (after Unproject). Point and line moves are measured
    /// from it.
    /// </summary>
    private Point dragStart;
    /// <summary>
    /// Every enum value, used for both the add buttons and the context-menu add entries.
    /// </summary>
    private static readonly ScopeReferenceShape[] Shapes = Enum.GetValues<ScopeReferenceShape>();

    /// <summary>
    /// Frozen so one shared instance can be used by every draw call and by the "+" button.
    /// </summary>
    internal static readonly Brush GutterBrush = CreateGutterBrush();

    /// <summary>
    /// Stores the host delegates and defaults the optional gutter delegate to a constant false. It
    /// makes the host focusable so it can receive the Delete and Esc keys, then builds the child
    /// elements and event hooks.
    /// </summary>
    internal ScopeReferenceLayer(FrameworkElement eventHost,
        Func<IReadOnlyList<ReferencePlane>> planes, Func<Rect> bounds, Func<Rect> crop,
        Func<bool> blocked, Func<IReadOnlyList<(Point Position, Color Color)>> samples,
        Action changed, Action refreshSamples, Action<Thickness> setGutter,
        Func<int> contextRevision, Func<bool>? gutter = null)
    {
        this.eventHost = eventHost;
        this.planes = planes;
        this.bounds = bounds;
        this.crop = crop;
        this.blocked = blocked;
        this.samples = samples;
        this.changed = changed;
        this.refreshSamples = refreshSamples;
        this.setGutter = setGutter;
        this.contextRevision = contextRevision;
        this.gutter = gutter ?? (() => false);
        ClipToBounds = true; eventHost.Focusable = true; InitializeReferences();
    }
    private static Brush CreateGutterBrush()
    {
        // Frozen dark gray shared by the gutter strips, corner squares and the add button.
        var brush = new SolidColorBrush(Color.FromRgb(52, 52, 52));
        brush.Freeze();
        return brush;
    }

    private IReadOnlyList<ReferencePlane> ReferencePlanes => planes();
    /// <summary>
    /// True when any plane supports any shape, meaning there is at least one plane with a marker to
    /// show in a gutter.
    /// </summary>
    private bool ReferenceGutter => ReferencePlanes.Any(plane => plane.Horizontal || plane.Vertical || plane.Circle || plane.Point);

    /// <summary>
    /// Clicking a gutter creates only horizontal or vertical lines, so when this holds, the "+"
    /// button is hidden.
    /// </summary>
    internal bool CanCreateInGutter => ReferencePlanes.Any(plane => plane.Horizontal || plane.Vertical);
    internal Popup ReferencePopup => referencePopup;

    internal Thickness GutterThickness
    {
        // Gives each side a 16 px strip. Left or right holds markers of planes with horizontal,
        // circle or point references, chosen by RightGutter; top or bottom holds those with
        // vertical, circle or point references, chosen by TopGutter. For example, a single plane
        // with only Point, RightGutter true and TopGutter false gives (0, 0, 16, 16).
        get
        {
            if (!referencesAllowed) return default;
            var current = ReferencePlanes;
            return new Thickness(current.Any(p => (p.Horizontal || p.Circle || p.Point) && !p.RightGutter) ? 16 : 0,
                current.Any(p => (p.Vertical || p.Circle || p.Point) && p.TopGutter) ? 16 : 0,
                current.Any(p => (p.Horizontal || p.Circle || p.Point) && p.RightGutter) ? 16 : 0,
                current.Any(p => (p.Vertical || p.Circle || p.Point) && !p.TopGutter) ? 16 : 0);
        }
    }
    /// <summary>
    /// True when any visible reference or any sample dot would be drawn.
    /// </summary>
    internal bool HasReferenceOverlay => referencesAllowed &&
        (references.Any(reference => reference.Visible) || samples().Count > 0);
    /// <summary>
    /// Combines the edit counter, the host's revision, the crop and the layer size, so a change in
    /// any of them gives a different value.
    /// </summary>
    internal int ReferenceOverlayRevision => HashCode.Combine(referenceRevision, contextRevision(),
        crop(), ActualWidth, ActualHeight);
    internal System.Windows.Rect ReferenceImageBounds => ReferenceBounds();
    internal void PrepareReferenceOverlay() => refreshSamples();
    /// <summary>
    /// Wraps the current array. Because edits swap in new arrays, a wrapper obtained earlier keeps
    /// showing the old contents.
    /// </summary>
    public IReadOnlyList<ScopeReference> References => Array.AsReadOnly(references);
    /// <summary>
    /// Bumps the revision without raising `changed`, then asks the surface to redraw.
    /// </summary>
    internal void RefreshVisual() { referenceRevision++; referenceSurface.InvalidateVisual(); }

    public FrameworkElement? ReferenceOptions
    {
        // Returns null when references are not allowed or there are no planes. Otherwise it builds
        // the panel on the first call and returns that same panel afterwards. The plane selector
        // starts with the plane list read at build time, and the timer resyncs it later.
        get
        {
            if (!referencesAllowed || ReferencePlanes.Count == 0) return null;
            if (referenceOptions != null) return referenceOptions;
            referenceOptions = new StackPanel { Margin = new Thickness(10) };
            // Resource references pick up the theme brushes by key and follow later theme changes.
            referenceOptions.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
            referenceOptions.Children.Add(new TextBlock
            {
                Text = "User references",
                FontWeight = FontWeights.SemiBold
            });
            referencePlaneSelector = new ComboBox
            {
                ItemsSource = ReferencePlanes,
                SelectedIndex = 0,
                Margin = new Thickness(0, 4, 0, 4)
            };
            referenceOptions.Children.Add(referencePlaneSelector);
            // Each plane change enables only the add buttons for shapes that plane supports.
            referencePlaneSelector.SelectionChanged += (_, _) => UpdateAddButtons();
            var add = new StackPanel { Orientation = Orientation.Horizontal };
            foreach (var shape in Shapes)
            {
                // The Tag carries the shape so that UpdateAddButtons can test each button against
                // the selected plane.
                var button = new Button
                {
                    Content = "+ " + shape,
                    Margin = new Thickness(0, 0, 5, 4),
                    Tag = shape
                };
                // Arms the shape for the selected plane and closes the panel. It then moves
                // keyboard focus to the host so Esc can cancel the armed shape; focus is only
                // moved once the layer is in a window.
                button.Click += (_, _) =>
                {
                    var plane = referencePlaneSelector.SelectedItem as ReferencePlane;
                    if (plane == null || !Supports(plane, shape)) return;
                    ArmReference(shape, plane.Key); referencePopup.IsOpen = false;
                    if (Window.GetWindow(this) != null) System.Windows.Input.Keyboard.Focus(eventHost);
                };
                add.Children.Add(button);
                addButtons.Add(button);
            }
            referenceOptions.Children.Add(add);
            referenceOptions.Children.Add(new TextBlock
            {
                Text = "Choose + Point for a 2D coordinate or + Circle for a target, then click the graph. Drag to move; drag a circle edge to resize.\nDouble-click to edit. Delete removes a selected reference. Esc cancels.",
                TextWrapping = TextWrapping.Wrap,
                MaxWidth = 330
            });
            // A ComboBox (through the alias) that lists the references by name; the template binds
            // each item's Name.
            referenceList = new ReferenceListControl
            {
                Margin = new Thickness(0, 5, 0, 4)
            };
            var nameTemplate = new FrameworkElementFactory(typeof(TextBlock));
            nameTemplate.SetBinding(TextBlock.TextProperty, new System.Windows.Data.Binding("Name"));
            referenceList.ItemTemplate = new DataTemplate { VisualTree = nameTemplate };
            referenceList.SetResourceReference(ReferenceListControl.BackgroundProperty, "ControlBrush");
            referenceList.SetResourceReference(ReferenceListControl.ForegroundProperty, "TextBrush");
            referenceList.SetResourceReference(ReferenceListControl.BorderBrushProperty, "BorderBrush");
            referenceList.MouseDoubleClick += (_, _) =>
            { if (referenceList.SelectedItem is ScopeReference reference) EditReference(reference); };
            // Delete in the list removes its selected reference without going through
            // selectedReference.
            referenceList.KeyDown += (_, args) =>
            {
                if (args.Key == Key.Delete && referenceList.SelectedItem is ScopeReference reference)
                { RemoveReference(reference.Id); args.Handled = true; }
            };
            referenceOptions.Children.Add(referenceList);
            var edit = new Button { Content = "Edit selected reference", HorizontalAlignment = HorizontalAlignment.Left };
            edit.Click += (_, _) =>
            { if (referenceList.SelectedItem is ScopeReference reference) EditReference(reference); };
            referenceOptions.Children.Add(edit);
            var remove = new Button { Content = "Delete selected reference", HorizontalAlignment = HorizontalAlignment.Left };
            remove.Click += (_, _) =>
            { if (referenceList.SelectedItem is ScopeReference reference) RemoveReference(reference.Id); };
            referenceOptions.Children.Add(remove);
            var close = new Button { Content = "Close", HorizontalAlignment = HorizontalAlignment.Right, Margin = new Thickness(0, 6, 0, 0) };
            close.Click += (_, _) => referencePopup.IsOpen = false;
            referenceOptions.Children.Add(close);
            // Fills the list and sets the button states now that referenceOptions is assigned;
            // before this assignment the call would return early.
            RefreshReferenceOptions();
            return referenceOptions;
        }
    }

    public void ConfigureReferences(ProductEdition edition)
    {
        // On a disallowing edition, any drag is cancelled with restore, so a half-created
        // reference is dropped, and open tooltip and menu are closed. Gutters, panel visibility
        // and listeners are refreshed in either case.
        referencesAllowed = EditionPolicy.AllowsScopeReferences(edition);
        if (!referencesAllowed)
        { CancelReferenceDrag(true); hoverName.IsOpen = false;
          if (referenceContextMenu != null) referenceContextMenu.IsOpen = false; }
        ApplyReferenceGutter(); RefreshReferenceOptions(); ReferenceChanged();
    }

    public void SetReferences(IEnumerable<ScopeReference> values)
    {
        // Throws when called off the UI thread. Null and invalid entries are dropped, only the
        // first entry for each Id is kept, and at most 256 survive; for example, 300 valid
        // distinct entries leave the first 256. An ongoing drag whose Id is gone ends at its next
        // move, when MoveReference cancels it.
        Dispatcher.VerifyAccess();
        references = values.Where(reference => reference != null && reference.IsValid)
            .DistinctBy(reference => reference.Id).Take(256).ToArray();
        ReferenceChanged();
    }

    private void ReferenceChanged()
    {
        // The revision is raised before `changed` runs, so listeners reading
        // ReferenceOverlayRevision see the new value.
        referenceRevision++;
        changed();
        RefreshReferenceOptions(); referenceSurface?.InvalidateVisual();
    }

    private void RefreshReferenceOptions()
    {
        // Nothing to refresh until ReferenceOptions has built the panel.
        if (referenceOptions == null) return;
        UpdateAddButtons();
        referenceOptions.Visibility = referencesAllowed ? Visibility.Visible : Visibility.Collapsed;
        // Entries are replaced with new objects on edit, so the selection is carried over by Id,
        // not by object; an edited reference stays selected.
        var selectedId = (referenceList.SelectedItem as ScopeReference)?.Id;
        referenceList.ItemsSource = references;
        referenceList.SelectedItem = references.FirstOrDefault(reference => reference.Id == selectedId);
    }
    private void UpdateAddButtons()
    {
        var plane = referencePlaneSelector?.SelectedItem as ReferencePlane;
        foreach (var button in addButtons)
            button.IsEnabled = plane != null && Supports(plane, (ScopeReferenceShape)button.Tag);
    }

    /// <summary>
    /// Maps each shape to the plane flag that enables it; an enum value outside the four known
    /// shapes is never supported.
    /// </summary>
    private static bool Supports(ReferencePlane plane, ScopeReferenceShape shape) => shape switch
    {
        ScopeReferenceShape.Horizontal => plane.Horizontal,
        ScopeReferenceShape.Vertical => plane.Vertical,
        ScopeReferenceShape.Circle => plane.Circle,
        ScopeReferenceShape.Point => plane.Point,
        _ => false
    };

    private void ApplyReferenceGutter()
    {
        // Pushes the current strip widths to the host so it can make room for the gutters.
        setGutter(GutterThickness);
        // The "+" button appears only when gutters exist but none of the planes allows
        // gutter-click creation, which leaves the button as the way to open the add panel.
        if (referenceButton != null)
            referenceButton.Visibility = referencesAllowed &&
                ReferenceGutter && !CanCreateInGutter ? Visibility.Visible : Visibility.Collapsed;
        if (referenceButton != null && referenceButton.Visibility == Visibility.Visible && ActualWidth > 0)
        {
            // First() cannot fail here, because a visible button needs ReferenceGutter, which
            // needs at least one plane. The first plane decides the corner. For example, area Left
            // 20 and Bottom 200 with RightGutter and TopGutter false give the margin (4, 200).
            var area = ReferenceBounds(); var plane = ReferencePlanes.First();
            referenceButton.Margin = new Thickness(Math.Max(0, plane.RightGutter ? area.Right : area.Left - 16),
                Math.Max(0, plane.TopGutter ? area.Top - 16 : area.Bottom), 0, 0);
        }
        // The popup is closed whenever references become disallowed.
        if (!referencesAllowed && referencePanel != null) referencePopup.IsOpen = false;
    }

    private void InitializeReferences()
    {
        // The surface ignores hit testing so clicks reach the host element, where the preview
        // handlers below decide what they mean.
        referenceSurface = new ReferenceSurface(this) { IsHitTestVisible = false };
        Children.Add(referenceSurface);
        referencePanel = new Border
        {
            BorderThickness = new Thickness(1),
            Width = 370
        };
        referencePanel.SetResourceReference(System.Windows.Controls.Border.BackgroundProperty, "PanelBrush");
        referencePanel.SetResourceReference(System.Windows.Controls.Border.BorderBrushProperty, "BorderBrush");
        referencePanel.SetResourceReference(TextBlock.ForegroundProperty, "TextBrush");
        // StaysOpen keeps the popup open when focus moves elsewhere; it is closed explicitly by
        // Esc, Close, add buttons, editor completion and unload.
        referencePopup = new Popup
        {
            Child = referencePanel,
            PlacementTarget = this,
            Placement = PlacementMode.Relative,
            StaysOpen = true,
            AllowsTransparency = true
        };
        Children.Add(referencePopup);
        // Esc inside the panel closes it before the host's key handler sees the key.
        referencePanel.PreviewKeyDown += (_, args) =>
        { if (args.Key == Key.Escape) { referencePopup.IsOpen = false; args.Handled = true; } };
        // Sized to match the 16 px gutter and aligned top-left, so ApplyReferenceGutter can place
        // it into a gutter corner using only its Margin.
        referenceButton = new Button
        {
            Content = "+", Width = 16, Height = 16, Padding = new Thickness(),
            HorizontalAlignment = HorizontalAlignment.Left,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(),
            Background = GutterBrush, ToolTip = "Add references"
        };
        referenceButton.Click += (_, _) =>
        { hoverName.IsOpen = false; ShowReferencePanel(ReferenceOptions); };
        Children.Add(referenceButton);
        eventHost.MouseLeave += (_, _) => hoverName.IsOpen = false;
        // Runs only between Loaded and Unloaded. Background priority keeps its work behind input
        // and layout.
        var timer = new DispatcherTimer(DispatcherPriority.Background, Dispatcher)
        { Interval = TimeSpan.FromMilliseconds(100) };
        timer.Tick += (_, _) =>
        {
            ApplyReferenceGutter();
            // Skipped while the drop-down is open so items are not swapped under the user. On a
            // change of keys, the selection is restored by key, or else falls back to the first
            // plane.
            if (referencePlaneSelector is { IsDropDownOpen: false })
            {
                var current = ReferencePlanes;
                var keys = string.Join("|", current.Select(plane => plane.Key));
                if (keys != planeKeys)
                {
                    var selectedKey = (referencePlaneSelector.SelectedItem as ReferencePlane)?.Key;
                    referencePlaneSelector.ItemsSource = current;
                    referencePlaneSelector.SelectedItem = current.FirstOrDefault(plane => plane.Key == selectedKey) ??
                        current.FirstOrDefault();
                    planeKeys = keys; UpdateAddButtons();
                }
            }
            // Samples are refetched and the overlay redrawn on every tick, whether or not anything
            // changed.
            refreshSamples(); referenceSurface.InvalidateVisual();
        };
        Loaded += (_, _) =>
        {
            ApplyReferenceGutter();
            timer.Start();
        };
        Unloaded += (_, _) =>
        {
            // Unloading stops the timer, closes every popup and cancels any drag with restore,
            // then notifies the host.
            timer.Stop(); if (referenceContextMenu != null) referenceContextMenu.IsOpen = false;
            referencePopup.IsOpen = false; hoverName.IsOpen = false;
            CancelReferenceDrag(true); changed();
        };
        eventHost.PreviewMouseLeftButtonDown += ReferenceMouseDown;
        // A right press on a gutter or marker is marked handled so the host does not act on it;
        // the menu itself opens on release.
        eventHost.PreviewMouseRightButtonDown += (_, args) =>
        { if (!IsReferenceControl(args.OriginalSource as DependencyObject) &&
            CanOpenReferenceContext(args.GetPosition(referenceSurface))) args.Handled = true; };
        // Presses on the panel or "+" button are left alone. When no menu applies, the release
        // passes through unhandled. An ongoing drag is ended keeping its current state, and any
        // earlier menu is closed before the new one opens at the pointer.
        eventHost.PreviewMouseRightButtonUp += (_, args) =>
        { if (IsReferenceControl(args.OriginalSource as DependencyObject)) return;
          var pointer = args.GetPosition(referenceSurface);
          var menu = CreateReferenceContextMenu(pointer); if (menu == null) return;
          CancelReferenceDrag(false); hoverName.IsOpen = false; referencePopup.IsOpen = false;
          if (referenceContextMenu != null) referenceContextMenu.IsOpen = false;
          referenceContextMenu = menu; menu.PlacementTarget = this;
          menu.Placement = PlacementMode.RelativePoint; menu.HorizontalOffset = pointer.X;
          menu.VerticalOffset = pointer.Y; menu.IsOpen = true; args.Handled = true; };
        eventHost.PreviewMouseMove += ReferenceMouseMove;
        // Releasing the left button ends a drag and keeps the result, which MoveReference has
        // already stored.
        eventHost.PreviewMouseLeftButtonUp += (_, args) =>
        { if (draggedReference != null) { CancelReferenceDrag(false); args.Handled = true; } };
        // Losing capture, for example to another window, ends the drag the same way as a release.
        eventHost.LostMouseCapture += (_, _) =>
        { if (draggedReference != null) CancelReferenceDrag(false); };
        eventHost.PreviewKeyDown += (_, args) =>
        {
            // While the panel is open, only Esc is taken; other keys pass through to the panel's
            // controls.
            if (referencePopup.IsOpen)
            { if (args.Key == Key.Escape) { referencePopup.IsOpen = false; args.Handled = true; } return; }
            // Delete is ignored when it comes from a TextBox so that typing elsewhere is not
            // turned into a removal.
            if (args.Key == Key.Delete && selectedReference is { } id && args.OriginalSource is not TextBox)
            { RemoveReference(id); selectedReference = null; args.Handled = true; }
            // Esc undoes an active drag (removing a just-created reference) or disarms an armed
            // shape.
            if (args.Key == Key.Escape && (draggedReference != null || addingReference != null))
            { CancelReferenceDrag(true); args.Handled = true; }
        };
    }

    private Rect ReferenceBounds() => bounds();
    /// <summary>
    /// Linear map from screen to crop coordinates. For example, bounds (10, 10, 200, 100), crop (0,
    /// 0, 1, 1) and pointer (110, 60) give (0.5, 0.5). The Math.Max(1, …) guard keeps zero-size
    /// bounds from dividing by zero.
    /// </summary>
    private Point ReferencePointer(Point pointer, Rect bounds)
    {
        var crop = this.crop();
        return new Point(crop.X + (pointer.X - bounds.X) / Math.Max(1, bounds.Width) * crop.Width,
            crop.Y + (pointer.Y - bounds.Y) / Math.Max(1, bounds.Height) * crop.Height);
    }

    /// <summary>
    /// Inverse of ReferencePointer. It has no zero guard, so an empty crop yields non-finite
    /// points, which the drawing and marker code skip. An override crop lets callers draw for a
    /// crop other than the live one.
    /// </summary>
    private Point ReferenceScreen(Point position, Rect bounds, Rect? overrideCrop = null)
    {
        var crop = overrideCrop ?? this.crop();
        return new Point(bounds.X + (position.X - crop.X) / crop.Width * bounds.Width,
            bounds.Y + (position.Y - crop.Y) / crop.Height * bounds.Height);
    }

    private ReferencePlane? FindReferencePlane(ScopeReference reference)
    {
        // Takes the first plane with the reference's key that supports its shape and specializes
        // it with ForShape. It then applies AtDepth with the reference's Z when the plane provides
        // it. A null result hides the reference and makes it impossible to hit.
        var plane = ReferencePlanes.FirstOrDefault(plane => plane.Key == reference.Plane && Supports(plane, reference.Shape))?.ForShape(reference.Shape);
        return plane?.AtDepth?.Invoke(reference.Z) ?? plane;
    }

    /// <summary>
    /// On planes with Picture set, X and Y pass through ScopeReference.Position with the
    /// reference's anchor before projection; on other planes they are projected as stored.
    /// </summary>
    private static Point ReferencePosition(ScopeReference reference, ReferencePlane plane) =>
        plane.Project(new Point(
            plane.Picture ? ScopeReference.Position(reference.X, reference.Anchor) : reference.X,
            plane.Picture ? ScopeReference.Position(reference.Y, reference.Anchor) : reference.Y));

    private void ReferenceMouseDown(object sender, MouseButtonEventArgs args)
    {
        // Clicks on the panel or the "+" button are left to those controls.
        if (IsReferenceControl(args.OriginalSource as DependencyObject)) return;
        // While the panel is open, presses on the graph are swallowed so they neither start drags
        // nor reach the graph.
        if (referencePopup.IsOpen) { args.Handled = true; return; }
        if (BeginReference(args.GetPosition(referenceSurface), args.ClickCount)) args.Handled = true;
    }

    internal bool PictureInteractionActive => addingReference != null || draggedReference != null || referencePopup.IsOpen;

    /// <summary>
    /// Refuses, without arming, when references are disallowed, the key is unknown or the plane
    /// lacks the shape. On success it syncs the selector, if built, and shows a crosshair cursor
    /// until the shape is placed or cancelled.
    /// </summary>
    internal bool ArmReference(ScopeReferenceShape shape, string planeKey)
    {
        var plane = ReferencePlanes.FirstOrDefault(item => item.Key == planeKey);
        if (!referencesAllowed || plane == null || !Supports(plane, shape)) return false;
        addingReference = shape; addingPlaneKey = planeKey;
        if (referencePlaneSelector != null)
            referencePlaneSelector.SelectedItem = referencePlaneSelector.Items.Cast<ReferencePlane>().FirstOrDefault(item => item.Key == planeKey);
        eventHost.Cursor = Cursors.Cross; return true;
    }
    internal void EndReference(bool cancel = false) => CancelReferenceDrag(cancel);

    internal bool BeginReference(Point pointer, int clickCount = 1)
    {
        // Each strip flag is a 16 px band just outside one edge, limited to that edge's span, so
        // corner squares are not part of any strip. Left and top exclude the bounds edge itself,
        // while right and bottom exclude it on the outer side.
        if (!referencesAllowed || ReferencePlanes.Count == 0 || blocked()) return false;
        var bounds = ReferenceBounds();
        var left = pointer.X >= bounds.Left - 16 && pointer.X < bounds.Left && pointer.Y >= bounds.Top && pointer.Y <= bounds.Bottom;
        var right = pointer.X > bounds.Right && pointer.X <= bounds.Right + 16 && pointer.Y >= bounds.Top && pointer.Y <= bounds.Bottom;
        var bottom = pointer.Y > bounds.Bottom && pointer.Y <= bounds.Bottom + 16 && pointer.X >= bounds.Left && pointer.X <= bounds.Right;
        var top = pointer.Y >= bounds.Top - 16 && pointer.Y < bounds.Top && pointer.X >= bounds.Left && pointer.X <= bounds.Right;
        var gutter = ReferenceGutter && (left || right || bottom || top);
        if (!gutter && !bounds.Contains(pointer)) return false;
        // Only checked when nothing is armed. In a gutter, a reference is found by its marker
        // triangle, and inside the graph by its drawn shape; the topmost match wins.
        var hit = addingReference == null ? references.LastOrDefault(reference =>
            gutter ? MarkerHit(reference, pointer, bounds) : ReferenceHit(reference, pointer, bounds, false, out _)) : null;
        if (hit != null)
        {
            // Double-clicking a reference ends any drag, keeping its state, and opens the editor
            // instead of starting a new drag.
            if (clickCount == 2) { CancelReferenceDrag(false); EditReference(hit); return true; }
            // Called again only to learn whether the circle's edge handle was pressed; gutter
            // presses always move and never resize.
            ReferenceHit(hit, pointer, bounds, false, out resizingReference);
            if (gutter) resizingReference = false;
            selectedReference = hit.Id; dragWasNew = false; dragOriginal = hit;
            // FindReferencePlane cannot be null here, because both hit tests return false for a
            // reference without a plane.
            dragStart = FindReferencePlane(hit)!.Unproject(ReferencePointer(pointer, bounds));
            draggedReference = hit.Id;
            // Focus lets Delete and Esc reach the host; capture keeps moves and the release coming
            // even outside the element.
            eventHost.Focus(); eventHost.CaptureMouse(); return true;
        }
        // Without an armed shape, a gutter click creates a horizontal line from the left or right
        // strip and a vertical line from the top or bottom strip. An unarmed click inside the
        // graph creates nothing.
        var shape = addingReference ?? (gutter ? left || right ? ScopeReferenceShape.Horizontal : ScopeReferenceShape.Vertical : (ScopeReferenceShape?)null);
        if (shape == null || addingReference != null && !bounds.Contains(pointer)) return false;
        // Plane choice falls through three steps: first the armed plane's key; then the first
        // plane supporting the shape whose gutter side matches the clicked strip (a right-strip
        // click needs RightGutter true); then the first plane.
        var plane = (addingReference == null ? null :
            ReferencePlanes.FirstOrDefault(current => current.Key == addingPlaneKey))
            ?? ReferencePlanes.FirstOrDefault(current => Supports(current, shape.Value) &&
            (!(left || right) || current.RightGutter == right) && (!(top || bottom) || current.TopGutter == top))
            ?? ReferencePlanes.First();
        // Looks the chosen key up again in a freshly read plane list, so the plane used below is
        // taken from the current list.
        plane = ReferencePlanes.FirstOrDefault(current => current.Key == plane.Key) ?? ReferencePlanes.First();
        if (!Supports(plane, shape.Value) || references.Length >= 256) return false;
        plane = plane.ForShape(shape.Value);
        // The new reference sits at the click in plane coordinates. Its band width is 1% of the
        // smaller axis range and its radius 10% of the X range; for example, X 0..1 and Y
        // −0.5..0.5 give width 0.01 and radius 0.1. The name counts entries, so it can repeat
        // after deletions.
        var picturePoint = plane.Unproject(ReferencePointer(pointer, bounds));
        var created = new ScopeReference { Name = $"Reference {references.Length + 1}", Plane = plane.Key,
            Shape = shape.Value, X = picturePoint.X, Y = picturePoint.Y, Z = plane.DefaultDepth,
            Width = Math.Min(plane.XMaximum - plane.XMinimum, plane.YMaximum - plane.YMinimum) / 100,
            Radius = (plane.XMaximum - plane.XMinimum) / 10 };
        if (!created.IsValid) return false;
        // The new reference is appended, so it draws on top, and the shape is disarmed. A drag
        // starts at once so the user can keep positioning it; a circle starts in resize mode so
        // dragging sets its radius.
        references = [.. references, created]; addingReference = null; eventHost.Cursor = null;
        selectedReference = created.Id; dragWasNew = true; draggedReference = created.Id;
        dragOriginal = created; dragStart = picturePoint; resizingReference = shape == ScopeReferenceShape.Circle;
        ReferenceChanged(); eventHost.Focus(); eventHost.CaptureMouse(); return true;
    }

    private bool ReferenceHit(ScopeReference reference, Point pointer, Rect bounds, bool gutter, out bool edge)
    {
        // Lines and bands are hit within their band plus 7 px on each side, along their whole axis
        // range; with gutter true, a horizontal line's X extent is not checked.
        edge = false;
        var plane = FindReferencePlane(reference);
        if (!reference.Visible || plane == null) return false;
        var center = ReferenceScreen(ReferencePosition(reference, plane), bounds);
        if (reference.Shape is ScopeReferenceShape.Horizontal or ScopeReferenceShape.Vertical)
        {
            var horizontal = reference.Shape == ScopeReferenceShape.Horizontal;
            var referenceX = plane.Picture ? ScopeReference.Position(reference.X, reference.Anchor) : reference.X;
            var referenceY = plane.Picture ? ScopeReference.Position(reference.Y, reference.Anchor) : reference.Y;
            var start = ReferenceScreen(plane.Project(new Point(horizontal ? plane.XMinimum : referenceX,
                    horizontal ? referenceY : plane.YMinimum)), bounds);
            var end = ReferenceScreen(plane.Project(new Point(horizontal ? plane.XMaximum : referenceX,
                horizontal ? referenceY : plane.YMaximum)), bounds);
            var widthStart = ReferenceScreen(plane.Project(new Point(referenceX - (horizontal ? 0 : reference.Width / 2),
                    referenceY - (horizontal ? reference.Width / 2 : 0))), bounds);
            var widthEnd = ReferenceScreen(plane.Project(new Point(referenceX + (horizontal ? 0 : reference.Width / 2),
                referenceY + (horizontal ? reference.Width / 2 : 0))), bounds);
            if (!horizontal)
                return pointer.X >= Math.Min(widthStart.X, widthEnd.X) - 7 && pointer.X <= Math.Max(widthStart.X, widthEnd.X) + 7 &&
                    pointer.Y >= Math.Min(start.Y, end.Y) - 7 && pointer.Y <= Math.Max(start.Y, end.Y) + 7;
            return pointer.Y >= Math.Min(widthStart.Y, widthEnd.Y) - 7 && pointer.Y <= Math.Max(widthStart.Y, widthEnd.Y) + 7 &&
                (gutter || pointer.X >= Math.Min(start.X, end.X) - 7 && pointer.X <= Math.Max(start.X, end.X) + 7);
        }
        // Circles and points have no gutter body, so they only match in gutter mode through their
        // markers.
        if (gutter) return false;
        // A point is hit within 9 px of its drawn center.
        if (reference.Shape == ScopeReferenceShape.Point) return (pointer - center).Length <= 9;
        var picturePoint = plane.Unproject(ReferencePointer(pointer, bounds));
        var data = new Point(plane.Picture ? ScopeReference.Position(reference.X, reference.Anchor) : reference.X,
            plane.Picture ? ScopeReference.Position(reference.Y, reference.Anchor) : reference.Y);
        var distance = (picturePoint - data).Length;
        // The edit point is where the ring meets the ray from the center toward the pointer,
        // worked out in plane coordinates. For example, center (0, 0), radius 0.1 and pointer
        // (0.3, 0.4) give distance 0.5 and edit point (0.06, 0.08). A pointer exactly on the
        // center uses the +X point, where the handle is drawn.
        var editPoint = distance > 0 ? new Point(data.X + (picturePoint.X - data.X) * reference.Radius / distance,
            data.Y + (picturePoint.Y - data.Y) * reference.Radius / distance) : new Point(data.X + reference.Radius, data.Y);
        // Any point of the ring within 7 px on screen counts as the edge. Otherwise the ring is
        // hit within half the band width in plane units, or near its center.
        edge = (pointer - ReferenceScreen(plane.Project(editPoint), bounds)).Length <= 7;
        return edge || Math.Abs(distance - reference.Radius) <= reference.Width / 2 ||
            (pointer - center).Length <= 9;
    }

    private void ReferenceMouseMove(object sender, MouseEventArgs args)
    {
        // Hover names are suppressed while the panel or context menu is open.
        if (referencePopup.IsOpen || referenceContextMenu?.IsOpen == true)
        {
            hoverName.IsOpen = false;
            return;
        }
        if (args.LeftButton != MouseButtonState.Pressed)
        {
            // A drag still marked active with the button already up (a missed release) is ended,
            // keeping its state. The hover name then shows the topmost reference whose marker, or
            // whose body inside the bounds, is under the pointer.
            if (draggedReference != null) CancelReferenceDrag(false);
            var pointer = args.GetPosition(referenceSurface); var bounds = ReferenceBounds();
            var include = (ScopeReference reference) => MarkerHit(reference, pointer, bounds) || bounds.Contains(pointer) && ReferenceHit(reference, pointer, bounds, false, out _);
            var hit = IsReferenceControl(args.OriginalSource as DependencyObject) ? null :
                references.LastOrDefault(include);
            hoverName.Content = hit?.Name;
            hoverName.PlacementTarget = eventHost;
            hoverName.IsOpen = hit != null;
            return;
        }
        if (MoveReference(args.GetPosition(referenceSurface))) args.Handled = true;
    }

    internal bool MoveReference(Point pointer)
    {
        // Returns false when no drag is active. If the dragged reference or its plane has
        // disappeared, the drag is cancelled with restore.
        if (draggedReference is not { } id) return false;
        var current = references.FirstOrDefault(item => item.Id == id);
        var plane = current == null ? null : FindReferencePlane(current);
        if (plane == null) { CancelReferenceDrag(true); return false; }
        var picture = plane.Unproject(ReferencePointer(pointer, ReferenceBounds()));
        var origin = new Point(
            plane.Picture ? ScopeReference.Position(dragOriginal!.X, dragOriginal.Anchor) : dragOriginal!.X,
            plane.Picture ? ScopeReference.Position(dragOriginal.Y, dragOriginal.Anchor) : dragOriginal.Y);
        // A point moves by the projected distance the pointer has travelled: the origin is
        // projected, that distance is added, and the result is unprojected, so the point tracks
        // the cursor even on non-linear planes. For End-anchored references on Picture planes the
        // stored change is negated.
        var next = current!.Shape == ScopeReferenceShape.Point
            ? current with
            {
                X = dragOriginal.X + (plane.Picture && current.Anchor == ScopeReferenceAnchor.End ? -1 : 1) *
                    (plane.Unproject(plane.Project(origin) + (plane.Project(picture) - plane.Project(dragStart))).X - origin.X),
                Y = dragOriginal.Y + (plane.Picture && current.Anchor == ScopeReferenceAnchor.End ? -1 : 1) *
                    (plane.Unproject(plane.Project(origin) + (plane.Project(picture) - plane.Project(dragStart))).Y - origin.Y)
            }
                : resizingReference
            ? current with
            {
                Radius = Math.Sqrt(Math.Pow(picture.X - (plane.Picture ? ScopeReference.Position(current.X, current.Anchor) : current.X), 2) +
                    Math.Pow(picture.Y - (plane.Picture ? ScopeReference.Position(current.Y, current.Anchor) : current.Y), 2))
            }
                : current with
                {
                    X = dragOriginal!.X + (current.Shape == ScopeReferenceShape.Horizontal ? 0 :
                        (plane.Picture && current.Anchor == ScopeReferenceAnchor.End ? -1 : 1) * (picture.X - dragStart.X)),
                    Y = dragOriginal.Y + (current.Shape == ScopeReferenceShape.Vertical ? 0 :
                        (plane.Picture && current.Anchor == ScopeReferenceAnchor.End ? -1 : 1) * (picture.Y - dragStart.Y))
                };
        // An invalid result is skipped but still reported as handled, so the drag continues from
        // the last valid state.
        if (next.IsValid)
        {
            references = references.Select(item => item.Id == id ? next : item).ToArray();
            ReferenceChanged();
        }
        return true;
    }

    private void CancelReferenceDrag(bool restore)
    {
        // With restore, a reference created by this drag is removed and any other one gets its
        // original back. Without restore, the current state stays, because MoveReference has
        // already stored each step.
        if (restore && draggedReference is { } id && dragOriginal != null)
            references = dragWasNew
                ? references.Where(item => item.Id != id).ToArray()
                : references.Select(item => item.Id == id ? dragOriginal : item).ToArray();
        if (restore && draggedReference != null) ReferenceChanged();
        // Arming, cursor and capture are cleared in every case, so this also serves to disarm a
        // shape when no drag is active.
        draggedReference = null; dragOriginal = null; dragWasNew = false; addingReference = null; eventHost.Cursor = null;
        if (eventHost.IsMouseCaptured) eventHost.ReleaseMouseCapture();
        referenceSurface?.InvalidateVisual();
    }
    private void RemoveReference(Guid id)
    {
        if (selectedReference == id) selectedReference = null;
        references = references.Where(reference => reference.Id != id).ToArray();
        ReferenceChanged();
    }

    private bool IsReferenceControl(DependencyObject? source)
    {
        // Walks up from the event source until it reaches the host or runs out of parents. It uses
        // visual parents for Visuals and logical parents for other elements such as text content.
        while (source != null && source != eventHost)
        {
            if (source == referencePanel || source == referenceButton) return true;
            source = source is Visual ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    // Panel clipping prevents the reference surface from receiving its outward hit area.
    private bool IsReferenceGutter(Point pointer, Rect area)
    {
        // Uses the strip widths actually shown, so a side without a gutter never matches. Unlike
        // BeginReference, the left and right strips here also reach into the top and bottom
        // strips, so a press on a corner square opens the menu.
        var gutter = GutterThickness;
        if (gutter.Left > 0 && pointer.X >= area.Left - 16 && pointer.X < area.Left &&
            pointer.Y >= area.Top - gutter.Top && pointer.Y <= area.Bottom + gutter.Bottom) return true;
        if (gutter.Right > 0 && pointer.X > area.Right && pointer.X <= area.Right + 16 &&
            pointer.Y >= area.Top - gutter.Top && pointer.Y <= area.Bottom + gutter.Bottom) return true;
        if (gutter.Top > 0 && pointer.Y >= area.Top - 16 && pointer.Y < area.Top &&
            pointer.X >= area.Left && pointer.X <= area.Right) return true;
        return gutter.Bottom > 0 && pointer.Y > area.Bottom && pointer.Y <= area.Bottom + 16 &&
            pointer.X >= area.Left && pointer.X <= area.Right;
    }

    private bool CanOpenReferenceContext(Point pointer)
    {
        // The menu is offered only where something applies: in a shown gutter strip, or on a
        // reference's marker.
        if (!referencesAllowed || blocked() || ReferencePlanes.Count == 0) return false;
        var area = ReferenceBounds();
        return IsReferenceGutter(pointer, area) ||
            references.Any(reference => MarkerHit(reference, pointer, area));
    }

    internal ContextMenu? CreateReferenceContextMenu(Point pointer)
    {
        if (!CanOpenReferenceContext(pointer)) return null;
        var area = ReferenceBounds();
        // Only markers count here, not shape bodies; the topmost match becomes the selected
        // reference.
        var hit = references.LastOrDefault(reference => MarkerHit(reference, pointer, area));
        var menu = new ContextMenu();
        menu.SetResourceReference(StyleProperty, "TextContextMenuStyle");
        void Add(string label, Action action, bool enabled = true)
        {
            var item = new MenuItem { Header = label, IsEnabled = enabled };
            // Each item closes the menu before running its action, so any panel the action opens
            // is not hidden behind the menu.
            item.Click += (_, _) => { menu.IsOpen = false; action(); };
            menu.Items.Add(item);
        }
        if (hit != null)
        {
            selectedReference = hit.Id;
            // Looks the reference up again by Id when clicked, since it may have been edited after
            // the menu opened; the snapshot is used if it is gone.
            Add("Edit reference", () => EditReference(references.FirstOrDefault(reference => reference.Id == hit.Id) ?? hit, false));
            // The sample highlight toggle is offered only for references on planes with Picture
            // set. It flips the flag on the current copy found by Id.
            if (FindReferencePlane(hit)?.Picture == true)
            {
                var item = new MenuItem { Header = "Highlight in scopes", IsCheckable = true, IsChecked = hit.HighlightSamples };
                item.Click += (_, _) =>
                {
                    menu.IsOpen = false;
                    references = references.Select(reference => reference.Id == hit.Id
                        ? reference with { HighlightSamples = !reference.HighlightSamples } : reference).ToArray();
                    ReferenceChanged();
                };
                menu.Items.Add(item);
            }
            Add("Delete reference", () => RemoveReference(hit.Id));
            menu.Items.Add(new System.Windows.Controls.Separator());
        }
        var planes = ReferencePlanes;
        // One add entry per supported shape of each plane, disabled once 256 references exist. The
        // plane label is appended only when there is more than one plane.
        foreach (var plane in planes)
            foreach (var shape in Shapes)
                if (Supports(plane, shape))
                    Add("Add " + shape.ToString().ToLowerInvariant() + " reference" +
                        (planes.Count > 1 ? " · " + plane.Label : ""), () => AddReferenceFromContext(pointer, plane.Key, shape), references.Length < 256);
        menu.Items.Add(new System.Windows.Controls.Separator());
        Add("Edit or delete references...", () => ShowReferencePanel(ReferenceOptions), references.Length != 0);
        // Lets the host append its own commands to the same menu, when it registered any through
        // ScopeWorkAreaMenu.
        ScopeWorkAreaMenu.GetAppendCommands(eventHost)?.Invoke(menu);
        return menu;
    }

    private void AddReferenceFromContext(Point pointer, string planeKey, ScopeReferenceShape shape)
    {
        var plane = ReferencePlanes.FirstOrDefault(item => item.Key == planeKey);
        if (!referencesAllowed || plane == null || !Supports(plane, shape) || references.Length >= 256) return;
        // Circles and points are armed for a following click on the graph, not placed at the
        // right-click position.
        if (shape is ScopeReferenceShape.Circle or ScopeReferenceShape.Point)
        {
            referencePopup.IsOpen = false; ArmReference(shape, planeKey); eventHost.Focus(); return;
        }
        var bounds = ReferenceBounds();
        // Lines are placed at the pointer clamped into the graph. Each line's unused coordinate is
        // set to the middle of the bounds, because that axis does not affect where it is drawn.
        var screen = new Point(shape == ScopeReferenceShape.Horizontal
            ? bounds.Left + bounds.Width / 2 : Math.Clamp(pointer.X, bounds.Left, bounds.Right),
            shape == ScopeReferenceShape.Vertical
            ? bounds.Top + bounds.Height / 2 : Math.Clamp(pointer.Y, bounds.Top, bounds.Bottom));
        var picture = plane.Unproject(ReferencePointer(screen, bounds));
        var created = new ScopeReference { Name = $"Reference {references.Length + 1}", Plane = plane.Key,
            Shape = shape, X = picture.X, Y = picture.Y, Z = plane.DefaultDepth,
            Width = Math.Min(plane.XMaximum - plane.XMinimum, plane.YMaximum - plane.YMinimum) / 100 };
        if (!created.IsValid) return;
        // Opened in the editor as new: the reference is only appended if the editor is saved, and
        // no radius is set here.
        EditReference(created, true);
    }

    private void ShowReferencePanel(System.Windows.FrameworkElement? content)
    {
        if (content == null) return;
        hoverName.IsOpen = false;
        if (referenceContextMenu != null) referenceContextMenu.IsOpen = false;
        // Clearing the child first detaches the content from any previous placement before it is
        // set again.
        referencePanel.Child = null; referencePanel.Child = content;
        referencePanel.Measure(new Size(370, double.PositiveInfinity));
        // Measured at the panel's fixed 370 px width so the popup can be centered over the layer.
        // For example, an 800 px wide layer gives a horizontal offset of (800 − 370) / 2 = 215
        // when the content is that wide; the offset is clamped at 0.
        referencePopup.HorizontalOffset = Math.Max(0, (ActualWidth - referencePanel.DesiredSize.Width) / 2);
        referencePopup.VerticalOffset = Math.Max(0, (ActualHeight - referencePanel.DesiredSize.Height) / 2);
        referencePopup.IsOpen = true;
    }

    private void EditReference(ScopeReference reference, bool isNew = false)
    {
        var plane = FindReferencePlane(reference);
        if (plane == null) return;
        hoverName.IsOpen = false;
        var editor = new ScopeReferenceEditor(reference, plane);
        // Closing the editor always closes the popup. Only a save changes the list: it deletes the
        // reference, appends it when new, or replaces the entry with the original Id. Appending
        // here does not check the 256 limit.
        editor.Completed += saved =>
        {
            referencePopup.IsOpen = false;
            if (!saved) return;
            if (editor.DeleteReference) RemoveReference(reference.Id);
            else
            {
                references = isNew
                    ? [.. references, editor.Reference]
                    : references.Select(item => item.Id == reference.Id ? editor.Reference : item).ToArray();
                ReferenceChanged();
            }
        };
        ShowReferencePanel(editor);
    }

    private IEnumerable<(Point Position, Vector Direction)> Markers(ScopeReference reference, Rect bounds)
    {
        var plane = FindReferencePlane(reference);
        // Yields the gutter markers for the reference's projected center. Shapes other than
        // vertical lines get one on the left or right edge at the center's Y. Shapes other than
        // horizontal lines get one on the top or bottom edge at its X. Points and circles get
        // both.
        if (!referencesAllowed || !reference.Visible || plane == null) yield break;
        var center = ReferenceScreen(ReferencePosition(reference, plane), bounds);
        if (!double.IsFinite(center.X) || !double.IsFinite(center.Y)) yield break;
        // A marker is produced only when the center lies within the edge's span; its direction
        // points from the edge into the graph.
        if (reference.Shape != ScopeReferenceShape.Vertical && center.Y >= bounds.Top && center.Y <= bounds.Bottom)
            yield return (new Point(plane.RightGutter ? bounds.Right : bounds.Left, center.Y),
                new Vector(plane.RightGutter ? -1 : 1, 0));
        if (reference.Shape != ScopeReferenceShape.Horizontal && center.X >= bounds.Left && center.X <= bounds.Right)
            yield return (new Point(center.X, plane.TopGutter ? bounds.Top : bounds.Bottom),
                new Vector(0, plane.TopGutter ? 1 : -1));
    }

    /// <summary>
    /// The triangle's tip sits on the edge and its base 12 px out in the gutter, so the hit circle
    /// of radius 9 is centered 7 px outward from the tip.
    /// </summary>
    private bool MarkerHit(ScopeReference reference, Point pointer, Rect bounds) =>
        Markers(reference, bounds).Any(marker => (pointer - (marker.Position - marker.Direction * 7)).Length <= 9);

    internal void DrawReferenceOverlay(System.Windows.Media.DrawingContext dc, Rect bounds,
        bool gutter = false, Rect? overrideCrop = null)
    {
        Point Screen(Point position, Rect target) => ReferenceScreen(position, target, overrideCrop);
        // Shapes and samples are clipped to the graph. The gutter part is drawn after the clip is
        // popped so it can lie outside the bounds.
        if (!referencesAllowed || bounds.Width <= 0 || bounds.Height <= 0) return;
        dc.PushClip(new RectangleGeometry(bounds));
        foreach (var reference in references)
        {
            var plane = FindReferencePlane(reference);
            if (!reference.Visible || plane == null) continue;
            // The color string is parsed on each draw, and the band fill keeps the color with its
            // alpha capped at 60, so it stays translucent over the graph.
            var color = (Color)ColorConverter.ConvertFromString(reference.Color);
            var brush = new SolidColorBrush(color);
            var fill = new SolidColorBrush(Color.FromArgb(Math.Min(color.A, (byte)60),
                color.R, color.G, color.B));
            var stroke = new Pen(brush, 1);
            var data = new Point(plane.Picture ? ScopeReference.Position(reference.X, reference.Anchor) : reference.X,
                plane.Picture ? ScopeReference.Position(reference.Y, reference.Anchor) : reference.Y);
            var center = Screen(plane.Project(data), bounds);
            if (!double.IsFinite(center.X) || !double.IsFinite(center.Y)) continue;
            if (reference.Shape == ScopeReferenceShape.Point)
            {
                // A point is drawn as a 4 px ring with a 14 px cross through it.
                dc.DrawEllipse(null, stroke, center, 4, 4);
                dc.DrawLine(stroke, new Point(center.X - 7, center.Y), new Point(center.X + 7, center.Y));
                dc.DrawLine(stroke, new Point(center.X, center.Y - 7), new Point(center.X, center.Y + 7));
                continue;
            }
            if (reference.Shape == ScopeReferenceShape.Circle)
            {
                // Builds a closed 96-segment polygon in plane coordinates and projects each
                // vertex, so the circle bends with a non-linear projection. Any non-finite vertex
                // returns an empty geometry instead of a broken shape.
                StreamGeometry Contour(double radius)
                {
                    var geometry = new StreamGeometry();
                    using (var context = geometry.Open())
                        for (var index = 0; index < 96; index++)
                        {
                            var angle = index * Math.PI * 2 / 96;
                            var point = Screen(plane.Project(new Point(data.X + Math.Cos(angle) * radius,
                                data.Y + Math.Sin(angle) * radius)), bounds);
                            if (!double.IsFinite(point.X) || !double.IsFinite(point.Y)) return new StreamGeometry();
                            if (index == 0) context.BeginFigure(point, true, true);
                            else context.LineTo(point, true, false);
                        }
                    geometry.Freeze();
                    return geometry;
                }
                // The even-odd rule leaves only the area between the outer and inner contours
                // filled, a band of the reference's width around the radius; the inner radius
                // stops at 0.
                var ring = new GeometryGroup { FillRule = FillRule.EvenOdd };
                ring.Children.Add(Contour(reference.Radius + reference.Width / 2));
                ring.Children.Add(Contour(Math.Max(0, reference.Radius - reference.Width / 2)));
                dc.DrawGeometry(fill, null, ring);
                dc.DrawGeometry(null, stroke, Contour(reference.Radius));
                dc.DrawLine(stroke, new Point(center.X - 4, center.Y), new Point(center.X + 4, center.Y));
                dc.DrawLine(stroke, new Point(center.X, center.Y - 4), new Point(center.X, center.Y + 4));
                // The resize handle is drawn at the +X point of the ring, the same point
                // ReferenceHit uses when the pointer is on the center.
                var edge = Screen(plane.Project(new Point(data.X + reference.Radius, data.Y)), bounds);
                if (double.IsFinite(edge.X) && double.IsFinite(edge.Y)) dc.DrawEllipse(brush, null, edge, 3, 3);
                continue;
            }
            var horizontal = reference.Shape == ScopeReferenceShape.Horizontal;
            var widthStart = Screen(plane.Project(new Point(data.X - (horizontal ? 0 : reference.Width / 2),
                    data.Y - (horizontal ? reference.Width / 2 : 0))), bounds);
            var widthEnd = Screen(plane.Project(new Point(data.X + (horizontal ? 0 : reference.Width / 2),
                data.Y + (horizontal ? reference.Width / 2 : 0))), bounds);
            var start = Screen(plane.Project(new Point(horizontal ? plane.XMinimum : data.X,
                horizontal ? data.Y : plane.YMinimum)), bounds);
            var end = Screen(plane.Project(new Point(horizontal ? plane.XMaximum : data.X,
                horizontal ? data.Y : plane.YMaximum)), bounds);
            // The band spans the whole axis range along the line and the projected width across
            // it.
            var fillRectangle = horizontal
                ? new Rect(Math.Min(start.X, end.X), Math.Min(widthStart.Y, widthEnd.Y), Math.Abs(end.X - start.X), Math.Abs(widthEnd.Y - widthStart.Y))
                : new Rect(Math.Min(widthStart.X, widthEnd.X), Math.Min(start.Y, end.Y), Math.Abs(widthEnd.X - widthStart.X), Math.Abs(end.Y - start.Y));
            dc.DrawRectangle(fill, null, fillRectangle);
            dc.DrawLine(stroke, start, end);
        }
        // Sample dots are drawn after all references, so they sit on top of the bands.
        foreach (var sample in samples())
        {
            var position = sample.Position;
            var sampleColor = sample.Color;
            var point = Screen(position, bounds);
            dc.DrawEllipse(new SolidColorBrush(sampleColor), null, point, 1.5, 1.5);
        }
        dc.Pop();
        // Gutters and markers are drawn only when the caller asks for them and some plane can show
        // markers.
        if (!gutter || !ReferenceGutter) return;
        var thickness = GutterThickness;
        foreach (var brush in new[] { GutterBrush })
        {
            if (thickness.Left > 0)
                dc.DrawRectangle(brush, null, new Rect(Math.Max(0, bounds.Left - 16), bounds.Top, 16, bounds.Height));
            if (thickness.Right > 0)
                dc.DrawRectangle(brush, null, new Rect(bounds.Right, bounds.Top, 16, bounds.Height));
            if (thickness.Top > 0)
                dc.DrawRectangle(brush, null, new Rect(bounds.Left, Math.Max(0, bounds.Top - 16), bounds.Width, 16));
            if (thickness.Bottom > 0)
                dc.DrawRectangle(brush, null, new Rect(bounds.Left, bounds.Bottom, bounds.Width, 16));
        }
        // NaN marks a side without a gutter; the corner squares are drawn only where two gutters
        // meet.
        Span<double> xButtons = [thickness.Left > 0 ? bounds.Left - 16 : double.NaN,
            thickness.Right > 0 ? bounds.Right : double.NaN];
        Span<double> yButtons = [thickness.Top > 0 ? bounds.Top - 16 : double.NaN,
            thickness.Bottom > 0 ? bounds.Bottom : double.NaN];
        foreach (var left in xButtons)
            foreach (var top in yButtons)
                if (double.IsFinite(left) && double.IsFinite(top))
                    dc.DrawRectangle(GutterBrush, null, new Rect(Math.Max(0, left), Math.Max(0, top), 16, 16));
        // Each marker is a filled triangle in the reference's color: tip on the graph edge, base
        // 12 px outward and 10 px wide.
        foreach (var reference in references)
            foreach (var marker in Markers(reference, bounds))
            {
                var normal = new Vector(-marker.Direction.Y, marker.Direction.X);
                var geometry = new StreamGeometry();
                using (var context = geometry.Open())
                {
                    context.BeginFigure(marker.Position, true, true);
                    context.LineTo(marker.Position - marker.Direction * 12 + normal * 5, true, false);
                    context.LineTo(marker.Position - marker.Direction * 12 - normal * 5, true, false);
                }
                dc.DrawGeometry(
                    new SolidColorBrush((Color)ColorConverter.ConvertFromString(reference.Color)), null,
                    geometry);
            }
    }
    /// <summary>
    /// Draws the overlay with the live bounds and crop, gutters included, each time it is
    /// invalidated.
    /// </summary>
    private sealed class ReferenceSurface(ScopeReferenceLayer view) : FrameworkElement
    {
        protected override void OnRender(System.Windows.Media.DrawingContext dc) =>
            view.DrawReferenceOverlay(dc, view.ReferenceBounds(), true);
    }
}
