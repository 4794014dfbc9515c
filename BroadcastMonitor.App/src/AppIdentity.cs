using System.Reflection;
[assembly: System.Runtime.CompilerServices.InternalsVisibleTo("BroadcastMonitor.Tests")]

namespace BroadcastMonitor.App;

internal static class AppIdentity
{
    internal const string ProductName = "Broadcast Monitor";
}

internal static class ProductVersion
{
    /// <summary>The informational version without its "+metadata" suffix, else the assembly version.</summary>
    internal static string Current { get; } =
        typeof(ProductVersion).Assembly.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ??
        typeof(ProductVersion).Assembly.GetName().Version?.ToString() ?? "unknown";
}
