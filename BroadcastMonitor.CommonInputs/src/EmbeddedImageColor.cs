using System.Buffers.Binary;
using System.IO.Compression;
using OpenCvSharp;

namespace BroadcastMonitor.CommonInputs;

/// <summary>
/// Converts a still image that carries an embedded RGB ICC profile (PNG iCCP or JPEG APP2) to
/// 8-bit premultiplied BGRA in Display P3 with the sRGB curve. Matrix/curve profiles, the form
/// cameras and editors embed for RGB, are converted; any other profile is left unapplied.
/// </summary>
internal static class EmbeddedImageColor
{
    internal sealed record Pixels(byte[] Bgra, int Width, int Height);

    // Bradford adaptation from the profile connection white (D50) to D65, then XYZ to linear Display P3.
    private static readonly double[,] D50ToD65 = { { 0.9555766, -0.0230393, 0.0631636 }, { -0.0282895, 1.0099416, 0.0210077 }, { 0.0122982, -0.0204830, 1.3299098 } };
    private static readonly double[,] XyzToDisplayP3 = { { 2.4934969, -0.9313836, -0.4027108 }, { -0.8294890, 1.7626641, 0.0236247 }, { 0.0358458, -0.0761724, 0.9568845 } };

    /// <summary>Null when the image has no usable profile or does not decode; applied tells whether a profile was converted.</summary>
    internal static Pixels? TryConvert(byte[] file, out bool applied)
    {
        applied = false;
        byte[]? profile;
        try { profile = ReadProfile(file); }
        catch (Exception error) when (error is InvalidDataException or IOException) { return null; }
        if (profile is null || !TryParse(profile, out double[,] toXyz, out Func<double, double>[] curves)) return null;
        // A JPEG decodes in colour, which applies its EXIF orientation as the plain decode does; a PNG keeps its alpha.
        using Mat decoded = Cv2.ImDecode(file, file[0] == 0xFF ? ImreadModes.Color : ImreadModes.Unchanged);
        if (decoded.Empty()) return null;
        using Mat eight = new();
        if (decoded.Depth() == MatType.CV_16U) decoded.ConvertTo(eight, MatType.MakeType(MatType.CV_8U, decoded.Channels()), 1 / 257d);
        else decoded.CopyTo(eight);
        using Mat bgra = new();
        OpenCvInputSource.ConvertToBgra(eight, bgra);
        double[,] matrix = Multiply(XyzToDisplayP3, Multiply(D50ToD65, toXyz));
        // Each channel's 256 codes are linearised once; the result is encoded through a 4096-step curve.
        var linear = new double[3][];
        for (int channel = 0; channel < 3; channel++)
            linear[channel] = [.. Enumerable.Range(0, 256).Select(code => curves[channel](code / 255d))];
        byte[] encode = [.. Enumerable.Range(0, 4096).Select(step => (byte)Math.Round(255 * Srgb(step / 4095d)))];
        int width = bgra.Width, height = bgra.Height;
        byte[] output = new byte[checked(width * height * 4)];
        bgra.GetArray(out Vec4b[] source);
        for (int index = 0; index < source.Length; index++)
        {
            Vec4b pixel = source[index];
            double r = linear[0][pixel.Item2], g = linear[1][pixel.Item1], b = linear[2][pixel.Item0];
            double alpha = pixel.Item3 / 255d;
            for (int channel = 0; channel < 3; channel++)
            {
                double value = matrix[channel, 0] * r + matrix[channel, 1] * g + matrix[channel, 2] * b;
                output[index * 4 + 2 - channel] = (byte)Math.Round(encode[(int)(Math.Clamp(value, 0, 1) * 4095)] * alpha);
            }
            output[index * 4 + 3] = pixel.Item3;
        }
        applied = true;
        return new Pixels(output, width, height);
    }

    private static double Srgb(double value) => value <= 0.0031308 ? value * 12.92 : 1.055 * Math.Pow(value, 1 / 2.4) - 0.055;

    /// <summary>The profile bytes from a PNG iCCP chunk or from JPEG APP2 ICC_PROFILE segments, in their order.</summary>
    private static byte[]? ReadProfile(byte[] file)
    {
        if (file.Length > 8 && BinaryPrimitives.ReadUInt64BigEndian(file) == 0x89504E470D0A1A0AUL)
        {
            for (int offset = 8; offset + 12 <= file.Length;)
            {
                int length = BinaryPrimitives.ReadInt32BigEndian(file.AsSpan(offset));
                if (length < 0 || offset + 12L + length > file.Length) return null;
                if (file.AsSpan(offset + 4, 4).SequenceEqual("iCCP"u8))
                {
                    var data = file.AsSpan(offset + 8, length);
                    int name = data.IndexOf((byte)0);
                    if (name < 0 || name + 2 > data.Length) return null;
                    using var inflate = new ZLibStream(new MemoryStream(data[(name + 2)..].ToArray()), CompressionMode.Decompress);
                    using var profile = new MemoryStream();
                    inflate.CopyTo(profile);
                    return profile.ToArray();
                }
                offset += 12 + length;
            }
            return null;
        }
        if (file.Length < 4 || file[0] != 0xFF || file[1] != 0xD8) return null;
        SortedDictionary<int, byte[]> parts = [];
        for (int offset = 2; offset + 4 <= file.Length && file[offset] == 0xFF;)
        {
            byte marker = file[offset + 1];
            if (marker is 0xDA or 0xD9) break;
            int length = BinaryPrimitives.ReadUInt16BigEndian(file.AsSpan(offset + 2));
            if (length < 2 || offset + 2 + length > file.Length) break;
            var segment = file.AsSpan(offset + 4, length - 2);
            if (marker == 0xE2 && segment.Length > 14 && segment[..12].SequenceEqual("ICC_PROFILE\0"u8))
                parts[segment[12]] = segment[14..].ToArray();
            offset += 2 + length;
        }
        return parts.Count == 0 ? null : [.. parts.Values.SelectMany(part => part)];
    }

    /// <summary>Reads an RGB profile's colorants (the matrix to D50 XYZ) and its three tone curves.</summary>
    private static bool TryParse(byte[] profile, out double[,] toXyz, out Func<double, double>[] curves)
    {
        toXyz = new double[3, 3];
        curves = new Func<double, double>[3];
        if (profile.Length < 132 || !profile.AsSpan(16, 4).SequenceEqual("RGB "u8) || !profile.AsSpan(20, 4).SequenceEqual("XYZ "u8)) return false;
        Dictionary<string, (int Offset, int Size)> tags = [];
        int count = BinaryPrimitives.ReadInt32BigEndian(profile.AsSpan(128));
        for (int index = 0; index < count && 144 + index * 12 <= profile.Length; index++)
        {
            var entry = profile.AsSpan(132 + index * 12, 12);
            int offset = BinaryPrimitives.ReadInt32BigEndian(entry[4..]), size = BinaryPrimitives.ReadInt32BigEndian(entry[8..]);
            if (offset >= 0 && size >= 12 && offset + (long)size <= profile.Length)
                tags[System.Text.Encoding.ASCII.GetString(entry[..4])] = (offset, size);
        }
        string[] colorants = ["rXYZ", "gXYZ", "bXYZ"], tones = ["rTRC", "gTRC", "bTRC"];
        for (int channel = 0; channel < 3; channel++)
        {
            if (!tags.TryGetValue(colorants[channel], out var xyz) || xyz.Size < 20 || !tags.TryGetValue(tones[channel], out var trc)) return false;
            for (int row = 0; row < 3; row++) toXyz[row, channel] = Fixed(profile, xyz.Offset + 8 + row * 4);
            if (Curve(profile, trc.Offset, trc.Size) is not { } curve) return false;
            curves[channel] = curve;
        }
        return true;
    }

    private static double Fixed(byte[] profile, int offset) => BinaryPrimitives.ReadInt32BigEndian(profile.AsSpan(offset)) / 65536d;

    /// <summary>A 'curv' (identity, gamma or sampled table) or 'para' (ICC parametric types 0–4) tone curve.</summary>
    private static Func<double, double>? Curve(byte[] profile, int offset, int size)
    {
        var type = profile.AsSpan(offset, 4);
        if (type.SequenceEqual("curv"u8))
        {
            int points = BinaryPrimitives.ReadInt32BigEndian(profile.AsSpan(offset + 8));
            if (points < 0 || 12L + points * 2 > size) return null;
            if (points == 0) return x => x;
            if (points == 1) { double gamma = BinaryPrimitives.ReadUInt16BigEndian(profile.AsSpan(offset + 12)) / 256d; return x => Math.Pow(x, gamma); }
            double[] table = [.. Enumerable.Range(0, points).Select(point => BinaryPrimitives.ReadUInt16BigEndian(profile.AsSpan(offset + 12 + point * 2)) / 65535d)];
            return x =>
            {
                double position = Math.Clamp(x, 0, 1) * (points - 1);
                int low = Math.Min((int)position, points - 2);
                return table[low] + (table[low + 1] - table[low]) * (position - low);
            };
        }
        if (!type.SequenceEqual("para"u8)) return null;
        int function = BinaryPrimitives.ReadUInt16BigEndian(profile.AsSpan(offset + 8));
        int[] parameters = [1, 3, 4, 5, 7];
        if (function is < 0 or > 4 || 12 + parameters[function] * 4 > size) return null;
        double[] p = [.. Enumerable.Range(0, parameters[function]).Select(index => Fixed(profile, offset + 12 + index * 4)), 0, 0, 0, 0, 0, 0];
        double g = p[0], a = p[1], b = p[2], c = p[3], d = p[4], e = p[5], f = p[6];
        return function switch
        {
            0 => x => Math.Pow(x, g),
            1 => x => x >= -b / a ? Math.Pow(a * x + b, g) : 0,
            2 => x => x >= -b / a ? Math.Pow(a * x + b, g) + c : c,
            3 => x => x >= d ? Math.Pow(a * x + b, g) : c * x,
            _ => x => x >= d ? Math.Pow(a * x + b, g) + e : c * x + f
        };
    }

    private static double[,] Multiply(double[,] left, double[,] right)
    {
        var result = new double[3, 3];
        for (int row = 0; row < 3; row++)
            for (int column = 0; column < 3; column++)
                for (int index = 0; index < 3; index++) result[row, column] += left[row, index] * right[index, column];
        return result;
    }
}
