/*
 * Turns release-notes markdown into the changes between an installed and an offered version, and
 * wraps a Velopack update manager that finds, downloads and later applies an update. The backend
 * keeps the asset it prepared, and both NotesMarkdown and ApplyAfterExit read that asset, so
 * PrepareAsync has to run first.
 */
using System.Windows;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Net.NetworkInformation;
using System.Text.Json.Serialization;
using BroadcastMonitor.Core;
using Velopack;
using Velopack.Sources;

namespace BroadcastMonitor.App;

/// <summary>
/// The changes listed for one release version, as plain text items.
/// </summary>
internal sealed record UpdateReleaseNote(string Version,string[] Items);

/// <summary>
/// Result of matching release notes: sections to show, newest first, plus a notice explaining a gap
/// or a failure. Between never returns an empty list without a notice.
/// </summary>
internal sealed record UpdateReleaseNotes(UpdateReleaseNote[] Releases,string Notice)
{
 /// <summary>
 /// The marker must stand alone on a line. With it, the text is read as a history with one "##
 /// Version x" heading per release; without it, every bullet is credited to the target version.
 /// </summary>
 internal const string Marker="<!-- BroadcastMonitor release history v1 -->";
 internal const int MaximumBytes=256*1024;
 internal static UpdateReleaseNotes Between(string installed,string target,string markdown)
 {
  if(!SemanticVersion.TryParse(installed,out var current)||!SemanticVersion.TryParse(target,out var available)){
   return new([],"Release notes could not be matched to this installation. You can still install the update.");
  }
  if(available.CompareTo(current)<=0)
   return new([],"There are no newer changes for this version.");
  // The character count is checked first because it is cheap; a text over the limit in characters
  // is also over it in UTF-8 bytes.
  if(string.IsNullOrWhiteSpace(markdown)||markdown.Length>MaximumBytes||System.Text.Encoding.UTF8.GetByteCount(markdown)>MaximumBytes)return Missing();
  var hasMarker=markdown.Replace("\r\n","\n").Split('\n').Contains(Marker);
  var sections=new List<(SemanticVersion Version,List<string> Items)>();
  List<string>? current_items=hasMarker?null:[];
  if(!hasMarker)sections.Add((available,current_items!));
  foreach(var raw in markdown.Replace("\r\n","\n").Split('\n')){
   var line=raw.TrimEnd();
   if(hasMarker&&line.StartsWith("## Version ",StringComparison.Ordinal)){
    // A history with more than 256 headings, a heading that does not parse, or a repeated version
    // rejects the whole text.
    if(sections.Count>=256||!SemanticVersion.TryParse(line[11..],out var version)||sections.Any(section=>section.Version.CompareTo(version)==0))return Missing();
    current_items=[];sections.Add((version,current_items));
   }else if(line.StartsWith("- ",StringComparison.Ordinal)){
    // In marked text, a bullet before the first heading leaves current_items null and rejects the
    // text, as do more than 128 items or an item over 4000 characters.
    if(current_items==null||current_items.Count>=128||line.Length>4000)return Missing();
    current_items.Add(Plain(line[2..]));
   }else if(raw.StartsWith("  ",StringComparison.Ordinal)&&current_items?.Count>0&&!string.IsNullOrWhiteSpace(line)){
    current_items[^1]+=" "+Plain(line.Trim());
    if(current_items[^1].Length>4000)return Missing();
   }
  }
  // For example, with installed 1.2.0, target 1.4.0 and sections 1.4.0, 1.3.0 and 1.2.0, this
  // keeps 1.4.0 then 1.3.0; 1.2.0 is dropped because it is not newer than the installed version.
  var visible=sections.Where(section=>section.Version.CompareTo(current)>0&&section.Version.CompareTo(available)<=0&&section.Items.Count>0).OrderByDescending(section=>section.Version).Select(section=>new UpdateReleaseNote(section.Version.ToString(),section.Items.ToArray())).ToArray();
  if(visible.Length==0)return Missing();
  // The notice is null only for marked text whose target version has its own section.
  var notice=!hasMarker?"These notes describe the latest release only. Changes in earlier skipped releases were not supplied.":visible.Any(section=>SemanticVersion.Parse(section.Version).CompareTo(available)==0)?null:"Notes for the newest release were not supplied. Earlier documented changes are shown below.";
  return new(visible,notice);
 }
 /// <summary>
 /// The 100 ms timeout bounds the time spent on each line; on a timeout, Plain keeps the line as
 /// written.
 /// </summary>
 private static readonly Regex Link=new(@"\[([^\]\r\n]+)\]\([^\)\r\n]+\)",RegexOptions.Compiled,TimeSpan.FromMilliseconds(100));
 /// <summary>
 /// Reduces links to their label text and strips bold markers and backticks.
 /// </summary>
 private static string Plain(string text){try{return Link.Replace(text,"$1").Replace("**","").Replace("`","");}catch(RegexMatchTimeoutException){return text;}}
 private static UpdateReleaseNotes Missing()=>new([],
  "Release notes were not included with this update, or could not be read. You can still install it.");
}

internal sealed class VelopackUpdateBackend:IAppUpdateBackend
{
 internal const string FeedUrl="https://www.vendor.example/bin/monitor/update/";
 /// <summary>
 /// Uses the "win" channel and refuses to move to an older version.
 /// </summary>
 private readonly UpdateManager manager=new(FeedUrl,new UpdateOptions{ExplicitChannel="win",AllowVersionDowngrade=false});
 private VelopackAsset? prepared;
 public bool IsInstalled=>manager.IsInstalled;
 public string? CurrentVersion=>manager.CurrentVersion?.ToString();
 public string? NotesMarkdown=>prepared?.NotesMarkdown;
 public async Task<string?> PrepareAsync(Action<int> progress,CancellationToken cancellationToken)
 {
  // An update already downloaded and waiting for a restart is reused without contacting the feed.
  prepared=manager.UpdatePendingRestart;if(prepared!=null)return prepared.Version.ToString();
  var update=await manager.CheckForUpdatesAsync();
  // The update check takes no token, so cancellation is only noticed after it returns.
  cancellationToken.ThrowIfCancellationRequested();
  if(update==null)return null;
  progress(0);await manager.DownloadUpdatesAsync(update,progress,cancellationToken);cancellationToken.ThrowIfCancellationRequested();
  prepared=update.TargetFullRelease;return prepared.Version.ToString();
 }
 public void ApplyAfterExit()=>manager.WaitExitThenApplyUpdates(prepared);
}
