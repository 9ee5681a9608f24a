/*
 * Reads a font file into memory, finds the cmap table through the table directory, picks one
 * Unicode subtable and expands it into the set of UTF-16 characters that map to a nonzero glyph.
 * Read turns I/O errors and out-of-range reads from truncated data into null. ReadCmap also
 * returns null when there is no cmap table or no Unicode subtable of format 4 or 12. Glyph 0
 * counts as not drawable.
 */
using System.Buffers.Binary;

namespace MelraFen.Diagrams.Report;

/// <summary>
/// TrueType/OpenType 글꼴 파일의 <c>cmap</c> 표를 읽어 글꼴이 그릴 수 있는 BMP 문자 집합을 구한다.
/// 유니코드 하위 표(형식 4 또는 12)를 쓰며, 파일이 없거나 모양이 맞지 않으면 <c>null</c>이다.
/// </summary>
public static class TrueTypeCoverage
{
    public static HashSet<char>? Read(string ttfPath)
    {
        try
        {
            var data = File.ReadAllBytes(ttfPath);
            return ReadCmap(data);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or ArgumentException
                                       or NotSupportedException or IndexOutOfRangeException or ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    private static HashSet<char>? ReadCmap(byte[] d)
    {
        var span = d.AsSpan();
        // The offset table header is 12 bytes, with the table count at byte 4.
        if (d.Length < 12) return null;
        var numTables = U16(span, 4);
        int cmap = -1;
        for (var i = 0; i < numTables; i++)
        {
            // Table records are 16 bytes each: tag, checksum, offset and length, so the offset
            // sits at +8.
            var rec = 12 + i * 16;
            if (rec + 16 > d.Length) return null;
            if (span[rec] == 'c' && span[rec + 1] == 'm' && span[rec + 2] == 'a' && span[rec + 3] == 'p')
            {
                // An offset too large for int becomes negative and is rejected by the check below.
                cmap = (int)U32(span, rec + 8);
                break;
            }
        }
        if (cmap < 0 || cmap + 4 > d.Length) return null;

        // The best Unicode subtable: format 12 (full repertoire) over format 4 (BMP).
        var count = U16(span, cmap + 2);
        int best = -1, bestFormat = 0;
        for (var i = 0; i < count; i++)
        {
            var rec = cmap + 4 + i * 8;
            var platform = U16(span, rec);
            var encoding = U16(span, rec + 2);
            var offset = cmap + (int)U32(span, rec + 4);
            // Accepts platform 0 (Unicode) and Windows platform 3 with encoding 1 (BMP) or 10
            // (full repertoire).
            var unicode = platform == 0 || (platform == 3 && (encoding == 1 || encoding == 10));
            if (!unicode || offset + 2 > d.Length) continue;
            var format = U16(span, offset);
            // Format 12 wins regardless of record order, and the first one found is kept. A format
            // 4 subtable is kept only while no format 12 has been seen.
            if (format == 12 && bestFormat != 12) { best = offset; bestFormat = 12; }
            else if (format == 4 && bestFormat == 0) { best = offset; bestFormat = 4; }
        }
        if (best < 0) return null;

        var set = new HashSet<char>();
        if (bestFormat == 4)
        {
            // segCountX2 is at byte 6 and the end codes start at byte 14. Start codes follow after
            // a 2-byte reserved pad, then the deltas and range offsets, each segX2 bytes long.
            var segX2 = U16(span, best + 6);
            var ends = best + 14;
            var starts = ends + segX2 + 2;
            var deltas = starts + segX2;
            var rangeOffsets = deltas + segX2;
            for (var s = 0; s < segX2 / 2; s++)
            {
                var end = U16(span, ends + s * 2);
                var start = U16(span, starts + s * 2);
                var delta = (short)U16(span, deltas + s * 2);
                var rangeOffsetPos = rangeOffsets + s * 2;
                var rangeOffset = U16(span, rangeOffsetPos);
                // Code 0xFFFF is never added; the final segment conventionally ends there.
                for (var c = start; c <= end && c != 0xFFFF; c++)
                {
                    int glyph;
                    // The delta is added modulo 65536. For example, c = 0x41 with delta -29 gives
                    // glyph 36.
                    if (rangeOffset == 0) glyph = (c + delta) & 0xFFFF;
                    else
                    {
                        // idRangeOffset counts bytes from its own slot in the array, which is why
                        // rangeOffsetPos is the base.
                        var at = rangeOffsetPos + rangeOffset + (c - start) * 2;
                        glyph = U16(span, at);
                        if (glyph != 0) glyph = (glyph + delta) & 0xFFFF;
                    }
                    if (glyph != 0) set.Add((char)c);
                }
            }
        }
        else
        {
            // The group count is at byte 12 of the format 12 header, and the 12-byte groups begin
            // at byte 16.
            var groups = (int)U32(span, best + 12);
            for (var g = 0; g < groups; g++)
            {
                var rec = best + 16 + g * 12;
                var start = U32(span, rec);
                var end = U32(span, rec + 4);
                var glyph = U32(span, rec + 8);
                // Coverage is held per UTF-16 char, so only the BMP part of each group counts.
                for (var c = start; c <= end && c <= 0xFFFF; c++, glyph++)
                    if (glyph != 0 && !char.IsSurrogate((char)c)) set.Add((char)c);
            }
        }
        return set;
    }

    private static int U16(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt16BigEndian(d.Slice(at, 2));

    private static uint U32(ReadOnlySpan<byte> d, int at) => BinaryPrimitives.ReadUInt32BigEndian(d.Slice(at, 4));
}
