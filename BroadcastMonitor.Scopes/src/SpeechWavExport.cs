using System.IO;

namespace BroadcastMonitor.Scopes;

/// <summary>Writes rendered speech to a WAV file the user chose.</summary>
internal static class SpeechWavExport
{
    /// <summary>The full path, when it names a .wav file in a folder that exists.</summary>
    internal static string ValidatePath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        string full = Path.GetFullPath(path);
        if (!string.Equals(Path.GetExtension(full), ".wav", StringComparison.OrdinalIgnoreCase))
            throw new ArgumentException("Choose a file name ending in .wav.");
        if (!Directory.Exists(Path.GetDirectoryName(full)))
            throw new DirectoryNotFoundException("The folder does not exist.");
        return full;
    }

    /// <summary>Writes through a temporary file, so a failed or cancelled export leaves no partial WAV.</summary>
    internal static async Task SaveAsync(string path, byte[] wave, CancellationToken cancellationToken)
    {
        if (wave.Length < 12 || wave[0] != 'R' || wave[1] != 'I' || wave[2] != 'F' || wave[3] != 'F'
            || wave[8] != 'W' || wave[9] != 'A' || wave[10] != 'V' || wave[11] != 'E')
            throw new InvalidDataException("The rendered speech is not WAV audio.");
        string temporary = path + ".tmp";
        try
        {
            await File.WriteAllBytesAsync(temporary, wave, cancellationToken).ConfigureAwait(false);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }
}
