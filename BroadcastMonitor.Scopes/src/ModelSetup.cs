/*
 * Holds one static, settable callback that takes a window; it stays null until something assigns
 * it.
 */
using System;
using System.Windows;
using BroadcastMonitor.Core;
using Microsoft.ML.OnnxRuntime;
using Button = System.Windows.Controls.Button;

namespace BroadcastMonitor.Scopes;

internal static class ModelSetup
{
    internal static Action<Window>? Open { get; set; }
}
