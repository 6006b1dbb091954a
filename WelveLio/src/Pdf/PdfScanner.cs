/*
 * Reads PDF object syntax from a byte array, starting at a caller-given offset, and leaves the
 * mutable Index just past whatever it read so the caller can keep scanning from there. ScanObject
 * is the main entry point: it skips whitespace and comments, looks at the next bytes to pick a
 * reader, and recurses through ScanDict and ScanArray for nested values. Token helpers such as
 * ScanKeyword, ScanInt and ConsumeStreamNewline let callers step over object headers and stream
 * keywords by hand. Because this is a struct, a copy keeps its own Index, so the caller must keep
 * the instance it scanned with to see the new position.
 */
using System.Globalization;
using System.Text;

namespace WelveLio.Pdf;

public struct PdfScanner(byte[] data, int index)
{
    private readonly byte[] _data = data;
    public int Index = index;

    /// <summary>
    /// A comment runs from '%' up to, but not including, the end-of-line byte; the next pass of the
    /// loop skips that byte as whitespace.
    /// </summary>
    public void SkipWhitespaceAndComments()
    {
        while (Index < _data.Length)
        {
            byte b = _data[Index];
            if (IsWhitespace(b))
            {
                Index++;
            }
            else if (b == (byte)'%')
            {
                Index++;
                while (Index < _data.Length && _data[Index] is not (byte)'\n' and not (byte)'\r')
                {
                    Index++;
                }
            }
            else
            {
                break;
            }
        }
    }

    /// <summary>
    /// Compares the ASCII bytes of text at Index without moving Index, and returns false if the
    /// text would run past the end of the data.
    /// </summary>
    public bool HasPrefix(string text)
    {
        var bytes = Encoding.ASCII.GetBytes(text);
        if (Index + bytes.Length > _data.Length)
        {
            return false;
        }
        for (int j = 0; j < bytes.Length; j++)
        {
            if (_data[Index + j] != bytes[j])
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Reads until the next whitespace or delimiter byte; at a delimiter it returns an empty string
    /// and leaves Index unchanged.
    /// </summary>
    public string ScanKeyword()
    {
        SkipWhitespaceAndComments();
        int start = Index;
        while (Index < _data.Length && !IsDelimiter(_data[Index]) && !IsWhitespace(_data[Index]))
        {
            Index++;
        }
        return Encoding.UTF8.GetString(_data, start, Index - start);
    }

    /// <summary>
    /// Stops at whitespace, or right after consuming an 'f' or 'n' byte, which is included in the
    /// result.
    /// </summary>
    public string ScanNameLike()
    {
        SkipWhitespaceAndComments();
        int start = Index;
        while (Index < _data.Length && !IsWhitespace(_data[Index]))
        {
            byte b = _data[Index];
            Index++;
            if (b is (byte)'f' or (byte)'n')
            {
                break;
            }
        }
        return Encoding.UTF8.GetString(_data, start, Index - start);
    }

    /// <summary>
    /// On failure, Index is restored to the token start, so a lone sign such as "-" is not
    /// consumed.
    /// </summary>
    public int? ScanInt()
    {
        SkipWhitespaceAndComments();
        int start = Index;
        if (Index < _data.Length && _data[Index] is (byte)'+' or (byte)'-')
        {
            Index++;
        }
        bool any = false;
        while (Index < _data.Length && _data[Index] >= (byte)'0' && _data[Index] <= (byte)'9')
        {
            any = true;
            Index++;
        }
        if (!any)
        {
            Index = start;
            return null;
        }
        return int.Parse(Encoding.ASCII.GetString(_data, start, Index - start), CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Consumes exactly one end of line (CRLF, CR or LF) if one is present, and nothing else.
    /// </summary>
    public void ConsumeStreamNewline()
    {
        if (Index < _data.Length && _data[Index] == (byte)'\r')
        {
            Index++;
            if (Index < _data.Length && _data[Index] == (byte)'\n')
            {
                Index++;
            }
        }
        else if (Index < _data.Length && _data[Index] == (byte)'\n')
        {
            Index++;
        }
    }

    public PdfObject ScanObject()
    {
        SkipWhitespaceAndComments();
        if (Index >= _data.Length)
        {
            throw new PdfSignException("Unexpected end of PDF.");
        }
        // This check must come before the single '<' test, or a dictionary would be read as a hex
        // string.
        if (HasPrefix("<<"))
        {
            return ScanDict();
        }
        if (_data[Index] == (byte)'[')
        {
            return ScanArray();
        }
        if (_data[Index] == (byte)'/')
        {
            return new PdfName(ScanName());
        }
        if (_data[Index] == (byte)'(')
        {
            return new PdfString(ScanLiteralString());
        }
        if (_data[Index] == (byte)'<')
        {
            return new PdfHex(ScanHexString());
        }
        // The keywords are matched by prefix only, so "trueX" yields true and leaves Index at 'X'.
        if (HasPrefix("true"))
        {
            Index += 4;
            return new PdfBool(true);
        }
        if (HasPrefix("false"))
        {
            Index += 5;
            return new PdfBool(false);
        }
        if (HasPrefix("null"))
        {
            Index += 4;
            return new PdfNull();
        }
        return ScanNumberOrRef();
    }

    private PdfDict ScanDict()
    {
        Index += 2;
        // Each entry keeps the raw bytes of its value, from its first non-whitespace byte to where
        // scanning stopped, alongside the parsed object.
        var entries = new List<(string, PdfObject, byte[])>();
        while (true)
        {
            SkipWhitespaceAndComments();
            if (HasPrefix(">>"))
            {
                Index += 2;
                break;
            }
            string key = ScanName();
            SkipWhitespaceAndComments();
            int start = Index;
            var value = ScanObject();
            entries.Add((key, value, _data[start..Index]));
        }
        return new PdfDict(entries);
    }

    private PdfArray ScanArray()
    {
        Index++;
        var list = new List<PdfObject>();
        while (true)
        {
            SkipWhitespaceAndComments();
            if (Index < _data.Length && _data[Index] == (byte)']')
            {
                Index++;
                break;
            }
            list.Add(ScanObject());
        }
        return new PdfArray(list);
    }

    /// <summary>
    /// A '#' followed by two hex digits stands for that byte, so "/A#20B" gives "A B"; a '#'
    /// without two valid digits is kept as a plain character.
    /// </summary>
    private string ScanName()
    {
        if (Index >= _data.Length || _data[Index] != (byte)'/')
        {
            throw new PdfSignException("Expected a PDF name.");
        }
        Index++;
        var sb = new StringBuilder();
        while (Index < _data.Length && !IsWhitespace(_data[Index]) && !IsDelimiter(_data[Index]))
        {
            if (_data[Index] == (byte)'#' && Index + 2 < _data.Length
                && byte.TryParse(Encoding.ASCII.GetString(_data, Index + 1, 2), NumberStyles.HexNumber, CultureInfo.InvariantCulture, out byte b))
            {
                sb.Append((char)b);
                Index += 3;
            }
            else
            {
                sb.Append((char)_data[Index]);
                Index++;
            }
        }
        return sb.ToString();
    }

    private string ScanLiteralString()
    {
        Index++;
        // Unescaped parentheses must balance: each '(' raises depth and is kept, and only the ')'
        // that brings depth back to zero ends the string. For example, "(a(b)c)" gives "a(b)c".
        int depth = 1;
        var stringBytes = new List<byte>();
        while (Index < _data.Length && depth > 0)
        {
            byte b = _data[Index++];
            if (b == (byte)'\\' && Index < _data.Length)
            {
                byte e = _data[Index++];
                // A backslash before an end of line continues the string; one to three octal digits
                // give the byte of that value.
                if (e is (byte)'\r' or (byte)'\n') { if (e == (byte)'\r' && Index < _data.Length && _data[Index] == (byte)'\n') Index++; continue; }
                // Up to three octal digits are read, so "\101" gives 65, the letter 'A'.
                if (e is >= (byte)'0' and <= (byte)'7') { int v = e - '0'; for (int k = 0; k < 2 && Index < _data.Length && _data[Index] is >= (byte)'0' and <= (byte)'7'; k++) v = v * 8 + _data[Index++] - '0'; stringBytes.Add((byte)v); continue; }
                // Other escapes than n, r, t, b and f keep the escaped byte, so \( and \\ add a
                // literal '(' or '\'.
                stringBytes.Add(e switch { (byte)'n' => (byte)'\n', (byte)'r' => (byte)'\r', (byte)'t' => (byte)'\t', (byte)'b' => 8, (byte)'f' => 12, var x => x });
                continue;
            }
            if (b == (byte)'(')
            {
                depth++;
            }
            if (b == (byte)')')
            {
                depth--;
                if (depth == 0)
                {
                    break;
                }
            }
            stringBytes.Add(b);
        }
        // A byte order mark makes it UTF-16BE text; other bytes map one to one (PDFDocEncoding is
        // Latin-1 for the letters), so binary strings keep their bytes.
        if (stringBytes is [0xFE, 0xFF, ..]) return Encoding.BigEndianUnicode.GetString(stringBytes.ToArray(), 2, stringBytes.Count - 2);
        return Encoding.Latin1.GetString(stringBytes.ToArray());
    }

    /// <summary>
    /// Whitespace inside the brackets is dropped, and an odd digit count is padded with a trailing
    /// '0', so "&lt;ABC&gt;" gives the bytes AB C0. Convert.FromHexString throws a FormatException
    /// on any non-hex character.
    /// </summary>
    private byte[] ScanHexString()
    {
        Index++;
        var sb = new StringBuilder();
        while (Index < _data.Length && _data[Index] != (byte)'>')
        {
            byte b = _data[Index++];
            if (!IsWhitespace(b))
            {
                sb.Append((char)b);
            }
        }
        if (Index < _data.Length)
        {
            Index++;
        }
        if (sb.Length % 2 == 1)
        {
            sb.Append('0');
        }
        return Convert.FromHexString(sb.ToString());
    }

    /// <summary>
    /// Looks ahead for the "num gen R" form of an indirect reference. With "12 0 R" it returns the
    /// reference (12, 0). With "12 0 obj" the 'o' is not 'R', so Index goes back to just after "12"
    /// and a PdfInt of 12 is returned.
    /// </summary>
    private PdfObject ScanNumberOrRef()
    {
        SkipWhitespaceAndComments();
        int start = Index;
        var numberText = ScanNumberToken() ?? throw new PdfSignException("Expected a PDF number.");
        int afterNumber = Index;
        SkipWhitespaceAndComments();
        int save = Index;
        if (ScanInt() is int gen)
        {
            SkipWhitespaceAndComments();
            if (Index < _data.Length && _data[Index] == (byte)'R')
            {
                Index++;
                int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int n);
                return new PdfRefObj(new PdfRef(n, gen));
            }
            Index = save;
        }
        Index = afterNumber;
        // A token with a dot becomes a PdfReal that keeps its original text instead of a parsed
        // double.
        if (numberText.Contains('.') && double.TryParse(numberText, NumberStyles.Float, CultureInfo.InvariantCulture, out _))
        {
            return new PdfReal(numberText);
        }
        if (int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v))
        {
            return new PdfInt(v);
        }
        // Index is moved back to the token start before throwing, so the failing number is not
        // consumed.
        Index = start;
        throw new PdfSignException("Invalid PDF number.");
    }

    /// <summary>
    /// Accepts an optional sign followed by any run of digits and dots; the result is checked
    /// later, in ScanNumberOrRef.
    /// </summary>
    private string? ScanNumberToken()
    {
        SkipWhitespaceAndComments();
        int start = Index;
        if (Index < _data.Length && _data[Index] is (byte)'+' or (byte)'-')
        {
            Index++;
        }
        bool any = false;
        while (Index < _data.Length && ((_data[Index] >= (byte)'0' && _data[Index] <= (byte)'9') || _data[Index] == (byte)'.'))
        {
            any = true;
            Index++;
        }
        if (!any)
        {
            Index = start;
            return null;
        }
        return Encoding.ASCII.GetString(_data, start, Index - start);
    }

    private static bool IsWhitespace(byte b)
    {
        // These are the PDF whitespace bytes: NUL, tab, line feed, form feed, carriage return and
        // space.
        return b is 0 or 9 or 10 or 12 or 13 or 32;
    }

    private static bool IsDelimiter(byte b)
    {
        // '%' counts as a delimiter, so a comment ends a keyword or a name.
        return "()<>[]{}/%"u8.Contains(b);
    }
}
