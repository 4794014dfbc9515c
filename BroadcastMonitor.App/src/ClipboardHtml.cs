using System.Text;

namespace BroadcastMonitor.App;

/// <summary>
/// Creates the pinned Windows HTML Clipboard Format. Offsets describe byte
/// positions, so StringBuilder's character count must not be used here.
/// </summary>
internal static class ClipboardHtml
{
    internal static string Create(string fragment)
    {
        var encoding = Encoding.UTF8;
        // Each offset is padded to ten digits, so the header has the same byte length whatever
        // numbers fill it; measuring it with zeros gives the real length.
        const string HeaderTemplate = "Version:1.0\r\nStartHTML:{0:D10}\r\nEndHTML:{1:D10}\r\nStartFragment:{2:D10}\r\nEndFragment:{3:D10}\r\n";
        var headerLength = encoding.GetByteCount(string.Format(HeaderTemplate, 0, 0, 0, 0));
        var fragmentStart = headerLength + Encoding.UTF8.GetByteCount("<html><body><!--StartFragment-->");
        // Counting the fragment in UTF-8 bytes keeps the offsets right for non-ASCII text, where
        // one character can take several bytes.
        var fragmentEnd = fragmentStart + Encoding.UTF8.GetByteCount(fragment);
        var htmlEnd = fragmentEnd + Encoding.UTF8.GetByteCount("<!--EndFragment--></body></html>");

        return string.Format(HeaderTemplate, headerLength, htmlEnd, fragmentStart, fragmentEnd) + "<html><body><!--StartFragment-->" + fragment + "<!--EndFragment--></body></html>";
    }
}
