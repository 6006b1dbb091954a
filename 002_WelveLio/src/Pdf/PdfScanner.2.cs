using System.Runtime.CompilerServices;
using System.Text;

namespace WelveLio.Pdf;

/// <summary>
/// A minimal PDF scanner. Returns PdfObject values, tracks raw byte ranges.
/// </summary>
public struct PdfScanner
{
    /// <summary>
    /// The struct is copied by value. Copies share the array but each has its own Index.
    /// </summary>
    private readonly byte[] _data;
    public int Index;

    public PdfScanner(byte[] data, int index)
    {
        _data = data;
        Index = index;
    }

    public void SkipWhitespaceAndComments()
    {
        while (Index < _data.Length)
        {
            var c = _data[Index];
            if (IsWhitespace(c)) { Index++; continue; }
            if (c == (byte)'%')
            {
                Index++;
                // A comment runs to the end of the line. The line break itself is skipped as
                // whitespace on the next pass.
                while (Index < _data.Length && _data[Index] != '\r' && _data[Index] != '\n')
                    Index++;
                continue;
            }
            break;
        }
    }

    public bool HasPrefix(string text)
    {
        var needle = Encoding.ASCII.GetBytes(text);
        if (Index + needle.Length > _data.Length) return false;
        for (int i = 0; i < needle.Length; i++)
            if (_data[Index + i] != needle[i]) return false;
        return true;
    }

    public string ScanKeyword()
    {
        SkipWhitespaceAndComments();
        var start = Index;
        while (Index < _data.Length && !IsDelimiter(_data[Index]) && !IsWhitespace(_data[Index]))
            Index++;
        return Encoding.UTF8.GetString(_data, start, Index - start);
    }

    public string ScanNameLike()
    {
        SkipWhitespaceAndComments();
        var start = Index;
        while (Index < _data.Length && !IsWhitespace(_data[Index]))
        {
            var ch = _data[Index];
            Index++;
            if (ch == 'f' || ch == 'n') break;
        }
        return Encoding.UTF8.GetString(_data, start, Index - start);
    }

    public int? ScanInt()
    {
        SkipWhitespaceAndComments();
        var start = Index;
        var sign = Index < _data.Length && (_data[Index] == '+' || _data[Index] == '-');
        if (sign) Index++;
        var digits = false;
        while (Index < _data.Length && _data[Index] >= '0' && _data[Index] <= '9')
        {
            digits = true;
            Index++;
        }
        // With no digits Index is restored, so a lone sign is left for the caller.
        if (!digits) { Index = start; return null; }
        return int.Parse(Encoding.ASCII.GetString(_data, start, Index - start), System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>Consumes a single stream-keyword trailing newline (LF or CRLF).</summary>
    public void ConsumeStreamNewline()
    {
        // A CR may be followed by an LF. Both are taken, but never more than one line break.
        if (Index < _data.Length && _data[Index] == '\r')
        {
            Index++;
            if (Index < _data.Length && _data[Index] == '\n')
                Index++;
        }
        else if (Index < _data.Length && _data[Index] == '\n')
        {
            Index++;
        }
    }

    public PdfObject ScanObject()
    {
        SkipWhitespaceAndComments();
        // An unterminated dictionary or array ends up here rather than looping forever.
        if (Index >= _data.Length) throw new PdfSignException("Unexpected end of PDF.");
        // Dictionaries and arrays recurse through here, so deep nesting throws a PdfSignException
        // instead of overflowing the stack.
        if (!RuntimeHelpers.TryEnsureSufficientExecutionStack())
            throw new PdfSignException("PDF objects are nested too deeply.");

        // This must come before the '<' test, or a dictionary would be read as a hex string.
        if (HasPrefix("<<")) return ScanDict();
        if (_data[Index] == '[') return ScanArray();
        if (_data[Index] == '/') return new PdfName(ScanName());
        if (_data[Index] == '(') return new PdfString(ScanLiteralString());
        if (_data[Index] == '<') return new PdfHex(ScanHexString());
        // Keywords are tested before numbers because they do not start with a digit, sign or dot.
        if (HasPrefix("true")) { Index += 4; return new PdfBool(true); }
        if (HasPrefix("false")) { Index += 5; return new PdfBool(false); }
        if (HasPrefix("null")) { Index += 4; return new PdfNull(); }

        return ScanNumberOrRef();
    }

    private PdfDict ScanDict()
    {
        Index += 2;
        var items = new List<(string, PdfObject, byte[])>();
        while (true)
        {
            SkipWhitespaceAndComments();
            if (HasPrefix(">>")) { Index += 2; break; }
            var key = ScanName();
            SkipWhitespaceAndComments();
            // The value's source bytes run from here, after the whitespace, to the end of the
            // parsed value, so the entry can be written back byte for byte.
            var start = Index;
            var value = ScanObject();
            items.Add((key, value, _data[start..Index]));
        }
        return new PdfDict(items);
    }

    private PdfArray ScanArray()
    {
        Index++;
        var items = new List<PdfObject>();
        while (true)
        {
            SkipWhitespaceAndComments();
            // Bounds are checked here, and an array with no ']' fails in ScanObject at end of
            // data.
            if (Index < _data.Length && _data[Index] == ']') { Index++; break; }
            items.Add(ScanObject());
        }
        return new PdfArray(items);
    }

    private string ScanName()
    {
        if (Index >= _data.Length || _data[Index] != (byte)'/')
            throw new PdfSignException("Expected a PDF name.");

        Index++;
        var sb = new StringBuilder();

        while (Index < _data.Length && !IsWhitespace(_data[Index]) && !IsDelimiter(_data[Index]))
        {
            // "#20" becomes a space. The two hex digits must lie before the last byte, and
            // otherwise '#' is kept literally.
            if (_data[Index] == '#' && Index + 2 < _data.Length
                && byte.TryParse(Encoding.ASCII.GetString(_data, Index + 1, 2), System.Globalization.NumberStyles.HexNumber,
                    System.Globalization.CultureInfo.InvariantCulture, out var value))
            {
                sb.Append((char)value);
                Index += 3;
                continue;
            }
            sb.Append((char)_data[Index]);
            Index++;
        }

        return sb.ToString();
    }

    private string ScanLiteralString()
    {
        Index++;
        int depth = 1;
        var bytes = new List<byte>();

        while (Index < _data.Length && depth > 0)
        {
            var current = _data[Index++];
            if (current == '\\' && Index < _data.Length)
            {
                var escaped = _data[Index++];
                // An unknown escape keeps the escaped byte, so "\(" adds '(' without changing
                // depth.
                bytes.Add(escaped switch
                {
                    (byte)'n' => (byte)'\n',
                    (byte)'r' => (byte)'\r',
                    (byte)'t' => (byte)'\t',
                    (byte)'b' => 8,
                    (byte)'f' => 12,
                    _ => escaped
                });
                continue;
            }

            // Unescaped parentheses nest, so "(a(b)c)" ends only at the outer ')'. Inner ones stay
            // in the result.
            if (current == '(') depth++;
            if (current == ')')
            {
                depth--;
                if (depth == 0) break;
            }
            bytes.Add(current);
        }

        return Encoding.UTF8.GetString(bytes.ToArray());
    }

    private byte[] ScanHexString()
    {
        Index++;
        var sb = new StringBuilder();
        while (Index < _data.Length && _data[Index] != '>')
        {
            var c = _data[Index++];
            if (!IsWhitespace(c)) sb.Append((char)c);
        }
        if (Index < _data.Length) Index++;
        // An odd digit count gets an implied trailing zero, so "<ABC>" gives the bytes AB C0.
        if ((sb.Length & 1) == 1) sb.Append('0');
        return Convert.FromHexString(sb.ToString());
    }

    private PdfObject ScanNumberOrRef()
    {
        SkipWhitespaceAndComments();
        var start = Index;
        var numberString = ScanNumberToken();
        if (numberString == null)
            throw new PdfSignException("Expected a PDF number.");

        // Try: [int] int R
        var afterFirstNum = Index;
        SkipWhitespaceAndComments();
        var afterWs = Index;
        if (ScanInt() is int gen)
        {
            SkipWhitespaceAndComments();
            if (Index < _data.Length && _data[Index] == 'R')
            {
                Index++;
                int.TryParse(numberString, System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out var objNum);
                return new PdfRefObj(new PdfRef(objNum, gen));
            }
            // Rewinds to just after the whitespace so that a later non-reference path sees the
            // same position.
            Index = afterWs;
        }

        // Goes back to the end of the first number so that trailing whitespace stays unconsumed
        // and the raw range in ScanDict does not include it.
        Index = afterFirstNum;

        // Not a reference: return number as-is
        if (numberString.Contains('.'))
        {
            if (double.TryParse(numberString, System.Globalization.NumberStyles.Float,
                    System.Globalization.CultureInfo.InvariantCulture, out _))
                return new PdfReal(numberString);
        }
        if (int.TryParse(numberString, System.Globalization.NumberStyles.Integer,
                System.Globalization.CultureInfo.InvariantCulture, out var intVal))
            return new PdfInt(intVal);

        // Reset
        Index = start;
        throw new PdfSignException("Invalid PDF number.");
    }

    private string? ScanNumberToken()
    {
        SkipWhitespaceAndComments();
        var start = Index;
        var sign = Index < _data.Length && (_data[Index] == '+' || _data[Index] == '-');
        if (sign) Index++;
        var digits = false;
        // Dots are accepted anywhere, so "1.2.3" is scanned as one token and rejected later.
        while (Index < _data.Length && ((_data[Index] >= '0' && _data[Index] <= '9') || _data[Index] == '.'))
        {
            digits = true;
            Index++;
        }
        if (!digits) { Index = start; return null; }
        return Encoding.ASCII.GetString(_data, start, Index - start);
    }

    /// <summary>
    /// These are NUL, tab, LF, form feed, CR and space.
    /// </summary>
    private static bool IsWhitespace(byte b) =>
        b is 0 or 9 or 10 or 12 or 13 or 32;

    private static bool IsDelimiter(byte b) =>
        "()<>[]{}/%"u8.Contains(b);
}
