/*
 * Plays a WAV byte buffer on a WASAPI render endpoint, invokes the callback once playback has
 * begun, and finishes when the player raises PlaybackStopped or the token is cancelled. Device
 * lookup, stream reading and player setup happen before the try block, so failures there propagate
 * without a Stop call.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NAudio.CoreAudioApi;
using NAudio.Wave;

namespace BroadcastMonitor.Scopes;

internal sealed class AnnouncementAudioOutput : IAnnouncementAudioOutput
{
    public async Task PlayAsync(byte[] wave, string outputId, Action started, CancellationToken token)
    {
        token.ThrowIfCancellationRequested();
        using var enumerator = new MMDeviceEnumerator();
        // A null or empty id selects the default console render device; any other id is looked up
        // directly.
        using var endpoint = string.IsNullOrEmpty(outputId) ? enumerator.GetDefaultAudioEndpoint(DataFlow.Render, Role.Console) : enumerator.GetDevice(outputId);
        if (endpoint.State != DeviceState.Active) throw new InvalidOperationException("The announcement output is unavailable.");

        using var audio = new MemoryStream(wave, false);
        using var reader = new WaveFileReader(audio);
        using var player = new WasapiPlayerBuilder().WithDevice(endpoint).WithSharedMode().WithEventSync().WithLatency(60).Build();
        // RunContinuationsAsynchronously keeps the code after the await from running inline on
        // whichever thread raises PlaybackStopped.
        var completion = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        player.PlaybackStopped += (_, args) =>
        {
            if (args.Exception is not null) completion.TrySetException(args.Exception);
            else completion.TrySetResult();
        };

        try
        {
            token.ThrowIfCancellationRequested();
            player.Init(reader);
            player.Play();
            started();
            // Cancellation only abandons this wait; the finally block still stops the player.
            await completion.Task.WaitAsync(token);
        }
        finally
        {
            // The device may disappear concurrently; the same shutdown boundary used
            // by the monitor treats WASAPI teardown as nonfatal.
            try { player.Stop(); } catch (Exception e) when (AudioMonitorOutput.IsDeviceError(e)) { }
        }
    }
}
