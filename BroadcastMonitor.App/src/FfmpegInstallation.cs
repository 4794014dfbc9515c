/*
 * Starts a WinGet install of the FFmpeg package (x64, exact id) in a visible window, preferring
 * the per-user WinGet app alias.
 */
using System;
using System.Diagnostics;
using System.IO;

namespace BroadcastMonitor.App;

internal static class FfmpegInstallation
{
    internal const string PackageId = "Gyan.FFmpeg";

    internal static ProcessStartInfo CreateStartInfo()
    {
        // If the alias is absent, the bare name is resolved by the shell, since UseShellExecute is
        // set.
        string alias = Path.Combine(Environment.GetFolderPath(
            Environment.SpecialFolder.LocalApplicationData),
            "Microsoft", "WindowsApps", "winget.exe");
        return new(File.Exists(alias) ? alias : "winget.exe")
        {
            UseShellExecute = true,
            WindowStyle = ProcessWindowStyle.Normal,
            Arguments = "install --id Gyan.FFmpeg --exact --source winget --architecture x64 --wait"
        };
    }

    internal static Process Start() => Process.Start(CreateStartInfo()) ??
        throw new InvalidOperationException("WinGet did not start.");
}
