/*
 * Builds a plain-text host report: an OS and process-architecture header, the active network
 * adapters with their IPv4 addresses, loaded modules whose names match Sony-related prefixes, and
 * the file version and SHA-256 of a fixed list of runtime files beside the executable. Each
 * section catches its own expected exceptions and writes a note instead, so one failing section
 * still leaves the others in the report. The code only reads adapters, modules and files.
 */
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;

namespace BroadcastMonitor.App;

internal static class SonyHostDiagnostics
{
    internal static string Read()
    {
        var text = new StringBuilder($"Host comparison · {RuntimeInformation.OSDescription} · {RuntimeInformation.ProcessArchitecture}\n");
        try
        {
            foreach (var adapter in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces()
                         .Where(static adapter => adapter.OperationalStatus == System.Net.NetworkInformation.OperationalStatus.Up))
            {
                var properties = adapter.GetIPProperties();
                var addresses = string.Join(", ", properties.UnicastAddresses
                    .Where(static address => address.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                    .Select(static address => $"{address.Address}/{address.PrefixLength}"));
                if (addresses.Length > 0)
                    text.AppendLine($"Active adapter: {adapter.Name}; {adapter.Description}; IPv4={addresses}; index={properties.GetIPv4Properties()?.Index}");
            }
        }
        catch (System.Net.NetworkInformation.NetworkInformationException failure)
        {
            // Only NetworkInformationException is caught here; any other exception from the
            // adapter scan leaves Read.
            text.AppendLine("Adapter inventory unavailable: " + failure.Message);
        }
        try
        {
            // The Process handle is disposed when the try block ends.
            using var process = System.Diagnostics.Process.GetCurrentProcess();
            foreach (System.Diagnostics.ProcessModule module in process.Modules)
            {
                if (IsSonyModule(module.ModuleName))
                    text.AppendLine($"Loaded Sony module: {module.ModuleName}; path={module.FileName}; version={module.FileVersionInfo.FileVersion}");
            }
        }
        catch (Exception failure) when (failure is System.ComponentModel.Win32Exception or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            text.AppendLine("Loaded-module inventory unavailable: " + failure.Message);
        }
        text.AppendLine("Sony runtime files beside this executable (SHA-256; compare with the working PC):");
        // Each entry is combined with AppContext.BaseDirectory, so entries with a subfolder
        // resolve into CrAdapter beneath it.
        foreach (var relative in new[]
        {
            "BroadcastMonitor.Sony.dll", "BroadcastMonitor.Sony.Native.dll", "Cr_Core.dll", "monitor_protocol.dll",
            "monitor_protocol_pf.dll", "CrAdapter/Cr_PTP_IP.dll", "CrAdapter/libssh2.dll"
        })
        {
            var path = Path.Combine(AppContext.BaseDirectory, relative);
            // DescribeFile turns missing or unreadable files into a line of text, so the loop
            // lists every entry.
            text.AppendLine(DescribeFile(path));
        }
        text.AppendLine("Multiple active adapters or differing runtime hashes are comparison evidence, not a confirmed cause. No adapters, routes or services were changed.");
        return text.ToString();
    }

    /// <summary>
    /// Matching ignores case, so cr_core.DLL counts as a Sony module; libssh2.dll must match the
    /// whole name.
    /// </summary>
    private static bool IsSonyModule(string name) => name.StartsWith("BroadcastMonitor.Sony", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("Cr_", StringComparison.OrdinalIgnoreCase)
        || name.StartsWith("monitor_protocol", StringComparison.OrdinalIgnoreCase)
        || name.Equals("libssh2.dll", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Returns one line per file: missing, unavailable with the error message, or its version and
    /// hash.
    /// </summary>
    internal static string DescribeFile(string path)
    {
        try
        {
            if (!File.Exists(path))
                return path + ": missing";
            // The sharing flags let the file be opened for reading even while another process has
            // it open for write or delete.
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            // The whole file is streamed through SHA-256 and written as 64 uppercase hex
            // characters.
            var hash = Convert.ToHexString(SHA256.HashData(stream));
            return $"{path}: version={System.Diagnostics.FileVersionInfo.GetVersionInfo(path).FileVersion}; SHA256={hash}";
        }
        catch (Exception failure) when (failure is IOException or UnauthorizedAccessException or System.ComponentModel.Win32Exception)
        {
            return path + ": unavailable (" + failure.Message + ")";
        }
    }
}
