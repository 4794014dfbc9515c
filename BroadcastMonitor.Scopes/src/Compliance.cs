/*
 * Checks single video frames and audio packets against fixed signal limits and returns an
 * observation for each, listing any issues with their excursion, units and worst point. Video
 * calls work frame by frame through a reused level reader. Audio calls carry state from one packet
 * to the next: the running silence length, the true-peak filter and the previous packet. Audio
 * packets should therefore reach one instance in stream order, and ResetAudio returns that audio
 * state to how a new instance starts. Either path can take its audio peaks or video levels from
 * shared or cached measurements instead of computing them.
 */
using System;
using System.Collections.Generic;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Scopes;

/// <summary>One compliance condition actually present in the measured signal.</summary>
/// <param name="Code">Stable key of the condition.</param>
/// <param name="Worst"><em>Human-readable detail of the worst point</em> (range/timecode/level).</param>
/// <param name="Excursion">Numeric excursion of that worst point in “Units” (codes / percent / dB / seconds).</param>
public sealed record SignalComplianceIssue(string Code, string Description, double Excursion, string Units, string Worst);

/// <summary>
/// The result of evaluating one block of audio or one video frame against one named profile.
/// </summary>
public sealed record SignalComplianceObservation(string Stream, TimeSpan Start, TimeSpan End, string Profile, SignalComplianceIssue[] Issues, bool HasEvidence = true, bool Complete = true, long ReceivedAt = 0);

/// <summary>
/// A time span covering a number of observations, together with the worst issue seen across them.
/// </summary>
public sealed record SignalComplianceRange(TimeSpan Start, TimeSpan End, long Observations, SignalComplianceIssue Worst);

/// <summary>
/// Single-sample gates against concrete limits:
/// <list type="bullet">
/// <item><b>Audio</b>: true peak above 0 dBTP; full-scale sample hits / overload; non-finite PCM samples.
/// "Silence" means all measured audio channels at or below −60 dBFS for at least 5 s.
/// </item>
/// <item><b>Video</b>: no signal; YCbCr beyond nominal code range; R/G/B outside 0–100 %.
/// PQ/HLG frames not labelled Rec.2020 are reported without evidence.
/// </item>
/// </list>
/// </summary>
public sealed class SignalComplianceAnalysis
{
    /// <summary>
    /// Reused for every frame, with CacheVideoMeasurements passed to each read, so measuring is not
    /// repeated.
    /// </summary>
    private readonly VideoSignalLevelAnalysis videoLevels = new();
    double silentSeconds;
    AudioTruePeakAnalysis truePeak = new();
    internal bool CacheVideoMeasurements { get; set; } = true;
    internal bool ReuseAudioMeasurements { get; set; } = true;
    /// <summary>
    /// Counts audio packets whose peaks came from the shared measurements instead of this
    /// instance's own filter.
    /// </summary>
    internal long SharedAudioReads { get; private set; }
    AudioPacket? previousPacket;
    bool needsWarmup;

    public SignalComplianceObservation Video(VideoFrame frame, string stream = "Video", long receivedAt = 0)
    {
        // A timing sample is begun only while the shared collector is enabled; otherwise it stays
        // default.
        OperationPerformanceCollector.Sample diagnostic = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Signal compliance video", "CPU", frame.Width, frame.Height, frame.PixelFormat.ToString(), "", 0, 0, 0))
            : default;
        try
        {
            // An unrecognised colour space is labelled as an assumed Rec.709 rather than rejected.
            string color = frame.ColorSpace switch
            {
                VideoColorSpace.Rec601 => "Rec.601",
                VideoColorSpace.Rec2020 => "Rec.2020",
                VideoColorSpace.Rec709 => "Rec.709",
                VideoColorSpace.DisplayP3 => "Display P3",
                _ => "Rec.709 (assumed)"
            };
            string gamma = frame.TransferFunction switch
            {
                VideoTransferFunction.Pq => "PQ",
                VideoTransferFunction.Hlg => "HLG",
                VideoTransferFunction.Srgb => "sRGB",
                VideoTransferFunction.Unknown => "SDR (assumed)",
                _ => "SDR"
            };
            // Rec.2020 with PQ or HLG is relabelled Rec.2100; the same transfer under other colour
            // spaces keeps its label.
            if (frame.ColorSpace == VideoColorSpace.Rec2020 && frame.TransferFunction is VideoTransferFunction.Pq or VideoTransferFunction.Hlg)
            {
                color = "Rec.2100";
            }
            bool limited = frame.PixelFormat is VideoPixelFormat.Uyvy8 or VideoPixelFormat.V210;
            // Gives, for example, "Rec.709 / SDR / 10-bit limited YCbCr" for a Rec.709 SDR V210
            // frame. Formats other than UYVY8 and V210 are reported as full RGB.
            string profile = $"{color} / {gamma} / {frame.BitDepth}-bit {(limited ? "limited YCbCr" : "full RGB")}";
            List<SignalComplianceIssue> issues = [];
            TimeSpan timelineStart = frame.SynchronizationTimestamp ?? frame.Timestamp;
            // A frame spans one frame period, so 25 fps gives 40 ms; a rate of zero or below gives
            // a zero-length span.
            var timelineEnd = timelineStart + TimeSpan.FromSeconds(frame.FramesPerSecond > 0 ? 1 / frame.FramesPerSecond : 0);
            // With no signal the method returns early without reading levels, and the observation
            // carries no evidence.
            if (!frame.HasSignal)
            {
                return new(stream, timelineStart, timelineEnd, profile, [
                    new("no-signal", "Video signal absent", 0, "", "Source reports no signal")
                ], HasEvidence: false, Complete: true, ReceivedAt: receivedAt);
            }
            // One packed-pixel pass supplies min/max RGB and the code excursion.
            VideoSignalLevels levels = videoLevels.Read(frame, true, CacheVideoMeasurements);
            double minimumRgb = levels.MinimumRgb;
            double maximumRgb = levels.MaximumRgb;
            int codeExcursion = levels.CodeExcursion;
            int worstCode = levels.WorstCode;
            if (codeExcursion > 0)
            {
                issues.Add(new("codes", "YCbCr outside nominal code range", codeExcursion, "codes", $"{worstCode} ({codeExcursion} codes beyond limit at {frame.BitDepth}-bit)"));
            }
            // The small tolerance keeps rounding noise from raising an issue. A minimum of −0.02
            // gives an excursion of 2 and the detail "-2% (2 percentage points below 0%)".
            if (minimumRgb < -1e-9)
            {
                issues.Add(new("rgb-low", "RGB below 0%", -minimumRgb * 100, "%", System.FormattableString.Invariant($"{minimumRgb * 100:0.###}% ({-minimumRgb * 100:0.###} percentage points below 0%)")));
            }
            // A maximum of 1.05 gives an excursion of 5 percentage points above 100%.
            if (maximumRgb > 1.000000001)
            {
                issues.Add(new("rgb-high", "RGB above 100%", (maximumRgb - 1) * 100, "%", System.FormattableString.Invariant($"{maximumRgb * 100:0.###}% ({(maximumRgb - 1) * 100:0.###} percentage points above 100%)")));
            }
            // PQ / HLG content that is not labelled Rec.2020 looks mislabeled, so its measurements carry no evidence.
            bool planckianOutsideRec709 = (frame.TransferFunction is VideoTransferFunction.Pq or VideoTransferFunction.Hlg) && frame.ColorSpace != VideoColorSpace.Rec2020;
            return new(stream, timelineStart, timelineEnd, profile, issues.ToArray(), HasEvidence: !planckianOutsideRec709, Complete: true, ReceivedAt: receivedAt);
        }
        catch
        {
            // On failure the begun sample is swapped for default before rethrowing, so the finally
            // block completes the default value and not the begun one.
            diagnostic = default;
            throw;
        }
        finally
        {
            diagnostic.Complete();
        }
    }

    public SignalComplianceObservation Audio(AudioPacket packet, TimeSpan start, string stream = "Audio", long receivedAt = 0)
    {
        OperationPerformanceCollector.Sample diagnostic = OperationPerformanceCollector.Shared.IsEnabled
            ? OperationPerformanceCollector.Shared.Begin(new PerformanceWorkload(
                "Signal compliance audio", "CPU", packet.FrameCount, packet.Channels,
                packet.IsPcm32 ? "Pcm32" : "Float64",
                "", 0, 0, packet.SampleRate))
            : default;
        try
        {
            List<SignalComplianceIssue> issues = [];
            double packetPeak = 0;
            double[] packetPeaks;
            double[] peaks;
            bool[] clipped;
            bool[] invalid;
            // Shared peaks for this packet bypass the local filter, so the filter misses this
            // packet's samples.
            if (ReuseAudioMeasurements
                && SharedAudioSignalMeasurements.TryGet(packet, previousPacket, out AudioSignalMeasurement measurement))
            {
                packetPeaks = measurement.Peaks;
                peaks = measurement.SamplePeaks;
                clipped = measurement.Clipped;
                invalid = measurement.Invalid;
                needsWarmup = true; // The true-peak filter must be warmed up again before the next own measurement.
                SharedAudioReads++;
            }
            else
            {
            if (needsWarmup)
            {
                // Replay only the filter's continuity halo from the previous packet.
                truePeak = new AudioTruePeakAnalysis();
                // needsWarmup is only set on the shared path, which also sets previousPacket, so
                // it is present here. For a previous packet of 1024 frames, frames 960–1023 are
                // replayed to give the filter its history before this packet.
                int warmup = Math.Min(64, previousPacket!.FrameCount);
                truePeak.Process(previousPacket, previousPacket.FrameCount - warmup, warmup, AudioMeterBallistics.Digital, false);
            }
            // Frames 0 to FrameCount of this packet are fed to the filter, whose state carries on
            // from the previous call or the warmup replay.
            truePeak.Process(packet, 0, packet.FrameCount, AudioMeterBallistics.Digital, true);
            packetPeaks = truePeak.PacketPeaks;
            peaks = truePeak.SamplePeaks;
            clipped = truePeak.Clipped;
            invalid = truePeak.Invalid;
            needsWarmup = false;
            }
            // Stored on both paths so that a later warmup can replay this packet.
            previousPacket = packet;
            // packetPeak ends as the highest sample peak over all channels and drives the silence
            // check below.
            for (int ch = 0; ch < packet.Channels; ch++)
            {
                double sample = peaks[ch];
                packetPeak = Math.Max(packetPeak, sample);
                double truePeakDb = AudioMeterAnalysis.Decibels(packetPeaks[ch]);
                // The 1e-6 dB tolerance keeps a peak of exactly full scale (0 dB) from counting as
                // above the limit.
                if (truePeakDb > 1.0E-6)
                {
                    issues.Add(new($"true-peak-{ch}", $"CH {ch + 1}: true peak above 0 dBTP", truePeakDb, "dB", System.FormattableString.Invariant($"{truePeakDb:0.###} dBTP ({truePeakDb:0.###} dB above limit)")));
                }
                if (invalid[ch])
                {
                    issues.Add(new($"invalid-{ch}", $"CH {ch + 1}: invalid PCM samples", 0, "", "Non-finite samples"));
                }
                if (clipped[ch])
                {
                    // A clipped channel whose peak does not exceed full scale gets an overload of
                    // 0 dB; only peaks above 1.0 give a positive value.
                    double overload = 20 * Math.Log10(Math.Max(1, sample));
                    issues.Add(new($"clip-{ch}", $"CH {ch + 1}: full-scale hit / overload", overload, "dB", System.FormattableString.Invariant($"Peak {20 * Math.Log10(sample):0.###} dBFS; overload {overload:0.###} dB")));
                }
            }
            // Silence needs a 5 s run; the range then keeps the run's true start.
            double seconds = (double)packet.FrameCount / packet.SampleRate;
            var packetEnd = start + TimeSpan.FromSeconds(seconds);
            // 0.001 is −60 dBFS as an amplitude. Each quiet packet adds its duration, and any
            // packet above the threshold resets the count to zero.
            silentSeconds = packetPeak <= 0.001 ? silentSeconds + seconds : 0;
            if (silentSeconds >= 5)
            {
                issues.Add(new("silence", "Audio silence (all channels)", silentSeconds, "s", System.FormattableString.Invariant($"{silentSeconds:0.###} seconds at or below -60 dBFS")));
            }
            if (silentSeconds >= 5)
            {
                // After 130 quiet packets of 0.04 s the count is 5.2 s, so start moves back to 5.2
                // s before packetEnd and the range covers the whole run.
                start = packetEnd - TimeSpan.FromSeconds(silentSeconds);
            }
            // The audio profile is one fixed description, whatever the sample format or channel
            // count.
            return new(stream, start, packetEnd, "PCM: activity > -60 dBFS within 5 s; no full-scale hits; true peak ≤ 0 dBTP", issues.ToArray(), HasEvidence: true, Complete: true, ReceivedAt: receivedAt);
        }
        catch
        {
            diagnostic = default;
            throw;
        }
        finally
        {
            diagnostic.Complete();
        }
    }

    /// <summary>
    /// Call this between unrelated audio streams so that silence, filter history and warmup from
    /// earlier packets do not carry over.
    /// </summary>
    public void ResetAudio()
    {
        silentSeconds = 0;
        truePeak = new();
        previousPacket = null;
        needsWarmup = false;
    }
}
