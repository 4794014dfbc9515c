/*
 * Registers the comparison scope under the id "comparison". It creates the view only for editions
 * that EditionPolicy allows and throws InvalidOperationException for any other edition.
 */
using BroadcastMonitor.Core;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Controls.Ribbon;
using System.Windows.Threading;
using Vortice.DXGI;

namespace BroadcastMonitor.Scopes;

public sealed class ComparisonScopeModule : IScopeModule
{
    public string Id => "comparison";
    public string DisplayName => "Comparison Scope";
    public string Description => "Compare two sources with a mix or complementary colors";
    public IScopeView CreateView(ProductEdition edition = ProductEdition.Professional) => EditionPolicy.AllowsScope(edition, Id) ? new ComparisonScopeView(edition) : throw new InvalidOperationException("Comparison Scope requires Professional.");
    public override string ToString() => DisplayName;
}
