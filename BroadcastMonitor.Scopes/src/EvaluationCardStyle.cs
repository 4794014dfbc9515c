using System.Windows.Media;

namespace BroadcastMonitor.Scopes;

/// <summary>Result colours shared by the evaluation cards (shot evaluator, audio quality).</summary>
internal static class EvaluationCardStyle
{
    private static readonly Brush Unknown = Freeze(Color.FromRgb(150, 156, 166));
    private static readonly Brush Good = Freeze(Color.FromRgb(92, 196, 120));
    private static readonly Brush Concern = Freeze(Color.FromRgb(236, 170, 64));

    /// <summary>Grey while evidence is still collecting, green when good, amber otherwise.</summary>
    internal static Brush ResultBrush(bool unknown, bool good) => unknown ? Unknown : good ? Good : Concern;

    private static Brush Freeze(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
