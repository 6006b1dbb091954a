/*
 * Reads a PDF held in memory. It finds the last startxref, then follows the /Prev chain of
 * cross-reference sections, which may be classic tables, xref streams or hybrids, and merges their
 * trailers and object locations so the newest section wins. Objects are read on demand by number,
 * either from a byte offset or from inside a compressed object stream; results are cached and
 * self-reference is rejected. On top of that it walks the page tree, looks up inherited page
 * attributes and offers a static helper for a page's box. The constructor loads the whole chain,
 * so every lookup can run once it returns.
 */
using System.IO.Compression;
using System.Text;

namespace WelveLio.Pdf;

public sealed class PdfReader
{
    public byte[] Data { get; }
    /// <summary>
    /// Merged trailer: Size, Prev and StartXRef come from the newest section, while Root, Info and
    /// the ID fall back to older sections when the newer one lacks them.
    /// </summary>
    public PdfReader.Trailer CurrentTrailer { get; private set; }
    public IReadOnlyList<PdfReader.XRefSection> Sections => _sections;
    /// <summary>
    /// True only for numbers that have an in-use or compressed entry in some section; numbers
    /// listed only as free are not counted.
    /// </summary>
    public bool Defines(int number) => _locations.ContainsKey(number);
    /// <summary>
    /// Never reuses a known number; with trailer Size 10 and highest defined object 12 it returns
    /// 13, and with Size 20 it returns 20.
    /// </summary>
    public int NextObjectNumber
    {
        get
        {
            var maxNumber = _locations.Count == 0 ? 0 : _locations.Keys.Max();
            return Math.Max(CurrentTrailer.Size, maxNumber + 1);
        }
    }
    /// <summary>
    /// Looks only at the newest section; anything at its offset that does not start with the xref
    /// keyword is treated as an xref stream.
    /// </summary>
    public bool UsesXRefStream
    {
        get
        {
            var scanner = new PdfScanner(Data, CurrentTrailer.StartXRef);
            scanner.SkipWhitespaceAndComments();
            return !scanner.HasPrefix("xref");
        }
    }
    /// <summary>
    /// Object number to where it lives; filled newest section first, so an older section never
    /// replaces an entry.
    /// </summary>
    private readonly Dictionary<int, PdfReader.Location> _locations = [];
    /// <summary>
    /// Keyed by object number alone, so the generation in a PdfRef plays no part in lookup.
    /// </summary>
    private readonly Dictionary<int, PdfObject> _cache = [];
    /// <summary>
    /// Numbers whose read is in progress, such as a stream whose indirect /Length or object stream
    /// leads back to the same number.
    /// </summary>
    private readonly HashSet<int> _resolving = [];
    private readonly List<PdfReader.XRefSection> _sections = [];

    public PdfReader(byte[] data)
    {
        Data = data;
        // Placeholder so CurrentTrailer has a value while LoadXRefChain runs; the first parsed
        // section replaces it.
        CurrentTrailer = new PdfReader.Trailer(0, new PdfRef(0, 0), null, null, 0, false, null);
        LoadXRefChain();
        if (CurrentTrailer.Encrypted) throw PdfSignException.Encrypted();
        if (CurrentTrailer.Root.Number == 0) throw new PdfSignException("PDF trailer is missing /Root.");
    }

    /// <summary>
    /// Resolves a reference from the cache or by reading it through the location table; a failed
    /// read is not cached, so a later call tries again.
    /// </summary>
    public PdfObject Object(PdfRef rf)
    {
        if (_cache.TryGetValue(rf.Number, out var cached)) return cached;
        if (!_locations.TryGetValue(rf.Number, out var location)) throw new PdfSignException($"Missing object {rf.Number}.");
        // Add fails when the number is already being read further up the call stack, which stops
        // endless recursion.
        if (!_resolving.Add(rf.Number)) throw new PdfSignException($"Object {rf.Number} refers to itself.");
        try
        {
            var value = location.Kind == PdfReader.LocationKind.Offset
                ? ReadIndirect(location.A)
                : ReadCompressed(location.A, location.B);
            _cache[rf.Number] = value;
            return value;
        }
        finally
        {
            // Runs on failure too, so an exception does not leave the number marked as in
            // progress.
            _resolving.Remove(rf.Number);
        }
    }
    public PdfDict Dict(PdfRef rf) => Object(rf).DictValue ?? throw new PdfSignException($"Object {rf.Number} is not a dictionary.");

    public List<PdfRef> PageRefs()
    {
        var catalog = Dict(CurrentTrailer.Root);
        var pagesRef = catalog.Ref("Pages");
        if (pagesRef is null) throw new PdfSignException("Catalog is missing /Pages.");
        return CollectPages(pagesRef.Value);
    }

    private List<PdfRef> CollectPages(PdfRef rf) => CollectPages(rf, []);

    /// <summary>
    /// Depth-first, keeping /Kids order; ancestors holds only the current path, so a node reached
    /// through two different parents is collected each time.
    /// </summary>
    private List<PdfRef> CollectPages(PdfRef rf, HashSet<int> ancestors)
    {
        var pageNode = Dict(rf);
        // Leaves return before the cycle check, so a page listed twice is not mistaken for a loop.
        if (pageNode.Name("Type") == "Page") return [rf];
        if (!ancestors.Add(rf.Number)) throw new PdfSignException($"Page tree node {rf.Number} contains itself.");
        var pages = new List<PdfRef>();
        foreach (var kid in pageNode.Refs("Kids")) pages.AddRange(CollectPages(kid, ancestors));
        // Removing the node after its children lets sibling branches reach it again without a
        // false loop error.
        ancestors.Remove(rf.Number);
        return pages;
    }

    private void LoadXRefChain()
    {
        int? offset = FindLastStartXRef();
        var seen = new HashSet<int>();
        bool isFirst = true;
        // seen stops a /Prev chain that points back to an offset already parsed.
        while (offset is int off && seen.Add(off))
        {
            (PdfReader.Trailer trailer, Dictionary<int, PdfReader.Location> locations, List<int> freeNumbers, bool isHybrid)
                = ParseXRef(off);
            // Sections are kept newest first, with each entry reduced to its number, compressed
            // flag and first field.
            _sections.Add(new PdfReader.XRefSection(off, trailer, [.. locations.Select(e =>
                (e.Key, e.Value.Kind == PdfReader.LocationKind.Compressed, e.Value.A))], freeNumbers, isHybrid));
            if (isFirst)
            {
                CurrentTrailer = trailer;
                isFirst = false;
            }
            else
            {
                // The newest trailer wins; a missing value is inherited
                // from an older section.
                var newer = CurrentTrailer;
                var older = trailer;
                // Encrypted stays set if any section in the chain declares /Encrypt.
                CurrentTrailer = newer with
                {
                    Root = newer.Root.Number == 0 ? older.Root : newer.Root,
                    Info = newer.Info ?? older.Info,
                    IdRaw = newer.IdRaw ?? older.IdRaw,
                    Encrypted = newer.Encrypted || older.Encrypted
                };
            }
            // TryAdd keeps the newer section's location when an older section lists the same
            // number.
            foreach (var (num, loc) in locations) _locations.TryAdd(num, loc);
            offset = trailer.Prev;
        }
    }
    /// <summary>
    /// Uses the last startxref in the file, so after incremental updates the newest section is read
    /// first.
    /// </summary>
    private int FindLastStartXRef()
    {
        byte[] marker = Encoding.ASCII.GetBytes("startxref");
        int pos = LastIndexOf(Data, marker);
        if (pos < 0) throw new PdfSignException("PDF is missing startxref.");
        var scanner = new PdfScanner(Data, pos + marker.Length);
        scanner.SkipWhitespaceAndComments();
        int? value = scanner.ScanInt();
        if (value is null) throw new PdfSignException("PDF startxref is not a number.");
        return value.Value;
    }
    private (PdfReader.Trailer Trailer, Dictionary<int, PdfReader.Location> Locations, List<int> FreeNumbers, bool IsHybrid) ParseXRef(int offset)
    {
        var scanner = new PdfScanner(Data, offset);
        scanner.SkipWhitespaceAndComments();
        return scanner.HasPrefix("xref")
            ? ParseClassicXRef(ref scanner, offset)
            : ParseXRefStream(offset);
    }
    /// <summary>
    /// Reads subsections of the form first count followed by offset, generation and type triples,
    /// until it meets the trailer keyword or a token that is not a number.
    /// </summary>
    private (PdfReader.Trailer, Dictionary<int, PdfReader.Location>, List<int>, bool) ParseClassicXRef(ref PdfScanner scanner, int startXRef)
    {
        scanner.ScanKeyword();
        var locations = new Dictionary<int, PdfReader.Location>();
        var freeNumbers = new List<int>();
        while (true)
        {
            scanner.SkipWhitespaceAndComments();
            if (scanner.HasPrefix("trailer")) break;
            int? first = scanner.ScanInt();
            if (first is null) break;
            scanner.SkipWhitespaceAndComments();
            int? count = scanner.ScanInt();
            if (count is null) break;
            for (int i = 0; i < count.Value; i++)
            {
                scanner.SkipWhitespaceAndComments();
                int? entryOffset = scanner.ScanInt();
                scanner.SkipWhitespaceAndComments();
                int? generation = scanner.ScanInt();
                // A malformed entry ends only the current subsection; the outer loop then tries to
                // read the next header.
                if (entryOffset is null || generation is null) break;
                scanner.SkipWhitespaceAndComments();
                string entryType = scanner.ScanNameLike();
                if (entryType == "n")
                {
                    // In-use entries keep the generation in B; any other type counts as free,
                    // except object 0, which heads the free list.
                    locations[first.Value + i] = new PdfReader.Location(PdfReader.LocationKind.Offset, entryOffset.Value, generation.Value);
                }
                else if (first.Value + i != 0)
                {
                    freeNumbers.Add(first.Value + i);
                }
            }
        }
        scanner.SkipWhitespaceAndComments();
        if (!scanner.HasPrefix("trailer")) throw new PdfSignException("Classic xref is missing trailer.");
        scanner.ScanKeyword();
        scanner.SkipWhitespaceAndComments();
        var dict = scanner.ScanObject() as PdfDict ?? throw new PdfSignException("Trailer is not a dictionary.");
        // A hybrid file's trailer points at an xref stream holding the section's compressed
        // objects; the table's own entries win.
        if (dict.Int("XRefStm") is int stm) foreach (var (num, loc) in ParseXRefStream(stm).locations) locations.TryAdd(num, loc);
        // The hybrid flag depends only on /XRefStm being present, whatever the table itself held.
        return (TrailerFrom(dict, startXRef), locations, freeNumbers, dict.Value("XRefStm") is not null);
    }
    /// <summary>
    /// Decodes the stream and reads fixed-width binary rows whose byte widths come from the three
    /// /W values.
    /// </summary>
    private (PdfReader.Trailer trailer, Dictionary<int, PdfReader.Location> locations, List<int> freeNumbers, bool isHybrid) ParseXRefStream(int offset)
    {
        var obj = ReadIndirect(offset);
        if (obj is not PdfStream stream) throw new PdfSignException("startxref does not point at an xref stream.");
        byte[] data = DecodeStream(stream.Dict, stream.Data);
        var widths = stream.Dict.Array("W")?.Select(o => o.IntValue ?? 0).ToList()
            ?? throw new PdfSignException("Xref stream is missing /W.");
        if (widths.Count != 3) throw new PdfSignException("Xref stream is missing /W.");
        int size = stream.Dict.Int("Size") ?? 0;
        // /Index holds first and count pairs; without it, one run covers objects 0 to Size-1. A
        // trailing unpaired value is ignored.
        var index = stream.Dict.Array("Index")?.Select(o => o.IntValue ?? 0).ToList()
            ?? [0, size];
        int rowLength = widths.Sum();
        if (rowLength <= 0) throw new PdfSignException("Xref stream /W is empty.");
        var locations = new Dictionary<int, PdfReader.Location>();
        var freeNumbers = new List<int>();
        int cursor = 0;
        for (int s = 0; s + 1 < index.Count; s += 2)
        {
            int first = index[s];
            int count = index[s + 1];
            for (int i = 0; i < count; i++)
            {
                // Stops the current run when the decoded data is shorter than the rows it
                // declares.
                if (cursor + rowLength > data.Length) break;
                ReadOnlySpan<byte> row = data.AsSpan(cursor, rowLength);
                cursor += rowLength;
                var fields = SplitFields(row, widths);
                // A zero first width means every row is type 1, an ordinary offset entry.
                int type = widths[0] == 0 ? 1 : fields[0];
                int number = first + i;
                switch (type)
                {
                    case 1:
                        // Type 1 holds a byte offset and a generation (0 when the third width is
                        // zero); type 2 holds the object stream's number and the object's index
                        // within it; other types are skipped.
                        locations[number] = new PdfReader.Location(PdfReader.LocationKind.Offset, fields[1], widths[2] == 0 ? 0 : fields[2]);
                        break;
                    case 2:
                        locations[number] = new PdfReader.Location(PdfReader.LocationKind.Compressed, fields[1], fields[2]);
                        break;
                    case 0 when number != 0:
                        freeNumbers.Add(number);
                        break;
                }
            }
        }
        return (TrailerFrom(stream.Dict, offset), locations, freeNumbers, false);
    }
    /// <summary>
    /// Each field is big-endian; for widths [1,2,1] the row 01 00 10 00 gives [1, 16, 0], and a
    /// zero width yields 0 without using any bytes.
    /// </summary>
    private static List<int> SplitFields(ReadOnlySpan<byte> row, List<int> widths)
    {
        var fields = new List<int>();
        int cursor = 0;
        foreach (int width in widths)
        {
            if (width == 0) { fields.Add(0); continue; }
            int value = 0;
            for (int i = 0; i < width; i++) value = (value << 8) | row[cursor++];
            fields.Add(value);
        }
        return fields;
    }
    /// <summary>
    /// The ID is taken from the Text bytes of the last ID pair, decoded as UTF-8 and trimmed; if
    /// that is empty it falls back to the serialized /ID value.
    /// </summary>
    private static PdfReader.Trailer TrailerFrom(PdfDict dict, int startXRef) => new()
    {
        Size = dict.Int("Size") ?? 0,
        Root = dict.Ref("Root") ?? new PdfRef(0, 0),
        Info = dict.Ref("Info"),
        Prev = dict.Int("Prev"),
        StartXRef = startXRef,
        Encrypted = dict.Value("Encrypt") is not null,
        IdRaw = dict.Pairs.LastOrDefault(p => p.Key == "ID").Text is { Length: > 0 } idText
            ? Encoding.UTF8.GetString(idText).Trim()
            : dict.Value("ID") is PdfObject idObj ? idObj.Pdf : null
    };
    /// <summary>
    /// Parses the N G obj header at the offset; the generation is read past but not used.
    /// </summary>
    private PdfObject ReadIndirect(int offset)
    {
        var scanner = new PdfScanner(Data, offset);
        scanner.SkipWhitespaceAndComments();
        int? number = scanner.ScanInt();
        if (number is null) throw new PdfSignException($"Invalid object header at {offset}.");
        scanner.SkipWhitespaceAndComments();
        scanner.ScanInt();
        scanner.SkipWhitespaceAndComments();
        if (!scanner.HasPrefix("obj")) throw new PdfSignException($"Expected obj at {offset}.");
        scanner.ScanKeyword();
        scanner.SkipWhitespaceAndComments();
        var value = scanner.ScanObject();
        scanner.SkipWhitespaceAndComments();
        // Only a dictionary followed by the stream keyword becomes a PdfStream; any other value is
        // returned as parsed.
        if (!scanner.HasPrefix("stream")) return value;
        var dict = value as PdfDict ?? throw new PdfSignException("Stream object is missing a dictionary.");
        scanner.ScanKeyword();
        // Skips the end-of-line after the stream keyword, so the data starts at the first content
        // byte.
        scanner.ConsumeStreamNewline();
        // An indirect /Length calls Object, which can recurse back into this reader and is guarded
        // by _resolving.
        int length = StreamLength(dict);
        if (length < 0) throw new PdfSignException("Stream has a negative /Length.");
        int start = scanner.Index;
        if (start < 0 || start > Data.Length) throw new PdfSignException($"Stream at {offset} starts outside the file.");
        // The end is clamped to the file; a stream starting at 100 with /Length 500 in a 400-byte
        // file gets 300 bytes.
        int end = start + Math.Min(Data.Length - start, length);
        return new PdfStream(dict, Data[start..end]);
    }
    private int StreamLength(PdfDict dict)
    {
        var direct = dict.Int("Length");
        if (direct is int length) return length;
        var indirect = dict.Ref("Length");
        if (indirect is PdfRef lengthRef && Object(lengthRef).IntValue is int resolved) return resolved;
        throw new PdfSignException("Stream is missing /Length.");
    }
    /// <summary>
    /// The index is a position in the object stream's header, not an object number. The header
    /// holds N pairs of number and offset, and each offset is relative to /First.
    /// </summary>
    private PdfObject ReadCompressed(int streamNumber, int index)
    {
        // The containing object stream is looked up with generation 0.
        var streamObj = Object(new PdfRef(streamNumber, 0));
        if (streamObj is not PdfStream stream) throw new PdfSignException($"Object stream {streamNumber} is not a stream.");
        byte[] data = DecodeStream(stream.Dict, stream.Data);
        int count = stream.Dict.Int("N") ?? 0;
        int first = stream.Dict.Int("First") ?? 0;
        var header = new PdfScanner(data, 0);
        var headerPairs = new List<(int number, int offset)>();
        for (int i = 0; i < count; i++)
        {
            header.SkipWhitespaceAndComments();
            int? n = header.ScanInt();
            header.SkipWhitespaceAndComments();
            int? o = header.ScanInt();
            if (n is null || o is null) break;
            headerPairs.Add((n.Value, o.Value));
        }
        if (index >= headerPairs.Count) throw new PdfSignException($"Object stream index {index} is out of range.");
        // With /First 20 and a pair offset of 15, the object is parsed from byte 35 of the decoded
        // data.
        var body = new PdfScanner(data, first + headerPairs[index].offset);
        body.SkipWhitespaceAndComments();
        return body.ScanObject();
    }
    /// <summary>
    /// Accepts one filter name or an array of names, applied in order; any filter other than
    /// FlateDecode throws. A predictor, when present, is undone after all filters.
    /// </summary>
    private byte[] DecodeStream(PdfDict dict, byte[] data)
    {
        var filters = new List<string>();
        string? filter = dict.Name("Filter");
        if (filter is not null) filters.Add(filter);
        else if (dict.Array("Filter") is IReadOnlyList<PdfObject> list)
            filters.AddRange(list.Select(o => o.NameValue).OfType<string>());
        byte[] current = data;
        foreach (string item in filters)
        {
            current = item switch
            {
                "FlateDecode" => Inflate(current),
                _ => throw new PdfSignException("Unsupported stream filter /" + item + ".")
            };
        }
        // Only a dictionary-valued /DecodeParms or /DP is read; otherwise no predictor is applied.
        var parms = dict.Value("DecodeParms")?.DictValue ?? dict.Value("DP")?.DictValue;
        if (parms is not null)
        {
            int predictor = parms.Int("Predictor") ?? 1;
            if (predictor > 1)
            {
                int columns = parms.Int("Columns") ?? 1;
                int colors = parms.Int("Colors") ?? 1;
                int bits = parms.Int("BitsPerComponent") ?? 8;
                current = Unpredict(current, predictor, columns, colors, bits);
            }
        }
        return current;
    }
    /// <summary>
    /// DeflateStream expects raw deflate, so a zlib or gzip header is skipped first; the trailing
    /// checksum is not checked. Any failure is rethrown as a PdfSignException.
    /// </summary>
    private static byte[] Inflate(byte[] data)
    {
        try
        {
            using var input = new MemoryStream(data, writable: false);
            // zlib streams carry a two-byte header; raw deflate does not.
            if (LooksLikeZlib(data)) input.Position = 2;
            else if (data.Length > 2 && data[0] == 0x1F && data[1] == 0x8B) input.Position = 10; // gzip
            using var deflate = new DeflateStream(input, CompressionMode.Decompress);
            using var output = new MemoryStream();
            deflate.CopyTo(output);
            return output.ToArray();
        }
        catch (Exception ex)
        {
            throw new PdfSignException("FlateDecode failed. " + ex.Message);
        }
    }
    /// <summary>
    /// Checks the zlib header: compression method 8, window value at most 7, no preset dictionary,
    /// and the two bytes as a number divisible by 31. For 78 9C, 0x789C is 30876, which is 31 times
    /// 996.
    /// </summary>
    private static bool LooksLikeZlib(byte[] data)
    {
        if (data.Length < 2) return false;
        int cmf = data[0], flg = data[1];
        if ((cmf & 0x0F) != 8) return false;
        if ((cmf >> 4) > 7) return false;
        if ((flg & 0x20) != 0) return false;
        return ((cmf << 8) | flg) % 31 == 0;
    }
    /// <summary>
    /// Row size is in bytes, and depths below 8 bits count as one byte per component; Columns 5,
    /// Colors 3, 8 bits gives 15. Predictor 2 is TIFF, 10 to 15 are PNG, and other values return
    /// the data unchanged.
    /// </summary>
    private static byte[] Unpredict(byte[] data, int predictor, int columns, int colors, int bitsPerComponent)
    {
        int rowSize = Math.Max(1, columns * colors * Math.Max(1, bitsPerComponent / 8));
        if (predictor == 2) return UnpredictTiff(data, rowSize);
        if (predictor >= 10 && predictor <= 15) return UnpredictPng(data, rowSize);
        return data;
    }
    /// <summary>
    /// Each byte adds the decoded byte before it in the same row; rows are independent, and the
    /// last row may be shorter.
    /// </summary>
    private static byte[] UnpredictTiff(byte[] data, int rowSize)
    {
        var output = new List<byte>();
        for (int offset = 0; offset < data.Length; offset += rowSize)
        {
            byte[] row = data[offset..Math.Min(data.Length, offset + rowSize)].ToArray();
            for (int i = 1; i < row.Length; i++) row[i] = (byte)(row[i] + row[i - 1]);
            output.AddRange(row);
        }
        return [.. output];
    }
    /// <summary>
    /// Each row starts with a filter-type byte. The row above starts as zeros, a short last row is
    /// padded with zeros to full size, and filter types 0 or above 4 leave the row as is. The left
    /// neighbour is one byte back.
    /// </summary>
    private static byte[] UnpredictPng(byte[] data, int rowSize)
    {
        var output = new List<byte>();
        byte[] previous = new byte[rowSize];
        int offset = 0;
        while (offset < data.Length)
        {
            byte filterType = data[offset++];
            int available = Math.Min(data.Length, offset + rowSize);
            byte[] row = new byte[rowSize];
            Array.Copy(data, offset, row, 0, available - offset);
            offset = available;
            switch (filterType)
            {
                case 1:
                    // Byte addition wraps modulo 256, as PNG filtering expects.
                    for (int i = 0; i < rowSize; i++) row[i] += i > 0 ? row[i - 1] : (byte)0;
                    break;
                case 2:
                    // Up filter: a stored 03 under a decoded 05 becomes 08.
                    for (int i = 0; i < rowSize; i++) row[i] += previous[i];
                    break;
                case 3:
                    for (int i = 0; i < rowSize; i++)
                    {
                        int left = i > 0 ? row[i - 1] : 0;
                        // Average filter: adds the floor of the mean of left and above.
                        row[i] = (byte)(row[i] + (byte)((left + previous[i]) / 2));
                    }
                    break;
                case 4:
                    for (int i = 0; i < rowSize; i++)
                    {
                        byte left = i > 0 ? row[i - 1] : (byte)0;
                        byte above = previous[i];
                        byte upperLeft = i > 0 ? previous[i - 1] : (byte)0;
                        row[i] = (byte)(row[i] + Paeth(left, above, upperLeft));
                    }
                    break;
            }
            output.AddRange(row);
            previous = row;
        }
        return [.. output];
    }
    /// <summary>
    /// Picks the neighbour nearest to a+b-c, with ties going to a, then b. For a=10, b=20, c=5, p
    /// is 25, the distances are 15, 5 and 20, so b is returned.
    /// </summary>
    private static byte Paeth(byte a, byte b, byte c)
    {
        int p = a + b - c;
        int pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
        if (pa <= pb && pa <= pc) return a;
        return pb <= pc ? b : c;
    }
    /// <summary>
    /// Scans backwards and returns the start of the last match, or -1 when the needle is longer
    /// than the haystack or absent.
    /// </summary>
    public static int LastIndexOf(byte[] haystack, byte[] needle)
    {
        for (int i = haystack.Length - needle.Length; i >= 0; i--)
        {
            bool match = true;
            for (int j = 0; j < needle.Length; j++) if (haystack[i + j] != needle[j]) { match = false; break; }
            if (match) return i;
        }
        return -1;
    }
    // Reads a page's array attribute, walking up /Parent when the page inherits it from
    // the page tree; the depth cap stops a /Parent loop.
    public IReadOnlyList<PdfObject>? Inherited(PdfDict page, string key)
    {
        for (int depth = 0; depth < 64 && page.Array(key) is null; depth++)
        {
            // A node with no /Parent before the key is found gives null.
            if (page.Ref("Parent") is not { } parent) return null;
            page = Dict(parent);
        }
        return page.Array(key);
    }
    // Returns the crop box (or else the media box) of the page at 0-based index, its own
    // or inherited from the page tree, falling back to US Letter when there is neither.
    public static (int X, int Y, int Width, int Height)? PageBox(byte[] data, int pageIndex)
    {
        try
        {
            // Parses the whole file on every call; any exception, from parsing or lookup, gives
            // null.
            var reader = new PdfReader(data);
            var pages = reader.PageRefs();
            if (pageIndex < 0 || pageIndex >= pages.Count) return null;
            var dict = reader.Dict(pages[pageIndex]);
            var box = reader.Inherited(dict, "CropBox") ?? reader.Inherited(dict, "MediaBox");
            // 612 by 792 points is US Letter.
            if (box is null || box.Count < 4) return (0, 0, 612, 792);
            // Integers and invariant-culture reals are read, and any other entry counts as 0.
            double Num(PdfObject o) => o is PdfInt i ? i.Value : o is PdfReal r && double.TryParse(r.Value, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : 0;
            double x0 = Num(box[0]), y0 = Num(box[1]), x1 = Num(box[2]), y1 = Num(box[3]);
            // Width and height are absolute, so reversed corners still work; values are cut toward
            // zero, so [0 0 595.5 842] gives (0, 0, 595, 842).
            return ((int)x0, (int)y0, (int)Math.Abs(x1 - x0), (int)Math.Abs(y1 - y0));
        }
        catch
        {
            return null;
        }
    }

    private enum LocationKind { Offset, Compressed }
    /// <summary>
    /// For Offset, A is the byte offset and B the generation; for Compressed, A is the object
    /// stream number and B the index within it.
    /// </summary>
    private readonly record struct Location(PdfReader.LocationKind Kind, int A, int B);
    public readonly record struct Trailer(int Size, PdfRef Root, PdfRef? Info, int? Prev, int StartXRef, bool Encrypted, string? IdRaw);

    /// <summary>
    /// One parsed cross-reference section, listed newest first, with its own unmerged trailer, its
    /// entries, the numbers it frees and whether it was a hybrid.
    /// </summary>
    public sealed record XRefSection(
        int StartXRef,
        PdfReader.Trailer Trailer,
        IReadOnlyList<(int Number, bool Compressed, int A)> Entries,
        IReadOnlyList<int> Freed,
        bool Hybrid
    );
}
