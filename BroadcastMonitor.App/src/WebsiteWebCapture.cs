using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace BroadcastMonitor.App;

/// <summary>
/// The release-history web page: the retained release notes, read as the update window reads them,
/// written as a plain HTML page in the scene folder and photographed by a headless Edge or Chrome
/// with a private profile in browser-profile, at 96 DPI.
/// </summary>
internal static class WebsiteWebCapture
{
    internal static async Task<WebsiteCaptureSceneImage> CaptureAsync(string directory, CancellationToken token)
    {
        var notes = UpdateReleaseNotes.Between("0.9.20", "0.9.23", WebsiteCaptureScenes.RetainedNotes());
        if (notes.Releases.Length == 0) throw new InvalidOperationException(notes.Notice);
        var html = new StringBuilder("<!DOCTYPE html><html><head><meta charset=\"utf-8\"><style>body{margin:0;padding:32px 48px;background:#1e1e1e;color:#e8e8e8;font:16px 'Segoe UI',sans-serif}h1{font-size:28px}h2{font-size:20px;margin-top:28px}li{margin:6px 0}</style></head><body>");
        html.Append($"<h1>{WebUtility.HtmlEncode(AppIdentity.ProductName)} release history</h1>");
        foreach (var release in notes.Releases)
            html.Append($"<h2>Version {WebUtility.HtmlEncode(release.Version)}</h2><ul>{string.Concat(release.Items.Select(item => $"<li>{WebUtility.HtmlEncode(item)}</li>"))}</ul>");
        var page = Path.Combine(directory, "release-history.html");
        await File.WriteAllTextAsync(page, html.Append("</body></html>").ToString(), token);

        var browser = Browsers().FirstOrDefault(File.Exists) ?? throw new InvalidOperationException("Install Microsoft Edge or Google Chrome to capture the web page.");
        var screenshot = Path.Combine(directory, "release-history.png");
        var start = new ProcessStartInfo(browser) { UseShellExecute = false, CreateNoWindow = true };
        foreach (var argument in (string[])["--headless=new", "--disable-gpu", "--hide-scrollbars", "--no-first-run", "--force-device-scale-factor=1",
            "--user-data-dir=" + Path.Combine(directory, "browser-profile"), "--window-size=1280,900", "--screenshot=" + screenshot, new Uri(page).AbsoluteUri])
            start.ArgumentList.Add(argument);
        using var process = Process.Start(start) ?? throw new IOException("Could not start the browser.");
        try { await process.WaitForExitAsync(token); }
        catch (OperationCanceledException) { process.Kill(true); throw; }
        if (!File.Exists(screenshot)) throw new IOException($"The browser wrote no screenshot (exit code {process.ExitCode}).");

        var bytes = await File.ReadAllBytesAsync(screenshot, token);
        var image = BitmapFrame.Create(new MemoryStream(bytes), BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
        image.Freeze();
        return new(image, new { browser = Path.GetFileName(browser), page = Path.GetFileName(page), releases = notes.Releases.Select(release => release.Version), screenshotSha256 = Convert.ToHexString(SHA256.HashData(bytes)) });
    }

    private static IEnumerable<string> Browsers()
    {
        foreach (var root in new[] { Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86), Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles) })
        {
            yield return Path.Combine(root, "Microsoft", "Edge", "Application", "msedge.exe");
            yield return Path.Combine(root, "Google", "Chrome", "Application", "chrome.exe");
        }
    }
}
