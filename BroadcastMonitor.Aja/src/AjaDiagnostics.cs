/*
 * Builds an indented JSON inventory of the AJA connectors the native bridge reports, grouped into
 * one entry per device serial. Each entry holds the device information text, its ports with
 * direction and busy flags, and the device's modes as video modes. Any exception is turned into
 * compact JSON carrying the innermost error message instead of being thrown.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace BroadcastMonitor.Aja;

public static class AjaDiagnostics
{
    public static string InventoryJson()
    {
        try
        {
            var api = AjaNative.Instance;
            // Ports() checks the bridge ABI first, so a mismatched native library ends in the
            // catch below and yields the error JSON.
            var ports = api.Ports();
            var value = new
            {
                sdkVersion = "18.0.0",
                nativeAccess = true,
                operatingSystem = Environment.OSVersion.ToString(),
                devices = ports.GroupBy(port => port.Serial).Select(device => new
                {
                    serial = device.Key.ToString("X16"), information = AjaNative.DeviceInfo(device.Key),
                    ports = device.Select(port => new { id = port.Id, name = port.Name, direction = port.Output == 0 ? "Input" : "Output", busy = port.Busy != 0 }),
                    formats = api.Modes(device.Key).Select(mode => mode.ToVideoMode())
                }).ToArray()
            };
            return JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true });
        }
        catch (Exception exception) { return JsonSerializer.Serialize(new { sdkVersion = "18.0.0", error = exception.GetBaseException().Message }); }
    }
}
