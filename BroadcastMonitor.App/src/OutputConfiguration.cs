using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using BroadcastMonitor.Core;
namespace BroadcastMonitor.App
{
internal sealed class OutputConfiguration {
    public int Version { get; set; } = 2;
    public int WorkspaceIndex { get; set; }
    public string VideoInputId { get; set; } = "";
    public string ScopePaneId  { get; set; } = "";
    public List<OutputConfiguration> Outputs { get; set; } = [];
    public string DestinationId { get; set; } = "ndi:sender";
    public string DestinationName { get; set; } = "";
    public string FormatId { get; set; } = "1920x1080:30000/1001";
    public string NdiName { get; set; } = "Broadcast Monitor";
    public string ZenvarexName { get; set; } = "Broadcast Monitor";
    public string OmtName { get; set; } = "Broadcast Monitor";
    public string LutName { get; set; } = "";
    public string LutCubeText { get; set; } = "";
    public string AudioInputId { get; set; } = "";
    public List<OutputTile> Layout { get; set; } = [];
    public double CanvasWidth { get; set; }
    public double CanvasHeight { get; set; }
    /// <summary>
    /// Destination ids are prefix-matched ordinally; anything not starting with "zenvarex:" or "omt:"
    /// falls back to the NDI name.
    /// </summary>
    internal string SourceName => DestinationId.StartsWith("zenvarex:", StringComparison.Ordinal)?ZenvarexName:DestinationId.StartsWith("omt:", StringComparison.Ordinal)?OmtName:NdiName;
    /// <summary>
    /// True when the setup dialog's destination id is this output's own; a ZENVAREX output keeps
    /// its lasting identity under "zenvarex:sender", so receivers find it again.
    /// </summary>
    internal bool IsDestination(string id)=>DestinationId==id||id=="zenvarex:sender"&&DestinationId.StartsWith("zenvarex:", StringComparison.Ordinal);
    /// <summary>
    /// The destination's mode for a format: the mode of that id, else (a card given WxH:N/D) the
    /// mode of that size and rate, progressive first.
    /// </summary>
    internal static VideoMode? Mode(IReadOnlyList<VideoMode> modes,string formatId)=>modes.FirstOrDefault(mode=>mode.Id==formatId)??modes.OrderBy(mode=>mode.ScanType!=VideoScanType.Progressive).FirstOrDefault(mode=>Format(mode)==formatId);
    internal static string Format(VideoMode mode)=>$"{mode.Width}x{mode.Height}:{mode.TimeScale}/{mode.FrameDuration}";
    internal static string FilePath=>Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"BroadcastMonitor","Output.json");
    internal string? StoragePath { get; set; }
    internal static OutputConfiguration Load(string? path=null) {
        path??=FilePath;
        // A missing file is not an error: defaults are returned, and the path is kept so Save
        // writes back to the same place.
        if(!File.Exists(path))return new(){StoragePath=path};
        var c=JsonSerializer.Deserialize<OutputConfiguration>(File.ReadAllText(path))
            ??throw new InvalidDataException("Unsupported output configuration.");
        if(c.Version is not 1 and not 2)throw new InvalidDataException("Unsupported output configuration.");
        // Version 1 files kept a single output in the top-level fields; they are wrapped into one
        // entry of Outputs so the rest of the app only reads Outputs.
        if(c.Version==1) c.Outputs=[new(){DestinationId=c.DestinationId,FormatId=c.FormatId,NdiName=c.NdiName,AudioInputId=c.AudioInputId,WorkspaceIndex=c.WorkspaceIndex}];
        c.StoragePath=path;
        c.Version=2;
        // Guards against a file holding "Outputs": null, which would otherwise replace the empty
        // list default.
        c.Outputs??=[];
        return c;
    }
    internal void Save() {
        string path=StoragePath??FilePath;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a uniquely named temp file and then moving it over the target means a failed
        // write never leaves a half-written Output.json.
        string temp=path+"."+Guid.NewGuid().ToString("N")+".tmp";
        try{
            File.WriteAllText(temp,JsonSerializer.Serialize(this,new JsonSerializerOptions{WriteIndented=true}));
            File.Move(temp,path,true);
        } finally { if(File.Exists(temp))File.Delete(temp); }
    }
}
}
