using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using BroadcastMonitor.CommonInputs;
using BroadcastMonitor.Core;
using BroadcastMonitor.Core.Switching;
using BroadcastMonitor.Sony;

namespace BroadcastMonitor.App;

/// <summary>
/// A .bmworkspace file: workspace tabs, the scope panes on them, the window, and the sources,
/// LUTs and per-source settings they use. Field names are the ones SharedWorkspaceJson migrates.
/// </summary>
internal sealed class WorkspaceDocument
{
    public int Version { get; set; } = SharedWorkspaceJson.CurrentVersion;
    public List<string> Workspaces { get; set; } = ["1"];
    public List<string>? WorkspaceIds { get; set; }
    public int SelectedWorkspace { get; set; }
    public List<WorkspaceScope> Scopes { get; set; } = [];
    public double WindowWidth { get; set; }
    public double WindowHeight { get; set; }
    public string WindowState { get; set; } = nameof(System.Windows.WindowState.Normal);
    public string? ReferenceCollectionPath { get; set; }
    public List<MediaInputRegistration>? MediaSources { get; set; }
    public List<SonyCameraInfo>? SonyCameras { get; set; }
    public List<CroppedSourceRegistration>? CroppedSources { get; set; }
    public List<ColorInspectorTarget>? ColorInspectorTargets { get; set; }
    public Dictionary<string, SourceLutWorkspace>? SourceLuts { get; set; }
    public Dictionary<string, CameraBaseLutWorkspace>? CameraBaseLuts { get; set; }
    public Dictionary<string, InputSignalOverrides>? SourceSignalOverrides { get; set; }
    public Dictionary<string, SourceTallySettings>? SourceTallyAssignments { get; set; }
    /// <summary>Shared source definitions, kept as written so sources this version can't open survive a save.</summary>
    public JsonObject? Sources { get; set; }
    /// <summary>The migrated text the document was loaded from, merged under the next save.</summary>
    [JsonIgnore] public string? RetainedJson { get; set; }
    /// <summary>The panes the restore of this document added; the next save leaves out those removed since.</summary>
    [JsonIgnore] public HashSet<string> RestoredPaneIds { get; set; } = [];
}

/// <summary>One scope pane: its module, input, settings and place on a workspace (-1 when detached).</summary>
internal sealed class WorkspaceScope
{
    public string? OutputPaneId { get; set; }
    public string ScopeId { get; set; } = "video";
    public string? InputId { get; set; }
    public Dictionary<string, string> Settings { get; set; } = [];
    public int WorkspaceIndex { get; set; }
    public double Left { get; set; }
    public double Top { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public int ZIndex { get; set; }
    public bool IsDetached { get; set; }
    public bool IsMinimized { get; set; }
}

/// <summary>A creative source LUT saved as its cube text.</summary>
internal sealed class SourceLutWorkspace
{
    public string Name { get; set; } = "";
    public string CubeText { get; set; } = "";
    public bool Invert { get; set; }
}

/// <summary>A camera base LUT saved as its cube text.</summary>
internal sealed class CameraBaseLutWorkspace
{
    public string Name { get; set; } = "";
    public string CubeText { get; set; } = "";
    public bool Rec709Output { get; set; } = true;
}
