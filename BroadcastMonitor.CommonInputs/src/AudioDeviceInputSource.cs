/*
 * Exposes one audio capture device as an input source that only produces audio. Starting opens a
 * capture on the descriptor's device id, forwards each captured packet to AudioArrived, and
 * reports Starting, then Running or Faulted, through Status and StatusChanged. Stopping or
 * disposing releases the capture and reports Stopped.
 */
using System.Diagnostics.CodeAnalysis;
using NAudio.CoreAudioApi;

using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;

[SuppressMessage("Design", "RS0030:Do not use banned APIs", Justification = "This source is explicitly a standalone WASAPI audio device.")]
internal sealed class AudioDeviceInputSource : IVideoInputSource, IAudioInputSource
{
    private WasapiAudioCapture? capture;

    public AudioDeviceInputSource(VideoInputDescriptor descriptor)
    {
        Descriptor = descriptor;
        Status = new VideoInputStatus(VideoInputState.Stopped, "Stopped");
    }

    public VideoInputDescriptor Descriptor { get; }
    public VideoInputStatus Status { get; private set; }
    /// <summary>
    /// Subscriptions are accepted and dropped, so this event never fires.
    /// </summary>
    public event Action<VideoFrame>? FrameArrived { add { } remove { } }
    public event Action<AudioPacket>? AudioArrived;
    public event Action<VideoInputStatus>? StatusChanged;

    public Task StartAsync(CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // A second start while a capture exists does nothing and reports no status.
        if (capture is not null)
        {
            return Task.CompletedTask;
        }

        SetStatus(VideoInputState.Starting, "Opening audio device");
        try
        {
            // The slice drops the first six characters of the device id, so "audio-x" opens device
            // "x".
            capture = new WasapiAudioCapture(
                Descriptor.DeviceId["audio-".Length..],
                packet => AudioArrived?.Invoke(packet));
            capture.Start();
            SetStatus(VideoInputState.Running, $"{capture.Format.SampleRate:N0} Hz · {capture.Format.Channels} channels");
            return Task.CompletedTask;
        }
        catch (Exception ex)
        {
            // Start may fail after the capture was created; clearing the field lets a later start
            // retry.
            capture?.Dispose();
            capture = null;
            SetStatus(VideoInputState.Faulted, ex.Message);
            throw;
        }
    }

    public Task StopAsync(CancellationToken cancellationToken = default)
    {
        var currentCapture = capture;
        // Stopping with no capture is allowed and still reports Stopped.
        capture = null;
        currentCapture?.Dispose();
        SetStatus(VideoInputState.Stopped, "Stopped");
        return Task.CompletedTask;
    }

    private void SetStatus(VideoInputState state, string message)
    {
        Status = new VideoInputStatus(state, message);
        StatusChanged?.Invoke(Status);
    }

    public async ValueTask DisposeAsync() => await StopAsync().ConfigureAwait(false);
}
