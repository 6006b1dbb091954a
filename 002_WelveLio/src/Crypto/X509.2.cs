namespace WelveLio.Crypto;

using System;
using System.Linq;

/// <summary>
/// Just enough X.509 to pull a serial number and issuer/subject off a DER certificate.
/// </summary>
public sealed class X509Certificate
{
    public required byte[] Der { get; init; }

    /// <summary>Raw INTEGER TLV (tag+length+content) of serialNumber.</summary>
    public required byte[] SerialTlv { get; init; }

    /// <summary>Raw issuer Name TLV.</summary>
    public required byte[] IssuerDer { get; init; }

    /// <summary>Raw subject Name TLV.</summary>
    public required byte[] SubjectDer { get; init; }

    public static X509Certificate? Parse(byte[] der)
    {
        var certificate = DerParser.Sequence(der);
        // The outer Certificate SEQUENCE is opened first, and TBSCertificate is its first child.
        var tbs = certificate is { } c ? DerParser.Sequence(c.Body) : null;
        if (tbs == null)
        {
            return null;
        }

        // The remaining fields follow in fixed order, so each Next call moves the cursor past one
        // field.
        var body = tbs.Value.Body.AsMemory();

        // version [0] EXPLICIT is optional.
        if (DerParser.PeekTag(body) == 0xa0)
        {
            DerParser.Next(ref body);
        }

        // The serial is kept as a full TLV so it can be written back without re-encoding.
        var serial = DerParser.Next(ref body);
        if (serial is not { Tag: 0x02 })
        {
            return null;
        }

        var signatureAlgorithm = DerParser.Next(ref body);
        if (signatureAlgorithm is not { Tag: 0x30 })
        {
            return null;
        }

        var issuer = DerParser.Next(ref body);
        if (issuer is not { Tag: 0x30 })
        {
            return null;
        }

        // Validity is only stepped over here to reach the subject.
        var validity = DerParser.Next(ref body);
        if (validity is not { Tag: 0x30 })
        {
            return null;
        }

        var subject = DerParser.Next(ref body);
        if (subject is not { Tag: 0x30 })
        {
            return null;
        }

        return new X509Certificate
        {
            Der = der,
            SerialTlv = serial.Value.Raw,
            IssuerDer = issuer.Value.Raw,
            SubjectDer = subject.Value.Raw,
        };
    }
}

/// <summary>Identity fields of a certificate.</summary>
public sealed class X509Identity
{
    public string CommonName { get; init; } = "";

    public string IssuerCommonName { get; init; } = "";

    public byte[] SubjectDer { get; init; } = [];

    public byte[] IssuerDer { get; init; } = [];

    public string Surname { get; init; } = "";

    public string GivenName { get; init; } = "";

    public string SerialNumber { get; init; } = "";

    public DateTime? NotBefore { get; init; }

    public DateTime? NotAfter { get; init; }

    /// <summary>givenName + surname, falling back to the CEI holder-name parse.</summary>
    public string DisplayName
    {
        get
        {
            // Empty parts are skipped, so a lone given name produces no stray space.
            var joined = string.Join(" ", new[] { GivenName, Surname }
                .Where(s => !string.IsNullOrEmpty(s)));
            // The common name is used only when both name parts are empty.
            return joined.Length > 0 ? joined : CeiHolder.DisplayName(CommonName);
        }
    }

    public static X509Identity? Parse(byte[] der)
    {
        var certificate = X509Certificate.Parse(der);
        if (certificate == null)
        {
            return null;
        }

        var subject = X509Name.Parse(certificate.SubjectDer);
        var issuer = X509Name.Parse(certificate.IssuerDer);
        // The full certificate bytes are passed in here. When validity is null, both dates stay
        // null.
        var validity = X509Name.Validity(der);

        return new X509Identity
        {
            CommonName = subject.CommonName,
            Surname = subject.Surname,
            GivenName = subject.GivenName,
            SerialNumber = subject.SerialNumber,
            SubjectDer = certificate.SubjectDer,
            IssuerDer = certificate.IssuerDer,
            IssuerCommonName = issuer.CommonName,
            NotBefore = validity?.NotBefore,
            NotAfter = validity?.NotAfter,
        };
    }
}
