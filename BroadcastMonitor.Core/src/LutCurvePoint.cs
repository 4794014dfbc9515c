/*
 * Immutable value holding X and Y plus incoming and outgoing values and spans, which default to
 * zero and one third.
 */
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text.Json;
 
namespace BroadcastMonitor.Core;
 
public readonly record struct LutCurvePoint(double X,
	double Y,
	double Incoming = 0,
	double Outgoing = 0,
	double IncomingSpan = 1d / 3,
	double OutgoingSpan = 1d / 3);
