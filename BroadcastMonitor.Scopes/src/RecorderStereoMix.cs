/*
 * Downmixes multichannel audio to stereo by giving each channel fixed left/right gains from its
 * speaker-mask bit, summing into an interleaved stereo buffer, then dividing by the larger total
 * gain.
 */
using System.Buffers.Binary;
using System.Numerics;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

internal static class RecorderStereoMix {
  internal static AudioPacket Mix(AudioPacket packet) {
    using var measured = OperationPerformanceCollector.Shared.Begin(new("Recorder audio downmix", "CPU", packet.FrameCount, packet.Channels, packet.IsPcm32 ? "Pcm32" : "Float64", SampleRate: packet.SampleRate));
    // Mono, stereo and mask-less packets pass through untouched.
    if (packet.Channels <= 2 || packet.ChannelMask == 0) return packet;
    var output = new double[packet.FrameCount * 2];
    double left = 0, right = 0;
    for (var channel = 0; channel < packet.Channels; channel++) {
      var mask = packet.ChannelMask;
      // Each mask &= mask - 1 clears the lowest set bit, so after 'channel' passes the lowest
      // remaining bit is that channel's speaker; with mask 0x3F, channel 2 clears 0x1 and 0x2 and
      // gets 0x4.
      for (var previous = 0; previous < channel; previous++) mask &= mask - 1;
      var speaker = 1u << BitOperations.TrailingZeroCount(mask);
      var (leftGain, rightGain) = speaker switch {
        0x1 or 0x40 => (1.0, 0.0),
        0x2 or 0x80 => (0.0, 1.0),
        0x4 => (Math.Sqrt(.5), Math.Sqrt(.5)),
        0x10 or 0x200 => (Math.Sqrt(.5), 0.0),
        0x20 or 0x400 => (0.0, Math.Sqrt(.5)),
        0x100 => (.5, .5),
        _ => (0.0, 0.0)
      };
      left += leftGain;
      right += rightGain;
      for (var frame = 0; frame < packet.FrameCount; frame++) {
        var sample = packet.Samples[frame * packet.Channels + channel];
        if (!double.IsFinite(sample)) continue;
        output[frame * 2] += sample * leftGain;
        output[frame * 2 + 1] += sample * rightGain;
      }
    }
    // Dividing by the larger summed gain, never below 1, keeps full-scale inputs in range; gains 1
    // + 0.707 + 0.707 on the left give scale 2.414.
    var scale = Math.Max(1, Math.Max(left, right));
    for (var index = 0; index < output.Length; index++) output[index] /= scale;
    return new(output, 2, packet.SampleRate);
  }
}
