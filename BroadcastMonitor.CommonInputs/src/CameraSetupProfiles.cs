/*
 * Supplies a fixed, read-only catalogue of camera setup profiles. Each profile pairs an identifier
 * and display name with a source mode number, an optional RTSP path and the setup text shown to
 * the user. The catalogue is built once, when the static class is first used, and callers can read
 * and search it but not change it.
 */
namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// SourceMode is a small number set per entry: the catalogue below uses 0, 1 and 2, and only mode 0
/// entries set an RtspPath, which stays null for all others.
/// </summary>
public sealed record CameraSetupProfile(string Id, string Name, int SourceMode, string? RtspPath, string Instructions, string Documentation)
{
    /// <summary>
    /// Replaces the record's generated ToString, which lists every property, so anything that
    /// formats a profile as text shows just its Name.
    /// </summary>
    public override string ToString() => Name;
}

public static class CameraSetupProfiles
{
    /// <summary>
    /// Array.AsReadOnly wraps the array so callers cannot add, remove or replace entries through
    /// the list. The order here is the order callers see, with the manual entry first for typing an
    /// existing stream URL.
    /// </summary>
    public static IReadOnlyList<CameraSetupProfile> All { get; } = Array.AsReadOnly(new[]
    {
        new CameraSetupProfile("manual", "Manual / existing stream URL", 0, null, "Choose a camera profile for setup guidance, or enter an existing stream URL.", ""),
        new CameraSetupProfile("generic-rtsp", "Generic RTSP / ONVIF camera", 0, "/", "Enable RTSP and audio on the camera. Use its documented stream path, or select an ONVIF discovery result to request the camera's stream URL. TCP is preferred; UDP is available below.", "https://www.onvif.org/profiles-specifications/"),
        new CameraSetupProfile("cx350-rtsp", "Panasonic AG-CX350 — pull RTSP", 0, "/stream", "On the camera: Network > Streaming > Streaming Protocol = RTSP. Enter its address and configured RTSP port below. The documented stream path is /stream. Select H.264 video and enable audio.", "https://pro-av.panasonic.net/manual/html/AG-CX350P.PJ.EN.AN.PX_AJ-UPX360ED%28DVQP1830SA%29_E/chapter09_06_02.htm"),
        new CameraSetupProfile("panasonic-ptz", "Panasonic AW-UE160 — pull RTSP", 0, "/MediaInput/h264/stream_1", "Enable the camera's first H.264 IP stream and audio. This is the AW-UE160 documented default path; paths can be changed on the camera, so adjust it below if needed. Exact model/firmware compatibility still needs validation.", "https://pro-av.panasonic.net/manual/pdf/AW-UE160P.PJ.PC.E.EJ.ED_full%28DVQP2861ZA%29_E.pdf"),
        new CameraSetupProfile("xf605-srt", "Canon XF605 — receive SRT", 1, null, "Use firmware with SRT support. Enable SRT streaming on the camera, choose Caller mode and set its destination to the address and port shown below. Use H.264 video with audio enabled.", "https://www.usa.canon.com/shop/p/xf605"),
        new CameraSetupProfile("canon-ptz-srt", "Canon CR-N100 — receive SRT", 1, null, "Enable SRT on the camera and select Caller mode. Enter this PC's destination below in the camera's streaming settings. Configure H.264 video and audio. Use the existing NDI input list for an NDI workflow instead.", "https://www.usa.canon.com/support/p/cr-n100"),
        new CameraSetupProfile("cx350-srt", "Panasonic AG-CX350 — receive SRT", 1, null, "Select SRT Client on the camera, with this PC as the receiver. Copy the destination below and match the listening port and latency. Enable H.264 video and audio.", "https://pro-av.panasonic.net/en/products/ag-cx350/features.html"),
        new CameraSetupProfile("ursa-srt", "Blackmagic URSA Broadcast G2 — receive SRT", 1, null, "Enable the camera's SRT live stream and use this PC as its destination. Network access may use a USB-C Ethernet adapter. Use firmware with SRT support and enable video and audio.", "https://www.blackmagicdesign.com/products/blackmagicursabroadcast/techspecs"),
        new CameraSetupProfile("studio-rtmp", "Blackmagic Studio 4K Pro G2 / 6K Pro — receive RTMP", 2, null, "Configure the camera's Ethernet live stream with the server and stream key below. Start streaming on the camera. This profile targets the 4K Pro G2 and 6K Pro; other Studio models have different capabilities.", "https://www.blackmagicdesign.com/products/blackmagicstudiocamera/techspecs")
    });
}
