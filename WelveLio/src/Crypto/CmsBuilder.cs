/*
 * Builds a detached CMS SignedData in two steps. Prepare encodes the signed attributes and returns
 * them both as a SET and as a bare body; the SET form is the encoding a CMS signature is computed
 * over. Detached then takes the signature made elsewhere over that SET and embeds the bare body
 * under an implicit [0] tag. It also adds the signer's certificate and any extra certificates, and
 * wraps everything in a ContentInfo.
 */
using System.Security.Cryptography;

namespace WelveLio.Crypto;
public readonly record struct PreparedCms(byte[] DocumentDigest, byte[] SignedAttrsSet, byte[] SignedAttrsBody);
public static class CmsBuilder
{
    public static PreparedCms Prepare(byte[] documentDigest, DateTime? signingTime = null, byte[]? signingCertificateDer = null)
    {
        // A null signingTime means the current UTC time, so two Prepare calls without a time give
        // different attribute bytes.
        byte[] attrs = AttributeBody(documentDigest, signingTime ?? DateTime.UtcNow, signingCertificateDer);
        return new PreparedCms(documentDigest, Der.Wrap(Der.TSet, attrs), attrs);
    }
    public static byte[] Detached(
        PreparedCms prepared,
        byte[] certificateDer,
        byte[] rawSignature,
        SignatureAlgorithm algorithm,
        SigningDigest digestKind = SigningDigest.Sha256,
        IEnumerable<byte[]>? extraCertificates = null,
        IReadOnlyList<byte[]>? unsignedAttributes = null)
    {
        // The issuer and serial of this certificate become the signer identifier.
        X509Certificate signer = X509Certificate.Parse(certificateDer)
            ?? throw new TokenException(TokenErrorKind.SigningFailed, "Signing certificate is not valid X.509.");
        byte[] signatureValue = SignatureValue(rawSignature, algorithm);
        // Only Sha384 selects SHA-384; every other value of digestKind gives SHA-256.
        var digest = Der.Algorithm(digestKind == SigningDigest.Sha384 ? Der.Sha384 : Der.Sha256, withNull: true);
        // An unknown algorithm falls back to sha256WithRSA. The ECDSA identifiers are written
        // without NULL parameters.
        byte[] signatureAlgorithm = algorithm switch
        {
            SignatureAlgorithm.RsaSha256 => Der.Algorithm(Der.Sha256WithRsa, withNull: true),
            SignatureAlgorithm.EcdsaSha256 => Der.Algorithm(Der.EcdsaWithSha256),
            SignatureAlgorithm.EcdsaSha384 => Der.Algorithm(Der.EcdsaWithSha384),
            _ => Der.Algorithm(Der.Sha256WithRsa, withNull: true)
        };
        // The sid is an issuer-and-serial pair, which is why the SignerInfo version is 1.
        var sid = Der.Sequence([signer.IssuerDer, signer.SerialTlv]);
        var signerInfoElements = new List<byte[]>
        {
            Der.Integer(1), sid, digest, Der.ImplicitConstructed(0, prepared.SignedAttrsBody),
            signatureAlgorithm, Der.OctetString(signatureValue)
        };
        if (unsignedAttributes is not null && unsignedAttributes.Count > 0)
        {
            var unsigned = unsignedAttributes.ToList();
            // The caller's attributes are copied and then sorted by their bytes, so the order the
            // caller passes them in does not change the output.
            unsigned.Sort(ByteArrayComparer.Instance);
            signerInfoElements.Add(Der.ImplicitConstructed(1, unsigned.SelectMany(a => a).ToArray()));
        }
        var signerInfo = Der.Sequence(signerInfoElements);
        // The signer's certificate always comes first. Extras are skipped when their exact DER
        // bytes were already added, by comparing hex strings of the whole certificate.
        var certificates = new List<byte>(certificateDer);
        var certHashes = new HashSet<string> { Convert.ToHexString(certificateDer) };
        if (extraCertificates is not null) foreach (byte[] cert in extraCertificates) if (certHashes.Add(Convert.ToHexString(cert))) certificates.AddRange(cert);
        var signedData = Der.Sequence([
            Der.Integer(1), Der.Set(digest), Der.Sequence([Der.DataOid]), Der.ImplicitConstructed(0, certificates.ToArray()), Der.Set(signerInfo)
        ]);
        // The OID and the explicit [0] SignedData form the outer ContentInfo.
        return Der.Sequence([Der.SignedData, Der.Explicit(0, signedData)]);
    }
    /// <summary>
    /// RSA output passes through unchanged. ECDSA output that parses as a DER SEQUENCE of two
    /// INTEGERs spanning the whole buffer is taken as DER already, and anything else is encoded
    /// as raw r||s (whose first byte may well be 0x30).
    /// </summary>
    public static byte[] SignatureValue(byte[] rawSignature, SignatureAlgorithm algorithm) =>
        algorithm == SignatureAlgorithm.RsaSha256 ? rawSignature : IsDerEcdsa(rawSignature) ? rawSignature : Der.EcdsaDer(rawSignature);
    private static bool IsDerEcdsa(byte[] signature)
    {
        // The SEQUENCE must span the entire buffer. A raw r||s whose first byte is 0x30 only
        // passes if it also happens to parse as exactly two INTEGERs.
        if (DerParser.Sequence(signature) is not { Tag: Der.TSequence } sequence || sequence.Raw.Length != signature.Length) return false;
        var body = sequence.Body.AsMemory();
        return DerParser.Next(ref body) is { Tag: Der.TInteger } && DerParser.Next(ref body) is { Tag: Der.TInteger } && body.Length == 0;
    }
    private static byte[] AttributeBody(byte[] digest, DateTime signingTime, byte[]? certificate)
    {
        var contentType = Der.Sequence([Der.ContentType, Der.Set(Der.DataOid)]);
        var messageDigest = Der.Sequence([Der.MessageDigest, Der.Set(Der.OctetString(digest))]);
        var time = Der.Sequence([Der.SigningTime, Der.Set(Der.UtcTime(signingTime))]);
        var attributes = new List<byte[]> { contentType, messageDigest, time };
        // A certificate that fails to parse drops this attribute silently instead of failing
        // Prepare.
        if (certificate is not null && SigningCertificateV2(certificate) is { } certV2) attributes.Add(certV2);
        // Sorting by encoded bytes means the signed body does not depend on the order the
        // attributes were built in.
        attributes.Sort(ByteArrayComparer.Instance);
        return attributes.SelectMany(a => a).ToArray();
    }
    private static byte[]? SigningCertificateV2(byte[] certificateDer)
    {
        X509Certificate? cert = X509Certificate.Parse(certificateDer);
        if (cert is null)
            return null;

        // The hash is SHA-256, so the ESSCertIDv2 omits its hashAlgorithm field.
        byte[] certHash = SHA256.HashData(certificateDer);
        // The issuer goes into a GeneralNames with the directoryName choice [4], followed by the
        // serial.
        byte[] issuerSerial = Der.Sequence([Der.Sequence([Der.Explicit(4, cert.IssuerDer)]), cert.SerialTlv]);
        byte[] essCertIDv2 = Der.Sequence([Der.OctetString(certHash), issuerSerial]);
        byte[] certs = Der.Sequence([Der.Sequence([essCertIDv2])]);
        return Der.Sequence([Der.SigningCertificateV2, Der.Set(certs)]);
    }
}
