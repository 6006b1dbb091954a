/*
 * Turns an identity card's fields into a one-page A4 PDF with embedded TrueType fonts and an
 * optional JPEG portrait, then saves it to a path. Write lays out label/value rows as a content
 * stream in which each character is written as its glyph ID. It then writes the objects in a fixed
 * order, recording each byte offset, and ends with the cross-reference table and trailer. Face
 * reads the font's table directory, format-4 cmap, head, hhea and hmtx tables to get glyph IDs,
 * advance widths and a ToUnicode map. JpegSize reads the portrait's pixel size, which is used both
 * to place the image and to fill its dictionary.
 */
using System.Globalization;
using System.Text;
using System.Collections.Generic;
using WelveLio.Tokens;

namespace WelveLio.Pdf;

/// <summary>
/// Builds the address-confirmation document as a single-page PDF 1.4. Object numbers are fixed: 1
/// catalog, 2 pages, 3 page, 4–5 regular font, 6–7 bold font, 8 content, 9–10 the fonts' ToUnicode
/// maps, 11 optional photo.
/// </summary>
public static class AddressConfirmationPdf
{
    public const string Footer = "Acest document este generat cu acordul utilizatorului prin intermediul aplicației WelveLio.example";
    public const string PlainName = "confirmare-adresa.pdf";
    public const string SignedName = "confirmare-adresa-semnata.pdf";

    /// <summary>
    /// Throws InvalidOperationException when no regular font file is found; a missing bold font
    /// falls back to the regular one.
    /// </summary>
    public static void Write(CeiCardInfo info, string path)
    {
        var regular = LoadFace(false) ?? throw new InvalidOperationException("Address document needs a system font.");
        var bold = LoadFace(true) ?? regular;
        var rows = new[] {
            ("Nume de familie", info.Surname),
            ("Prenume", info.GivenNames),
            ("Cetățenie", info.Nationality),
            ("Sex", Sex(info.Sex)),
            ("CNP", info.PersonalNumber),
            ("Data nașterii", Day(info.DateOfBirth)),
            ("Locul nașterii", info.PlaceOfBirth),
            ("Număr document", info.DocumentNumber),
            ("Data emiterii", Day(info.DateOfIssue)),
            ("Data expirării", Day(info.DateOfExpiry)),
            ("Autoritatea emitentă", info.Authority),
            ("Domiciliu", info.Address)
        };
        var content = new StringBuilder();
        // Paints the whole media box white before any text, then sets a dark gray fill for the
        // rows.
        content.Append("1 1 1 rg 0 0 595.2 841.9 re f\n");
        content.Append("0.12 0.12 0.12 rg\n");
        // Rows start near the top and step down 26 points each, so the twelve rows leave y at
        // 777.9 - 312 = 465.9, and 457.9 after the extra 8-point gap.
        double y = 777.9;
        foreach (var (label, value) in rows)
        {
            content.Append(Line(bold, 11, 48, y, label));
            content.Append(Line(regular, 11, 280, y, value));
            y -= 26;
        }
        y -= 8;
        content.Append(Line(bold, 11, 48, y, "Document foto"));
        string? portraitImage = null;
        if (info.HasPortrait)
        {
            var dimensions = JpegSize(info.PortraitJpeg);
            if (dimensions is { } size)
            {
                portraitImage = "Im1";
                // The portrait box is 124 by 168 points, with its bottom edge 12 + 168 below the
                // label's baseline: 457.9 - 180 = 277.9.
                var fit = Fit(size.Width, size.Height, 48, y - 12 - 168, 124, 168);
                content.Append($"q {F(fit.Width)} 0 0 {F(fit.Height)} {F(fit.X)} {F(fit.Y)} cm /{portraitImage} Do Q\n");
            }
        }
        // Draws a thin gray rule above the footer text, which sits at y = 46.
        content.Append("0.75 0.75 0.75 RG 0.4 w 48 62 m 547 62 l S\n");
        content.Append("0.35 0.35 0.35 rg\n");
        content.Append(Line(regular, 8.5, 48, 46, Footer));
        // Holds objects 1 to 7 in order, plus the content stream's dictionary header at index 7;
        // the loop below relies on this order.
        var objects = new List<byte[]>();
        void Object(string body) => objects.Add(Encoding.ASCII.GetBytes(body));
        void Bytes(byte[] body) => objects.Add(body);
        Object("<< /Type /Catalog /Pages 2 0 R >>");
        Object("<< /Type /Pages /Count 1 /Kids [3 0 R] >>");
        // The page names the image only when a JPEG size was found, which also guarantees a
        // non-null portraitObject later.
        var xobjects = portraitImage is null ? "" : " /XObject << /Im1 11 0 R >>";
        Object("<< /Type /Page /Parent 2 0 R /MediaBox [0 0 595.2 841.9] /Resources << /Font << /F1 4 0 R /F2 6 0 R >>" + xobjects + " >> /Contents 8 0 R >>");
        Object(FontObject(regular, 5, 9));
        Bytes(FontFileObject(regular));
        Object(FontObject(bold, 7, 10));
        Bytes(FontFileObject(bold));
        var bytes = Encoding.ASCII.GetBytes(content.ToString());
        // The stream Length is the ASCII byte count of the finished content, so nothing may be
        // appended to content after this point.
        objects.Add(Encoding.ASCII.GetBytes($"<< /Length {bytes.Length} >>\nstream\n"));
        var portraitObject = portraitImage is null ? null : JpegObject(info.PortraitJpeg);
        using var output = new MemoryStream();
        void Write(string s) => output.Write(Encoding.ASCII.GetBytes(s));
        // Index 0 is a placeholder for the free object 0, so offsets[n] is the byte offset of
        // object n.
        var offsets = new List<long> { 0 };
        // Records the object's start offset before writing; extra is written as stream data and
        // closed with endstream.
        void Obj(int number, byte[] body, byte[]? extra = null)
        {
            offsets.Add(output.Position);
            Write($"{number} 0 obj\n");
            output.Write(body);
            if (extra is not null) { output.Write(extra); Write("\nendstream"); }
            Write("\nendobj\n");
        }
        Write("%PDF-1.4\n");
        // Font file bodies already end with endstream, so they are passed without extra.
        for (int i = 0; i < 7; i++) Obj(i + 1, objects[i]);
        // Object 8 is written by hand because its header and its data come from two separate
        // arrays.
        offsets.Add(output.Position);
        Write("8 0 obj\n");
        output.Write(objects[7]);
        output.Write(bytes);
        Write("\nendstream\nendobj\n");
        foreach (var (number, face) in new[] { (9, regular), (10, bold) })
            Obj(number, Encoding.ASCII.GetBytes($"<< /Length {face.ToUnicode.Length} >>\nstream\n"), Encoding.ASCII.GetBytes(face.ToUnicode));
        if (portraitObject is not null)
        {
            offsets.Add(output.Position);
            Write("11 0 obj\n");
            output.Write(portraitObject.Value.Dictionary);
            output.Write(portraitObject.Value.Data);
            Write("\nendstream\nendobj\n");
        }
        var xref = output.Position;
        // The count includes the free entry for object 0: objects 1 to 10, plus 11 when there is a
        // photo.
        var count = portraitObject is null ? 11 : 12;
        Write($"xref\n0 {count}\n0000000000 65535 f \n");
        // Each offset is written as ten zero-padded digits, which keeps every xref entry the same
        // fixed length.
        for (int i = 1; i < offsets.Count; i++) Write($"{offsets[i]:D10} 00000 n \n");
        Write($"trailer << /Size {count} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF");
        File.WriteAllBytes(path, output.ToArray());
    }

    /// <summary>
    /// The text is a hex string of 4-digit glyph IDs; with Identity-H and an Identity CIDToGIDMap,
    /// each two-byte code is a glyph ID.
    /// </summary>
    private static string Line(Face face, double size, double x, double y, string value) =>
        $"BT /{face.Resource} {F(size)} Tf {F(x)} {F(y)} Td <{Glyphs(face, value)}> Tj ET\n";

    private static string Glyphs(Face face, string value)
    {
        var sb = new StringBuilder();
        // Characters the font cannot map become glyph 0.
        foreach (var ch in value) sb.Append(face.Glyph(ch).ToString("X4"));
        return sb.ToString();
    }

    /// <summary>
    /// The descriptor's metrics are fixed values, and only the widths come from the font. Glyphs
    /// missing from /W use the default width of 500.
    /// </summary>
    private static string FontObject(Face face, int fileObject, int toUnicodeObject) =>
        $"<< /Type /Font /Subtype /Type0 /BaseFont /{face.Name} /Encoding /Identity-H /DescendantFonts [<< /Type /Font /Subtype /CIDFontType2 /BaseFont /{face.Name} /CIDSystemInfo << /Registry (Adobe) /Ordering (Identity) /Supplement 0 >> /FontDescriptor << /Type /FontDescriptor /FontName /{face.Name} /Flags 32 /FontBBox [0 -200 1000 900] /ItalicAngle 0 /Ascent 800 /Descent -200 /CapHeight 700 /StemV 80 /FontFile2 {fileObject} 0 R >> /CIDToGIDMap /Identity /DW 500 /W [{face.Widths()}] >>] /ToUnicode {toUnicodeObject} 0 R >>";

    /// <summary>
    /// Embeds the whole font file unfiltered, so Length and Length1 are both the file's byte count.
    /// </summary>
    private static byte[] FontFileObject(Face face)
    {
        var header = Encoding.ASCII.GetBytes($"<< /Length {face.Bytes.Length} /Length1 {face.Bytes.Length} >>\nstream\n");
        var footer = Encoding.ASCII.GetBytes("\nendstream");
        var result = new byte[header.Length + face.Bytes.Length + footer.Length];
        header.CopyTo(result, 0);
        face.Bytes.CopyTo(result, header.Length);
        footer.CopyTo(result, header.Length + face.Bytes.Length);
        return result;
    }

    /// <summary>
    /// Returns null if the frame header can't be found. Otherwise the JPEG bytes are stored
    /// unchanged under DCTDecode, declared as 8-bit DeviceRGB.
    /// </summary>
    private static (byte[] Dictionary, byte[] Data)? JpegObject(byte[] jpeg)
    {
        if (JpegSize(jpeg) is not { } size) return null;
        return (Encoding.ASCII.GetBytes($"<< /Type /XObject /Subtype /Image /Width {size.Width} /Height {size.Height} /ColorSpace /DeviceRGB /BitsPerComponent 8 /Filter /DCTDecode /Length {jpeg.Length} >>\nstream\n"), jpeg);
    }

    /// <summary>
    /// Keeps at most two decimals and drops trailing zeros in invariant culture: 48 gives "48" and
    /// 82.666 gives "82.67".
    /// </summary>
    private static string F(double value) => value.ToString("0.##", CultureInfo.InvariantCulture);
    /// <summary>
    /// Any letter case of M or F is normalized to upper case; other values only lose their '&lt;'
    /// fill characters, so "&lt;" becomes an empty string.
    /// </summary>
    private static string Sex(string raw) => raw.ToUpperInvariant() switch { "M" => "M", "F" => "F", _ => raw.Replace("<", "") };
    /// <summary>
    /// A missing date prints as an empty string.
    /// </summary>
    private static string Day(DateTime? date) => date?.ToString("dd.MM.yyyy", CultureInfo.InvariantCulture) ?? "";

    /// <summary>
    /// Scales the image to fit inside the box while keeping its aspect ratio, and centers it along
    /// the spare axis.
    /// </summary>
    private static (double X, double Y, double Width, double Height) Fit(int width, int height, double x, double y, double boxW, double boxH)
    {
        // Treating a zero height as 1 avoids division by zero.
        var ratio = (double)width / Math.Max(height, 1);
        var box = boxW / boxH;
        // Wider than the box: for 600x400, the ratio 1.5 exceeds 124/168 ≈ 0.74, so the height is
        // 124/1.5 ≈ 82.67, raised by (168 - 82.67)/2 ≈ 42.67.
        if (ratio > box)
        {
            var fitH = boxW / ratio;
            return (x, y + (boxH - fitH) / 2, boxW, fitH);
        }
        // Narrower than the box: for 240x480, the width is 168 × 0.5 = 84, shifted right by (124 -
        // 84)/2 = 20.
        var fitW = boxH * ratio;
        return (x + (boxW - fitW) / 2, y, fitW, boxH);
    }

    /// <summary>
    /// Returns null unless the data starts with the FF D8 marker and a baseline (C0) or progressive
    /// (C2) frame header is found.
    /// </summary>
    private static (int Width, int Height)? JpegSize(byte[] data)
    {
        // Checks for the FF D8 start-of-image marker.
        if (data.Length < 4 || data[0] != 0xff || data[1] != 0xd8) return null;
        int i = 2;
        // Keeping i + 8 inside the array lets the frame header's height and width bytes be read
        // without a bounds check.
        while (i + 8 < data.Length)
        {
            // Bytes that are not FF are skipped one by one until a marker appears.
            if (data[i] != 0xff) { i++; continue; }
            byte marker = data[i + 1];
            if (marker == 0xc0 || marker == 0xc2)
            {
                // A frame header holds its length in 2 bytes and precision in 1, then the height
                // and width as big-endian 16-bit values.
                int height = (data[i + 5] << 8) | data[i + 6];
                int width = (data[i + 7] << 8) | data[i + 8];
                if (width > 0 && height > 0) return (width, height);
            }
            if (i + 3 >= data.Length) break;
            // The segment length counts its own two bytes, so the next marker is at i + 2 +
            // length.
            int length = (data[i + 2] << 8) | data[i + 3];
            // A length below 2 would never move i forward.
            if (length < 2) break;
            i += 2 + length;
        }
        return null;
    }

    private static Face? LoadFace(bool bold)
    {
        var path = FindFont(bold);
        // F1 and F2 must match the resource names the page dictionary binds to objects 4 and 6.
        return path is null ? null : Face.Open(path, bold ? "F2" : "F1");
    }

    private static string? FindFont(bool bold)
    {
        // Tries Segoe UI in the system fonts folder first, then a fixed DejaVu Sans path, and
        // returns null if neither exists.
        var name = bold ? "segoeuib.ttf" : "segoeui.ttf";
        var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Fonts), name);
        if (File.Exists(path)) return path;
        var fallback = bold ? "/usr/share/fonts/truetype/dejavu/DejaVuSans-Bold.ttf" : "/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf";
        return File.Exists(fallback) ? fallback : null;
    }

    private sealed class Face
    {
        /// <summary>
        /// Maps code points to glyph IDs (the whole parsed cmap). _width maps glyph IDs to advances
        /// scaled to 1000 units per em.
        /// </summary>
        private readonly Dictionary<int, int> _glyph;
        private readonly Dictionary<int, int> _width;
        public byte[] Bytes { get; }
        public string Name { get; }
        public string Resource { get; }
        public string ToUnicode { get; }

        private Face(byte[] bytes, string name, string resource, string toUnicode, Dictionary<int, int> glyph, Dictionary<int, int> width)
        {
            Bytes = bytes; Name = name; Resource = resource; ToUnicode = toUnicode; _glyph = glyph; _width = width;
        }

        public int Glyph(char ch) => _glyph.TryGetValue(ch, out var gid) ? gid : 0;
        /// <summary>
        /// Writes one "gid [w]" entry per glyph, in ascending glyph order, as the /W array expects.
        /// </summary>
        public string Widths() => string.Join(" ", from pair in _width.OrderBy(p => p.Key) select $"{pair.Key} [{pair.Value}]");

        public static Face Open(string path, string resource)
        {
            var font = File.ReadAllBytes(path);
            var tables = Tables(font);
            var cmap = Cmap(Slice(font, tables["cmap"]));
            // unitsPerEm is at byte 18 of head, and numberOfHMetrics at byte 34 of hhea; a missing
            // table throws KeyNotFoundException.
            var unitsPerEm = U16(Slice(font, tables["head"]), 18);
            var numHMetrics = U16(Slice(font, tables["hhea"]), 34);
            var hmtx = Slice(font, tables["hmtx"]);
            var widths = new Dictionary<int, int>();
            // Widths and the ToUnicode map cover only these characters, which are the fixed
            // labels, the footer, alphanumerics and Romanian diacritics.
            var used = new HashSet<char>("Nume de familiePrenumeCetățenieSexCNPData nașteriiLocul nașteriiNumăr documentemiterii expirăriiAutoritatea emitentăDomiciliuDocument fotoAcest este generat cu acordul utilizatorului prin intermediul aplicației WelveLio.exampleMFabcdefghijklmnopqrstuvwxyzABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789.,ăâîșțĂÂÎȘȚ-");
            foreach (var ch in used)
            {
                if (!cmap.TryGetValue(ch, out var gid)) continue;
                // Each hmtx record is 4 bytes, and glyphs past numberOfHMetrics reuse the last
                // advance.
                var advance = gid < numHMetrics ? U16(hmtx, gid * 4) : U16(hmtx, Math.Max(0, numHMetrics - 1) * 4);
                // Scales the advance to 1000 units with integer division: 1139 × 1000 / 2048 =
                // 556.
                widths[gid] = unitsPerEm == 0 ? 500 : advance * 1000 / unitsPerEm;
            }
            // The PostScript name is fixed by the resource, whatever font file was loaded.
            return new Face(font, resource == "F2" ? "WelveLioBold" : "WelveLioSans", resource, ToUnicodeMap(cmap, used), cmap, widths);
        }

        private static string ToUnicodeMap(Dictionary<int, int> glyphs, HashSet<char> used)
        {
            var sb = new StringBuilder();
            sb.Append("/CIDInit /ProcSet findresource begin\n12 dict begin\nbegincmap\n");
            sb.Append("/CIDSystemInfo << /Registry (Adobe) /Ordering (UCS) /Supplement 0 >> def\n");
            sb.Append("/CMapName /Adobe-Identity-UCS def\n/CMapType 2 def\n");
            sb.Append("1 begincodespacerange\n<0000> <FFFF>\nendcodespacerange\n");
            // Each bfchar entry maps a glyph ID back to its character, so copied text comes out as
            // Unicode.
            var entries = used.Where(ch => glyphs.ContainsKey(ch)).Select(ch => (gid: glyphs[ch], ch)).OrderBy(p => p.gid).ToList();
            sb.Append($"{entries.Count} beginbfchar\n");
            foreach (var (gid, ch) in entries) sb.Append($"<{gid:X4}> <{(int)ch:X4}>\n");
            sb.Append("endbfchar\nendcmap\nCMapName currentdict /CMap defineresource pop\nend\nend\n");
            return sb.ToString();
        }
    }

    private static Dictionary<string, (int Offset, int Length)> Tables(byte[] font)
    {
        var count = U16(font, 4);
        var tables = new Dictionary<string, (int, int)>();
        for (int i = 0; i < count; i++)
        {
            // The 12-byte offset table comes first, then 16-byte records: tag, checksum, offset at
            // +8 and length at +12.
            int offset = 12 + i * 16;
            string tag = Encoding.ASCII.GetString(font, offset, 4);
            tables[tag] = ((int)U32(font, offset + 8), (int)U32(font, offset + 12));
        }
        return tables;
    }

    private static Dictionary<int, int> Cmap(byte[] cmap)
    {
        var result = new Dictionary<int, int>();
        // The table count is at byte 2; each 8-byte encoding record holds the platform, the
        // encoding and a 32-bit subtable offset.
        int count = U16(cmap, 2);
        int? table = null;
        for (int i = 0; i < count; i++)
        {
            int record = 4 + i * 8;
            int platform = U16(cmap, record), encoding = U16(cmap, record + 2);
            // Only Windows Unicode subtables in format 4 count (a font's 3/10 table is usually
            // format 12); the last matching record wins.
            if (platform == 3 && (encoding == 1 || encoding == 10) && U16(cmap, (int)U32(cmap, record + 4)) == 4) table = (int)U32(cmap, record + 4);
        }
        if (table is not int start || U16(cmap, start) != 4) return result;
        // segCountX2 is at byte 6 of the subtable, so halving it gives the number of segments.
        int segCount = U16(cmap, start + 6) / 2;
        // The four arrays follow one another: endCode at +14, then a 2-byte pad, then startCode,
        // idDelta and idRangeOffset.
        int end = start + 14, starts = end + segCount * 2 + 2, deltas = starts + segCount * 2, ranges = deltas + segCount * 2;
        // Only code points 0 to 0x21B (through ș and ț) are looked up; anything higher stays unmapped.
        for (int codePoint = 0; codePoint <= 0x21b; codePoint++)
            for (int i = 0; i < segCount; i++)
            {
                int stop = U16(cmap, end + i * 2);
                // Segments are sorted by end code, so the first segment whose end is at least the
                // code point is the only candidate.
                if (codePoint > stop) continue;
                int startCode = U16(cmap, starts + i * 2);
                if (codePoint < startCode) break;
                short delta = (short)U16(cmap, deltas + i * 2);
                int rangeOffset = U16(cmap, ranges + i * 2);
                int glyph;
                // Addition binds tighter than &, so this is (codePoint + delta) mod 65536: for 'A'
                // (0x41) with delta -29, the glyph is 36.
                if (rangeOffset == 0) glyph = codePoint + delta & 0xffff;
                else
                {
                    // idRangeOffset counts bytes from its own entry, so the glyph index sits past
                    // the rest of that array.
                    int offset = ranges + i * 2 + rangeOffset + (codePoint - startCode) * 2;
                    if (offset + 1 >= cmap.Length) break;
                    int raw = U16(cmap, offset);
                    glyph = raw == 0 ? 0 : raw + delta & 0xffff;
                }
                // Glyph 0 means the character is unmapped, and it is left out of the result.
                if (glyph == 0) break;
                result[codePoint] = glyph;
                break;
            }
        return result;
    }

    /// <summary>
    /// Copies the table's bytes into a new array.
    /// </summary>
    private static byte[] Slice(byte[] font, (int Offset, int Length) table) => font[table.Offset..(table.Offset + table.Length)];
    /// <summary>
    /// TrueType stores integers big-endian.
    /// </summary>
    private static int U16(byte[] data, int offset) => (data[offset] << 8) | data[offset + 1];
    private static uint U32(byte[] data, int offset) => ((uint)data[offset] << 24) | ((uint)data[offset + 1] << 16) | ((uint)data[offset + 2] << 8) | data[offset + 3];
}
