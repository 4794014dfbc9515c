/*
 * Defines LUT support: reading availability, uploading a cube file into a numbered slot and
 * activating it, and selecting an uploaded file by name, each pairing an outcome with a message.
 */
namespace BroadcastMonitor.Sony;

/// <summary>Stable Sony LUT support. External loading is separate and capability-gated.</summary>
public interface ISonyLutControl
{
    Task<SonyLutAvailability> ReadLutAvailabilityAsync(CancellationToken cancellationToken = default);
    Task<SonyLutUploadResult> UploadAndActivateLutAsync(string cubePath, int slot);
    Task<SonyLutUploadResult> SelectUploadedLutAsync(string fileName, int slot);
}

public enum SonyLutAvailability { Unsupported = 0, Ready = 1, Locked = 2, SelectionOnly = 3 }
public enum SonyLutUploadOutcome { Activated = 0, UploadedOnly = 1, Failed = 2, UploadUnconfirmed = 3 }

public sealed record SonyLutUploadResult(SonyLutUploadOutcome Outcome, string Message);
