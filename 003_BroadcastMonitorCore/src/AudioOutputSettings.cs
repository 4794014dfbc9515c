namespace BroadcastMonitor.Core;
