/*
 * Lists the reasons a switcher connection can fail; Unknown is zero.
 */
namespace BroadcastMonitor.Atem;
public enum AtemConnectionFailure{
 Unknown=0,
 NoResponse=0x63666E72,
 IncompatibleFirmware=0x63666966,
 CorruptData=0x63666364,
 StateSync=0x63667373,
 StateSyncTimedOut=0x63667374,
 DeprecatedFirmware=0x63666430}
