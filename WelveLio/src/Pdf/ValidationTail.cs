/*
 * Decides whether everything after signedEnd in a PDF is appended revisions that only add
 * validation data. Check parses the whole file and the signed prefix separately, requires the
 * appended xref sections to chain back to the prefix's newest section, and requires the catalog to
 * keep its object number and change only in its free keys. It then classifies every appended
 * object. Objects that are not structure streams, Info or timestamps pass only if Reachable gave
 * them a role under DSS and Fits accepts their shape. Any exception counts as a failure.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
namespace WelveLio.Pdf;

// Prüft, ob hinter dem signierten Bereich nur rein additive Validierungsdaten
// (DSS, VRI, Dokumentzeitstempel) in weiteren Revisionen angehängt wurden.
public static class ValidationTail
{
    static readonly HashSet<string> DssKeys = new() { "Type", "VRI", "Certs", "OCSPs", "CRLs" };
    static readonly HashSet<string> VriEntryKeys = new() { "Type", "Cert", "OCSP", "CRL", "TU", "TS" };
    static readonly HashSet<string> CatalogFreeKeys = new() { "DSS", "Extensions", "Version" };

    enum Role { Dss, Vri, VriEntry, List, Data }

    // true, wenn alles hinter signedEnd nur angehängte Validierungsdaten sind.
    public static bool IsValidationDataOnly(byte[] data, long signedEnd)
    {
        // signedEnd equal to the length means nothing was appended. The range check also keeps the
        // int cast exact.
        if (signedEnd <= 0 || signedEnd >= data.Length) return false;
        try { return Check(data, (int)signedEnd); } catch { return false; }
    }

    static bool Check(byte[] data, int signedEnd)
    {
        var newer = new PdfReader(data);
        // Sections run newest first here, so the leading ones whose startxref is at or past
        // signedEnd are the appended ones. All sections matching means the signed part has none.
        var appendedSections = newer.Sections.TakeWhile(s => s.StartXRef >= signedEnd).ToList();
        if (appendedSections.Count == 0 || appendedSections.Count == newer.Sections.Count) return false;
        // Sections that free objects, hybrid xref files and encryption are rejected outright.
        if (appendedSections.Any(s => s.Freed.Count > 0 || s.Hybrid || s.Trailer.Encrypted)) return false;
        // The oldest appended section must link back into the signed range.
        var prev = appendedSections[^1].Trailer.Prev;
        if (prev is not int prevStart || prevStart >= signedEnd) return false;
        var signed = new PdfReader(data[..signedEnd]);
        // The signed prefix's newest section must be exactly the one /Prev names, so no revision
        // sits between them.
        if (signed.Sections.Count == 0 || signed.Sections[0].StartXRef != prevStart) return false;
        var before = signed.CurrentTrailer;
        var priorRoot = before.Root;
        var root = newer.CurrentTrailer.Root;
        if (root.Number != priorRoot.Number) return false;
        var old = signed.Dict(priorRoot);
        if (newer.Object(root) is not PdfDict newCatalog || !SameExceptValidation(old, newCatalog)) return false;
        // Roles come first from the newest revision; TryAdd below keeps these over roles found in
        // older appended revisions.
        var roles = Reachable(newer, newCatalog);
        var allowed = new HashSet<int>();
        if (newer.CurrentTrailer.Info is { } info) allowed.Add(info.Number);
        // Each older appended revision is cut at its %%EOF and walked too, so objects that a later
        // revision no longer references still get a role.
        foreach (var section in appendedSections.Skip(1))
        {
            var rev = Revision(data, section.StartXRef);
            if (rev <= 0) return false;
            var rdr = new PdfReader(data[..rev]);
            if (rdr.CurrentTrailer.Root.Number != root.Number) return false;
            if (rdr.CurrentTrailer.Info is { } i) allowed.Add(i.Number);
            foreach (var kv in Reachable(rdr, rdr.Dict(rdr.CurrentTrailer.Root)))
                roles.TryAdd(kv.Key, kv.Value);
        }
        Dictionary<int, Role> prevRoles;
        // A signed revision whose DSS cannot be walked simply contributes no prior roles.
        try { prevRoles = Reachable(signed, old); }
        catch { prevRoles = new Dictionary<int, Role>(); }
        var prevInfo = signed.CurrentTrailer.Info?.Number;
        var appendedEntries = new Dictionary<int, (bool Compressed, int OffsetOrStream)>();
        foreach (var s in appendedSections)
            foreach (var (num, compressed, offsetOrStream) in s.Entries) appendedEntries.TryAdd(num, (compressed, offsetOrStream));
        foreach (var (number, (compressed, offsetOrStream)) in appendedEntries)
        {
            if (compressed)
            {
                // A compressed object must sit in an object stream that is itself appended and
                // uncompressed.
                if (!appendedEntries.TryGetValue(offsetOrStream, out var objectStream) || objectStream.Compressed) return false;
            }
            else if (offsetOrStream < signedEnd) return false;
            // The catalog was already compared key by key.
            if (number == root.Number) continue;
            var obj = newer.Object(new PdfRef(number, 0));
            // An object that already existed in the signed revision may be redefined only if it
            // was the previous Info, part of the previous DSS tree, or an xref or object stream.
            if (signed.Defines(number) && number != prevInfo
                && !prevRoles.ContainsKey(number) && !IsStructure(SafeObject(signed, number))) return false;
            if (allowed.Contains(number))
            {
                // Info objects only need to be dictionaries; their contents are not checked.
                if (obj is not PdfDict) return false;
                continue;
            }
            if (IsStructure(obj)) continue;
            if (obj is PdfDict && obj.DictValue?.Name("Type") == "DocTimeStamp") continue;
            if (!roles.TryGetValue(number, out var role) || !Fits(role, obj)) return false;
        }
        return true;
    }

    static int Revision(byte[] data, int startXRef)
    {
        // Returns the index just past the first %%EOF at or after startXRef. For example,
        // startXRef 1000 with the marker 20 bytes in gives 1025; no marker gives -1.
        var marker = "%%EOF"u8;
        var at = data.AsSpan(startXRef).IndexOf(marker);
        return at >= 0 ? startXRef + at + marker.Length : -1;
    }

    static PdfObject? SafeObject(PdfReader reader, int number)
    {
        try { return reader.Object(new PdfRef(number, 0)); } catch { return null; }
    }

    static bool IsStructure(PdfObject? value) =>
        value is PdfStream s && (s.Dict.Name("Type") is "XRef" or "ObjStm");

    /// <summary>
    /// VRI values may be references or inline dicts under any key. List arrays may hold only
    /// references.
    /// </summary>
    static bool Fits(Role role, PdfObject value) => role switch
    {
        Role.Dss => value is PdfDict d && d.Pairs.All(p => DssKeys.Contains(p.Key)),
        Role.Vri => value is PdfDict d && d.Pairs.All(p => p.Value is PdfRefObj or PdfDict),
        Role.VriEntry => value is PdfDict d && d.Pairs.All(p => VriEntryKeys.Contains(p.Key)),
        Role.List => value is PdfArray a && a.Items.All(i => i is PdfRefObj),
        Role.Data => value is PdfStream,
        _ => false
    };

    static Dictionary<int, Role> Reachable(PdfReader reader, PdfDict catalog)
    {
        var roles = new Dictionary<int, Role>();
        // Records a role only for an indirect reference, then resolves it. Inline values pass
        // through without a role.
        PdfObject? Object(PdfObject? value, Role role)
        {
            if (value is PdfRefObj r)
            {
                roles.TryAdd(r.Ref.Number, role);
                return reader.Object(r.Ref);
            }
            return value;
        }
        void List(PdfObject? value)
        {
            if (value is PdfRefObj r)
            {
                var resolved = reader.Object(r.Ref);
                // A referenced array is a List. Any other referenced target is Data, which Fits
                // then requires to be a stream.
                roles.TryAdd(r.Ref.Number, resolved is PdfArray ? Role.List : Role.Data);
                value = resolved;
            }
            // Only referenced items get the Data role; inline items are ignored.
            if (value is PdfArray a)
                foreach (var item in a.Items)
                    if (item is PdfRefObj entry)
                        roles.TryAdd(entry.Ref.Number, Role.Data);
        }
        // A missing DSS, or one that is not a dictionary, ends the walk with the roles gathered so
        // far.
        if (Object(catalog.Value("DSS"), Role.Dss)?.DictValue is not PdfDict dss) return roles;
        List(dss.Value("Certs"));
        List(dss.Value("OCSPs"));
        List(dss.Value("CRLs"));
        if (Object(dss.Value("VRI"), Role.Vri)?.DictValue is not PdfDict vri) return roles;
        foreach (var kv in vri.Pairs)
            if (Object(kv.Value, Role.VriEntry)?.DictValue is PdfDict entry)
            {
                List(entry.Value("Cert"));
                List(entry.Value("OCSP"));
                List(entry.Value("CRL"));
                List(entry.Value("TS"));
            }
        return roles;
    }

    static bool SameExceptValidation(PdfDict before, PdfDict now)
    {
        // Free keys are dropped. For duplicate keys the last value wins, and each value is reduced
        // to its canonical string.
        Dictionary<string, string> Keys(PdfDict d) => d.Pairs
            .Where(p => !CatalogFreeKeys.Contains(p.Key))
            .GroupBy(p => p.Key)
            .ToDictionary(g => g.Key, g => Canon(g.Last().Value));
        var a = Keys(before);
        var b = Keys(now);
        // Equal counts plus a match for every key in the old catalog means no key was added,
        // removed or changed.
        return a.Count == b.Count && a.All(kv => b.TryGetValue(kv.Key, out var v) && v == kv.Value);
    }

    static string Canon(PdfObject value)
    {
        var sb = new StringBuilder();
        Write(value, sb);
        return sb.ToString();
    }

    static void Write(PdfObject value, StringBuilder sb)
    {
        switch (value)
        {
            case PdfDict d:
                sb.Append("<<");
                // Keys are deduplicated and sorted ordinally, so key order does not affect
                // equality.
                foreach (var p in d.Pairs
                             .GroupBy(p => p.Key)
                             .Select(g => g.Last())
                             .OrderBy(p => p.Key, StringComparer.Ordinal))
                {
                    sb.Append('/').Append(PdfName.Encode(p.Key)).Append(' ');
                    Write(p.Value, sb);
                    sb.Append(' ');
                }
                sb.Append(">>");
                break;
            case PdfArray a:
                sb.Append('[');
                foreach (var item in a.Items)
                {
                    Write(item, sb);
                    sb.Append(' ');
                }
                sb.Append(']');
                break;
            // Literal strings are written as the hex of their UTF-8 bytes, in the same bracket
            // form as hex strings.
            case PdfString s: sb.Append('<').Append(Convert.ToHexString(Encoding.UTF8.GetBytes(s.Value))).Append('>'); break;
            case PdfHex h: sb.Append('<').Append(Convert.ToHexString(h.Value)).Append('>'); break;
            // Reals are normalized through double round-trip formatting, so "0.50" and ".5" both
            // become "0.5". Unparsable reals fall through to the default case.
            case PdfReal r when double.TryParse(r.Value, NumberStyles.Float, CultureInfo.InvariantCulture, out var real):
                sb.Append(real.ToString("R", CultureInfo.InvariantCulture));
                break;
            // Streams collapse to a fixed placeholder, so stream contents never affect the
            // comparison.
            case PdfStream: sb.Append("stream?"); break;
            default: sb.Append(value.Pdf); break;
        }
    }
}
