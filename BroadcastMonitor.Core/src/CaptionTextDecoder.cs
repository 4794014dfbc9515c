/*
 * Turns caption packets into per-channel text, keeping decoder state across calls until Reset
 * runs. Decode sends each packet by format: CDP packets are checked, then their triplets are split
 * into CEA-608 byte pairs (Decode608) and DTVCC bytes (DecodeDtvcc), and DTVCC bytes are buffered
 * into packets whose service blocks go to DecodeService. CEA-608 pairs drive four Channel608
 * caption grids, and CEA-708 commands drive up to eight windows per service. Every text change
 * passes through Emit, which drops repeats by comparing with the last published text and queues
 * real changes in updates, which Decode returns as a copy.
 */
namespace BroadcastMonitor.Core;

/// <summary>
/// Decodes CDP structures, CEA-708 command ordering, and CEA-608 control words.
/// </summary>
public sealed class CaptionTextDecoder
{
    /// <summary>
    /// A caption grid of 15 rows by the given column count, with a caret that starts on the bottom
    /// row (14); Clear also puts the caret back there.
    /// </summary>
    private sealed class Screen(int columns = 32)
    {
        public char[,] Cells = new char[15, columns];
        public int Row = 14;
        public int Column;

        public void Put(char value)
        {
            // Characters past the last column are dropped instead of wrapping, so a full row keeps
            // its first characters.
            if (Column < Cells.GetLength(1)) Cells[Row, Column++] = value;
        }

        public void Backspace()
        {
            // At column 0 nothing happens; otherwise the caret steps left and that cell becomes
            // empty ('\0').
            if (Column > 0) Cells[Row, --Column] = '\0';
        }

        public void Clear()
        {
            Array.Clear(Cells);
            Row = 14;
            Column = 0;
        }

        /// <summary>
        /// Empty cells become spaces, each row is trimmed at the end, and rows left empty are
        /// removed, so blank rows between text lines do not show but leading indentation does.
        /// </summary>
        public string Text => string.Join('\n', Enumerable.Range(0, 15)
            .Select(row => new string(Enumerable.Range(0, Cells.GetLength(1))
                .Select(col => Cells[row, col] == default ? ' ' : Cells[row, col]).ToArray()).TrimEnd())
            .Where(row => row.Length > 0));
    }

    /// <summary>
    /// Display is what GetText and Emit report. Writing is Pending in pop-on mode and Display in
    /// roll-up or paint-on mode.
    /// </summary>
    private sealed class Channel608
    {
        public Screen Display = new();
        public Screen Pending = new();
        public bool PopOn = true;
        public bool TextMode;
        /// <summary>
        /// Zero outside roll-up mode; in roll-up mode it holds the window height of 2, 3 or 4 rows.
        /// </summary>
        public int RollRows;
        public Screen Writing => PopOn ? Pending : Display;
    }

    private sealed class Window708
    {
        public bool Visible;
        public readonly Screen Screen = new(64);
    }

    private sealed class Service708
    {
        /// <summary>
        /// Eight window slots, null until a define command creates them; Current is the index (0-7)
        /// that window-less commands act on.
        /// </summary>
        public readonly Window708?[] Windows = new Window708?[8];
        public int Current;
        /// <summary>
        /// Joins visible windows in slot order, skipping null windows and windows with no text.
        /// </summary>
        public string Text => string.Join('\n', Windows.Where(window => window is { Visible: true })
            .Select(window => window!.Screen.Text).Where(text => text.Length > 0));
    }

    /// <summary>
    /// Indexes 0-3 are the channels published as "608 CC1" to "608 CC4".
    /// </summary>
    private readonly Channel608[] channels = [new(), new(), new(), new()];
    /// <summary>
    /// The channel each field is writing to: field 0 starts on index 0 (CC1) and field 1 on index 2
    /// (CC3); control codes change it.
    /// </summary>
    private readonly int[] selectedChannels = [0, 2];
    /// <summary>
    /// The last control word seen per field, or -1, so that a control code sent twice in a row acts
    /// only once.
    /// </summary>
    private readonly int[] previousControls = [-1, -1];
    private readonly Dictionary<int, Service708> services = [];
    /// <summary>
    /// Last text emitted per channel label; Emit compares against it and GetText reads audio
    /// transcription from it.
    /// </summary>
    private readonly Dictionary<string, string> published = [];
    private readonly List<byte> dtvcc = new(128);
    /// <summary>
    /// -1 means no sequence number seen yet, so the first packet is never treated as a gap.
    /// </summary>
    private int dtvccSequence = -1, cdpSequence = -1, expectedBytes;
    /// <summary>
    /// True while field 1 carries an XDS packet, whose pairs must not reach the caption channels.
    /// </summary>
    private bool inXds;
    private readonly List<DecodedCaption> updates = [];

    public string Status { get; private set; } = "Waiting for caption data";

    /// <summary>Returns decoded text for a label used by DecodedCaption.Channel.</summary>
    public string GetText(string channel) => channel switch
    {
        null => string.Empty,
        "Audio transcription" => published.GetValueOrDefault(channel, string.Empty),
        _ when channel.StartsWith("608 CC") && int.TryParse(channel.AsSpan(6), out var index) && index is >= 1 and <= 4 => channels[index - 1].Display.Text,
        _ when channel.StartsWith("708 Service ") && int.TryParse(channel.AsSpan(12), out var service) => services.TryGetValue(service, out var decoded) ? decoded.Text : string.Empty,
        _ => string.Empty,
    };

    /// <summary>Clears decoder state after seeking or scope changes.</summary>
    public void Reset()
    {
        // Fresh channel objects drop both screens and every mode flag together.
        for (var i = 0; i < channels.Length; i++) channels[i] = new();
        selectedChannels[0] = 0;
        selectedChannels[1] = 2;
        Array.Fill(previousControls, -1);
        services.Clear();
        published.Clear();
        dtvcc.Clear();
        dtvccSequence = cdpSequence = -1;
        expectedBytes = 0;
        inXds = false;
        Status = "Decoder reset · waiting for caption data";
    }

    /// <summary>Returns caption changes for one packet.</summary>
    public IReadOnlyList<DecodedCaption> Decode(VideoCaptionData caption)
    {
        // Cleared first so each call returns only the changes made by this packet.
        updates.Clear();
        var payload = caption.Payload.Span;
        Status = "Decoding captions";
        switch (caption.Format)
        {
            case VideoCaptionFormat.CaptionDistributionPacket:
                DecodeCdp(payload);
                break;
            case VideoCaptionFormat.Cea608:
                if (payload.Length % 3 != 0) Status = "Invalid ST 334-1 caption payload";
                else for (var offset = 0; offset < payload.Length; offset += 3) Decode608((payload[offset] & 0x80) == 0 ? 1 : 0, payload[offset + 1], payload[offset + 2]);
                break;
            // Only service numbers 1-63 are decoded directly; any other number, or none, falls
            // through to the next case.
            case VideoCaptionFormat.Cea708 when caption.ServiceNumber is { } service and >= 1 and <= 63:
                DecodeService(service, payload);
                break;
            case VideoCaptionFormat.Cea708:
                Status = "CEA-708 requires a service number; use CDP for framed DTVCC data";
                break;
            case VideoCaptionFormat.AudioTranscription:
                Emit("Audio transcription", System.Text.Encoding.UTF8.GetString(payload));
                Status = "Local audio transcription";
                break;
            case VideoCaptionFormat.TimedText:
            case VideoCaptionFormat.WebVtt:
                Status = "Timed-text decoding is not supported";
                break;
            default:
                Status = $"Unsupported caption encoding: {caption.Format}";
                break;
        }

        // A new collection is returned, so clearing updates on the next call does not change
        // results handed out earlier.
        return [.. updates];
    }

    private void Emit(string channel, string text)
    {
        // Text equal to the last published value is skipped, so callers see each change once.
        if (published.TryGetValue(channel, out var previous) && previous == text) return;
        published[channel] = text;
        // New text is always stored, but an empty text is reported only when it replaces non-empty
        // text; for example, a first empty CC1 result is recorded but not returned.
        if (text.Length > 0 || (previous?.Length > 0)) updates.Add(new(channel, text));
    }

    private void DecodeCdp(ReadOnlySpan<byte> bytes)
    {
        // The footer starts four bytes from the end: an identifier byte and then a repeat of the
        // two header sequence bytes.
        var footer = bytes.Length - 4;
        // Rejects packets shorter than 11 bytes, packets without the 0x96 0x69 identifier, a
        // length byte that differs from the real length, a missing footer identifier, or footer
        // sequence bytes that differ from the header.
        if (bytes.Length < 11 || bytes[0] != 0x96 || bytes[1] != 0x69 || bytes[2] != bytes.Length ||
            bytes[footer] != 0x74 || bytes[5] != bytes[footer + 1] || bytes[6] != bytes[footer + 2])
        {
            Status = "Invalid CDP header/footer";
            return;
        }

        var checksum = 0;
        // All bytes, checksum included, must add up to a multiple of 256.
        foreach (var value in bytes) checksum += value;
        if ((checksum & 0xFF) != 0)
        {
            Status = "Invalid CDP checksum";
            return;
        }

        var sequence = (bytes[5] << 8) | bytes[6];
        // A repeated sequence number marks a duplicate packet, which is ignored without a status
        // change.
        if (sequence == cdpSequence) return;
        // Counting wraps at 16 bits, so 0xFFFF followed by 0x0000 is accepted. Any other jump
        // resets the whole decoder, 608 state included, and then this packet is still decoded.
        if (cdpSequence >= 0 && sequence != ((cdpSequence + 1) & 0xFFFF))
        {
            Reset();
            Status = "CDP sequence gap · decoder reset";
        }
        cdpSequence = sequence;

        var position = 7;
        // An optional time-code section (id 0x71) takes five bytes and is skipped.
        if (bytes[position] == 0x71) position += 5;
        // Without a 0x72 caption-data section the packet carries no captions and is dropped
        // silently.
        if (position >= footer || bytes[position] != 0x72) return;
        if (position + 2 > footer)
        {
            Status = "Truncated CDP";
            return;
        }
        // The low five bits give the triplet count, so at most 31 triplets.
        var pairs = bytes[position + 1] & 0x1F;
        position += 2;
        if (position + pairs * 3 > footer)
        {
            Status = "Truncated CDP caption data";
            return;
        }

        for (var pair = 0; pair < pairs; pair++, position += 3)
        {
            var control = bytes[position];
            // Triplets with the valid bit (0x04) clear are padding.
            if ((control & 0x04) == 0) continue;
            var fieldType = control & 3;
            // Types 0 and 1 are 608 fields; type 3 starts a DTVCC packet and type 2 continues one.
            if (fieldType < 2) Decode608(fieldType, bytes[position + 1], bytes[position + 2]);
            else DecodeDtvcc(fieldType == 3, bytes[position + 1], bytes[position + 2]);
        }
    }

    private void Decode608(int field, byte first, byte second)
    {
        // Both bytes must have odd parity; a failing pair is dropped whole.
        if ((System.Numerics.BitOperations.PopCount(first) & 1) != 1 ||
            (System.Numerics.BitOperations.PopCount(second) & 1) != 1)
        { Status = "CEA-608 parity error"; return; }
        var a = first & 0x7F;
        var b = second & 0x7F;
        if (a == 0 && b == 0) return;
        if (field == 1)
        {
            // On field 1, first bytes 0x01-0x0E start or continue XDS and 0x0F ends it; until a
            // caption control code (0x10-0x1F) arrives, the other pairs belong to XDS and are
            // skipped.
            if (a is >= 0x01 and <= 0x0E) { inXds = true; return; }
            if (a == 0x0F) { inXds = false; return; }
            if (a is >= 0x10 and <= 0x1F) inXds = false;
            if (inXds) return;
        }

        var isControl = a is >= 0x10 and <= 0x1F;
        if (isControl)
        {
            var packed = (a << 8) | b;
            // The duplicate is consumed once and the memory is cleared, so a third identical word
            // counts as new.
            if (previousControls[field] == packed) { previousControls[field] = -1; return; } // Consume transmitter redundancy.
            previousControls[field] = packed;
            // Bit 0x08 picks the second channel of the field: a=0x1C on field 0 selects index 1
            // (CC2).
            selectedChannels[field] = field * 2 + ((a & 0x08) != 0 ? 1 : 0);
        }
        else previousControls[field] = -1;

        var selected = selectedChannels[field];
        var channel = channels[selected];
        // Removing the channel bit lets one set of cases serve both channels, for example 0x1C
        // becomes 0x14.
        var command = a & 0xF7;
        // In text mode only the commands that return to caption modes are honored.
        if (channel.TextMode && !((command is 0x14 or 0x15) && b is 0x20 or 0x25 or 0x26 or 0x27 or 0x29 or 0x2f)) return;
        if (command is 0x14 or 0x15)
        {
            var screen = channel.Writing;
            switch (b)
            {
                case 0x20: // Resume caption loading.
                    channel.PopOn = true;
                    channel.TextMode = false;
                    channel.RollRows = 0;
                    break;
                case 0x21: screen.Backspace(); break;
                case 0x24: for (var c = screen.Column; c < 32; c++) screen.Cells[screen.Row, c] = '\0'; break; // Delete to end of row.
                // 0x25-0x27 set 2-4 roll-up rows (0x26 gives 3). Display is cleared only when
                // entering roll-up from another mode.
                case 0x25 or 0x26 or 0x27: if (channel.RollRows == 0) channel.Display.Clear(); channel.PopOn = false; channel.TextMode = false; channel.RollRows = b - 0x25 + 2; break;
                case 0x29: channel.PopOn = false; channel.TextMode = false; channel.RollRows = 0; break; // Paint-on.
                case 0x2A or 0x2B: channel.TextMode = true; break;
                case 0x2C: channel.Display.Clear(); break;
                case 0x2D:
                    // For a carriage return in roll-up, the RollRows-high window ending at the
                    // caret row moves up one row and the caret row is blanked. With Row 14 and 3
                    // rows, row 12 takes row 13, row 13 takes row 14, and row 14 is cleared.
                    if (channel.RollRows > 0)
                    {
                        // Row addressing can start below row 1; roll relative
                        // to the caret instead of assuming rows 1-3.
                        for (var r = Math.Max(0, screen.Row - channel.RollRows + 1); r < screen.Row; r++)
                            for (var c = 0; c < 32; c++) screen.Cells[r, c] = screen.Cells[r + 1, c];
                        for (var c = 0; c < 32; c++) screen.Cells[screen.Row, c] = '\0';
                    }
                    else screen.Row = Math.Min(14, screen.Row + 1);
                    screen.Column = 0; break;
                case 0x2E: channel.Pending.Clear(); break;
                // End of caption swaps the buffers, so the old display becomes the pending buffer
                // without being cleared.
                case 0x2F: (channel.Display, channel.Pending) = (channel.Pending, channel.Display); channel.PopOn = true; channel.TextMode = false; break;
            }
        }
        if (isControl && b is >= 0x40 and <= 0x7F) // CEA-608 preamble address code: row and indent.
        {
            int[] preambleRows = [10, 0, 2, 11, 13, 4, 6, 8]; // CEA-608 preamble row code values 0-7 (NOT evenly spaced multiples)
            // Row comes from the low three bits of the first byte plus one when bit 0x20 of the
            // second byte is set. For a=0x14, b=0x56: table entry 4 is 13, bit 0x20 is clear, so
            // row 13, and bit 0x10 gives an indent of (0x06/2)*4 = 12 columns.
            channel.Writing.Row = Math.Min(14, preambleRows[a & 7] + ((b & 0x20) != 0 ? 1 : 0));
            channel.Writing.Column = (b & 0x10) != 0 ? (b & 0x0E) / 2 * 4 : 0;
        }
        else if (command == 0x17 && b is >= 0x21 and <= 0x23) channel.Writing.Column = Math.Min(31, channel.Writing.Column + b - 0x20);
        else if (command == 0x11 && b is >= 0x30 and <= 0x3F) channel.Writing.Put("®°½¿™¢£♪à\u00A0èâêîôû"[b - 0x30]);
        else if ((command == 0x12 || command == 0x13) && b is >= 0x20 and <= 0x3F)
        {
            // CEA-608: extended characters replace the previous
            // character, which is sent as a fallback.
            channel.Writing.Backspace();
            var extended = command == 0x12 ? "ÁÉÓÚÜü‘¡*'—©℠•“”ÀÂÇÈÊËëÎÏïÔÙùÛ«»" : "ÃãÍÌìÒòÕõ{}\\^_|~ÄäÖöß¥¤│ÅåØø┌┐└┘";
            channel.Writing.Put(extended[b - 0x20]);
        }
        else if (command == 0x11 && b is >= 0x20 and <= 0x2F) channel.Writing.Put(' '); // Mid-row codes.
        else if (!isControl && !channel.TextMode)
        {
            // Each byte of a printable pair is written separately; bytes below 0x20 act as
            // fillers.
            if (a >= 0x20) channel.Writing.Put(Basic608(a));
            if (b >= 0x20) channel.Writing.Put(Basic608(b));
        }

        // Runs after every pair that reaches this point; Emit removes repeats, so only real
        // changes to the displayed text are reported.
        Emit($"608 CC{selected + 1}", channel.Display.Text);
    }

    /// <summary>
    /// Maps the basic-set codes that differ from ASCII, and 0x7F to a solid block.
    /// </summary>
    private static char Basic608(int value) => value switch // CEA-608 Spanish ASCII substitutions.
    {
        '*' => 'á', // a with acute
        '\\' => 'é',
        '^' => 'í',
        '_' => 'ó',
        '`' => 'ú',
        '{' => 'ç',
        '|' => '÷',
        '}' => 'Ñ',
        '~' => 'ñ',
        (char)0x7F => '█',
        _ => (char)value,
    };

    private void DecodeDtvcc(bool start, byte a, byte b)
    {
        if (start)
        {
            // The start byte's top two bits are a sequence number and its low six bits a size
            // code.
            var sequence = a >> 6;
            // A new start while bytes are still buffered, or a 2-bit sequence number that does not
            // follow the last one, means data was lost. All 708 services are then discarded and
            // their published text is cleared.
            if (dtvcc.Count > 0 || (dtvccSequence >= 0 && sequence != ((dtvccSequence + 1) & 3)))
            {
                services.Clear();
                foreach (var key in published.Keys.Where(key => key.StartsWith("708 ")).ToArray()) Emit(key, string.Empty);
                Status = "DTVCC sequence gap · services reset";
            }
            dtvccSequence = sequence;
            dtvcc.Clear();
            // The packet holds size code × 2 bytes, and the start byte is not buffered, so one
            // byte fewer is expected; code 0 means 128 bytes. For a=0x43: sequence 1, code 3, so 5
            // bytes: b plus two more pairs.
            expectedBytes = (a & 0x3F) * 2 - 1;
            if ((a & 0x3F) == 0) expectedBytes = 127;
            dtvcc.Add(b);
        }
        else if (expectedBytes > 0)
        {
            dtvcc.Add(a); dtvcc.Add(b);
        }
        // Continuation pairs seen before any start are ignored because expectedBytes stays 0.
        if (expectedBytes == 0 || dtvcc.Count < expectedBytes) return;
        var block = dtvcc.ToArray();
        dtvcc.Clear();
        expectedBytes = 0;
        var position = 0;
        while (position < block.Length)
        {
            var header = block[position++];
            // A block header holds a three-bit service number and a five-bit length; service 7
            // means the next byte's low six bits give the real number.
            var service = header >> 5;
            var length = header & 0x1F;
            if (service == 7) { if (position == block.Length) break; service = block[position++] & 0x3F; }
            // A block that overruns the packet stops decoding the rest of the packet.
            if (position + length > block.Length) { Status = "Truncated DTVCC service block"; return; }
            // Service 0 and zero-length blocks carry nothing and are skipped.
            if (service > 0 && length > 0) DecodeService(service, block.AsSpan(position, length));
            position += length;
        }
    }

    private void DecodeService(int number, ReadOnlySpan<byte> block)
    {
        if (!services.TryGetValue(number, out var service)) services[number] = service = new();
        var position = 0;
        while (position < block.Length)
        {
            var code = block[position++];
            // Gives the parameter byte count for each command range, so position can skip the
            // parameters after the command is handled.
            var extra = code switch
            {
                _ when code is >= 0x98 and <= 0x9F => 6,
                0x97 => 4,
                0x91 => 3,
                0x90 or 0x92 => 2,
                _ when code is >= 0x88 and <= 0x8D => 1,
                _ when code is >= 0x11 and <= 0x17 => 1,
                >= 0x18 and <= 0x1F => 2,
                _ => 0,
            };
            if (position + extra > block.Length) { Status = "Truncated CEA-708 command"; return; }
            // Read before the command runs, so commands that need a current window do nothing
            // until one exists.
            var window = service.Windows[service.Current];
            if (code is >= 0x98 and <= 0x9F)
            {
                service.Current = code & 7;
                var created = service.Windows[service.Current] is null;
                window = service.Windows[service.Current] ??= new();
                // Bit 0x20 of the first parameter sets visibility; a window defined again keeps
                // its text, and only a new window moves its caret to row 0.
                window.Visible = (block[position] & 0x20) != 0;
                if (created) window.Screen.Row = 0;
            }
            else if (code is >= 0x80 and <= 0x87) service.Current = code & 7;
            else if (code is >= 0x88 and <= 0x8C)
            {
                // Bit n of the parameter picks window n; missing windows are skipped. 0x8D
                // consumes its parameter but changes nothing.
                var bitmap = block[position];
                for (var id = 0; id < 8; id++)
                {
                    if ((bitmap & (1 << id)) == 0) continue;
                    var target = service.Windows[id];
                    if (target is null) continue;
                    if (code == 0x88) { target.Screen.Clear(); target.Screen.Row = 0; }
                    if (code == 0x89) target.Visible = true;
                    if (code == 0x8A) target.Visible = false;
                    if (code == 0x8B) target.Visible = !target.Visible;
                    if (code == 0x8C) service.Windows[id] = null;
                }
            }
            else if (code == 0x8F) Array.Clear(service.Windows);
            else if (code == 0x92 && window is not null) { window.Screen.Row = Math.Min(14, block[position] & 0x0F); window.Screen.Column = block[position + 1] & 0x3F; }
            else if (code == 0x10)
            {
                if (position == block.Length) { Status = "Truncated CEA-708 escape"; return; }
                var extended = block[position++];
                var extendedExtra = extended switch
                {
                    _ when extended is >= 0x08 and <= 0x0F => 1,
                    _ when extended is >= 0x10 and <= 0x17 => 2,
                    >= 0x18 and <= 0x1F => 3,
                    _ when extended is >= 0x80 and <= 0x87 => 4,
                    >= 0x88 and <= 0x8F => 5,
                    _ => 0,
                };
                // Codes 0x90-0x9F give their own parameter length in the next byte's low six bits.
                if (extended is >= 0x90 and <= 0x9F) { if (position == block.Length) return; extendedExtra = block[position++] & 0x3F; }
                if (extended is >= 0x20 and <= 0x7F && window is not null)
                {
                    var screen = window.Screen;
                    // Only the listed extended characters are mapped; any other code in 0x20-0x7F
                    // shows as '_'.
                    screen.Put(extended switch { 0x20 => ' ', 0x21 => '\u00A0', 0x25 => '…', 0x2A => 'Š', 0x2C => 'Œ', 0x30 => '█', 0x31 => '‘', 0x32 => '’', 0x33 => '“', 0x34 => '”', 0x35 => '•', 0x39 => '™', 0x3A => 'š', 0x3C => 'œ', 0x3D => '℠', 0x3F => 'Ÿ', _ => '_' });
                }
                else if (extended is >= 0xA0 and <= 0xFF && window is not null) window.Screen.Put('_');
                if (position + extendedExtra > block.Length) { Status = "Truncated CEA-708 extended command"; return; }
                // Replaces the outer parameter count, so the shared step below skips the extended
                // command's parameters.
                extra = extendedExtra;
            }
            else if (window is not null)
            {
                var screen = window.Screen;
                // Bytes 0xA0 and above are used directly as Latin-1 code points, and 0x7F is shown
                // as a music note.
                if (code is >= 0x20 and <= 0x7F or >= 0xA0) screen.Put(code == 0x7F ? '♪' : (char)code);
                else if (code == 0x08) screen.Backspace();
                else if (code == 0x0C) { screen.Clear(); screen.Row = 0; }
                else if (code == 0x0D) { screen.Row = Math.Min(14, screen.Row + 1); screen.Column = 0; }
                else if (code == 0x0E) { for (int column = 0; column < 64; column++) screen.Cells[screen.Row, column] = '\0'; screen.Column = 0; }
                else if (code == 0x18) screen.Put(block[position] == 0 ? (char)block[position + 1] : '\uFFFD');
            }
            position += extra;
        }
        // Published once per block; the early returns for truncation skip this, so partial changes
        // show up on the next emit for the service.
        Emit($"708 Service {number}", service.Text);
    }
}
