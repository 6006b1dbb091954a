// A stand-in for an RFC 3161 time-stamp authority, for tests and local runs. At start it makes a
// self-signed root CA and, under it, a TSA certificate (critical EKU id-kp-timeStamping); each
// TimeStampReq is answered with a TimeStampResp whose token is a CMS SignedData over a TSTInfo,
// signed by that certificate with an ESSCertIDv2 signing-certificate attribute.

using System.Formats.Asn1;
using System.Security.Cryptography;
using System.Security.Cryptography.Pkcs;
using System.Security.Cryptography.X509Certificates;

namespace WelveLio.StubApi;

public sealed class TimeStampAuthority : IDisposable
{
    /// <summary>The policy every token names; under the "example" arc 2.999, so it means nothing elsewhere.</summary>
    public const string PolicyOid = "2.999.3161.1";

    private const string TstInfoOid = "1.2.840.113549.1.9.16.1.4";
    private const string SigningCertificateV2Oid = "1.2.840.113549.1.9.16.2.47";
    private const string TimeStampingEku = "1.3.6.1.5.5.7.3.8";
    private const string Sha256Oid = "2.16.840.1.101.3.4.2.1";

    // Hash algorithms accepted in a messageImprint, with the length their digest must have.
    private static readonly Dictionary<string, int> HashLengths = new()
    {
        ["1.3.14.3.2.26"] = 20,             // SHA-1
        ["2.16.840.1.101.3.4.2.1"] = 32,    // SHA-256
        ["2.16.840.1.101.3.4.2.2"] = 48,    // SHA-384
        ["2.16.840.1.101.3.4.2.3"] = 64,    // SHA-512
    };

    // PKIFailureInfo bit numbers (RFC 3161 §2.4.2).
    private const int BadAlg = 0, BadDataFormat = 5, UnacceptedPolicy = 15, UnacceptedExtension = 16;

    private readonly byte[] _signingCertificateV2;
    private long _serial;

    /// <summary>The self-signed root the TSA certificate chains to (public part only).</summary>
    public X509Certificate2 RootCertificate { get; }

    /// <summary>The time-stamping certificate, with its private key.</summary>
    public X509Certificate2 Certificate { get; }

    /// <summary>How many tokens have been granted so far (also the last serial number used).</summary>
    public long Issued => Interlocked.Read(ref _serial);

    public TimeStampAuthority()
    {
        var now = DateTimeOffset.UtcNow;
        using var rootKey = RSA.Create(2048);
        var rootRequest = new CertificateRequest("CN=WelveLio Stub Root CA, O=WelveLio stub", rootKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, true, 0, true));
        rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
        rootRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(rootRequest.PublicKey, false));
        using var root = rootRequest.CreateSelfSigned(now.AddDays(-1), now.AddYears(5));

        var tsaKey = RSA.Create(2048);                     // lives on inside Certificate
        var tsaRequest = new CertificateRequest("CN=WelveLio Stub TSA, O=WelveLio stub", tsaKey,
            HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        tsaRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
        tsaRequest.CertificateExtensions.Add(new X509KeyUsageExtension(
            X509KeyUsageFlags.DigitalSignature | X509KeyUsageFlags.NonRepudiation, true));
        tsaRequest.CertificateExtensions.Add(new X509EnhancedKeyUsageExtension([new Oid(TimeStampingEku)], true));
        tsaRequest.CertificateExtensions.Add(new X509SubjectKeyIdentifierExtension(tsaRequest.PublicKey, false));
        tsaRequest.CertificateExtensions.Add(X509AuthorityKeyIdentifierExtension.CreateFromCertificate(root, true, false));
        var serial = RandomNumberGenerator.GetBytes(8);
        serial[0] = (byte)((serial[0] & 0x3F) | 0x40);      // positive, and no redundant leading byte
        using var issued = tsaRequest.Create(root, now.AddDays(-1), now.AddYears(2), serial);

        Certificate = issued.CopyWithPrivateKey(tsaKey);
        RootCertificate = X509CertificateLoader.LoadCertificate(root.RawData);
        _signingCertificateV2 = SigningCertificateV2(Certificate, RootCertificate, serial);
    }

    /// <summary>Answers one DER TimeStampReq with a DER TimeStampResp: granted with a token, or rejected with a reason.</summary>
    public byte[] Respond(ReadOnlyMemory<byte> request)
    {
        Request req;
        try { req = Parse(request); }
        catch (Exception ex) when (ex is AsnContentException or CryptographicException or InvalidDataException)
        {
            return Rejection(BadDataFormat, "The request is not a TimeStampReq: " + ex.Message);
        }
        if (!HashLengths.TryGetValue(req.HashOid, out var length) || length != req.Hash.Length)
            return Rejection(BadAlg, $"Hash algorithm {req.HashOid} with a {req.Hash.Length}-byte digest is not accepted.");
        if (req.Policy is not null && req.Policy != PolicyOid)
            return Rejection(UnacceptedPolicy, $"Only policy {PolicyOid} is offered.");
        if (req.HasExtensions)
            return Rejection(UnacceptedExtension, "Request extensions are not supported.");

        var token = Token(req, Interlocked.Increment(ref _serial), DateTimeOffset.UtcNow);
        var writer = new AsnWriter(AsnEncodingRules.DER);
        using (writer.PushSequence())
        {
            using (writer.PushSequence()) writer.WriteInteger(0);          // PKIStatusInfo: granted
            writer.WriteEncodedValue(token);
        }
        return writer.Encode();
    }

    private sealed record Request(ReadOnlyMemory<byte> Imprint, string HashOid, byte[] Hash, string? Policy,
        byte[]? Nonce, bool CertReq, bool HasExtensions);

    // TimeStampReq ::= SEQUENCE { version INTEGER { v1(1) }, messageImprint MessageImprint,
    //   reqPolicy TSAPolicyId OPTIONAL, nonce INTEGER OPTIONAL, certReq BOOLEAN DEFAULT FALSE,
    //   extensions [0] IMPLICIT Extensions OPTIONAL }
    private static Request Parse(ReadOnlyMemory<byte> data)
    {
        var outer = new AsnReader(data, AsnEncodingRules.BER);
        var seq = outer.ReadSequence();
        outer.ThrowIfNotEmpty();
        if (!seq.TryReadInt32(out var version) || version != 1)
            throw new InvalidDataException("version must be 1");

        var imprint = seq.ReadEncodedValue();
        var mi = new AsnReader(imprint, AsnEncodingRules.BER).ReadSequence();
        var hashOid = mi.ReadSequence().ReadObjectIdentifier();     // parameters, if any, are ignored
        var hash = mi.ReadOctetString();
        mi.ThrowIfNotEmpty();

        string? policy = null;
        if (seq.HasData && seq.PeekTag().HasSameClassAndValue(Asn1Tag.ObjectIdentifier))
            policy = seq.ReadObjectIdentifier();
        byte[]? nonce = null;
        if (seq.HasData && seq.PeekTag().HasSameClassAndValue(Asn1Tag.Integer))
            nonce = IntegerContents(seq.ReadEncodedValue());
        var certReq = seq.HasData && seq.PeekTag().HasSameClassAndValue(Asn1Tag.Boolean) && seq.ReadBoolean();
        var hasExtensions = false;
        if (seq.HasData && seq.PeekTag().HasSameClassAndValue(new Asn1Tag(TagClass.ContextSpecific, 0)))
        {
            seq.ReadEncodedValue();
            hasExtensions = true;
        }
        seq.ThrowIfNotEmpty();
        return new Request(imprint, hashOid, hash, policy, nonce, certReq, hasExtensions);
    }

    /// <summary>
    /// The value bytes of an INTEGER, made minimal. Read by hand so that a nonce padded with a
    /// redundant leading byte, which the strict AsnReader refuses, is still answered.
    /// </summary>
    private static byte[] IntegerContents(ReadOnlyMemory<byte> tlv)
    {
        AsnDecoder.ReadEncodedValue(tlv.Span, AsnEncodingRules.BER, out var offset, out var length, out _);
        var value = tlv.Span.Slice(offset, length);
        if (value.IsEmpty) throw new InvalidDataException("empty nonce");
        while (value.Length > 1 && ((value[0] == 0x00 && value[1] < 0x80) || (value[0] == 0xFF && value[1] >= 0x80)))
            value = value[1..];
        return value.ToArray();
    }

    // TimeStampToken: ContentInfo(SignedData) whose encapsulated content is the DER TSTInfo.
    private byte[] Token(Request req, long serial, DateTimeOffset now)
    {
        // TSTInfo ::= SEQUENCE { version, policy, messageImprint, serialNumber, genTime,
        //   accuracy OPTIONAL, ordering DEFAULT FALSE, nonce OPTIONAL, tsa [0] GeneralName OPTIONAL, ... }
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        {
            w.WriteInteger(1);
            w.WriteObjectIdentifier(PolicyOid);
            w.WriteEncodedValue(req.Imprint.Span);                         // as the request sent it
            w.WriteInteger(serial);
            w.WriteGeneralizedTime(now, omitFractionalSeconds: true);
            using (w.PushSequence()) w.WriteInteger(1);                    // accuracy: 1 second
            if (req.Nonce is not null) w.WriteInteger(req.Nonce);
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 0, true)))
            using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))   // directoryName
                w.WriteEncodedValue(Certificate.SubjectName.RawData);
        }

        var cms = new SignedCms(new ContentInfo(new Oid(TstInfoOid), w.Encode()), detached: false);
        var signer = new CmsSigner(SubjectIdentifierType.IssuerAndSerialNumber, Certificate)
        {
            DigestAlgorithm = new Oid(Sha256Oid),
            IncludeOption = req.CertReq ? X509IncludeOption.EndCertOnly : X509IncludeOption.None,
        };
        signer.SignedAttributes.Add(new Pkcs9SigningTime(now.UtcDateTime));
        signer.SignedAttributes.Add(new AsnEncodedData(SigningCertificateV2Oid, _signingCertificateV2));
        cms.ComputeSignature(signer);
        return cms.Encode();
    }

    // SigningCertificateV2 ::= SEQUENCE { certs SEQUENCE OF ESSCertIDv2 }
    // ESSCertIDv2 ::= SEQUENCE { hashAlgorithm DEFAULT sha256 (left out), certHash OCTET STRING,
    //   issuerSerial SEQUENCE { issuer GeneralNames, serialNumber INTEGER } }
    private static byte[] SigningCertificateV2(X509Certificate2 certificate, X509Certificate2 issuer, byte[] serial)
    {
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        using (w.PushSequence())
        using (w.PushSequence())
        {
            w.WriteOctetString(SHA256.HashData(certificate.RawData));
            using (w.PushSequence())
            {
                using (w.PushSequence())
                using (w.PushSequence(new Asn1Tag(TagClass.ContextSpecific, 4, true)))
                    w.WriteEncodedValue(issuer.SubjectName.RawData);
                w.WriteInteger(serial);
            }
        }
        return w.Encode();
    }

    // TimeStampResp with PKIStatusInfo { status rejection(2), statusString, failInfo }.
    private static byte[] Rejection(int failBit, string text)
    {
        var bits = new byte[failBit / 8 + 1];
        bits[failBit / 8] = (byte)(0x80 >> (failBit % 8));
        var w = new AsnWriter(AsnEncodingRules.DER);
        using (w.PushSequence())
        using (w.PushSequence())
        {
            w.WriteInteger(2);
            using (w.PushSequence()) w.WriteCharacterString(UniversalTagNumber.UTF8String, text);
            w.WriteBitString(bits, 7 - failBit % 8);
        }
        return w.Encode();
    }

    public void Dispose()
    {
        Certificate.Dispose();
        RootCertificate.Dispose();
    }
}
