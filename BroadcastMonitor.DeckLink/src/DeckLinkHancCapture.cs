/*
 * Claims one of four DeckLink HANC input filter slots for the PayloadIdentifier value and reports
 * the outcome in Status. The constructor reads every slot. If any slot already holds the
 * identifier, it changes nothing. Otherwise it writes the identifier to the first slot that reads
 * zero and remembers that slot. Dispose undoes only that remembered write, and only while the slot
 * still holds the identifier, so filters set elsewhere are left as they are.
 */
using System;
using DeckLinkAPI;

namespace BroadcastMonitor.DeckLink;

internal sealed class DeckLinkHancCapture : IDisposable
{
    private const long PayloadIdentifier = 0x4101;

    private static readonly _BMDDeckLinkConfigurationID[] Slots =
    {
        _BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter1,
        _BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter2,
        _BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter3,
        _BMDDeckLinkConfigurationID.bmdDeckLinkConfigHANCInputFilter4,
    };

    private readonly IDeckLinkConfiguration? configuration;
    /// <summary>
    /// Stays null unless the constructor wrote a slot, which makes Dispose a no-op for instances
    /// that changed nothing.
    /// </summary>
    private _BMDDeckLinkConfigurationID? changedSlot;

    public string Status { get; private set; }

    public DeckLinkHancCapture(IDeckLinkConfiguration? configuration)
    {
        // Status starts as unavailable, so a null configuration returns early with that message.
        this.configuration = configuration; Status = "ST 352 HANC filter configuration unavailable";
        if (configuration is null) return;
        try
        {
            _BMDDeckLinkConfigurationID? empty = null;
            foreach (var slot in Slots)
            {
                configuration.GetInt(slot, out var value);
                if (value == PayloadIdentifier) { Status = "ST 352 HANC filter already configured; other filters retained"; return; }
                // Only the first zero slot is remembered, but the scan continues so a later slot
                // holding the identifier still wins. For example, slots reading 5, 0, 0, 7 pick
                // the second slot.
                if (value == 0 && empty is null) empty = slot;
            }
            if (empty is null) { Status = "All HANC filter slots occupied; ST 352 capture may be unavailable"; return; }
            configuration.SetInt(empty.Value, PayloadIdentifier); changedSlot = empty.Value; Status = "ST 352 HANC filter requested; existing filters retained; device limits apply";
        }
        catch (Exception exception) when (DeckLinkInputSource.IsDeckLinkFailure(exception)) { Status = "ST 352 HANC filter unavailable: " + exception.Message; }
    }

    public void Dispose()
    {
        if (changedSlot is not { } slot) return;
        // The null-forgiving access holds because changedSlot is only set after a non-null
        // configuration was written. Clearing changedSlot makes a second Dispose do nothing.
        configuration!.GetInt(slot, out var value); if (value == PayloadIdentifier) configuration.SetInt(slot, 0); changedSlot = null;
    }
}
