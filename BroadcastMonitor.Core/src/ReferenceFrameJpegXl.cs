/*
 * Losslessly stores a reference frame's raw pixel bytes as JPEG XL and restores them. GetLayout
 * uses only the pixel format, height and row stride to decide how each stored row splits into lane
 * groups, and how those lanes become stacked 8- or 16-bit planes. Transform moves bytes between
 * stored order and that planar image, in either direction. Encode and Decode wrap the native codec
 * with a SHA-256 check of the stored bytes. Both record the verified encoding in a per-frame
 * cache, so a later Encode of unchanged pixels with the same layout reuses it.
 */
using System.Buffers.Binary;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;

namespace BroadcastMonitor.Core;

/// <summary>Versioned lossless JPEG XL codec that preserves native storage lanes.</summary>
internal static class ReferenceFrameJpegXl
{
    /// <summary>
    /// Label for the plane packing that this class produces.
    /// </summary>
    internal const string Encoding = "jxl-native-planes-v1";

    /// <summary>
    /// Runs GetLayout only for its exceptions: an unsupported format or oversized planes throw
    /// InvalidDataException, and the checked multiplications throw OverflowException.
    /// </summary>
    internal static void ValidateLayout(ReferenceFrame frame) => GetLayout(frame);

    private static Layout GetLayout(ReferenceFrame frame)
    {
        // GBRP16 is stored as bit-preserving words, with its separated G/B/R
        // planes stacked as extra rows. Other formats split their native 8- or
        // 16-bit lanes into stacked planes. Each logical line keeps the full
        // stored row width, so no padding is guessed from higher-level metadata.
        var packedRows = checked(frame.Height * (frame.PixelFormat == VideoPixelFormat.Gbrp16 ? 3 : 1));
        // GroupBytes is one stored group, Lanes is how many samples it splits into, and Bits is
        // the sample width in the planar image; 10- and 12-bit fields are widened to 16-bit
        // samples, and BgraFloat's 16-byte group is copied as eight raw 16-bit words without
        // reading them as floats.
        var group = frame.PixelFormat switch
        {
            VideoPixelFormat.Uyvy8 or VideoPixelFormat.Bgra8 => (GroupBytes: 4, Lanes: 4, Bits: 8, Packing: Packing.Bytes),
            VideoPixelFormat.V210 => (GroupBytes: 4, Lanes: 4, Bits: 16, Packing: Packing.Packed10),
            VideoPixelFormat.Rgb10 => (GroupBytes: 4, Lanes: 4, Bits: 16, Packing: Packing.Packed10BigEndian),
            VideoPixelFormat.Rgb12 => (GroupBytes: 3, Lanes: 2, Bits: 16, Packing: Packing.Packed12),
            VideoPixelFormat.Bgra16 => (GroupBytes: 8, Lanes: 4, Bits: 16, Packing: Packing.Words),
            VideoPixelFormat.BgraFloat => (GroupBytes: 16, Lanes: 8, Bits: 16, Packing: Packing.Words),
            VideoPixelFormat.Gbrp16 => (GroupBytes: 2, Lanes: 1, Bits: 16, Packing: Packing.Words),
            _ => throw new InvalidDataException("Unsupported reference pixel format."),
        };
        // A row that is not a whole number of lane groups falls back to single
        // byte lanes, retaining full storage rows without relying on display size.
        if (frame.RowBytes % group.GroupBytes != 0)
            group = (GroupBytes: 1, Lanes: 1, Bits: 8, Packing: Packing.Bytes);
        // Width counts groups per stored row, not pixels: a V210 row of 5120 bytes gives 1280
        // groups, while an Rgb12 row of 5762 bytes leaves remainder 2 after dividing by 3 and
        // becomes 5762 one-byte samples.
        var width = frame.RowBytes / group.GroupBytes;
        // Each lane becomes its own plane of Rows lines, so 1080 V210 rows give an image 4320
        // lines high, and Length is 1280 × 4320 × 2 = 11,059,200 bytes.
        var height = checked(packedRows * group.Lanes);
        var layout = new Layout(width, height, group.Bits, packedRows, group.GroupBytes, group.Lanes, group.Packing);
        // Each dimension is capped at 262,144 and the planar image at 1 GiB; the long cast keeps
        // the product from overflowing before the comparison.
        if (layout.Width > 262_144 || layout.Height > 262_144 ||
            (long)layout.Width * layout.Height * (layout.Bits / 8) > 1_073_741_824)
            throw new InvalidDataException("Reference storage planes exceed the supported size.");
        return layout;
    }

    /// <summary>
    /// Returns the JPEG XL bytes with the uppercase hex SHA-256 of frame.Pixels, which Decode later
    /// checks against the restored bytes.
    /// </summary>
    internal static (byte[] Encoded, string Hash) Encode(ReferenceFrame frame)
    {
        var layout = GetLayout(frame);
        // Hashed before encoding, so the round-trip check can tell if the pixels changed while the
        // frame was being encoded.
        var hash = Convert.ToHexString(SHA256.HashData(frame.Pixels));
        // ConditionalWeakTable ties one Cache to each frame instance without keeping the frame
        // alive; locking it serialises Encode and Decode on the same frame.
        var cached = cache.GetValue(frame, _ => new Cache());
        lock (cached)
        {
            // Reuse needs both the layout and the content hash to match, so a frame whose pixels
            // or geometry changed is encoded again.
            if (cached.Encoded is not null && cached.Layout == layout && cached.Hash == hash)
                return (cached.Encoded, hash);
            var encoded = JpegXlNative.Encode(Transform(frame.Pixels, layout, false), layout.Width, layout.Height, layout.Bits);
            // The encoding is decoded and restored immediately to prove it is lossless before
            // anything is cached.
            var roundTrip = Transform(JpegXlNative.Decode(encoded, layout.Width, layout.Height, layout.Bits), layout, true);
            // Both checks are needed: the byte comparison uses the current Pixels, while the hash
            // comparison ties the result to the content hashed before encoding.
            if (!roundTrip.AsSpan().SequenceEqual(frame.Pixels) || Convert.ToHexString(SHA256.HashData(roundTrip)) != hash)
                throw new InvalidDataException("JPEG XL reference verification failed or native pixels changed during preparation.");
            cached.Layout = layout;
            cached.Hash = hash;
            cached.Encoded = encoded;
            return (encoded, hash);
        }
    }

    /// <summary>
    /// The frame supplies only its format and geometry to rebuild the layout, and its pixels are
    /// not read; hash must be valid hex or Convert.FromHexString throws, and it is compared in
    /// constant time.
    /// </summary>
    internal static byte[] Decode(ReferenceFrame frame, byte[] encoded, string hash)
    {
        var layout = GetLayout(frame);
        var decoded = Transform(JpegXlNative.Decode(encoded, layout.Width, layout.Height, layout.Bits), layout, true);
        if (!CryptographicOperations.FixedTimeEquals(SHA256.HashData(decoded), Convert.FromHexString(hash)))
            throw new InvalidDataException("Reference native-pixel checksum does not match.");
        var cached = cache.GetValue(frame, _ => new Cache());
        lock (cached)
        {
            cached.Layout = layout;
            // Stored uppercase because Encode compares against Convert.ToHexString output, which
            // is uppercase; a lowercase hash would otherwise never hit the cache.
            cached.Hash = hash.ToUpperInvariant();
            cached.Encoded = encoded;
        }
        return decoded;
    }

    /// <summary>
    /// With restore false, reads stored bytes and writes a planar image of layout.Length bytes;
    /// with restore true, reads that image and rebuilds Width × GroupBytes bytes for each of Rows
    /// rows.
    /// </summary>
    private static byte[] Transform(byte[] input, Layout layout, bool restore)
    {
        var output = new byte[restore ? checked(layout.Width * layout.GroupBytes * layout.Rows) : layout.Length];
        for (var row = 0; row < layout.Rows; row++)
        {
            for (var column = 0; column < layout.Width; column++)
            {
                // Offset of this group in stored order; it assumes each row is exactly Width
                // groups long, which GetLayout ensures by dividing RowBytes evenly or falling back
                // to single bytes.
                var source = (row * layout.Width + column) * layout.GroupBytes;
                uint packed = 0;
                if (!restore)
                {
                    if (layout.Packing == Packing.Packed10) packed = BinaryPrimitives.ReadUInt32LittleEndian(input.AsSpan(source, 4));
                    else if (layout.Packing == Packing.Packed10BigEndian)
                        packed = BinaryPrimitives.ReadUInt32BigEndian(input.AsSpan(source, 4));
                    else if (layout.Packing == Packing.Packed12) packed = (uint)(input[source] | input[source + 1] << 8 | input[source + 2] << 16);
                }
                for (var lane = 0; lane < layout.Lanes; lane++)
                {
                    // Lane picks a block of Rows × Width samples, then row and column index inside
                    // it; for Bgra8 with Rows 1080 and Width 1920, lane 2 of row 0, column 5 is
                    // byte 2 × 1080 × 1920 + 5.
                    var storage = ((lane * layout.Rows + row) * layout.Width + column) * (layout.Bits / 8);
                    if (layout.Packing == Packing.Bytes)
                    {
                        if (restore) output[source + lane] = input[storage];
                        else output[storage] = input[source + lane];
                    }
                    else if (layout.Packing == Packing.Words)
                    {
                        if (restore) input.AsSpan(storage, 2).CopyTo(output.AsSpan(source + lane * 2, 2));
                        else input.AsSpan(source + lane * 2, 2).CopyTo(output.AsSpan(storage, 2));
                    }
                    else
                    {
                        // V210 and Rgb10 words hold three 10-bit fields at shifts 0, 10 and 20
                        // plus a 2-bit field at 30; Rgb12 holds two 12-bit fields at shifts 0 and
                        // 12 in three bytes.
                        var shift = lane * (layout.Packing == Packing.Packed12 ? 12 : 10);
                        var mask = (uint)(layout.Packing == Packing.Packed12 ? 0x0FFF : lane == 3 ? 0x3 : 0x3FF);
                        if (restore)
                        {
                            var value = BinaryPrimitives.ReadUInt16LittleEndian(input.AsSpan(storage, 2));
                            // A decoded sample wider than its field would be cut off when
                            // repacked, so it is rejected rather than losing bits.
                            if (value > mask) throw new InvalidDataException("JPEG XL reference contains invalid native packing bits.");
                            packed |= (uint)value << shift;
                        }
                        else BinaryPrimitives.WriteUInt16LittleEndian(output.AsSpan(storage, 2), (ushort)((packed >> shift) & mask));
                    }
                }
                // Packed formats are written only after every lane has been OR-ed into the
                // accumulator.
                if (restore && layout.Packing == Packing.Packed10) BinaryPrimitives.WriteUInt32LittleEndian(output.AsSpan(source, 4), packed);
                else if (restore && layout.Packing == Packing.Packed10BigEndian) BinaryPrimitives.WriteUInt32BigEndian(output.AsSpan(source, 4), packed);
                else if (restore && layout.Packing == Packing.Packed12)
                {
                    output[source] = unchecked((byte)packed);
                    output[source + 1] = unchecked((byte)(packed >> 8));
                    output[source + 2] = unchecked((byte)(packed >> 16));
                }
            }
        }
        return output;
    }

    private static readonly ConditionalWeakTable<ReferenceFrame, Cache> cache = [];
    /// <summary>
    /// Last verified encoding for one frame; Encoded stays null until an Encode or Decode on that
    /// frame has succeeded.
    /// </summary>
    private sealed class Cache { internal Layout Layout; internal string Hash = ""; internal byte[]? Encoded; }
    private readonly record struct Layout(int Width, int Height, int Bits, int Rows,
        int GroupBytes, int Lanes, Packing Packing)
    {
        /// <summary>
        /// Byte size of the planar image: two bytes per sample when Bits is 16, one when it is 8.
        /// </summary>
        internal int Length => checked(Width * Height * (Bits / 8));
    }
    private enum Packing { Bytes, Words, Packed10, Packed10BigEndian, Packed12 }
}
