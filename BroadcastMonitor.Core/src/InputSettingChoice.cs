/*
 * Pairs a choice id with the name shown for it.
 */
namespace BroadcastMonitor.Core;

public sealed record InputSettingChoice(string Id, string DisplayName)
{
    public override string ToString() => DisplayName;
}
