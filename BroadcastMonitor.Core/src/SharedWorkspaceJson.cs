/*
 * Upgrades stored workspace JSON to version 5 and merges a freshly captured workspace into a
 * retained one. Migrate normalises key casing, fills defaults, gives each pane a unique
 * OutputPaneId and each tab a WorkspaceIds entry, and builds a Sources entry for every referenced
 * input. Merge expects both documents in that migrated shape. It rewrites captured input
 * references to the retained document's logical source ids, overlays captured values onto retained
 * ones, and keeps retained panes the capture lost only when their tab still exists.
 * ResolveWindowsSources translates the other way, from logical ids to their windows bindings.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace BroadcastMonitor.Core;

/// <summary>
/// Version 5 makes every shared source an indirect definition.
/// </summary>
public static class SharedWorkspaceJson
{
    public const int CurrentVersion = 5;

    public static JsonObject Migrate(string json)
    {
        // The root must be a JSON object; arrays, scalars and documents nested deeper than 64
        // levels are rejected.
        var root = JsonNode.Parse(json, documentOptions: new JsonDocumentOptions { MaxDepth = 64 }) as JsonObject
            ?? throw new InvalidDataException("Invalid workspace document.");
        // Keys are matched case-insensitively and renamed to this spelling, so the lookups below
        // work for documents written with other casing.
        Canonicalize(root, "Version", "Workspaces", "Scopes", "SelectedWorkspace", "WindowWidth", "WindowHeight", "ReferenceCollectionPath", "MediaSources", "SonyCameras", "CroppedSources", "SourceLuts",
            "CameraBaseLuts", "SourceSignalOverrides", "WindowState", "Sources", "WorkspaceIds", "ColorInspectorTargets");
        if (!root.ContainsKey("Workspaces")) root["Workspaces"] = new JsonArray("1");
        if (!root.ContainsKey("Scopes")) root["Scopes"] = new JsonArray();

        // A missing Version counts as 1.
        var version = root["Version"]?.GetValue<int>() ?? 1;
        if (version is < 1 or > CurrentVersion)
            throw new InvalidDataException("Unsupported workspace version.");
        if (root["Scopes"] is not JsonArray scopes || root["Workspaces"] is not JsonArray tabs || tabs.Count == 0)
            throw new InvalidDataException("Missing workspace tabs or scopes.");
        // Documents older than version 3 with no panes get one default video pane.
        if (version < 3 && scopes.Count == 0) scopes.Add(new JsonObject { ["ScopeId"] = "video" });
        var paneIds = new HashSet<string>(StringComparer.Ordinal);
        foreach (var node in scopes)
        {
            if (node is JsonObject pane)
                Canonicalize(pane, "OutputPaneId", "ScopeId", "InputId", "Settings", "WorkspaceIndex", "Left", "Top", "Width", "Height", "ZIndex", "IsDetached", "IsMinimized");
            if (node is not JsonObject scope) throw new InvalidDataException("Invalid pane.");
            var paneId = scope["OutputPaneId"]?.GetValue<string>();
            // Before version 5 a blank or repeated id is replaced with a fresh GUID; a version 5
            // document must already carry unique ids.
            if (string.IsNullOrWhiteSpace(paneId) || !paneIds.Add(paneId))
            {
                if (version == 5) throw new InvalidDataException("Missing or duplicate pane identity.");
                paneId = Guid.NewGuid().ToString("N");
                scope["OutputPaneId"] = paneId;
                paneIds.Add(paneId);
            }
        }
        // Tab ids are regenerated wholesale, one new GUID per tab, when absent or when their count
        // no longer matches the tabs.
        if (root["WorkspaceIds"] is not JsonArray workspaceIds || workspaceIds.Count != tabs.Count)
            root["WorkspaceIds"] = new JsonArray(tabs.Select(_ => (JsonNode?)JsonValue.Create(Guid.NewGuid().ToString("N"))).ToArray());
        // A Sources value that is not an object is discarded and rebuilt from the pane inputs.
        if (root["Sources"] is not JsonObject retainedSources) retainedSources = new JsonObject();
        foreach (JsonObject scope in scopes.OfType<JsonObject>())
        {
            var id = scope["InputId"]?.GetValue<string>();
            if (string.IsNullOrEmpty(id) || retainedSources[id] is not null) continue;
            // For example, InputId "test:bars" becomes a generated source with Pattern "bars",
            // while any other id becomes a legacy source bound to that id under windows.
            retainedSources[id] = id.StartsWith("test:", StringComparison.Ordinal)
                ? new JsonObject { ["Provider"] = "generated", ["Pattern"] = id[5..] }
                : new JsonObject
                {
                    ["Provider"] = "legacy",
                    ["Bindings"] = new JsonObject { ["windows"] = id },
                };
        }
        root["Sources"] = retainedSources;
        root["Version"] = CurrentVersion;
        return root;
    }

    public static JsonObject Merge(JsonObject retained, JsonObject captured, ISet<string> restoredPaneIds)
    {
        // References are rewritten before anything is compared, so a raw windows id and its
        // logical source count as the same input.
        captured = TranslateSourceReferences(captured, input => LogicalSourceId(retained, input));
        if (captured["Sources"] is JsonObject capturedSourcesForLogicalIds)
        {
            // Captured sources keyed by a raw id that maps to a retained logical source are
            // dropped, so that definition is not duplicated.
            foreach (string input in capturedSourcesForLogicalIds.Select(pair => pair.Key).ToArray())
                if (LogicalSourceId(retained, input) != input) capturedSourcesForLogicalIds.Remove(input);
        }
        JsonObject merged = (JsonObject)retained.DeepClone();
        foreach (var (name, node) in captured)
        {
            if (name == "Scopes") continue;
            if (name == "Sources" && node is JsonObject caps && merged[name] is JsonObject origSources)
            {
                // Existing sources are never overwritten; only new keys are added.
                foreach (var (k, v) in caps)
                    if (!origSources.ContainsKey(k)) origSources[k] = v?.DeepClone();
            }
            else if ((name == "SourceLuts" || name == "CameraBaseLuts" || name == "SourceSignalOverrides") && node is JsonObject cm)
            {
                // The rebuilt map holds only keys present in the capture, so entries the capture
                // omits are removed, while kept entries are overlaid on their retained values.
                var overlaid = new JsonObject();
                foreach (var (k, v) in cm)
                    overlaid[k] = v is JsonObject o && merged[name]?[k] is JsonObject og ? Overlay(og, o) : v?.DeepClone();
                merged[name] = overlaid;
            }
            else if ((name == "MediaSources" || name == "SonyCameras" || name == "CroppedSources" || name == "ColorInspectorTargets") && node is JsonArray arr && merged[name] is JsonArray origArr)
            {
                // Entries are paired by serialized Location for media sources and Id otherwise;
                // entries absent from the capture are dropped.
                var identity = name == "MediaSources" ? "Location" : "Id";
                var overlaid = new JsonArray();
                foreach (var entry in arr)
                {
                    var original = origArr.OfType<JsonObject>().FirstOrDefault(old => old[identity]?.ToJsonString() == entry?[identity]?.ToJsonString());
                    overlaid.Add(entry is JsonObject o && original is not null ? Overlay(original, o) : entry?.DeepClone());
                }
                merged[name] = overlaid;
            }
            else merged[name] = node is JsonObject o && merged[name] is JsonObject og ? Overlay(og, o) : node?.DeepClone();
        }
        var scopes = new JsonArray();
        // Throws on duplicate pane ids, which Migrate rules out.
        var retainedScopes = ((JsonArray)retained["Scopes"]!).OfType<JsonObject>().ToDictionary(p => p["OutputPaneId"]!.GetValue<string>(), StringComparer.Ordinal);
        foreach (JsonObject capturedPane in ((JsonArray)captured["Scopes"]!).OfType<JsonObject>())
        {
            string paneId = capturedPane["OutputPaneId"]!.GetValue<string>();
            // Panes follow the captured order; a known pane is overlaid so fields the capture
            // lacks survive.
            var pane = retainedScopes.TryGetValue(paneId, out var original) ? Overlay(original, capturedPane) : (JsonObject)capturedPane.DeepClone();
            // When a pane changed scope type, its old settings belong to the other scope, so the
            // captured settings replace them outright.
            if (original is not null && original["ScopeId"]?.ToJsonString() != capturedPane["ScopeId"]?.ToJsonString())
                pane["Settings"] = capturedPane["Settings"]?.DeepClone();
            // A retained paneTitle is dropped unless the capture still sets one.
            if (pane["Settings"] is JsonObject settings && capturedPane["Settings"] is JsonObject capturedSettings && !capturedSettings.ContainsKey("paneTitle"))
                settings.Remove("paneTitle");
            scopes.Add(pane);
            retainedScopes.Remove(paneId);
        }
        var tabs = (JsonArray)retained["WorkspaceIds"]!;
        var capturedTabs = (JsonArray)captured["WorkspaceIds"]!;
        foreach (var (paneId, retainedPane) in retainedScopes)
        {
            // Retained panes missing from the capture are kept unless listed as restored.
            if (restoredPaneIds.Contains(paneId)) continue;
            int workspaceIndex = retainedPane["WorkspaceIndex"]?.GetValue<int>() ?? 0;
            if (workspaceIndex < 0 && (retainedPane["IsDetached"]?.GetValue<bool>() ?? false))
            {
                scopes.Add(retainedPane.DeepClone());
                continue;
            }
            // The index is resolved through tab ids: with retained WorkspaceIds [a,b,c] and
            // captured [c,a], index 2 means tab c and becomes 0, index 7 clamps to 2, and a pane
            // whose tab is gone is dropped.
            workspaceIndex = System.Math.Clamp(workspaceIndex, 0, tabs.Count - 1);
            string tabId = tabs[workspaceIndex]!.GetValue<string>();
            int newIndex = capturedTabs.ToList()
                .FindIndex(tab => tab?.GetValue<string>() == tabId);
            if (newIndex >= 0)
            {
                var pane = (JsonObject)retainedPane.DeepClone();
                pane["WorkspaceIndex"] = newIndex;
                scopes.Add(pane);
            }
        }
        merged["Scopes"] = scopes;
        merged["Version"] = CurrentVersion;
        return merged;
    }

    /// <summary>
    /// Each reference becomes its source's windows binding when one exists, otherwise stays as
    /// written.
    /// </summary>
    public static JsonObject ResolveWindowsSources(JsonObject document)
        => TranslateSourceReferences(document, input => document["Sources"]?[input]?["Bindings"]?["windows"]?.GetValue<string>() ?? input);

    private static string LogicalSourceId(JsonObject retained, string input)
    {
        // An input that already names a source is returned unchanged; otherwise the first source
        // whose windows binding equals it supplies the id.
        if (retained["Sources"] is not JsonObject sources || sources.ContainsKey(input)) return input;
        foreach (var (id, source) in sources)
            if (source?["Bindings"]?["windows"]?.GetValue<string>() == input) return id;
        return input;
    }

    private static JsonObject TranslateSourceReferences(JsonObject document, Func<string, string> translate)
    {
        JsonObject translated = (JsonObject)document.DeepClone();
        static void TranslateField(JsonObject? owner, string key, Func<string, string> translate)
        {
            // Only scalar values are translated; a non-string scalar throws from GetValue.
            if (owner?[key] is not JsonValue value) return;
            owner[key] = translate(value.GetValue<string>());
        }
        var scopes = ((JsonArray)translated["Scopes"]!).OfType<JsonObject>();
        foreach (var scope in scopes)
        {
            TranslateField(scope, "InputId", translate);
            if (scope["Settings"] is JsonObject settings)
                foreach (var field in new[] { "audioInputId", "secondInputId", "paneCameraControls" })
                    TranslateField(settings, field, translate);
        }
        if (translated["CroppedSources"] is not JsonArray croppedSources) croppedSources = [];
        foreach (var crop in croppedSources.OfType<JsonObject>()) TranslateField(crop, "InputId", translate);
        foreach (var field in new[] { "SourceLuts", "CameraBaseLuts", "SourceSignalOverrides" })
            if (translated[field] is JsonObject maps)
            {
                var updated = new JsonObject();
                // Map keys are translated too; if two keys translate to the same id, the later
                // entry wins.
                foreach (var (input, value) in maps) updated[translate(input)] = value?.DeepClone();
                translated[field] = updated;
            }
        return translated;
    }
    /// <summary>
    /// Nested objects merge recursively; arrays and scalars from changed replace the original, and
    /// an explicit null overwrites it.
    /// </summary>
    private static JsonObject Overlay(JsonObject original, JsonObject changed)
    {
        var result = (JsonObject)original.DeepClone();
        foreach (var (name, changedNode) in changed)
        {
            result[name] = changedNode is JsonObject o && result[name] is JsonObject details ? Overlay(details, o) : changedNode?.DeepClone();
        }
        return result;
    }

    private static void Canonicalize(JsonObject node, params string[] names)
    {
        foreach (var name in names)
            if (node.Select(pair => pair.Key).FirstOrDefault(key => key.Equals(name, StringComparison.OrdinalIgnoreCase)) is { } existing && existing != name)
            {
                var value = node[existing];
                // The value must be detached before it can be reattached under the new key, since
                // a JsonNode has only one parent.
                node.Remove(existing);
                node[name] = value;
            }
    }
}
