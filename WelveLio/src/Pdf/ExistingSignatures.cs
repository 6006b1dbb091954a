using System.Text;

namespace WelveLio.Pdf;

public static class ExistingSignatures
{
    public static List<EmbeddedSignature> Scan(string path)
    {
        // Any read or parse failure yields an empty list.
        try { return Scan(File.ReadAllBytes(path)); }
        catch { return new(); }
    }

    public static List<EmbeddedSignature> Scan(byte[] data)
    {
        // Latin-1 maps each byte to one char, so string offsets equal file offsets.
        var text = Encoding.Latin1.GetString(data);
        var result = new List<EmbeddedSignature>();
        int search = 0;
        int number = 0;
        while (true)
        {
            int offset = text.IndexOf("/Type /Sig", search, StringComparison.Ordinal);
            if (offset < 0) break;
            // Longer type names that start the same (/SigRef, /SigFieldLock) are not signatures.
            if (offset + 10 < text.Length && char.IsLetterOrDigit(text[offset + 10])) { search = offset + 10; continue; }
            // The name is searched up to the end of the object, since /Contents may come before it;
            // without an endobj, only the 800 characters after the match.
            int end = text.IndexOf("endobj", offset, StringComparison.Ordinal) is var e and >= 0 ? e : Math.Min(text.Length, offset + 800);
            var chunk = text[offset..end];
            var name = Capture(chunk, "/Name") ?? Capture(chunk, "/Reason") ?? $"Signature {number + 1}";
            // Ids count from 0, fallback names from 1.
            result.Add(new EmbeddedSignature($"sig-{number}", name.Replace("(", "").Replace(")", ""), SignatureStatus.Unknown, 0));
            number++;
            search = offset + 10;
        }
        return result;
    }

    private static string? Capture(string text, string key)
    {
        int index = text.IndexOf(key, StringComparison.Ordinal);
        if (index < 0) return null;
        var segment = text[index..];
        // A name outside Latin-1 is written as a UTF-16 hex string, <FEFF…>.
        if (segment[key.Length..].TrimStart().StartsWith("<FEFF", StringComparison.OrdinalIgnoreCase) && segment.IndexOf('>') is var gt and > 0)
            try { return Encoding.BigEndianUnicode.GetString(Convert.FromHexString(segment[(segment.IndexOf('<') + 5)..gt])); } catch (FormatException) { }
        int open = segment.IndexOf('(');
        int close = open >= 0 ? segment.IndexOf(')', open) : -1;
        // An empty literal returns "", which stops the fallback chain.
        return open < 0 || close <= open ? null : segment[(open + 1)..close];
    }
}
