/*
 * Compiles an HLSL file through Vortice's D3DCompiler binding with an include handler that
 * resolves quoted and system includes alike against the compiled file's directory. Any include
 * resolving outside that directory makes Open throw an IOException.
 */
using System;
using System.IO;
using Vortice.Direct3D;
using Vortice.D3DCompiler;
namespace BroadcastMonitor.Scopes;

// Restrict the include callback to the shader source's own directory,
// including nested paths.
internal static class NativeShaderCompiler
{
    private sealed class LocalIncludes : SharpGen.Runtime.CallbackBase, Include
    {
        private readonly string root;

        public LocalIncludes(string? directory)
        {
            root = string.IsNullOrEmpty(directory) ? "." : directory;
        }

        public Stream Open(
            IncludeType type,
            string fileName,
            Stream? parentStream)
        {
            // The trailing separator stops a sibling folder whose name begins with the root's name
            // from passing the prefix test. GetFullPath resolves absolute names and .. segments
            // before the test.
            var shaderRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) +
                Path.DirectorySeparatorChar;
            var path = Path.GetFullPath(Path.Combine(shaderRoot, fileName));
            if (!path.StartsWith(shaderRoot, StringComparison.OrdinalIgnoreCase))
                throw new IOException(
                    "Shader include must stay in the shader directory.");
            return File.OpenRead(path);
        }

        public void Close(Stream stream) => stream.Dispose();
    }

    internal static ReadOnlyMemory<byte> CompileFromFile(
        string path,
        string entry,
        string profile,
        ShaderFlags flags = 0)
    {
        // The handler is disposed when the call returns; a path with no directory part falls back
        // to the current directory.
        using var includes = new LocalIncludes(Path.GetDirectoryName(path));
        return Compiler.CompileFromFile(
            path, null, includes,
            entry, profile, flags);
    }
}
