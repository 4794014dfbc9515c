/*
 * Lets scope views that also implement reference overlays join edition setup and settings
 * round-trips. Capture stores the serialized references beside the view's own settings under a
 * versioned key, and Restore applies the base settings before the references. ReferencePlane
 * describes an axis range with projection functions and optional per-shape or per-depth variants.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

public static class ScopeReferenceSupport
{
    public static IScopeView Configure(IScopeView view, ProductEdition edition)
    {
        if (view is IScopeReferences references) references.ConfigureReferences(edition);
        return view;
    }

    public static IReadOnlyDictionary<string, string> Capture(IScopeView view)
    {
        // Copies the view's settings into a new dictionary, so adding the reference key leaves the
        // view's own dictionary unchanged.
        var settings = new Dictionary<string, string>(view.CaptureSettings());
        if (view is IScopeReferences references)
            settings["scopeReferences.v1"] = ScopeReferenceSettings.Serialize(references.References);
        return settings;
    }

    public static void Restore(IScopeView view, IReadOnlyDictionary<string, string> settings)
    {
        view.RestoreSettings(settings);
        // Settings without the key leave the view's current references as they are.
        if (view is IScopeReferences references && settings.TryGetValue("scopeReferences.v1", out var value))
            references.SetReferences(ScopeReferenceSettings.Deserialize(value));
    }
}

internal sealed record ReferencePlane(
    string Key,
    string Label,
    string XUnit,
    string YUnit,
    double XMinimum,
    double XMaximum,
    double YMinimum,
    double YMaximum,
    Func<Point, Point> Project,
    Func<Point, Point> Unproject,
    bool Horizontal = true,
    bool Vertical = true,
    bool Circle = false,
    bool Picture = false,
    string? DepthUnit = null,
    double DefaultDepth = 0.0,
    Func<double, ReferencePlane>? AtDepth = null,
    bool RightGutter = false,
    bool TopGutter = false,
    bool Point = false,
    Func<ReferencePlane>? PointCoordinates = null)
{
    /// <summary>
    /// Only the Point shape switches planes, and only when PointCoordinates is set; otherwise this
    /// plane is used.
    /// </summary>
    internal ReferencePlane ForShape(ScopeReferenceShape shape)
    {
        return shape == ScopeReferenceShape.Point
            ? PointCoordinates?.Invoke() ?? this
            : this;
    }

    public override string ToString() => Label;
}
