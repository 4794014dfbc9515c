/*
 * Immutable record of three settings; Hardware and Threads default to null and YieldScopes to
 * true.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.CommonInputs;

sealed record FileDecodeOptions(bool? Hardware = null, int? Threads = null, bool YieldScopes = true);
