namespace WelveLio.Crypto;

/// <summary>
/// The minimum an X.509v3 certificate has to expose for signing: the three raw
/// fragments required to assemble a SignedData digest.
/// </summary>
public sealed class X509Certificate
{
    /// <summary>
    /// Holds the caller's array as passed.
    /// </summary>
    public required byte[] Der { get; init; }
    public required byte[] SerialTlv { get; init; }
    public required byte[] IssuerDer { get; init; }
    public required byte[] SubjectDer { get; init; }

    /// <summary>Returns <c>null</c> when <paramref name="der"/> is not a well-formed
    /// Certificate.</summary>
    public static X509Certificate? Parse(byte[] der)
    {
        var certificate = DerParser.Sequence(der);
        if (certificate is null) return null;

        // Only the TBSCertificate is examined; the outer signature fields are not read.
        var body = DerParser.Sequence(certificate.Value.Body);
        if (body is null) return null;

        var t = body.Value.Body.AsMemory();
        // version [0] EXPLICIT is optional - v1 certificates omit it.
        if (DerParser.PeekTag(t) == 0xA0) DerParser.Next(ref t);

        // The fields must appear in this order with these tags; anything after subject is not
        // read.
        var serial = DerParser.Next(ref t);
        if (serial is not { Tag: 0x02 }) return null;
        var signature = DerParser.Next(ref t);
        if (signature is not { Tag: 0x30 }) return null;
        var issuer = DerParser.Next(ref t);
        if (issuer is not { Tag: 0x30 }) return null;
        var validity = DerParser.Next(ref t);
        if (validity is not { Tag: 0x30 }) return null;
        var subject = DerParser.Next(ref t);
        if (subject is not { Tag: 0x30 }) return null;

        return new X509Certificate
        {
            Der = der,
            SerialTlv = serial.Value.Raw,
            IssuerDer = issuer.Value.Raw,
            SubjectDer = subject.Value.Raw,
        };
    }
}

/// <summary>Best-effort X.509 metadata pulled from a certificate's subject, issuer,
/// and validity fields.</summary>
public sealed class X509Identity
{
    /// <summary>Parses <paramref name="der"/> as a Certificate and extracts the
    /// components WelveLio already consumes. Returns <c>null</c> on anything that
    /// is not a well-formed certificate.</summary>
    public static X509Identity? Parse(byte[] der)
    {
        var certificate = X509Certificate.Parse(der);
        if (certificate is null) return null;

        var s = X509Name.Parse(certificate.SubjectDer);
        var i = X509Name.Parse(certificate.IssuerDer);
        // Validity reads the whole certificate, not a fragment; a null result leaves both dates
        // null.
        var validity = X509Name.Validity(der);

        // SerialNumber comes from the subject name, not from the certificate serial number.
        return new X509Identity
        {
            CommonName = s.CommonName,
            Surname = s.Surname,
            GivenName = s.GivenName,
            SerialNumber = s.SerialNumber,
            SubjectDer = certificate.SubjectDer,
            IssuerDer = certificate.IssuerDer,
            IssuerCommonName = i.CommonName,
            NotBefore = validity?.NotBefore,
            NotAfter = validity?.NotAfter,
        };
    }

    /// <summary>
    /// Missing values stay empty strings rather than null.
    /// </summary>
    public string CommonName { get; init; } = "";
    public string Surname { get; init; } = "";
    public string GivenName { get; init; } = "";
    public string SerialNumber { get; init; } = "";
    public byte[] SubjectDer { get; init; } = Array.Empty<byte>();
    public byte[] IssuerDer { get; init; } = Array.Empty<byte>();
    public string IssuerCommonName { get; init; } = "";
    public DateTime? NotBefore { get; init; }
    public DateTime? NotAfter { get; init; }

    /// <summary>"Given Surname" with a CN fallback through <see cref="CeiHolder"/>.</summary>
    public string DisplayName =>
        string.Join(" ", new[] { GivenName, Surname }.Where(s => !string.IsNullOrEmpty(s)))
            is { Length: > 0 } full
            ? full
            : CeiHolder.DisplayName(CommonName);
}
