/*
 * Lists the AJA ports that can output, with their supported modes and busy state, and opens a
 * checked port and mode as an AjaOutput.
 */
using System.Globalization;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Aja;

public sealed class AjaOutputProvider : IVideoOutputProvider
{
    private readonly IAjaApi api;
    public AjaOutputProvider() : this(AjaNative.Instance) { }
    internal AjaOutputProvider(IAjaApi api) => this.api = api;
    public IReadOnlyList<VideoOutputDescriptor> Discover()
    {
        return [.. api.Ports().Where(port => port.Output != 0).Select(port =>
            new VideoOutputDescriptor("aja", port.Id, port.Name,
                [.. api.Modes(port.Serial).Select(mode => mode.ToVideoMode())],
                port.Busy != 0))];
    }
    public IVideoOutput Open(VideoOutputDescriptor destination, VideoMode mode, string name, bool audio)
    {
        // Ports are queried again so the port must still be present, and a Serial of 0 is treated
        // as disconnected.
        var port = api.Ports().FirstOrDefault(port => port.Output != 0 && port.Id == destination.DeviceId);
        if (destination.ProviderId != "aja" || port.Serial == 0) throw new InvalidOperationException("AJA output is no longer connected.");
        // NumberStyles.None accepts digits only, so the mode id must be a plain non-negative
        // integer, and the mode must equal one the device reports.
        if (!int.TryParse(mode.Id, NumberStyles.None, CultureInfo.InvariantCulture, out var format) ||
            !api.Modes(port.Serial).Any(candidate => candidate.ToVideoMode() == mode))
            throw new ArgumentException("Unsupported AJA output mode.", nameof(mode));
        return new AjaOutput(api, api.Open(port, format, audio), mode, audio);
    }
}
