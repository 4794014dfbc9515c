/*
 * Loads an optional video input provider from an assembly beside the application into its own load
 * context, then creates the named type through its parameterless constructor. TryLoad reports a
 * missing file, and any load, lookup, construction or cast failure, through its out string instead
 * of throwing.
 */
using System.IO;
using System.Reflection;
using System.Runtime.Loader;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.App;

internal static class OptionalInputProviderLoader
{
    private sealed class OptionalProviderLoadContext : AssemblyLoadContext
    {
        private readonly string directory;

        public OptionalProviderLoadContext(string adapterPath)
        {
            directory = Path.GetDirectoryName(adapterPath)!;
        }

        /// <summary>
        /// Returning null for the assembly that defines IVideoInputProvider falls back to the
        /// default context, so the cast uses one shared interface type. Other dependencies load
        /// from the adapter's folder when present.
        /// </summary>
        protected override Assembly? Load(AssemblyName assemblyName)
        {
            if (string.Equals(assemblyName.Name,
                typeof(IVideoInputProvider).Assembly.GetName().Name,
                StringComparison.Ordinal)) return null;
            var candidate = Path.Combine(directory, assemblyName.Name + ".dll");
            return File.Exists(candidate) ? LoadFromAssemblyPath(candidate) : null;
        }
    }

    public static bool TryLoad(string assemblyFileName, string providerTypeName,
        out IVideoInputProvider? provider, out string? failure)
    {
        provider = null;
        failure = null;
        var path = Path.Combine(AppContext.BaseDirectory, assemblyFileName);
        if (!File.Exists(path))
        {
            failure = assemblyFileName + " is not installed";
            return false;
        }
        try
        {
            var context = new OptionalProviderLoadContext(path);
            var type = context.LoadFromAssemblyPath(path).GetType(providerTypeName, true);
            provider = Activator.CreateInstance(type) as IVideoInputProvider
                ?? throw new InvalidCastException(providerTypeName +
                    " is not a video input provider.");
            return true;
        }
        catch (Exception exception)
        {
            failure = exception.GetBaseException().Message;
            return false;
        }
    }
}
