/*
 * Opens a capture with up to six attempts, waiting 250 ms, 500 ms, 1 s, 2 s and 3 s between them.
 * An object that opens but is not reported as open is disposed before the next attempt. Only
 * OpenCVException is treated as retryable; other exceptions propagate. After the last attempt, the
 * final OpenCV error becomes the inner exception.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace BroadcastMonitor.CommonInputs;

/// <summary>Waits for short-lived device release after probing or revocation. Cancellation terminates the wait.</summary>
internal static class CameraOpenRetry
{
    private static readonly TimeSpan[] Delays =
    [
        TimeSpan.FromMilliseconds(250), TimeSpan.FromMilliseconds(500), TimeSpan.FromSeconds(1),
        TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(3)
    ];

    internal static async Task<T> OpenAsync<T>(
        Func<T> open, Func<T, bool> isOpened, Action<string> reportWaiting, CancellationToken cancellationToken,
        Func<TimeSpan, CancellationToken, Task>? delay = null) where T : class, IDisposable
    {
        delay ??= Task.Delay;
        Exception? lastError = null;
        for (int attempt = 0; attempt <= Delays.Length; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            T? capture = null;
            try
            {
                capture = open();
                // If cancellation arrives after open, the finally block disposes the new object.
                cancellationToken.ThrowIfCancellationRequested();
                // Clearing capture keeps the finally block from disposing the returned object.
                if (isOpened(capture)) { var accepted = capture; capture = null; return accepted; }
            }
            catch (OpenCvSharp.OpenCVException ex) { lastError = ex; }
            finally { capture?.Dispose(); }
            cancellationToken.ThrowIfCancellationRequested();
            if (attempt == Delays.Length) break;
            // Shows the number of the next attempt: after the first failure it reads "2/6".
            reportWaiting($"Camera unavailable; retrying ({attempt + 2}/{Delays.Length + 1})…");
            await delay(Delays[attempt], cancellationToken).ConfigureAwait(false);
        }
        throw new InvalidOperationException(
            $"The camera could not be opened after {Delays.Length + 1} attempts. It may still be in use by another source or application.", lastError);
    }
}
