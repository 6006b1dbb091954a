using WelveLio.Crypto;

namespace WelveLio.Tokens;

/// <summary>
/// Everything a CEI number encodes, put in one place.
///
/// The data lives in two places on the same chip and they disagree: the certificate says who the
/// card was issued to, while all the person-shaped fields (document number, address, nationality,
/// place of birth) are only in the NFC MRZ group. Either one alone is an incomplete holder. This is
/// the merge of both, so the UI can say where the information came from and the signing pipeline
/// can hand data.cc the right document number.
/// </summary>
public sealed class CeiCardInfo
{
    public string GivenNames { get; set; } = "";
    public string Surname { get; set; } = "";
    public string DocumentNumber { get; set; } = "";
    public string Nationality { get; set; } = "";
    public string Sex { get; set; } = "";
    public string PersonalNumber { get; set; } = "";
    public DateTime? DateOfBirth { get; set; }
    public string PlaceOfBirth { get; set; } = "";
    public string Address { get; set; } = "";
    public string Authority { get; set; } = "";
    public DateTime? DateOfIssue { get; set; }
    public DateTime? DateOfExpiry { get; set; }
    public string Issuer { get; set; } = "";

    /// <summary>The portrait from DG2, already a JPEG. Empty until data.cc has run: DG2 is read
    /// with EF.ADFM, so reading it before decryption returns SCARD_E_NOT_TRANSACTED.</summary>
    public byte[] PortraitJpeg { get; set; } = [];
    /// <summary>
    /// A buffer of 32 bytes or fewer counts as no portrait.
    /// </summary>
    public bool HasPortrait => PortraitJpeg.Length > 32;

    public bool ReadMrz { get; set; }
    public bool ReadCertificate { get; set; }

    public string DisplayName =>
        string.Join(" ", new[] { GivenNames, Surname }.Where(s => !string.IsNullOrEmpty(s)));

    /// <summary>True while there is nothing to show and someone still has the card on the reader.</summary>
    public bool IsEmpty => string.IsNullOrEmpty(DisplayName) && string.IsNullOrEmpty(DocumentNumber)
                           && string.IsNullOrEmpty(PersonalNumber);

    /// <summary>
    /// Folds the MRZ group in. A field that is already there is never overwritten: the certificate
    /// is the authoritative copy of the name, as data.cc records in TOKEN_DATA at signing time.
    /// </summary>
    public void Merge(CeiEdata.Parsed parsed)
    {
        // Each field fills only when still empty, so whichever source is merged first wins that
        // field.
        if (string.IsNullOrEmpty(GivenNames)) GivenNames = parsed.GivenNames;
        if (string.IsNullOrEmpty(Surname)) Surname = parsed.Surname;
        if (string.IsNullOrEmpty(Sex)) Sex = parsed.Sex;
        if (DateOfBirth == null) DateOfBirth = parsed.DateOfBirth;
        if (string.IsNullOrEmpty(PersonalNumber)) PersonalNumber = parsed.PersonalNumber;
        if (string.IsNullOrEmpty(Nationality)) Nationality = parsed.Nationality;
        if (string.IsNullOrEmpty(DocumentNumber)) DocumentNumber = parsed.DocumentNumber;
        if (DateOfExpiry == null) DateOfExpiry = parsed.DateOfExpiry;
        if (string.IsNullOrEmpty(PlaceOfBirth)) PlaceOfBirth = parsed.PlaceOfBirth;
        if (string.IsNullOrEmpty(Address)) Address = parsed.Address;
        if (string.IsNullOrEmpty(Authority)) Authority = parsed.Authority;
        if (DateOfIssue == null) DateOfIssue = parsed.DateOfIssue;

        // A read counts as MRZ only if it produced a personal number or a surname.
        if (!string.IsNullOrEmpty(parsed.PersonalNumber) || !string.IsNullOrEmpty(parsed.Surname))
            ReadMrz = true;
    }

    /// <summary>
    /// Folds the certificate in. A field that is already there is kept; when no name is known yet,
    /// it is split out of the certificate's common name.
    /// </summary>
    public void MergeCertificate(X509Identity identity)
    {
        if (string.IsNullOrEmpty(GivenNames)) GivenNames = identity.GivenName;
        if (string.IsNullOrEmpty(Surname)) Surname = identity.Surname;
        // Applies only when neither given names nor surname came from the certificate's own
        // fields.
        if (string.IsNullOrEmpty(DisplayName))
        {
            var flipped = CeiHolder.DisplayName(identity.CommonName);
            // The last word is taken as the surname: "Anna Maria Rossi" gives surname "Rossi",
            // given names "Anna Maria".
            var parts = flipped.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length > 1)
            {
                Surname = parts[^1];
                GivenNames = string.Join(" ", parts[..^1]);
            }
            else if (string.IsNullOrEmpty(GivenNames)) GivenNames = flipped;
        }
        if (string.IsNullOrEmpty(Issuer)) Issuer = identity.IssuerCommonName;

        // Set even when every field was already filled, because it records that the certificate
        // was read.
        ReadCertificate = true;
    }
}
