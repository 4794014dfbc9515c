/*
 * Describes a packet's channels for display: a label per channel taken from the speaker mask,
 * default left and right selections, and an optional normalized position on a speaker plan.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal sealed class AudioChannelLayout
{
    private static readonly string[] SpeakerLabels =
        ["L", "R", "C", "LF", "BL", "BR", "CL", "CR", "BC", "SL", "SR", "T", "TL", "TC", "TR", "RL", "RC", "RR"];
    private readonly string[] labels;

    public int Channels { get; }
    public uint Mask { get; }
    public int[] DefaultLeft { get; }
    public int[] DefaultRight { get; }

    public AudioChannelLayout(AudioPacket packet)
    {
        Channels = packet.Channels;
        Mask = packet.ChannelMask;
        // Labels start as 1-based numbers, and each set mask bit overwrites the next channel in
        // order; mask bits 0, 1 and 3 on four channels give L, R, LF, 4.
        labels = Enumerable.Range(1, Channels).Select(channel => channel.ToString(CultureInfo.InvariantCulture)).ToArray();
        int next = 0;
        for (int bit = 0; bit < SpeakerLabels.Length; bit++)
            if ((Mask & (1u << bit)) != 0) labels[next++] = SpeakerLabels[bit];
        int[] standardLeft = new[] { packet.FindChannel(AudioSpeaker.FrontLeft) }
            .Where(channel => channel >= 0).ToArray();
        int[] standardRight = new[] { packet.FindChannel(AudioSpeaker.FrontRight) }
            .Where(channel => channel >= 0).ToArray();
        // Channel 0 plus any front-left channel, sorted with duplicates removed; on mono,
        // DefaultRight also falls back to channel 0.
        DefaultLeft = new[] { 0 }.Union(standardLeft).OrderBy(channel => channel).ToArray();
        DefaultRight = new[] { Math.Min(1, Channels - 1) }.Union(standardRight).OrderBy(channel => channel).ToArray();
    }

    public string Label(int channel)
        => channel >= 0 && channel < labels.Length ? labels[channel] : (channel + 1).ToString(CultureInfo.InvariantCulture);

    // Polar angle in degrees on an ITU-style plan, +x right and +y down.
    // Heights are drawn slightly inward so overlapping heads remain distinct.
    public Point? Position(int channel)
    {
        // With no mask there are no speaker names, so no position is returned.
        if (Mask == 0) return null;
        string label = Label(channel);
        // LF and T have no horizontal angle, so they get fixed points: LF slightly off-centre and
        // T at the centre.
        if (label == "LF") return new Point(.15, .15);
        if (label == "T") return new Point(0, 0);
        double degrees = label switch
        {
            "TL" or "L" => -30,
            "TR" or "R" => 30,
            "TC" or "C" => 0,
            "CL" => -15,
            "CR" => 15,
            "SL" => -90,
            "SR" => 90,
            "BL" or "RL" => -150,
            "BR" or "RR" => 150,
            "BC" or "RC" => 180,
            _ => double.NaN
        };
        if (!double.IsFinite(degrees)) return null;
        double radius = label is "TL" or "TC" or "TR" or "RL" or "RC" or "RR" ? .55 : 1;
        double radians = degrees * Math.PI / 180;
        // R at radius 1 and 30° gives (0.5, −0.866), above and to the right of centre.
        return new Point(radius * Math.Sin(radians), -radius * Math.Cos(radians));
    }
}
