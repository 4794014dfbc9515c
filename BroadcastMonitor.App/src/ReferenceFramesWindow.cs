/*
 * Keeps one shared reference frame collection in static state and shows a single window for
 * editing its folders and frames. The collection is loaded lazily from CollectionPath, and every
 * edit is written straight back to that file. Each entry point checks the edition policy; when
 * reference frames are not allowed, static readers return empty lists and UpdateEditionAccess
 * closes the window and drops the collection. An edit in the window goes through Run, changes the
 * collection, calls Save (which writes the file and raises CollectionChanged), and then Refresh
 * rebuilds the folder tree and the frame list. Thumbnails are made by rendering a frame in an
 * offscreen ReferenceFrameViewWindow and snapshotting it. Capture and async loading record the
 * collection and path before awaiting, and afterwards they reject or discard their result if
 * either one has changed.
 */
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using System.Collections.ObjectModel;
using BroadcastMonitor.Core;
using BroadcastMonitor.Scopes;

namespace BroadcastMonitor.App;

/// <summary>
/// At most one instance is kept in current; ShowLibrary reuses it, and its Closed handler clears
/// the field so the next call builds a new window.
/// </summary>
sealed class ReferenceFramesWindow : Window
{
  /// <summary>
  /// Set once a collection has been loaded or restored. While the edition disallows reference
  /// frames, WorkspacePath reports CollectionPath only when this is set.
  /// </summary>
  private static bool collectionSelected;
  /// <summary>
  /// Defaults to a file under local application data; RestoreCollection and the New collection
  /// command replace it.
  /// </summary>
  internal static string CollectionPath { get; private set; } = Path.Combine(
    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "References.bmrefs");
  /// <summary>
  /// Null until EnsureLoaded, LoadFramesForSourcesAsync or RestoreCollection sets it;
  /// UpdateEditionAccess resets it to null.
  /// </summary>
  private static ReferenceFrameCollection? collection;
  private static ReferenceFramesWindow? current;
  private readonly ListBox list = new() { AllowDrop = true };
  private readonly TextBox collectionName = new(), frameName = new();
  private readonly ComboBox scope = new() { DisplayMemberPath = nameof(IScopeModule.DisplayName) };
  private readonly TreeView folders = new() { AllowDrop = true };
  private readonly TextBox folderName = new();
  private readonly ComboBox destination = new() { DisplayMemberPath = nameof(ReferenceFrameFolder.Name), SelectedValuePath = nameof(ReferenceFrameFolder.Id) };
  /// <summary>
  /// Guid.Empty stands for the collection root. New folders, imports and frames dropped on the list
  /// go to this folder.
  /// </summary>
  private Guid selectedFolder;
  /// <summary>
  /// True while RefreshContents rebuilds controls, so selection handlers ignore the selection
  /// changes the rebuild causes.
  /// </summary>
  private bool refreshing;
  /// <summary>
  /// Decoded thumbnails keyed by frame instance; cleared when RestoreCollection replaces the
  /// collection.
  /// </summary>
  private readonly Dictionary<ReferenceFrame, BitmapSource> thumbnails = new();
  /// <summary>
  /// Press position and pressed frame for list dragging; a drag begins once the pointer moves past
  /// the system drag distance.
  /// </summary>
  private Point dragStart;
  private ReferenceFrame? dragFrame;

  /// <summary>
  /// When allowed, loads the collection and writes the file if it is missing, so the returned path
  /// names an existing file.
  /// </summary>
  internal static string? WorkspacePath()
  {
    // Disallowed editions get a path only if one was chosen earlier; nothing is loaded or written.
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
    { return collectionSelected ? CollectionPath : null; }
    EnsureLoaded();
    if (!File.Exists(CollectionPath)) { Save(); }
    return CollectionPath;
  }
  internal static event Action? CollectionChanged;
  /// <summary>
  /// Never loads; returns a fresh array copy of the frames, or an empty array when nothing is
  /// loaded or access is denied.
  /// </summary>
  internal static IReadOnlyList<ReferenceFrame> LoadedFrames
  {
    get
    {
      if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
      { return Array.Empty<ReferenceFrame>(); }
      return collection?.Frames.ToArray() ?? Array.Empty<ReferenceFrame>();
    }
  }
  /// <summary>
  /// Synchronous variant: loads on the calling thread, raising CollectionChanged on first load,
  /// then returns the copy.
  /// </summary>
  internal static IReadOnlyList<ReferenceFrame> LoadFramesForSources()
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
    { return Array.Empty<ReferenceFrame>(); }
    EnsureLoaded();
    return LoadedFrames;
  }

  /// <summary>
  /// Reads the file on the thread pool. Unlike EnsureLoaded, it raises no CollectionChanged event.
  /// </summary>
  internal static async Task<IReadOnlyList<ReferenceFrame>> LoadFramesForSourcesAsync()
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
    { return Array.Empty<ReferenceFrame>(); }
    if (collection is null)
    {
      string path = CollectionPath;
      var loaded = await Task.Run(() => File.Exists(path)
        ? ReferenceFrameFile.Load(path).Single()
        : new ReferenceFrameCollection());
      // The result is kept only if no other load set the collection meanwhile, the path is
      // unchanged and the edition still allows access; otherwise it is discarded and whatever is
      // already loaded is returned.
      if (collection is null && CollectionPath == path &&
        EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
      { collection = loaded; collectionSelected = true; }
    }
    return LoadedFrames;
  }

  /// <summary>
  /// Does nothing while access is allowed; otherwise closes the window and drops the collection,
  /// but keeps CollectionPath and collectionSelected.
  /// </summary>
  internal static void UpdateEditionAccess()
  {
    if (EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
    current?.Close();
    collection = null;
  }

  private static void RequireAccess()
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
    { throw new InvalidOperationException("Reference Frames requires Professional edition."); }
  }

  /// <summary>
  /// The listed ids are excluded; any other id, unknown ones included, counts as applicable.
  /// </summary>
  internal static bool Applicable(string id) => id is not
    ("audio" or "clock" or "ancillary" or "captions" or "diagnostics" or "av-sync");
  /// <summary>
  /// Recomputed on every access, so it follows edition changes.
  /// </summary>
  private static IReadOnlyList<IScopeModule> Modules =>
    [.. BuiltInScopes.All.Where(module => Applicable(module.Id) &&
      EditionPolicy.AllowsScope(AppLicensing.Edition, module.Id))];

  /// <summary>
  /// Errors from loading or from building the window are shown in a message box owned by the
  /// caller's window.
  /// </summary>
  internal static void ShowLibrary(Window owner)
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
    try
    {
      EnsureLoaded();
      if (current is null)
      { current = new() { Owner = owner }; current.Closed += (_, _) => current = null; }
      current.Show();
      current.Activate();
    }
    catch (Exception ex) { MessageBox.Show(owner, ex.Message, "Reference Frames", MessageBoxButton.OK, MessageBoxImage.Error); }
  }
  private static void EnsureLoaded()
  {
    RequireAccess();
    // A collection file must hold exactly one collection; Single throws on zero or several. A
    // missing file gives an empty collection. A collection loaded here is announced, so its frames
    // are listed as inputs.
    bool loading = collection is null;
    // The ??= keeps an already loaded collection, so the file is read only when nothing is loaded.
    collection ??= File.Exists(CollectionPath) ? ReferenceFrameFile.Load(CollectionPath).Single() : new ReferenceFrameCollection();
    collectionSelected = true;
    if (loading) { CollectionChanged?.Invoke(); }
  }

  /// <summary>
  /// Without access, only the path is recorded and the window is closed. With access, an empty path
  /// gives a new empty collection and keeps the old CollectionPath.
  /// </summary>
  internal static void RestoreCollection(string? path)
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition))
    {
      if (!string.IsNullOrEmpty(path)) { CollectionPath = Path.GetFullPath(path); collectionSelected = true; }
      UpdateEditionAccess();
      return;
    }
    // Loading happens before CollectionPath changes, so a file that fails to load leaves both the
    // collection and the path unchanged.
    collection = string.IsNullOrEmpty(path) ? new() : ReferenceFrameFile.Load(path).Single();
    collectionSelected = true;
    if (!string.IsNullOrEmpty(path)) { CollectionPath = Path.GetFullPath(path); }
    CollectionChanged?.Invoke();
    // The cache is keyed by the old frame instances, so it is cleared before the list is rebuilt
    // and new thumbnails are generated.
    current?.thumbnails.Clear();
    current?.Refresh();
    current?.GenerateMissingThumbnails();
  }
  /// <summary>
  /// Callers must have a loaded collection. It is written as a one-element array, and listeners are
  /// notified after each write.
  /// </summary>
  private static void Save()
  {
    RequireAccess();
    Directory.CreateDirectory(Path.GetDirectoryName(CollectionPath)!);
    ReferenceFrameFile.Save(CollectionPath, new[] { collection! });
    CollectionChanged?.Invoke();
  }
  /// <summary>
  /// Captures the pane's current unprocessed frame into the collection, then opens the library with
  /// the new frame selected and renders its thumbnail.
  /// </summary>
  internal static async Task CaptureAsync(ScopePane pane)
  {
    EnsureLoaded();
    // The collection, path and target folder are recorded before the awaits so that changes made
    // during capture can be detected afterwards.
    var loadedCollection = collection!;
    string collectionPath = CollectionPath;
    Guid target = current?.selectedFolder ?? Guid.Empty;
    // With three frames in the collection, the new frame is named "Reference 4".
    string name = $"Reference {collection!.Frames.Count + 1}";
    string scope = pane.ModuleId;
    // Copied so later changes to the pane's settings do not reach the captured frame.
    IReadOnlyDictionary<string, string> settings = new Dictionary<string, string>(pane.ViewSettings);
    ReferenceFrame frame;
    // The await sits inside the using block, so the raw frame stays alive until Capture has
    // finished with it.
    using (VideoFrame? raw = pane.OutputSource?.AcquireUnprocessed())
    {
      if (raw is null) { throw new InvalidOperationException("No video frame is available to capture."); }
      frame = await Task.Run(() => ReferenceFrame.Capture(raw, name, scope, settings));
    }
    await Task.Run(() => ReferenceFrameFile.Prepare(frame));
    // Access is checked again because the edition may have changed during the awaits.
    RequireAccess();
    if (!ReferenceFrameCollection.ReferenceEquals(collection, loadedCollection) || CollectionPath != collectionPath)
    { throw new InvalidOperationException("The reference collection changed while capture was being prepared. Capture again in the selected collection."); }
    // The target folder may have been removed while capturing; in that case the frame goes to the
    // root.
    frame.FolderId = collection!.Folders.Any(folder => folder.Id == target) ? target : Guid.Empty;
    // ShowLibrary makes sure current is set before it is refreshed and the new frame is selected.
    collection!.Frames.Add(frame); Save(); ShowLibrary(Window.GetWindow(pane)!); current!.Refresh(); current.Select(frame);
    // module is null when the frame's scope is not in Modules; Preview returns at once in that
    // case.
    var module = Modules.FirstOrDefault(item => item.Id == frame.ScopeId);
    if (current is not null) { await current.Preview(frame, module!, thumbnailOnly: true); }
  }
  /// <summary>
  /// Builds the whole UI in code and throws when the edition disallows reference frames.
  /// </summary>
  internal ReferenceFramesWindow()
  {
    RequireAccess();
    Title = "Reference Frames"; Width = 650; MinWidth = 580; Height = 720; MinHeight = 620; ShowInTaskbar = false;
    SetResourceReference(StyleProperty, typeof(Window)); WindowStartupLocation = WindowStartupLocation.CenterOwner;
    SourceInitialized += (_, _) => WindowTheme.ApplyDarkTitleBar(this);
    // Resource references let these boxes follow theme brush changes.
    foreach (var box in new[] { collectionName, frameName, folderName }) { box.SetResourceReference(BackgroundProperty, "ControlBrush"); box.SetResourceReference(ForegroundProperty, "TextBrush"); box.SetResourceReference(BorderBrushProperty, "BorderBrush"); box.SetResourceReference(TextBoxBase.CaretBrushProperty, "TextBrush"); box.Padding = new(5); box.VerticalContentAlignment = VerticalAlignment.Center; }
    var panel = new DockPanel { Margin = new(10) }; panel.SetResourceReference(Panel.BackgroundProperty, "WindowBrush"); Content = panel;
    DialogHelp.Install(this, "ReferenceFramesWindow");
    var commands = new WrapPanel { Margin = new(0, 0, 0, 8) }; DockPanel.SetDock(commands, Dock.Top); panel.Children.Add(commands);
    // Icon buttons for the top bar; each click goes through Run, which checks the edition and
    // reports errors.
    void Command(string text, string geometry, Action action)
    { var button = IconButton(text, geometry); commands.Children.Add(button); button.Click += (_, _) => Run(action); }
    // Replaces the in-memory collection with an empty one at the chosen path and writes it at
    // once.
    Command("New collection", "M8,2 V14 M2,8 H14", () =>
    { var dlg = new Microsoft.Win32.SaveFileDialog { Filter = "Reference collection|*.bmrefs", DefaultExt = ".bmrefs" }; if (dlg.ShowDialog(this) != true) { return; } collection = new(); CollectionPath = dlg.FileName; Save(); Refresh(); });
    Command("Load collection…", "M1,5 V13 H15 V5 H7 L5,2 H1 Z", () =>
    { var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Reference collection|*.bmrefs" }; if (dlg.ShowDialog(this) == true) { RestoreCollection(dlg.FileName); } });
    // Every item the chosen file yields is passed to Import with the selected folder, then the
    // collection is saved once.
    Command("Import frames or collection…", "M8,1 V10 M4,6 L8,10 L12,6 M2,11 V14 H14 V11", () =>
    { var dlg = new Microsoft.Win32.OpenFileDialog { Filter = "Reference frames and collections|*.bmref;*.bmrefs" }; if (dlg.ShowDialog(this) != true) { return; } foreach (var imported in ReferenceFrameFile.Load(dlg.FileName)) { collection!.Import(imported, selectedFolder); } Save(); Refresh(); GenerateMissingThumbnails(); });
    Command("Export selected frame…", "M2,5 H14 V14 H2 Z M8,10 V1 M4,5 L8,1 L12,5", () => Export(true));
    Command("Export collection…", "M1,7 H12 V15 H1 Z M4,4 H15 V12 M9,9 V1 M6,4 L9,1 L12,4", () => Export(false));
    var editor = new StackPanel { Margin = new(0, 8, 0, 0) }; DockPanel.SetDock(editor, Dock.Bottom);
    var editorSection = new Border { Child = editor, Padding = new(8), CornerRadius = new(5) }; editorSection.SetResourceReference(Border.BackgroundProperty, "PanelBrush");
    DockPanel.SetDock(editorSection, Dock.Bottom); panel.Children.Add(editorSection);
    editor.Children.Add(FieldLabel("Collection name"));
    var collectionLine = new DockPanel(); editor.Children.Add(collectionLine);
    var renameCollection = IconButton("Rename collection", "M2,11 L11,2 L14,5 L5,14 H2 Z M9,4 L12,7");
    DockPanel.SetDock(renameCollection, Dock.Right); collectionLine.Children.Add(renameCollection); collectionLine.Children.Add(collectionName);
    // Blank names are ignored; others are trimmed before saving.
    renameCollection.Click += (_, _) => Run(() =>
    { if (string.IsNullOrWhiteSpace(collectionName.Text)) { return; } collection!.Name = collectionName.Text.Trim(); Save(); });
    editor.Children.Add(FieldLabel("Frame name")); editor.Children.Add(frameName);
    editor.Children.Add(FieldLabel("Default scope")); editor.Children.Add(scope);
    editor.Children.Add(FieldLabel("Move selected frame to folder"));
    editor.Children.Add(destination);
    // Skipped during a rebuild, with no selection, or when the folder is unchanged. After the
    // move, Refresh drops the frame from the list because it has left the shown folder.
    destination.SelectionChanged += (_, _) => Run(() =>
    { var frame = Selected; if (refreshing || frame is null || destination.SelectedValue is not Guid id || frame.FolderId == id) return; frame.FolderId = id; Save(); Refresh(); });
    scope.ItemsSource = Modules;
    var frameCommands = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right }; editor.Children.Add(frameCommands);
    var apply = IconButton("Apply frame name and default scope", "M2,8 L6,12 L14,3"); frameCommands.Children.Add(apply);
    // An async handler that calls Run only for Save, so it checks the edition itself. It needs a
    // selected frame, a chosen scope and a non-blank name.
    apply.Click += async (_, _) =>
    {
      if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
      var frame = Selected; if (frame is null || scope.SelectedItem is not IScopeModule module || string.IsNullOrWhiteSpace(frameName.Text)) return;
      frame.Name = frameName.Text.Trim(); bool changed = frame.ScopeId != module.Id; frame.ScopeId = module.Id;
      // Stored settings and the thumbnail belong to the old scope, so they are discarded and a new
      // thumbnail is rendered below.
      if (changed) { frame.Settings.Clear(); frame.ThumbnailPng = []; thumbnails.Remove(frame); }
      Run(Save); Refresh(); Select(frame);
      if (changed) { await Preview(frame, module, thumbnailOnly: true); }
    };
    var remove = IconButton("Remove selected frame", "M2,4 H14 M6,4 V2 H10 V4 M4,4 V14 H12 V4 M7,6 V12 M9,6 V12"); frameCommands.Children.Add(remove);
    remove.Click += (_, _) => Run(() => { var frame = Selected; if (frame is not null) { collection!.Frames.Remove(frame); thumbnails.Remove(frame); Save(); Refresh(); } });
    list.SetResourceReference(BackgroundProperty, "PreviewBrush"); list.SetResourceReference(ForegroundProperty, "TextBrush"); list.SetResourceReference(BorderBrushProperty, "BorderBrush"); ScrollViewer.SetHorizontalScrollBarVisibility(list, ScrollBarVisibility.Disabled);
    // Replaces the default item template with a rounded border whose background switches from
    // PanelBrush to ActiveBrush when the item is selected or hovered.
    var itemStyle = new Style(typeof(ListBoxItem));
    itemStyle.Setters.Add(new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch));
    itemStyle.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("PanelBrush")));
    itemStyle.Setters.Add(new Setter(MarginProperty, new Thickness(2)));
    var itemContent = new FrameworkElementFactory(typeof(Border));
    itemContent.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(BackgroundProperty));
    itemContent.SetValue(Border.CornerRadiusProperty, new CornerRadius(4));
    itemContent.SetValue(Border.PaddingProperty, new Thickness(4));
    var contentPresenter = new FrameworkElementFactory(typeof(ContentPresenter));
    contentPresenter.SetValue(ContentPresenter.ContentSourceProperty, "Content");
    itemContent.AppendChild(contentPresenter);
    itemStyle.Setters.Add(new Setter(TemplateProperty, new ControlTemplate(typeof(ListBoxItem)) { VisualTree = itemContent }));
    foreach (var triggerProperty in new DependencyProperty[] { ListBoxItem.IsSelectedProperty, UIElement.IsMouseOverProperty })
    { var trigger = new Trigger { Property = triggerProperty, Value = true }; trigger.Setters.Add(new Setter(BackgroundProperty, new DynamicResourceExtension("ActiveBrush"))); itemStyle.Triggers.Add(trigger); }
    list.ItemContainerStyle = itemStyle;
    // Three columns: the 200-wide folder panel, a 6-wide gap, and the frame list taking the rest.
    var workspace = new Grid();
    workspace.ColumnDefinitions.Add(new() { Width = new(200) });
    workspace.ColumnDefinitions.Add(new() { Width = new(6) }); workspace.ColumnDefinitions.Add(new());
    panel.Children.Add(workspace);
    var folderPanel = new DockPanel();
    workspace.Children.Add(folderPanel);
    var folderEditor = new StackPanel();
    DockPanel.SetDock(folderEditor, Dock.Bottom);
    folderPanel.Children.Add(folderEditor);
    folderEditor.Children.Add(FieldLabel("Folder name"));
    folderEditor.Children.Add(folderName);
    var folderCommands = new WrapPanel();
    folderEditor.Children.Add(folderCommands);
    // Plain text buttons for folder actions, also routed through Run.
    void FolderCommand(string label, Action action)
    {
      var button = new Button { Content = label, Padding = new(5), Margin = new(0, 4, 4, 0) };
      folderCommands.Children.Add(button);
      button.Click += (_, _) => Run(action);
    }
    // The new folder is created under the selected folder, becomes the selection, and is named
    // "New folder" when the name box is blank.
    FolderCommand("New folder", () =>
    {
      var folder = new ReferenceFrameFolder
      {
        Name = string.IsNullOrWhiteSpace(folderName.Text) ? "New folder" : folderName.Text.Trim(),
        ParentId = selectedFolder
      };
      collection!.Folders.Add(folder);
      selectedFolder = folder.Id;
      Save();
      Refresh();
    });
    FolderCommand("Rename", () =>
    {
      // The root has no folder record, so it cannot be renamed.
      if (selectedFolder == Guid.Empty || string.IsNullOrWhiteSpace(folderName.Text)) { return; }
      collection!.Folders.Single(folder => folder.Id == selectedFolder).Name = folderName.Text.Trim();
      Save();
      Refresh();
    });
    FolderCommand("Remove folder", () =>
    {
      if (selectedFolder == Guid.Empty) { return; }
      // The parent is read before removal, so the selection can move up to it afterwards.
      Guid parent = collection!.Folders.Single(folder => folder.Id == selectedFolder).ParentId;
      collection.RemoveFolder(selectedFolder);
      selectedFolder = parent;
      Save();
      Refresh();
    });
    folderPanel.Children.Add(folders);
    folders.SetResourceReference(BackgroundProperty, "PreviewBrush");
    folders.SetResourceReference(ForegroundProperty, "TextBrush");
    // Only the frame list is rebuilt; rebuilding the tree here would replace the item that is
    // being selected.
    folders.SelectedItemChanged += (_, _) =>
    {
      if (refreshing || folders.SelectedItem is not TreeViewItem item ||
        item.Tag is not Guid id || id == selectedFolder) { return; }
      selectedFolder = id;
      RefreshContents(rebuildFolders: false);
    };
    // The target folder is found by walking up from the drop point. A frame drop moves that frame
    // and a folder drop calls MoveFolder; either payload must belong to the current collection,
    // and any other drop is left unhandled and unsaved.
    folders.Drop += (_, e) => Run(() =>
    {
      if (FindFolderItem(e.OriginalSource as DependencyObject)?.Tag is not Guid id) { return; }
      if (e.Data.GetData(typeof(ReferenceFrame)) is ReferenceFrame frame &&
        collection!.Frames.Contains(frame)) { frame.FolderId = id; }
      else if (e.Data.GetData(typeof(ReferenceFrameFolder)) is ReferenceFrameFolder movedFolder &&
        collection!.Folders.Contains(movedFolder)) { collection.MoveFolder(movedFolder.Id, id); }
      else { return; }
      e.Handled = true;
      Save();
      Refresh();
    });
    // Drag state local to the tree, captured by the two handlers below.
    Point folderDragStart = default;
    ReferenceFrameFolder? draggedFolder = null;
    folders.PreviewMouseLeftButtonDown += (_, e) =>
    {
      folderDragStart = e.GetPosition(folders);
      // Pressing the root or an empty area gives Guid.Empty, which matches no folder, so nothing
      // can be dragged.
      Guid id = FindFolderItem(e.OriginalSource as DependencyObject)?.Tag is Guid hit ? hit : Guid.Empty;
      draggedFolder = collection!.Folders.FirstOrDefault(folder => folder.Id == id);
    };
    folders.MouseMove += (_, e) =>
    { Point p = e.GetPosition(folders);
      // A drag starts once either axis reaches the system minimum drag distance. draggedFolder is
      // cleared first, so one press starts at most one drag.
      if (draggedFolder is null || e.LeftButton != MouseButtonState.Pressed ||
        (Math.Abs(p.X - folderDragStart.X) < SystemParameters.MinimumHorizontalDragDistance &&
         Math.Abs(p.Y - folderDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)) { return; }
      ReferenceFrameFolder payload = draggedFolder; draggedFolder = null;
      DragDrop.DoDragDrop(folders, new DataObject(typeof(ReferenceFrameFolder), payload), DragDropEffects.Move); };
    Grid.SetColumn(list, 2);
    workspace.Children.Add(list);
    // Fills the editor from the chosen frame; RefreshContents clears these fields and then
    // reselects, which refills them.
    list.SelectionChanged += (_, _) =>
    { var frame = Selected; if (frame is null) return; frameName.Text = frame.Name; scope.SelectedItem = Modules.FirstOrDefault(module => module.Id == frame.ScopeId); destination.SelectedValue = frame.FolderId; };
    list.MouseDoubleClick += async (_, _) => { var frame = Selected; if (frame is not null) { await OpenScope(frame, Modules.FirstOrDefault(module => module.Id == frame.ScopeId)); } };
    // The pressed item is found from the event's original source, and its frame is read from the
    // item's Tag.
    list.PreviewMouseLeftButtonDown += (_, e) => { dragStart = e.GetPosition(list); dragFrame = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem { Tag: ReferenceFrame frame } ? frame : null; };
    list.MouseMove += (_, e) =>
    { Point position = e.GetPosition(list); if (dragFrame is not null && e.LeftButton == MouseButtonState.Pressed && (Math.Abs(position.X - dragStart.X) > SystemParameters.MinimumHorizontalDragDistance || Math.Abs(position.Y - dragStart.Y) > SystemParameters.MinimumVerticalDragDistance)) { DragDrop.DoDragDrop(list, new DataObject(typeof(ReferenceFrame), dragFrame), DragDropEffects.Move); dragFrame = null; } };
    // Moves the dragged frame into the shown folder and reorders it. With frames [A,B,C], dropping
    // A on C gives index 2; after removal [B,C] it is inserted at 2, giving [B,C,A]. A drop on
    // empty space uses Count-1, which is the end after removal.
    list.Drop += (_, e) => Run(() =>
    { if (e.Data.GetData(typeof(ReferenceFrame)) is not ReferenceFrame dragged || !collection!.Frames.Contains(dragged)) return;
      dragged.FolderId = selectedFolder;
      ReferenceFrame? target = ItemsControl.ContainerFromElement(list, e.OriginalSource as DependencyObject) is ListBoxItem item ? item.Tag as ReferenceFrame : null;
      int to = target is null ? collection!.Frames.Count - 1 : collection!.Frames.IndexOf(target);
      collection!.Frames.Remove(dragged); collection.Frames.Insert(to, dragged); Save(); Refresh(); Select(dragged); e.Handled = true; });
    Refresh();
    // Inside the tree, the system highlight brushes are replaced by theme brushes so selected
    // folders match the list; the resources are looked up once the window has loaded.
    Loaded += (_, _) =>
    {
      foreach (var key in new ResourceKey[] { SystemColors.HighlightBrushKey, SystemColors.InactiveSelectionHighlightBrushKey })
      {
        if (TryFindResource("ActiveBrush") is Brush highlight) { folders.Resources[key] = highlight; }
      }
      foreach (var key in new ResourceKey[] { SystemColors.HighlightTextBrushKey, SystemColors.InactiveSelectionHighlightTextBrushKey })
      {
        if (TryFindResource("TextBrush") is Brush highlight) { folders.Resources[key] = highlight; }
      }
      GenerateMissingThumbnails();
    };
  }

  /// <summary>
  /// Renders missing thumbnails one at a time. It stops if the collection is replaced, the window
  /// is hidden or access is lost. Iterating over a copy keeps the loop valid when frames change
  /// during an await.
  /// </summary>
  private async void GenerateMissingThumbnails()
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
    var requested = collection;
    foreach (var frame in requested!.Frames.ToArray())
    {
      if (!ReferenceFrameCollection.ReferenceEquals(collection, requested) || !IsVisible ||
        !EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
      if (!thumbnails.ContainsKey(frame))
      { await Preview(frame, Modules.FirstOrDefault(module => module.Id == frame.ScopeId)!, true); }
    }
  }
  private ReferenceFrame? Selected => (list.SelectedItem as ListBoxItem)?.Tag as ReferenceFrame;
  /// <summary>
  /// Walks up the visual tree from the hit element to the enclosing TreeViewItem, or returns null.
  /// </summary>
  private static TreeViewItem? FindFolderItem(DependencyObject? element)
  {
    while (element is not null && element is not TreeViewItem) { element = VisualTreeHelper.GetParent(element); }
    return element as TreeViewItem;
  }
  /// <summary>
  /// Matches by reference; if the frame is not in the list, the selection is cleared.
  /// </summary>
  private void Select(ReferenceFrame frame) => list.SelectedItem = list.Items.Cast<ListBoxItem>().FirstOrDefault(item => item.Tag == frame);
  private void Refresh() => RefreshContents(rebuildFolders: true);
  /// <summary>
  /// Rebuilds the frame list for the selected folder, and with rebuildFolders also the tree and the
  /// destination choices, then restores the previously selected frame.
  /// </summary>
  private void RefreshContents(bool rebuildFolders)
  {
    var saved = Selected;
    refreshing = true;
    try
    {
      // Falls back to the root when the selected folder no longer exists.
      if (!collection!.Folders.Any(folder => folder.Id == selectedFolder)) { selectedFolder = Guid.Empty; }
      if (rebuildFolders)
      {
    folders.Items.Clear();
    // Destination choices start with the root and list each folder by its full path.
    var choices = new List<ReferenceFrameFolder> { new() { Id = Guid.Empty, Name = "Collection root" } };
    void AddFolders(TreeViewItem parent, Guid parentId, string path)
    {
      foreach (var folder in collection!.Folders.Where(folder => folder.ParentId == parentId))
      {
        // A folder "Night" under "News" appears as "News / Night".
        string full = path + folder.Name;
        choices.Add(new() { Id = folder.Id, Name = full });
        var item = new TreeViewItem { Header = folder.Name, Tag = folder.Id, IsExpanded = true, IsSelected = selectedFolder == folder.Id };
        item.SetResourceReference(ForegroundProperty, "TextBrush");
        parent.Items.Add(item);
        AddFolders(item, folder.Id, full + " / ");
      }
    }
    var root = new TreeViewItem { Header = "Collection root", Tag = Guid.Empty, IsExpanded = true, IsSelected = selectedFolder == Guid.Empty };
    root.SetResourceReference(ForegroundProperty, "TextBrush");
    folders.Items.Add(root); AddFolders(root, Guid.Empty, "");
    destination.ItemsSource = choices;
      }
    // Blank when the root is selected.
    folderName.Text = collection!.Folders.FirstOrDefault(folder => folder.Id == selectedFolder)?.Name ?? "";
    collectionName.Text = collection!.Name;
    list.Items.Clear();
    foreach (var frame in collection!.Frames.Where(frame => frame.FolderId == selectedFolder))
    {
      // A stored PNG is decoded once into the cache at 240 pixels wide. OnLoad lets the stream be
      // disposed straight away, and Freeze makes the bitmap shareable across threads. On a decode
      // failure the bytes are dropped and no cache entry is added, so GenerateMissingThumbnails
      // renders a new thumbnail the next time it runs.
      if (!thumbnails.ContainsKey(frame) && frame.ThumbnailPng is { Length: > 0 })
      {
        try { using var stream = new MemoryStream(frame.ThumbnailPng); var image = new BitmapImage(); image.BeginInit(); image.CacheOption = BitmapCacheOption.OnLoad; image.StreamSource = stream; image.DecodePixelWidth = 240; image.EndInit(); image.Freeze(); thumbnails[frame] = image; }
        catch (Exception) { frame.ThumbnailPng = []; }
      }
      var line = new Grid { Margin = new(2, 4, 2, 4) }; line.ColumnDefinitions.Add(new() { Width = new(80) }); line.ColumnDefinitions.Add(new());
      line.Children.Add(new Image { Source = thumbnails.GetValueOrDefault(frame), Width = 72, Height = 48, Margin = new(0, 0, 8, 0) });
      var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
      Grid.SetColumn(text, 1); line.Children.Add(text);
      text.Children.Add(new TextBlock { Text = frame.Name, TextWrapping = TextWrapping.Wrap });
      // Looks in all built-in scopes, not just Modules, and falls back to the raw scope id.
      var scopeName = new TextBlock { Text = BuiltInScopes.All.FirstOrDefault(module => module.Id == frame.ScopeId)?.DisplayName ?? frame.ScopeId, FontSize = 11, TextWrapping = TextWrapping.Wrap };
      scopeName.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
      text.Children.Add(scopeName);
      var item = new ListBoxItem { Content = line, Tag = frame };
      var menu = new ContextMenu();
      menu.SetResourceReference(StyleProperty, "TextContextMenuStyle");
      item.ContextMenu = menu;
      // One context-menu entry for each applicable scope, each opening the frame in that scope.
      foreach (var module in Modules)
      {
        var open = new MenuItem { Header = "Open in " + module.DisplayName };
        open.Click += async (_, _) => await OpenScope(frame, module);
        menu.Items.Add(open);
      }
      list.Items.Add(item);
    }
    // Editor fields are cleared before reselecting; the selection handler then refills them for
    // the restored frame.
    frameName.Text = ""; scope.SelectedItem = null; destination.SelectedIndex = -1; if (saved is not null) { Select(saved); }
      }
    finally { refreshing = false; }
  }

  /// <summary>
  /// Saves the selected frame through ExportFrame as a single file, or the whole collection; the
  /// default file name comes from the frame's or the collection's name.
  /// </summary>
  private void Export(bool individual)
  {
    if (individual && Selected is null) { return; }
    var dlg = new Microsoft.Win32.SaveFileDialog { Filter = individual ? "Reference frame|*.bmref" : "Reference collection|*.bmrefs", FileName = individual ? Selected!.Name : collection!.Name };
    if (dlg.ShowDialog(this) == true)
    { ReferenceFrameFile.Save(dlg.FileName, new[] { individual ? collection!.ExportFrame(Selected!) : collection! }); }
  }

  /// <summary>
  /// Shows the frame in a ReferenceFrameViewWindow; for a thumbnail it is placed offscreen at
  /// -32000 and not activated. The method waits for the first rendered frame, yields at background
  /// priority so rendering settles, then snapshots the view.
  /// </summary>
  private async Task Preview(ReferenceFrame frame, IScopeModule module, bool thumbnailOnly)
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition) || module is null) { return; }
    try
    {
      var window = new ReferenceFrameViewWindow(frame, module) { Owner = this, ShowActivated = !thumbnailOnly, ShowInTaskbar = !thumbnailOnly };
      if (thumbnailOnly) { window.Left = -32000; window.Top = -32000; }
      // RunContinuationsAsynchronously keeps the awaiting code from running inside the FrameReady
      // callback.
      var rendered = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
      Action<ScopeFrame> onFrame = output => rendered.TrySetResult(true);
      window.View.FrameReady += onFrame;
      window.View.SetOutputEnabled(true);
      window.Show();
      try
      {
        // Both waits share this 5 second token; a timeout throws into the outer catch, which is
        // silent for thumbnails.
        using var ready = new CancellationTokenSource(TimeSpan.FromSeconds(5));
        await rendered.Task.WaitAsync(ready.Token);
        await Dispatcher.Yield(DispatcherPriority.Background);
        var capture = await ScopeSnapshot.CaptureAsync(window.View, ready.Token);
        // The snapshot is stored only if access remains, the frame's scope has not changed since
        // the render began and the frame is still in the collection.
        if (EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition) &&
          capture is not null && frame.ScopeId == module.Id && collection!.Frames.Contains(frame))
        { StoreThumbnail(frame, capture); thumbnails[frame] = capture; Save(); Refresh(); Select(frame); }
      }
      finally
      {
        // Always unhooks and stops output; only the offscreen thumbnail window is closed, and a
        // visible preview stays open.
        window.View.FrameReady -= onFrame;
        window.View.SetOutputEnabled(false);
        if (thumbnailOnly) { window.Close(); }
      }
    }
    catch (Exception ex) { if (!thumbnailOnly) { MessageBox.Show(this, ex.Message, "Reference Frames", MessageBoxButton.OK, MessageBoxImage.Error); } }
  }

  /// <summary>
  /// Opening needs a MainWindow owner; with any other owner nothing happens.
  /// </summary>
  private async Task OpenScope(ReferenceFrame frame, IScopeModule? module)
  {
    if (module is null || !EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
    try { if (Owner is MainWindow owner) { await owner.OpenReferenceScopeAsync(frame, module); } }
    catch (Exception ex) { MessageBox.Show(this, ex.Message, "Reference Frames", MessageBoxButton.OK, MessageBoxImage.Error); }
  }

  /// <summary>
  /// Wraps UI actions: does nothing without access and shows any exception in a message box.
  /// </summary>
  private void Run(Action action)
  {
    if (!EditionPolicy.AllowsReferenceFrames(AppLicensing.Edition)) { return; }
    try { action(); } catch (Exception ex) { MessageBox.Show(this, ex.Message, "Reference Frames", MessageBoxButton.OK, MessageBoxImage.Error); }
  }

  /// <summary>
  /// Scales to at most 240 pixels wide and never upscales. A 1920x1080 image gets scale 0.125 and
  /// becomes 240x135; a 200-wide image keeps scale 1.
  /// </summary>
  private static void StoreThumbnail(ReferenceFrame frame, BitmapSource image)
  {
    double scale = Math.Min(1, 240d / image.PixelWidth);
    var output = new TransformedBitmap(image, new ScaleTransform(scale, scale));
    var encoder = new PngBitmapEncoder(); encoder.Frames.Add(BitmapFrame.Create(output));
    using var stream = new MemoryStream(); encoder.Save(stream); frame.ThumbnailPng = stream.ToArray();
  }

  /// <summary>
  /// Small label in the muted text brush, used above editor fields.
  /// </summary>
  private static TextBlock FieldLabel(string text)
  {
    var label = new TextBlock { Text = text, FontSize = 11, Margin = new(0, 4, 0, 4) };
    label.SetResourceReference(TextBlock.ForegroundProperty, "MutedTextBrush");
    return label;
  }

  /// <summary>
  /// The icon's stroke is bound to the enclosing button's Foreground so it follows the button's
  /// colour, and the label becomes both the tooltip and the automation name.
  /// </summary>
  private static Button IconButton(string label, string geometry)
  {
    var icon = new System.Windows.Shapes.Path { Data = Geometry.Parse(geometry), Width = 16, Height = 16, Stretch = Stretch.Uniform, StrokeThickness = 1.4, StrokeLineJoin = PenLineJoin.Round };
    icon.SetBinding(System.Windows.Shapes.Path.StrokeProperty, new System.Windows.Data.Binding
    {
      Path = new PropertyPath(TextElement.ForegroundProperty),
      RelativeSource = new(RelativeSourceMode.FindAncestor, typeof(Button), 1)
    });
    var button = new Button { Content = icon, ToolTip = label, Padding = new(7), Width = 32, Height = 32 };
    AutomationProperties.SetName(button, label);
    return button;
  }
}
