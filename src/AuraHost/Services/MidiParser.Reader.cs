/*
 * Parses the bytes of a Standard MIDI File into a MidiSourceFile for the renderer. ReadSourceFile
 * checks the MThd header, then walks the chunks in order and decodes only MTrk tracks. Local
 * helpers share one read cursor, the current track's end and the track index. Every kept event
 * takes a running order number, so the final sort by tick and priority keeps file order on ties.
 * Skipped event kinds are counted by name and handed back both as a total and as 'kind xN'
 * details.
 */
using System.Text;

namespace AuraHost.Services;

internal static partial class MidiParser
{
    /// <summary>
    /// Reads a Standard MIDI File (format 0 or 1, ticks per quarter) into its events, sorted by tick,
    /// then Priority, then file order. A note-on with velocity 0 becomes a note-off; tempo (FF 51)
    /// is kept; sysex and every other meta event are skipped and counted, except end of track and
    /// the first track's name (FF 03), which is handed back. Chunks other than MTrk are skipped.
    /// </summary>
    private static MidiSourceFile ReadSourceFile(byte[] data, string name, out string? trackName)
    {
        // Builds the exception but does not throw it, so every parse error carries the file name
        // and callers write throw Malformed(...).
        InvalidDataException Malformed(string text) => new(name + ": not a valid MIDI file (" + text + ").");
        // Reads a big-endian 32-bit value; both call sites have already checked that the four
        // bytes exist.
        uint Chunk32(int offset) => (uint)(data[offset] << 24 | data[offset + 1] << 16 | data[offset + 2] << 8 | data[offset + 3]);

        trackName = null;
        // 14 bytes cover 'MThd', its length and the three 16-bit header words read below.
        if (data.Length < 14) throw Malformed("the MThd header is cut short");
        uint headerLength = Chunk32(4);
        // A header longer than 6 bytes is allowed; the extra bytes are passed over because the
        // first chunk starts at 8 + headerLength.
        if (headerLength < 6 || headerLength > data.Length - 8) throw Malformed("bad MThd length " + headerLength);
        // Three big-endian words: format, the declared track count and the time division.
        int format = data[8] << 8 | data[9], declaredTracks = data[10] << 8 | data[11], division = data[12] << 8 | data[13];
        string extension = Path.GetExtension(name).ToLowerInvariant();
        if (format > 1) throw new UnsupportedMusicSourceException(extension, "MIDI format " + format);
        // Bit 15 of the division selects SMPTE frames instead of ticks per quarter.
        if ((division & 0x8000) != 0) throw new UnsupportedMusicSourceException(extension, "SMPTE time division");
        if (division == 0) throw Malformed("zero ticks per quarter note");

        var events = new List<MidiSourceEvent>();
        // Ordinal sorted keys give the skip details a fixed order, for example 'meta FF 01' before
        // 'sysex'.
        var skipped = new SortedDictionary<string, int>(StringComparer.Ordinal);
        void Skip(string kind) => skipped[kind] = skipped.TryGetValue(kind, out int seen) ? seen + 1 : 1;
        // track counts only the MTrk chunks decoded so far; order runs across all tracks, so ties
        // between tracks keep file order.
        int position = 8 + (int)headerLength, track = 0, order = 0;
        // A trailing fragment shorter than a chunk header ends the loop without an error.
        while (position + 8 <= data.Length)
        {
            string id = Encoding.ASCII.GetString(data, position, 4);
            uint length = Chunk32(position + 4);
            int at = position + 8;
            // The check runs before the int cast below, so an oversized length cannot wrap.
            if (length > data.Length - at) throw Malformed($"chunk {track + 1} ({id}) runs past the end of the file");
            int end = at + (int)length;
            // The outer position moves past the chunk first, which lets non-MTrk chunks be skipped
            // with continue.
            position = end;
            if (id != "MTrk") continue;

            // Reads stop at the track's end rather than the file's, so a short track throws
            // instead of reading into the next chunk.
            byte Next(string what) => at < end ? data[at++] : throw Malformed($"track {track + 1} ends inside {what}");
            byte Data()
            {
                byte value = Next("an event");
                return value < 0x80 ? value : throw Malformed($"status byte 0x{value:X2} where data was expected in track {track + 1} at 0x{at - 1:X}");
            }
            int VarLength()
            {
                int value = 0;
                // A number has at most four 7-bit groups; example 0x81 0x00: value 1, high bit
                // set, then 1 << 7 | 0 = 128.
                for (int count = 0; count < 4; count++)
                {
                    byte part = Next("a variable-length number");
                    value = value << 7 | part & 0x7F;
                    if (part < 0x80) return value;
                }
                throw Malformed($"variable-length number longer than 4 bytes in track {track + 1} at 0x{at:X}");
            }

            long tick = 0;
            int running = 0;
            while (at < end)
            {
                // Delta times add up to an absolute tick; each track starts again at 0.
                tick += VarLength();
                int status = Next("an event");
                if (status < 0x80)
                {
                    // Running status: a data byte reuses the last channel status, and the cursor
                    // steps back so that byte is read again as data.
                    if (running == 0) throw Malformed($"data byte 0x{status:X2} with no running status in track {track + 1} at 0x{at - 1:X}");
                    status = running;
                    at--;
                }
                // Sysex and meta events cancel the running status; channel messages set it.
                running = status < 0xF0 ? status : 0;
                if (status == 0xFF)
                {
                    byte type = Next("a meta event");
                    int size = VarLength();
                    if (size > end - at) throw Malformed($"meta event 0x{type:X2} runs past the end of track {track + 1}");
                    int body = at;
                    at += size;
                    // End of track stops decoding even if bytes remain before the chunk end.
                    if (type == 0x2F) break;
                    // A zero tempo or a tempo body not three bytes long falls through to the skip
                    // tally as 'meta FF 51'.
                    if (type == 0x51 && size == 3 && (data[body] | data[body + 1] | data[body + 2]) != 0)
                    {
                        // Microseconds per quarter, big-endian; for example 07 A1 20 is 500000.
                        events.Add(MidiSourceEvent.Tempo(tick, data[body] << 16 | data[body + 1] << 8 | data[body + 2], order++, track));
                    }
                    else if (type == 0x03 && track == 0 && trackName is null)
                    {
                        // Only track 0's first name is kept; Latin-1 maps each byte to one
                        // character, and NULs and spaces are trimmed.
                        trackName = Encoding.GetEncoding("iso-8859-1").GetString(data, body, size).Trim('\0', ' ');
                    }
                    else
                    {
                        Skip($"meta FF {type:X2}");
                    }
                }
                else if (status is 0xF0 or 0xF7)
                {
                    int size = VarLength();
                    if (size > end - at) throw Malformed($"sysex runs past the end of track {track + 1}");
                    at += size;
                    Skip("sysex");
                }
                else if (status > 0xF0)
                {
                    // The remaining system bytes, 0xF1 to 0xFE, cannot be sized here, so the file
                    // is rejected.
                    throw Malformed($"system message 0x{status:X2} in track {track + 1} at 0x{at - 1:X}");
                }
                else
                {
                    int channel = status & 0x0F;
                    byte first = Data();
                    // Program change (0xC0) and channel pressure (0xD0) both match the 0xE0 mask
                    // and carry one data byte.
                    byte second = (status & 0xE0) == 0xC0 ? (byte)0 : Data();
                    // Pitch bend is 14 bits, LSB first, centred on 0: bytes 0x00 0x40 give 8192 -
                    // 8192 = 0.
                    events.Add((status & 0xF0) switch
                    {
                        0x80 => MidiSourceEvent.NoteOff(tick, channel, first, order++, track),
                        0x90 when second == 0 => MidiSourceEvent.NoteOff(tick, channel, first, order++, track),
                        0x90 => MidiSourceEvent.NoteOn(tick, channel, first, second, order++, track),
                        0xA0 => MidiSourceEvent.PolyPressure(tick, channel, first, second, order++, track),
                        0xB0 => MidiSourceEvent.Controller(tick, channel, first, second, order++, track),
                        0xC0 => MidiSourceEvent.ProgramChange(tick, channel, first, order++, track),
                        0xD0 => MidiSourceEvent.ChannelPressure(tick, channel, first, order++, track),
                        _ => MidiSourceEvent.PitchBend(tick, channel, (second << 7 | first) - 8192, order++, track),
                    });
                }
            }
            track++;
        }
        // The declared track count is not trusted; a file must contain at least one MTrk chunk.
        if (track == 0) throw Malformed("no MTrk chunk");

        // OrderBy and ThenBy are stable, and Order makes the sort total across the merged tracks.
        var sorted = events.OrderBy(e => e.Tick).ThenBy(e => e.Priority).ThenBy(e => e.Order).ToList();
        // Both the declared and the decoded track counts are kept; the skip total is the sum of
        // all tallies.
        return new MidiSourceFile(format, declaredTracks, track, division, skipped.Values.Sum(), sorted,
            skipped.Select(item => $"{item.Key} x{item.Value}").ToArray());
    }
}
