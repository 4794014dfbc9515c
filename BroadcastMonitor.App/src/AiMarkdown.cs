using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace BroadcastMonitor.App;

/// <summary>
/// Shows an AI answer's Markdown as a read-only document: # headings, - / * / 1. list items,
/// ``` code blocks, **bold** and `code` spans; anything else is plain text.
/// </summary>
internal static partial class AiMarkdown
{
    internal static RichTextBox Create(string markdown)
    {
        var box = new RichTextBox { IsReadOnly = true, BorderThickness = new Thickness(0), Background = Brushes.Transparent, Padding = new Thickness(0) };
        box.SetResourceReference(Control.ForegroundProperty, "TextBrush");
        Update(box, markdown);
        return box;
    }

    internal static void Update(RichTextBox box, string markdown) => box.Document = Render(markdown);

    private static FlowDocument Render(string markdown)
    {
        var document = new FlowDocument { PagePadding = new Thickness(0), FontFamily = SystemFonts.MessageFontFamily, FontSize = SystemFonts.MessageFontSize };
        Paragraph? paragraph = null;
        List? list = null;
        Paragraph? code = null;
        foreach (var raw in markdown.Replace("\r\n", "\n").Split('\n'))
        {
            var line = raw.TrimEnd();
            if (line.TrimStart().StartsWith("```", StringComparison.Ordinal))
            {
                if (code is null) { code = new Paragraph { FontFamily = new FontFamily("Consolas"), Margin = new Thickness(8, 4, 0, 4) }; document.Blocks.Add(code); }
                else code = null;
                paragraph = null; list = null;
                continue;
            }
            if (code is not null)
            {
                if (code.Inlines.Count > 0) code.Inlines.Add(new LineBreak());
                code.Inlines.Add(new Run(raw));
                continue;
            }
            if (line.Length == 0) { paragraph = null; list = null; continue; }
            var heading = HeadingPattern().Match(line);
            if (heading.Success)
            {
                var block = new Paragraph { FontWeight = FontWeights.SemiBold, FontSize = document.FontSize * (heading.Groups[1].Length == 1 ? 1.4 : 1.15), Margin = new Thickness(0, 8, 0, 2) };
                AddInlines(block.Inlines, heading.Groups[2].Value);
                document.Blocks.Add(block);
                paragraph = null; list = null;
                continue;
            }
            var item = ItemPattern().Match(line);
            if (item.Success)
            {
                if (list is null)
                {
                    list = new List { MarkerStyle = char.IsDigit(item.Groups[1].Value[0]) ? TextMarkerStyle.Decimal : TextMarkerStyle.Disc, Margin = new Thickness(0, 2, 0, 2) };
                    document.Blocks.Add(list);
                }
                var entry = new Paragraph();
                AddInlines(entry.Inlines, item.Groups[2].Value);
                list.ListItems.Add(new ListItem(entry));
                paragraph = null;
                continue;
            }
            if (paragraph is null) { paragraph = new Paragraph { Margin = new Thickness(0, 2, 0, 6) }; document.Blocks.Add(paragraph); list = null; }
            else paragraph.Inlines.Add(new Run(" "));
            AddInlines(paragraph.Inlines, line.Trim());
        }
        return document;
    }

    /// <summary>Splits **bold** and `code` spans out of one line of text.</summary>
    private static void AddInlines(InlineCollection inlines, string text)
    {
        int at = 0;
        foreach (Match span in SpanPattern().Matches(text))
        {
            if (span.Index > at) inlines.Add(new Run(text[at..span.Index]));
            inlines.Add(span.Groups[1].Success
                ? new Bold(new Run(span.Groups[1].Value))
                : new Run(span.Groups[2].Value) { FontFamily = new FontFamily("Consolas") });
            at = span.Index + span.Length;
        }
        if (at < text.Length) inlines.Add(new Run(text[at..]));
    }

    [GeneratedRegex(@"^(#{1,6})\s+(.*)$")] private static partial Regex HeadingPattern();
    [GeneratedRegex(@"^\s*([-*]|\d+[.)])\s+(.*)$")] private static partial Regex ItemPattern();
    [GeneratedRegex(@"\*\*(.+?)\*\*|`([^`]+)`")] private static partial Regex SpanPattern();
}
