using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace BroadcastMonitor.Scopes;

/// <summary>
/// Rendered speech kept on disk by request, so replaying a phrase with the same voice and delivery
/// does not generate it (or spend cloud credits) again. Entries are WAV files named by a hash of
/// the request; the oldest are removed once the folder passes its size limit.
/// </summary>
public sealed class SpeechAudioCache
{
    internal static readonly SpeechAudioCache Default = new(Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BroadcastMonitor", "SpeechCache"));
    private readonly string directory;
    private readonly long limitBytes;

    public SpeechAudioCache(string directory, long limitBytes = 256L * 1024 * 1024)
    {
        this.directory = directory;
        this.limitBytes = limitBytes;
    }

    public async Task<byte[]> GetOrGenerateAsync(SpeechRequest request,
        Func<CancellationToken, Task<byte[]>> generate, CancellationToken cancellationToken)
    {
        string file = Path.Combine(directory, Key(request) + ".wav");
        try
        {
            if (File.Exists(file))
            {
                var cached = await File.ReadAllBytesAsync(file, cancellationToken).ConfigureAwait(false);
                File.SetLastWriteTimeUtc(file, DateTime.UtcNow);
                return cached;
            }
        }
        catch (IOException) { }
        var wave = await generate(cancellationToken).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        try
        {
            Directory.CreateDirectory(directory);
            string temporary = file + "." + Environment.ProcessId + ".tmp";
            await File.WriteAllBytesAsync(temporary, wave, CancellationToken.None).ConfigureAwait(false);
            File.Move(temporary, file, true);
            Trim();
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return wave;
    }

    /// <summary>Every field that changes the audio goes into the key; the voice is named by its id.</summary>
    internal static string Key(SpeechRequest request)
    {
        var identity = JsonSerializer.Serialize(new object?[]
        {
            request.Voice.Id, request.Text, request.Speed, request.Style, request.Pitch, request.Volume,
            request.Delivery, request.PreviewUrl,
        });
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(identity)));
    }

    private void Trim()
    {
        var files = new DirectoryInfo(directory).GetFiles("*.wav").OrderByDescending(file => file.LastWriteTimeUtc).ToArray();
        long total = 0;
        foreach (var file in files)
        {
            total += file.Length;
            if (total > limitBytes) file.Delete();
        }
    }
}
