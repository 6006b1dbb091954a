/*
 * Finds a brand PNG near the application directory, decodes it, shrinks it and builds the PDF
 * objects that paint it as a faint mark behind the signature stamp. Load runs FindPng and then
 * Raster, which calls PngRgba.Decode to read the chunks, inflate the joined IDAT data and undo the
 * row filters. Raster then downsamples and splits each pixel into an RGB plane and an alpha plane.
 * The mask object's number must be known before ImageObject is built, since it becomes the /SMask
 * reference. A missing file or any failure while reading or decoding makes Load return null
 * instead of throwing.
 */
using System.IO.Compression;

namespace WelveLio.Pdf;

/// <summary>WelveLio Pecesi markası — imza damgasının arkasında saydam basılan iz.
///
/// <para>Görsel <c>mark-alpha.png</c> ya da <c>welvelio-medallion-alpha.png</c> dosyasından okunur. En uzun kenarı
/// 192 pikseli aşmayacak biçimde küçültülür. PDF'e ham 8-bit RGB ve ayrı bir alfa maskesi olarak gömülür.</para></summary>
public static class StampPecete
{
    /// <summary>İzin saydamlığı: %32.</summary>
    public const double GhostAlpha = 0.32;

    /// <summary>
    /// Hex characters per output line, so each line carries 40 source bytes.
    /// </summary>
    public const int HexLineWidth = 80;

    /// <summary>Küçültülmüş görselin en uzun kenarı.</summary>
    private const int MaxEdge = 192;

    /// <summary>Pecesi PNG’sini ham RGB + alfa maskesi olarak çöz; bulunamaz ya da çözülemezse <c>null</c> (resimsiz çalış).</summary>
    public static Image? Load()
    {
        var path = FindPng();
        if (path == null) return null;
        try
        {
            // Every exception from reading or decoding is caught below, so a damaged file behaves
            // like a missing one.
            return Raster(File.ReadAllBytes(path));
        }
        catch
        {
            return null;
        }
    }

    /// <summary>Baytları küçük harfli hex dizgisine çevirip PDF’e uygun satırlara sarar.</summary>
    public static string Hex(byte[] data)
    {
        var hex = Convert.ToHexString(data).ToLowerInvariant();
        return WrapHex(hex);
    }

    /// <summary>
    /// Every line, including the last, ends with a newline. For example, 200 hex characters at
    /// width 80 give lines of 80, 80 and 40. Empty input gives an empty string.
    /// </summary>
    public static string WrapHex(string hex, int width = HexLineWidth)
    {
        if (hex.Length == 0) return "";
        // The capacity is the hex length plus one newline per line, with one spare character, so
        // the builder does not grow.
        var sb = new System.Text.StringBuilder(hex.Length + hex.Length / width + 1);
        for (var offset = 0; offset < hex.Length; offset += width)
        {
            var count = Math.Min(width, hex.Length - offset);
            sb.Append(hex, offset, count);
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Görsel nesnesi. /Length, ASCIIHex yükünün UTF-8 bayt sayısıdır.</summary>
    public static string ImageObject(byte[] rgb, int width, int height, int maskRef)
    {
        // The trailing '>' is the ASCIIHexDecode end-of-data marker. Hex digits and newlines are
        // ASCII, so the UTF-8 byte count equals the character count.
        var payload = Hex(rgb) + ">\n";
        var length = System.Text.Encoding.UTF8.GetByteCount(payload);
        return
            $"<< /Type /XObject /Subtype /Image /Width {width} /Height {height}\n" +
            $"   /ColorSpace /DeviceRGB /BitsPerComponent 8\n" +
            $"   /SMask {maskRef} 0 R\n" +
            $"   /Filter /ASCIIHexDecode /Length {length} >>\nstream\n{payload}endstream";
    }

    /// <summary>
    /// Single-channel gray image holding one alpha byte per pixel. It is the target of
    /// ImageObject's /SMask and has no mask of its own.
    /// </summary>
    public static string MaskObject(byte[] mask, int width, int height)
    {
        var payload = Hex(mask) + ">\n";
        var length = System.Text.Encoding.UTF8.GetByteCount(payload);
        return
            $"<< /Type /XObject /Subtype /Image /Width {width} /Height {height}\n" +
            $"   /ColorSpace /DeviceGray /BitsPerComponent 8\n" +
            $"   /Filter /ASCIIHexDecode /Length {length} >>\nstream\n{payload}endstream";
    }

    public static string GhostExtGState()
    {
        // Invariant culture keeps the decimal point, because a Turkish culture would write 0,32,
        // which PDF cannot parse. /ca sets fill opacity and /CA sets stroke opacity.
        var a = GhostAlpha.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return $"<< /Type /ExtGState /ca {a} /CA {a} >>";
    }

    /// <summary>
    /// Directories are searched in insertion order, and within each directory mark-alpha.png is
    /// tried first, so the nearest match wins.
    /// </summary>
    static string? FindPng()
    {
        var names = new[] { "mark-alpha.png", "welvelio-medallion-alpha.png" };
        var dirs = new List<string> { AppContext.BaseDirectory };
        var up = AppContext.BaseDirectory;
        // Climbs at most six levels. At the root, GetParent returns null, so up becomes empty and
        // the loop stops early.
        for (var i = 0; i < 6 && !string.IsNullOrEmpty(up); i++)
        {
            dirs.Add(up);
            dirs.Add(Path.Combine(up, "Assets"));
            dirs.Add(Path.Combine(up, "Brand"));
            dirs.Add(Path.Combine(up, "Resources"));
            var parent = Directory.GetParent(up)?.FullName ?? "";
            up = parent;
        }
        // The base directory is added twice, once before the loop and once on its first pass.
        // Distinct drops the repeat.
        foreach (var d in dirs.Distinct())
            foreach (var name in names)
            {
                var p = Path.Combine(d, name);
                if (File.Exists(p)) return p;
            }
        return null;
    }

    static Image? Raster(byte[] png)
    {
        var decoded = PngRgba.Decode(png);
        if (decoded is not { } value) return null;
        var (srcW, srcH, pixels) = value;

        // The image is only ever shrunk, never enlarged. A 512×256 source gives a scale of 192/512
        // = 0.375, so the result is 192×96. A 100×50 source keeps a scale of 1.
        var scale = Math.Min(1.0, (double)MaxEdge / Math.Max(srcW, srcH));
        // Max(1, …) keeps a very thin image at least one pixel wide or tall.
        var width = Math.Max(1, (int)Math.Round(srcW * scale));
        var height = Math.Max(1, (int)Math.Round(srcH * scale));

        // En yakın komşu örneklemesi.
        var rgb = new byte[width * height * 3];
        var alpha = new byte[width * height];
        for (var row = 0; row < height; row++)
        {
            // Maps each target row to the source row at or below row × srcH/height. Min guards
            // against the index running past the last row.
            var sourceRow = Math.Min(srcH - 1, (int)(row * (srcH / (double)height)));
            for (var column = 0; column < width; column++)
            {
                var sourceColumn = Math.Min(srcW - 1, (int)(column * (srcW / (double)width)));
                // Source pixels are 4 bytes each (RGBA, row-major), while target planes use 3
                // bytes for RGB and 1 byte for alpha.
                var source = (sourceRow * srcW + sourceColumn) * 4;
                var target = row * width + column;
                rgb[target * 3] = pixels[source];
                rgb[target * 3 + 1] = pixels[source + 1];
                rgb[target * 3 + 2] = pixels[source + 2];
                alpha[target] = pixels[source + 3];
            }
        }
        return new Image(width, height, rgb, alpha);
    }

    /// <summary>
    /// Rgb holds Width×Height×3 bytes and Mask holds Width×Height bytes, both top row first.
    /// </summary>
    public sealed record Image(int Width, int Height, byte[] Rgb, byte[] Mask);
}

/// <summary>8-bit Truecolor+Alfa (renk türü 6) PNG’ler için sınırlı çözücü.
///
/// <para>Desteklenenler: IHDR (renk türü 6, 8 bit), birleştirilmiş IDAT akışı, bütünlük denetimsiz zlib sarmalayıcısı
/// ve satır filtreleri 0..4. Başka biçimlerde <c>null</c> döner.</para></summary>
static class PngRgba
{
    static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    public static (int Width, int Height, byte[] Rgba)? Decode(byte[] data)
    {
        // 33 bytes is the smallest size that can hold the 8-byte signature plus a complete IHDR
        // chunk (4 length, 4 type, 13 data, 4 CRC).
        if (data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return null;
        var offset = 8;
        var width = 0; var height = 0;
        byte bitDepth = 0, colorType = 0;
        using var idat = new MemoryStream();
        // Each chunk needs at least 12 bytes: length, type and a trailing 4-byte CRC.
        while (offset + 12 <= data.Length)
        {
            var length = ReadInt(data, offset);
            var type = System.Text.Encoding.ASCII.GetString(data, offset + 4, 4);
            offset += 8;
            // Refuses a chunk whose stated length would run past the end of the data.
            if (offset + length + 4 > data.Length) return null;
            var chunk = data.AsSpan(offset, length);
            if (type == "IHDR")
            {
                if (length < 13) return null;
                width = ReadInt(data, offset);
                height = ReadInt(data, offset + 4);
                bitDepth = data[offset + 8];
                colorType = data[offset + 9];
                // Interlaced (Adam7) data is not stored row by row, so it is refused.
                if (data[offset + 12] != 0) return null;
            }
            else if (type == "IDAT") idat.Write(chunk);
            else if (type == "IEND") break;
            // Skips the chunk data and its CRC. Chunks other than IHDR, IDAT and IEND are passed
            // over unread.
            offset += length + 4;
        }
        // The header is validated only after the loop, so a file without IHDR fails here with
        // width 0.
        if (width <= 0 || height <= 0 || bitDepth != 8 || colorType != 6) return null;
        var raw = InflateZlib(idat.ToArray());
        if (raw == null) return null;
        return Unfilter(raw, width, height);
    }

    /// <summary>PNG satır filtrelerini (yok/alt/üst/ortalama/paeth) geri alır ve düz RGBA döndürür.</summary>
    static (int Width, int Height, byte[] Rgba)? Unfilter(byte[] raw, int width, int height)
    {
        const int bytesPerPixel = 4;
        var rowBytes = width * bytesPerPixel;
        // Each row is prefixed by one filter-type byte.
        var expected = height * (1 + rowBytes);
        if (raw.Length < expected) return null;

        var rgba = new byte[width * height * bytesPerPixel];
        // The previous row starts zero-filled, so the first row sees up = 0.
        var previous = new byte[rowBytes];
        var current = new byte[rowBytes];
        var at = 0;
        for (var y = 0; y < height; y++)
        {
            var filter = raw[at++];
            Buffer.BlockCopy(raw, at, current, 0, rowBytes);
            at += rowBytes;
            for (var x = 0; x < rowBytes; x++)
            {
                var left = x >= bytesPerPixel ? current[x - bytesPerPixel] : (byte)0;
                var up = previous[x];
                var upLeft = x >= bytesPerPixel ? previous[x - bytesPerPixel] : (byte)0;
                // Byte casts wrap modulo 256. For example, filter 1 with a stored 10 and left =
                // 250 gives 260, which becomes 4.
                current[x] = filter switch
                {
                    1 => (byte)(current[x] + left),
                    2 => (byte)(current[x] + up),
                    3 => (byte)(current[x] + (left + up) / 2),
                    4 => (byte)(current[x] + Paeth(left, up, upLeft)),
                    _ => current[x],
                };
            }
            Buffer.BlockCopy(current, 0, rgba, y * rowBytes, rowBytes);
            Buffer.BlockCopy(current, 0, previous, 0, rowBytes);
        }
        return (width, height, rgba);
    }

    static byte Paeth(byte a, byte b, byte c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // Ties prefer a, then b, then c.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    static byte[]? InflateZlib(byte[] zlib)
    {
        if (zlib.Length < 6) return null;
        try
        {
            // Skips the 2-byte zlib header and the 4-byte trailing checksum, passing only the raw
            // deflate data.
            using var source = new MemoryStream(zlib, 2, zlib.Length - 6);
            using var inflater = new DeflateStream(source, CompressionMode.Decompress);
            using var output = new MemoryStream();
            inflater.CopyTo(output);
            return output.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Big-endian 32-bit read, the byte order PNG uses for lengths and dimensions.
    /// </summary>
    static int ReadInt(byte[] data, int offset) =>
        (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
}
