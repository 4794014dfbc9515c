using System.Text.RegularExpressions;

namespace BroadcastMonitor.Tests.App;

/// <summary>The theme in App.xaml against the resource keys the scopes and the program look up.</summary>
public class AppThemeTests
{
    [Fact]
    public void EveryResourceKeyTheCodeLooksUpIsInTheTheme()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "BroadcastMonitor.App"))) root = root.Parent!;
        var theme = File.ReadAllText(Path.Combine(root.FullName, "BroadcastMonitor.App", "src", "App.xaml"));
        var defined = Regex.Matches(theme, "x:Key=\"([^\"]+)\"").Select(match => match.Groups[1].Value).ToHashSet();
        // Keys named where they are looked up, and the icon keys ("…-small") handed to the helpers
        // that look them up.
        var lookup = new Regex(@"(?:SetResourceReference\([^,]+,|FindResource\(|DynamicResourceExtension\()\s*""([^""]+)""|\{(?:Dynamic|Static)Resource (\w+)\}|""([a-z0-9-]+-small)""");
        var missing = new SortedSet<string>();
        foreach (var part in new[] { "BroadcastMonitor.Scopes", "BroadcastMonitor.App" })
            foreach (var file in Directory.EnumerateFiles(Path.Combine(root.FullName, part, "src"), "*", SearchOption.AllDirectories)
                .Where(file => file.EndsWith(".cs") || file.EndsWith(".xaml")))
                foreach (Match match in lookup.Matches(File.ReadAllText(file)))
                    if (match.Groups.Values.Skip(1).First(group => group.Success).Value is var key && !defined.Contains(key))
                        missing.Add(key);
        Assert.True(missing.Count == 0, "Not in App.xaml: " + string.Join(", ", missing));
    }
}
