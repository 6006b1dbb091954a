using System.Globalization;
using System.Text;

namespace WelveLio.Pdf;

/// <summary>An indirect reference; Pdf gives the "n g R" token.</summary>
public readonly record struct PdfRef(int Number, int Generation)
{
    public string Pdf => $"{Number} {Generation} R";
}

/// <summary>
/// A parsed or newly built PDF value. Pdf gives its PDF syntax; the typed accessors give null
/// when the value is of another kind (a reference is not followed).
/// </summary>
public abstract record PdfObject
{
    public abstract string Pdf { get; }
    public PdfDict? DictValue => this as PdfDict;
    public int? IntValue => (this as PdfInt)?.Value;
    public string? NameValue => (this as PdfName)?.Value;
    public PdfRef? RefValue => (this as PdfRefObj)?.Ref;
}

/// <summary>Value is the name without its "/" and with #xx escapes decoded.</summary>
public sealed record PdfName(string Value) : PdfObject
{
    public override string Pdf => "/" + Encode(Value);

    /// <summary>
    /// The name's characters without the leading "/": bytes outside '!'..'~', delimiters and '#'
    /// become #xx. Chars up to 255 are one byte each, as the scanner reads them; other text goes
    /// as UTF-8.
    /// </summary>
    public static string Encode(string name)
    {
        var sb = new StringBuilder();
        foreach (byte b in name.All(c => c <= 0xFF) ? Encoding.Latin1.GetBytes(name) : Encoding.UTF8.GetBytes(name))
        {
            if (b is > 0x20 and < 0x7F && !"()<>[]{}/%#"u8.Contains(b)) sb.Append((char)b);
            else sb.Append('#').Append(b.ToString("X2", CultureInfo.InvariantCulture));
        }
        return sb.ToString();
    }

    /// <summary>
    /// The inside of a literal string: '\', '(' and ')' are escaped, CR and LF become \r and \n,
    /// and chars 128-255 become octal escapes of their Latin-1 (WinAnsi/PDFDoc) byte, so the
    /// result is plain ASCII. For example "è(1)" gives "\350\(1\)".
    /// </summary>
    public static string EscapeLiteral(string s)
    {
        var sb = new StringBuilder();
        foreach (char c in s)
        {
            sb.Append(c switch
            {
                '\\' or '(' or ')' => "\\" + c,
                '\r' => "\\r",
                '\n' => "\\n",
                >= '\u0080' and <= '\u00FF' => "\\" + Convert.ToString(c, 8),
                _ => c.ToString()
            });
        }
        return sb.ToString();
    }

    /// <summary>
    /// A complete text-string token: "(...)" when every char has the same code in PDFDocEncoding
    /// (ASCII and Latin-1 from 0xA1, bar 0xAD), otherwise UTF-16BE hex with a byte order mark.
    /// </summary>
    public static string TextString(string s) =>
        s.All(c => c < 0x80 || c is >= '\u00A1' and <= '\u00FF' and not '\u00AD')
            ? "(" + EscapeLiteral(s) + ")"
            : "<FEFF" + Convert.ToHexString(Encoding.BigEndianUnicode.GetBytes(s)) + ">";
}

/// <summary>A literal string: UTF-16BE after a byte order mark, otherwise one char per byte.</summary>
public sealed record PdfString(string Value) : PdfObject
{
    public override string Pdf => PdfName.TextString(Value);
}

public sealed record PdfHex(byte[] Value) : PdfObject
{
    public override string Pdf => "<" + Convert.ToHexString(Value) + ">";
}

public sealed record PdfBool(bool Value) : PdfObject
{
    public override string Pdf => Value ? "true" : "false";
}

public sealed record PdfNull : PdfObject
{
    public override string Pdf => "null";
}

public sealed record PdfInt(int Value) : PdfObject
{
    public override string Pdf => Value.ToString(CultureInfo.InvariantCulture);
}

/// <summary>Value is the number's text as written, such as "12.500".</summary>
public sealed record PdfReal(string Value) : PdfObject
{
    public override string Pdf => Value;
}

public sealed record PdfRefObj(PdfRef Ref) : PdfObject
{
    public override string Pdf => Ref.Pdf;
}

public sealed record PdfArray(IReadOnlyList<PdfObject> Items) : PdfObject
{
    public override string Pdf => "[" + string.Join(" ", Items.Select(i => i.Pdf)) + "]";
}

/// <summary>Data is the stream's bytes as stored, before any filter is undone. Pdf reads them as
/// UTF-8, so it suits text streams only.</summary>
public sealed record PdfStream(PdfDict Dict, byte[] Data) : PdfObject
{
    public override string Pdf => Dict.Pdf + "\nstream\n" + Encoding.UTF8.GetString(Data) + "\nendstream";
}

/// <summary>
/// Entries in file order. Keys may repeat and lookups take the last one. Text holds the value's
/// source bytes when it was read from a file (empty for built entries), and Pdf writes those bytes
/// back, so rewriting a dictionary keeps values it did not touch. Bytes from 128 up are written
/// as octal escapes, which keeps a literal string's bytes exact whatever its encoding once the
/// text is written out as UTF-8.
/// </summary>
public sealed record PdfDict(IReadOnlyList<(string Key, PdfObject Value, byte[] Text)> Pairs) : PdfObject
{
    public override string Pdf => "<<" + string.Concat(Pairs.Select(p => " /" + PdfName.Encode(p.Key) + " "
        + (p.Text is { Length: > 0 } ? string.Concat(p.Text.Select(b => b < 0x80 ? ((char)b).ToString() : "\\" + Convert.ToString(b, 8))) : p.Value.Pdf))) + " >>";

    public PdfObject? Value(string key) => Pairs.LastOrDefault(p => p.Key == key).Value;
    public string? Name(string key) => Value(key)?.NameValue;
    public string? String(string key) => (Value(key) as PdfString)?.Value;
    public int? Int(string key) => Value(key)?.IntValue;
    public PdfRef? Ref(string key) => Value(key)?.RefValue;
    public IReadOnlyList<PdfObject>? Array(string key) => (Value(key) as PdfArray)?.Items;

    /// <summary>The references in a direct array; other entries are skipped.</summary>
    public IEnumerable<PdfRef> Refs(string key) => Array(key)?.Select(i => i.RefValue).OfType<PdfRef>() ?? [];

    /// <summary>A copy with key set to value, replacing every earlier entry of that key.</summary>
    public PdfDict Setting(string key, PdfObject value) => new([.. Pairs.Where(p => p.Key != key), (key, value, [])]);
}
