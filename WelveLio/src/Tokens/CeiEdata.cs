using System.Globalization;
using System.Text;

namespace WelveLio.Tokens;

/// <summary>
/// The holder's files in the card's E.DATA applet. Each file is a run of simple TLVs: a one-byte
/// tag, a one-byte length (81 LL for 128 bytes and more) and UTF-8 text; dates are YYYYMMDD.
/// Tags: 01 surname, 02 given names, 03 sex, 04 date of birth, 05 personal number (CNP),
/// 06 nationality, 07 place of birth, 08 document number, 09 date of issue, 0A date of expiry,
/// 0B issuing authority, 0C address. Unknown tags are skipped; a truncated TLV ends the file.
/// </summary>
public static class CeiEdata
{
    /// <summary>The holder fields one file gave; the rest stay empty.</summary>
    public sealed class Parsed
    {
        public string Surname { get; set; } = "";
        public string GivenNames { get; set; } = "";
        public string Sex { get; set; } = "";
        public DateTime? DateOfBirth { get; set; }
        public string PersonalNumber { get; set; } = "";
        public string Nationality { get; set; } = "";
        public string PlaceOfBirth { get; set; } = "";
        public string DocumentNumber { get; set; } = "";
        public DateTime? DateOfIssue { get; set; }
        public DateTime? DateOfExpiry { get; set; }
        public string Authority { get; set; } = "";
        public string Address { get; set; } = "";
    }

    /// <summary>Parses one E.DATA file and merges it into <paramref name="info"/>.</summary>
    public static void Absorb(byte[] data, ushort fileId, CeiCardInfo info)
    {
        var p = new Parsed();
        var fields = 0;
        for (var i = 0; i + 2 <= data.Length; fields++)
        {
            int tag = data[i], length = data[i + 1], at = i + 2;
            if (length == 0x81 && at < data.Length) length = data[at++];
            if (at + length > data.Length) break;
            var text = Encoding.UTF8.GetString(data, at, length).Trim();
            i = at + length;
            switch (tag)
            {
                case 0x01: p.Surname = text; break;
                case 0x02: p.GivenNames = text; break;
                case 0x03: p.Sex = text; break;
                case 0x04: p.DateOfBirth = Day(text); break;
                case 0x05: p.PersonalNumber = text; break;
                case 0x06: p.Nationality = text; break;
                case 0x07: p.PlaceOfBirth = text; break;
                case 0x08: p.DocumentNumber = text; break;
                case 0x09: p.DateOfIssue = Day(text); break;
                case 0x0A: p.DateOfExpiry = Day(text); break;
                case 0x0B: p.Authority = text; break;
                case 0x0C: p.Address = text; break;
            }
        }
        SignLog.Line($"[cei] EDATA {fileId:X4} {fields} fields");
        info.Merge(p);
    }

    private static DateTime? Day(string text) =>
        DateTime.TryParseExact(text, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var day) ? day : null;
}
