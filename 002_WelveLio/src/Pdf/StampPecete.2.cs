using System.Globalization;
using System.IO.Compression;
using System.Text;

namespace WelveLio.Pdf;

/// <summary>
/// Pecetea ca imagine pentru stampa PDF: o imagine RGB + SMask
/// (canalul alfa ca mască grayscale).
///
/// PNG-ul e decodat în-proces. Dacă lipsește ori nu se poate decoda,
/// <see cref="Load"/> întoarce <c>null</c>.
/// </summary>
public static class StampPecete
{
    /// <summary>Latura maximă a imaginii embedded, în pixeli.</summary>
    private const int MaxEdge = 192;

    /// <summary>Opacitatea fantomei vectoriale (/ca și /CA în ExtGState).</summary>
    public const double GhostAlpha = 0.32;

    /// <summary>Lățimea rândurilor hex ale imaginii embedded.</summary>
    public const int HexLineWidth = 80;

    /// <summary>Încarcă peceata RGB + alpha (cel mult <see cref="MaxEdge"/> px pe
    /// latura mare).</summary>
    public static Image? Load()
    {
        // No seal picture was found anywhere in the search path, so the caller gets null, the same
        // as for an undecodable file.
        var raw = FindPng();
        if (raw is null)
        {
            return null;
        }
        try
        {
            // Any exception thrown while reading or decoding ends in the catch below, so Load
            // never throws.
            return Raster(File.ReadAllBytes(raw));
        }
        catch
        {
            // Imagine coruptă / ne-decodabilă — întoarcem null.
            return null;
        }
    }

    /// <summary>Hex-encodează octeții cu quebre soft la <see cref="HexLineWidth"/>.</summary>
    public static string Hex(byte[] data) => WrapHex(Convert.ToHexString(data).ToLowerInvariant(), HexLineWidth);

    /// <summary>Șir cu "\n" după fiecare <paramref name="width"/> caractere
    /// (whitespace e valid în ASCIIHex).</summary>
    public static string WrapHex(string hex, int width = HexLineWidth)
    {
        if (hex.Length == 0)
        {
            return "";
        }
        // The capacity covers the hex plus one newline per row. Example: 170 chars at width 80
        // gives rows of 80, 80 and 10, three newlines, and capacity 170 + 2 + 1.
        var sb = new StringBuilder(hex.Length + hex.Length / width + 1);
        for (var i = 0; i < hex.Length; i += width)
        {
            // The last row may be shorter than width, and it still gets its own trailing newline.
            sb.Append(hex, i, Math.Min(width, hex.Length - i));
            sb.Append('\n');
        }
        return sb.ToString();
    }

    /// <summary>Imaginea RGB (DeviceRGB) cu SMask. Stream-ul hex se termină cu '>'
    /// și un singur '\n'; /Length numără octeții exacți.</summary>
    public static string ImageObject(byte[] rgb, int width, int height, int maskRef)
    {
        // The '>' is the ASCIIHex end-of-data marker. The whole string is ASCII, so its UTF-8 byte
        // count equals its length, and that count is what /Length must hold.
        var hex = Hex(rgb) + ">\n";
        // The maskRef object must be a DeviceGray image of the same width and height, such as the
        // one MaskObject builds from the same Image.
        return $"<< /Type /XObject /Subtype /Image /Width {width} /Height {height}\n" +
               $"   /ColorSpace /DeviceRGB /BitsPerComponent 8\n" +
               $"   /SMask {maskRef} 0 R\n" +
               $"   /Filter /ASCIIHexDecode /Length {Encoding.UTF8.GetByteCount(hex)} >>\n" +
               $"stream\n{hex}endstream";
    }

    /// <summary>Canalul alfa grayscale (8-bit).</summary>
    public static string MaskObject(byte[] mask, int width, int height)
    {
        var hex = Hex(mask) + ">\n";
        return $"<< /Type /XObject /Subtype /Image /Width {width} /Height {height}\n" +
               $"   /ColorSpace /DeviceGray /BitsPerComponent 8\n" +
               $"   /Filter /ASCIIHexDecode /Length {Encoding.UTF8.GetByteCount(hex)} >>\n" +
               $"stream\n{hex}endstream";
    }

    /// <summary>Dicționarul ExtGState pentru fantomă (/ca non-stroking, /CA stroking).</summary>
    public static string GhostExtGState() =>
        "<< /Type /ExtGState /ca " + GhostAlpha.ToString(CultureInfo.InvariantCulture) +
        " /CA " + GhostAlpha.ToString(CultureInfo.InvariantCulture) + " >>";

    private static string? FindPng()
    {
        // Căutare urcând din directorul aplicației: în fiecare director și în
        // subdirectoarele Assets, Brand și Resources.
        var names = new[] { "mark-alpha.png", "welvelio-medallion-alpha.png" };
        // The base directory is listed twice, here and at depth 0, and Distinct drops the repeat
        // while keeping first-seen order.
        var candidates = new List<string> { AppContext.BaseDirectory };
        var dir = AppContext.BaseDirectory;
        // The search climbs at most six directory levels. GetParent returns null at the root,
        // which turns dir into "" and ends the loop early.
        for (var depth = 0; depth < 6 && !string.IsNullOrEmpty(dir); depth++)
        {
            candidates.Add(dir);
            candidates.Add(Path.Combine(dir, "Assets"));
            candidates.Add(Path.Combine(dir, "Brand"));
            candidates.Add(Path.Combine(dir, "Resources"));
            dir = Directory.GetParent(dir)?.FullName ?? "";
        }
        // Directories are checked in order from nearest to farthest, and within each directory the
        // names are tried in array order. The first existing file wins.
        foreach (var candidate in candidates.Distinct())
        {
            foreach (var name in names)
            {
                var path = Path.Combine(candidate, name);
                if (File.Exists(path))
                {
                    return path;
                }
            }
        }
        return null;
    }

    private static Image? Raster(byte[] png)
    {
        var px = PngRgba.Decode(png);
        if (px is null)
        {
            return null;
        }
        var (width, height, rgba) = px.Value;
        // The scale is capped at 1, so pictures are only ever shrunk, never enlarged. Example:
        // 400x300 gives scale 0.48 and an output of 192x144.
        var scale = Math.Min(1.0, MaxEdge / (double)Math.Max(width, height));
        // Max(1, ...) keeps a very thin picture from rounding to a zero-pixel edge.
        var ow = Math.Max(1, (int)Math.Round(width * scale));
        var oh = Math.Max(1, (int)Math.Round(height * scale));

        var rgb = new byte[ow * oh * 3];
        var mask = new byte[ow * oh];

        for (var oy = 0; oy < oh; oy++)
        {
            // This is nearest-neighbour sampling. Source row = floor(oy * height / oh), clamped to
            // the last row. With 300 to 144 rows, oy 143 maps to row 297.
            var sy = Math.Min(height - 1, (int)(oy * (height / (double)oh)));
            for (var ox = 0; ox < ow; ox++)
            {
                var sx = Math.Min(width - 1, (int)(ox * (width / (double)ow)));
                var src = (sy * width + sx) * 4;
                var dst = oy * ow + ox;
                rgb[dst * 3] = rgba[src];
                rgb[dst * 3 + 1] = rgba[src + 1];
                rgb[dst * 3 + 2] = rgba[src + 2];
                // Alpha is split into its own plane so it can go out as the SMask.
                mask[dst] = rgba[src + 3];
            }
        }
        return new Image(ow, oh, rgb, mask);
    }

    /// <summary>Imagine decodată: RGB-ul + canalul alfa.</summary>
    public sealed record Image(int Width, int Height, byte[] Rgb, byte[] Mask)
    {
        public int Width { get; init; } = Width;
        public int Height { get; init; } = Height;
        public byte[] Rgb { get; init; } = Rgb;
        public byte[] Mask { get; init; } = Mask;
    }
}

/// <summary>
/// Decodor PNG minimal pentru peceată (RGBA, 8-bit).
/// La orice structură neașteptată întoarce <c>null</c>.
/// </summary>
internal static class PngRgba
{
    private static readonly byte[] Signature = [137, 80, 78, 71, 13, 10, 26, 10];

    /// <summary>Întoarce (width, height, rgba) sau <c>null</c>. Acceptă doar tipul
    /// de culoare 6 (RGBA) cu bit-depth 8.</summary>
    public static (int Width, int Height, byte[] Rgba)? Decode(byte[] data)
    {
        // 33 bytes is the 8-byte signature plus a full IHDR chunk, which has length, type, 13 data
        // bytes and a CRC.
        if (data.Length < 33 || !data.AsSpan(0, 8).SequenceEqual(Signature))
        {
            return null;
        }

        var pos = 8;
        var width = 0;
        var height = 0;
        byte bitDepth = 0;
        byte colorType = 0;

        using var idat = new MemoryStream();
        // Each chunk is a 4-byte big-endian length, a 4-byte type, the data and a 4-byte CRC. The
        // CRC is skipped and never checked.
        while (pos + 12 <= data.Length)
        {
            var length = ReadInt(data, pos);
            var type = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
            pos += 8;
            // A chunk whose data and CRC would run past the end of the buffer rejects the whole
            // file.
            if (pos + length + 4 > data.Length)
            {
                return null;
            }
            var body = data.AsSpan(pos, length);
            // Chunk types not listed, such as palette or text chunks, are skipped.
            switch (type)
            {
                case "IHDR":
                    if (length < 13)
                    {
                        return null;
                    }
                    width = ReadInt(data, pos);
                    height = ReadInt(data, pos + 4);
                    bitDepth = data[pos + 8];
                    colorType = data[pos + 9];
                    break;
                case "IDAT":
                    // IDAT bodies are joined in file order, because together they form a single
                    // zlib stream.
                    idat.Write(body);
                    break;
                case "IEND":
                    // Setting pos to the end means that, after the CRC skip below, the loop exits
                    // and any trailing bytes are ignored.
                    pos = data.Length;
                    break;
            }
            pos += length + 4; // CRC
        }

        // Only 8-bit RGBA is accepted, so each pixel is exactly 4 bytes. A dimension read with its
        // top bit set comes out negative and is rejected here.
        if (width <= 0 || height <= 0 || bitDepth != 8 || colorType != 6)
        {
            return null;
        }

        var raw = InflateZlib(idat.ToArray());
        return raw is null ? null : Unfilter(raw, width, height);
    }

    private static (int, int, byte[])? Unfilter(byte[] raw, int width, int height)
    {
        const int bpp = 4;
        var stride = width * bpp;
        var needed = height * (1 + stride);
        // Each row is one filter-type byte followed by width * 4 bytes. Example: 2x2 needs 2 * (1
        // + 8) = 18 bytes.
        if (raw.Length < needed)
        {
            return null;
        }

        var output = new byte[width * height * bpp];
        // For the first row the "previous" row is all zeros, as the PNG filters require.
        var previous = new byte[stride];
        var cur = new byte[stride];
        var offset = 0;

        for (var row = 0; row < height; row++)
        {
            var filter = raw[offset++];
            Buffer.BlockCopy(raw, offset, cur, 0, stride);
            offset += stride;
            for (var i = 0; i < stride; i++)
            {
                // Left and upper-left count as zero for the first pixel's bytes, since bpp is 4.
                var left = i >= bpp ? cur[i - bpp] : (byte)0;
                var up = previous[i];
                var upLeft = i >= bpp ? previous[i - bpp] : (byte)0;
                // Filter 0 and any unknown filter value leave the bytes unchanged.
                switch (filter)
                {
                    case 1:
                        cur[i] = (byte)(cur[i] + left);
                        break;
                    case 2:
                        cur[i] = (byte)(cur[i] + up);
                        break;
                    case 3:
                        // The sum is formed in int before halving, so it cannot wrap at 255.
                        cur[i] = (byte)(cur[i] + ((left + up) / 2));
                        break;
                    case 4:
                        cur[i] = (byte)(cur[i] + Paeth(left, up, upLeft));
                        break;
                }
            }
            Buffer.BlockCopy(cur, 0, output, row * stride, stride);
            // The unfiltered row becomes the reference row for the next one.
            Buffer.BlockCopy(cur, 0, previous, 0, stride);
        }
        return (width, height, output);
    }

    private static byte Paeth(byte a, byte b, byte c)
    {
        var p = a + b - c;
        var pa = Math.Abs(p - a);
        var pb = Math.Abs(p - b);
        var pc = Math.Abs(p - c);
        // The tie order a, then b, then c is required for the result to match the encoder's
        // prediction.
        return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
    }

    private static byte[]? InflateZlib(byte[] zlib)
    {
        // zlib = 2 octeți antet + deflate + 4 octeți adler32.
        if (zlib.Length < 6)
        {
            return null;
        }
        try
        {
            // DeflateStream reads raw deflate, so the 2-byte zlib header and the 4-byte Adler-32
            // trailer are cut off here.
            using var stream = new MemoryStream(zlib, 2, zlib.Length - 6);
            using var inflate = new DeflateStream(stream, CompressionMode.Decompress);
            using var result = new MemoryStream();
            inflate.CopyTo(result);
            return result.ToArray();
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// PNG integers are big-endian.
    /// </summary>
    private static int ReadInt(byte[] data, int offset) =>
        (data[offset] << 24) | (data[offset + 1] << 16) | (data[offset + 2] << 8) | data[offset + 3];
}
