namespace WelveLio.Crypto;

using System;
using System.Linq;

/// <summary>A DER node: tag, body, and its DER encoding.</summary>
public readonly record struct DerNode(byte Tag, byte[] Body, byte[] Raw);

/// <summary>
/// Minimal DER reader: just enough to walk an X.509 certificate (TBSCertificate →
/// serial/issuer/subject).
/// </summary>
public static class DerParser
{
    public static DerNode? Sequence(byte[] data)
    {
        // Only the first element is read; any bytes after it are ignored.
        var memory = data.AsMemory();
        return Next(ref memory);
    }

    public static byte? PeekTag(ReadOnlyMemory<byte> data) => data.Length == 0 ? null : data.Span[0];

    public static DerNode? Next(ref Memory<byte> data)
    {
        if (data.Length == 0)
        {
            return null;
        }

        var tag = data.Span[0];
        // Only single-byte tags are read; high-tag-number forms are not parsed.
        data = data[1..];

        var length = ReadLength(ref data);
        // Null signals truncated or unreadable input, and the cursor is then left partway through
        // the element.
        if (length == null || length < 0 || data.Length < length)
        {
            return null;
        }

        var body = data[..length.Value].ToArray();
        data = data[length.Value..];

        // Raw is rebuilt from the minimal length form, so it can differ from the input bytes where
        // the source used a non-minimal length.
        var raw = new[] { tag }.Concat(Der.Length(length.Value)).Concat(body).ToArray();
        return new DerNode(tag, body, raw);
    }

    private static int? ReadLength(ref Memory<byte> data)
    {
        if (data.Length == 0)
        {
            return null;
        }

        var first = data.Span[0];
        data = data[1..];
        if ((first & 0x80) == 0)
        {
            return first;
        }

        var byteCount = first & 0x7f;
        // Indefinite length (0x80) and lengths longer than four bytes are rejected.
        if (byteCount is <= 0 or > 4 || data.Length < byteCount)
        {
            return null;
        }

        long length = 0;
        for (var i = 0; i < byteCount; i++)
        {
            length = (length << 8) | data.Span[0];
            data = data[1..];
        }

        // Four bytes can exceed int.MaxValue, so the value is accumulated in a long and checked
        // before narrowing.
        return length is >= 0 and <= int.MaxValue ? (int)length : null;
    }
}
