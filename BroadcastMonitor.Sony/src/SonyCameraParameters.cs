/*
 * Turns raw camera property records into display-ready parameters, with the numeric key picking
 * the id, the name and the formatting rule. Convert reads the property's type flags, trims the
 * value list to the reported count and chooses between a list of selectable choices and a
 * continuous range. Number interprets the raw 64-bit value as signed or unsigned according to the
 * type bits. Format and Convert both rely on it.
 */
using System.Globalization;
using BroadcastMonitor.Core;

namespace BroadcastMonitor.Sony;

internal static class SonyCameraParameters
{
    /// <summary>
    /// Ids and Names are parallel arrays indexed by the property key, so their order must match the
    /// key cases in Format.
    /// </summary>
    public static readonly string[] Ids =
    [
        "white-balance",
        "temperature",
        "preset-temperature",
        "tint",
        "iris",
        "iso",
        "gain",
        "shutter-speed",
        "shutter-angle"
    ];

    public static readonly string[] Names =
    [
        "White balance",
        "White balance temperature",
        "Preset temperature",
        "Tint (camera units)",
        "Iris",
        "ISO",
        "Gain (camera units)",
        "Shutter speed",
        "Shutter angle"
    ];

    /// <summary>
    /// Bit 0x1000 marks a signed type whose low 12 bits give the width, so value 0xFFFF with type
    /// 0x1002 gives -1. An unsigned value above long.MaxValue throws OverflowException.
    /// </summary>
    public static long Number(ulong value, uint type)
        => (type & 0x1000) == 0
            ? checked((long)value)
            : (type & 0x0fff) switch
            {
                1 => (sbyte)value,
                2 => (short)value,
                3 => (int)value,
                _ => (long)value
            };

    public static string Format(int key, ulong value, uint type)
    {
        long number = Number(value, type);
        // Iris 280 gives f/2.8, shutter speed 0x000100FA splits into 1/250 s, and shutter angle
        // 180000 gives 180°. Keys without a case, such as tint and gain, print the signed number.
        return key switch
        {
            0 => value == 0 ? "Auto" : value is >= 17 and <= 20 ? value switch
            {
                17 => "Daylight",
                18 => "Shade",
                19 => "Cloudy",
                _ => "Tungsten"
            } : value is >= 256 and <= 259 ? value switch
            {
                256 => "Color temperature",
                257 => "Custom 1",
                258 => "Custom 2",
                _ => "Custom 3"
            } : $"Mode {value}",
            1 or 2 => $"{number} K",
            4 => value is 65533 ? "Closed" : value is 65534 or 65535 ? "—" : $"f/{value / 100.0:0.##}",
            5 => (value & 0xffffff) == 0xffffff ? "Auto" : $"{value & 0xffffff}",
            7 => value == 0 ? "Bulb" : value == uint.MaxValue ? "—" : $"{value >> 16}/{value & 0xffff} s",
            8 => value == 0 ? "Disabled" : $"{value / 1000.0:0.###}°",
            _ => number.ToString(CultureInfo.InvariantCulture)
        };
    }

    public static CameraParameter Convert(SonyControlProperty property)
    {
        int key = checked((int)property.Key);
        bool range = (property.Type & 0x4000) != 0;
        var values = property.Values.Take(checked((int)property.Count)).ToArray();
        // A range type (bit 0x4000) is read as minimum, maximum and step. It counts as continuous
        // only with exactly three values and a positive step. Any other range is reported as
        // read-only with no choices and a step of 1.
        bool continuous = range && values.Length == 3 && Number(values[2], property.Type) > 0;
        return new(Ids[key], Names[key], property.Current, Format(key, property.Current, property.Type), property.Writable != 0 && (!range || continuous),
            range ? [] : values.Select(value => new CameraParameterChoice(value, Format(key, value, property.Type))).ToArray(), continuous,
            continuous ? Number(values[0], property.Type) : 0, continuous ? Number(values[1], property.Type) : 0,
            continuous ? Number(values[2], property.Type) : 1, Number(property.Current, property.Type));
    }
}
