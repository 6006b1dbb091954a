using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WelveLio.Crypto;

internal static class CmsVerify
{
    private const string RsaPss = "1.2.840.113549.1.1.10";
    private const string MessageDigestOid = "1.2.840.113549.1.9.4";
    private const string SigningTimeOid = "1.2.840.113549.1.9.5";

    public static bool TryDescribe(byte[] cms, out SignerView view)
    {
        view = new SignerView(Array.Empty<byte>(), Array.Empty<byte>(), "", "", null, null, null, Array.Empty<byte[]>());
        try
        {
            if (!TryReadSigner(cms, out var signedBytes, out var signature, out var digestOid, out var sigOid, out var attrsBody, out var certificates, out var encapsulated))
            {
                return false;
            }
            byte[]? messageDigest = null;
            DateTime? signingTime = null;
            if (attrsBody != null)
            {
                messageDigest = FindAttributeOctet(attrsBody, MessageDigestOid);
                signingTime = FindSigningTime(attrsBody);
            }
            view = new SignerView(signedBytes, signature, digestOid, sigOid, messageDigest, encapsulated, signingTime, certificates);
            return signature.Length > 0 || certificates.Count > 0 || (encapsulated != null && encapsulated.Length > 0);
        }
        catch
        {
            return false;
        }
    }

    public static bool SignatureMatchesCertificate(byte[] cms, X509Certificate2 certificate, byte[]? content = null)
    {
        if (!TryReadSigner(cms, out var signedBytes, out var signature, out var digestOid, out var sigOid, out var attrsBody, out _, out var encapsulated))
        {
            if (content == null || content.Length <= 0)
            {
                return false;
            }
        }
        if (signedBytes.Length == 0 && content != null && content.Length > 0)
        {
            signedBytes = content;
        }
        if (attrsBody != null)
        {
            var signedContent = content != null && content.Length > 0 ? content : encapsulated;
            if (signedContent != null && signedContent.Length > 0)
            {
                var expectedDigest = FindAttributeOctet(attrsBody, MessageDigestOid);
                if (expectedDigest == null || !DigestMatches(signedContent, expectedDigest, digestOid))
                {
                    return false;
                }
            }
        }
        var hashes = new List<HashAlgorithmName>();
        if (HashFromOid(digestOid) is { } hash)
        {
            hashes.Add(hash);
        }
        foreach (var fallback in new[] { HashAlgorithmName.SHA256, HashAlgorithmName.SHA384, HashAlgorithmName.SHA512 })
        {
            if (!hashes.Contains(fallback))
            {
                hashes.Add(fallback);
            }
        }
        var sigIsPss = sigOid == RsaPss;

        var rsa = certificate.GetRSAPublicKey();
        if (rsa != null)
        {
            foreach (var chosenHash in hashes)
            {
                var paddings = sigIsPss
                    ? new[] { RSASignaturePadding.Pss, RSASignaturePadding.Pkcs1 }
                    : new[] { RSASignaturePadding.Pkcs1, RSASignaturePadding.Pss };
                foreach (var padding in paddings)
                {
                    try
                    {
                        if (rsa.VerifyData(signedBytes, signature, chosenHash, padding))
                        {
                            return true;
                        }
                    }
                    catch (CryptographicException)
                    {
                    }
                }
            }
        }

        var ec = certificate.GetECDsaPublicKey();
        if (ec != null)
        {
            if (ec.KeySize >= 384 && !hashes.Contains(HashAlgorithmName.SHA384))
            {
                hashes.Insert(0, HashAlgorithmName.SHA384);
            }
            foreach (var chosenHash in hashes)
            {
                try
                {
                    if (ec.VerifyData(signedBytes, signature, chosenHash, DSASignatureFormat.Rfc3279DerSequence))
                    {
                        return true;
                    }
                }
                catch (CryptographicException)
                {
                }
                try
                {
                    if (ec.VerifyData(signedBytes, signature, chosenHash, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
                    {
                        return true;
                    }
                }
                catch (CryptographicException)
                {
                }
            }
        }
        return false;
    }

    private static bool DigestMatches(byte[] data, byte[] expected, string digestOid)
    {
        var name = HashFromOid(digestOid) ?? expected.Length switch
        {
            20 => HashAlgorithmName.SHA1,
            48 => HashAlgorithmName.SHA384,
            64 => HashAlgorithmName.SHA512,
            _ => HashAlgorithmName.SHA256,
        };
        var actual = CryptographicOperations.HashData(name, data);
        return CryptographicOperations.FixedTimeEquals(actual, expected);
    }

    private static bool TryReadSigner(byte[] cms, out byte[] signedBytes, out byte[] signature, out string digestOid, out string sigOid)
    {
        return TryReadSigner(cms, out signedBytes, out signature, out digestOid, out sigOid, out _, out _, out _);
    }

    private static bool TryReadSigner(byte[] cms, out byte[] signedBytes, out byte[] signature, out string digestOid, out string sigOid, out byte[]? attrsBody, out List<byte[]> certificates, out byte[]? encapsulated)
    {
        signedBytes = Array.Empty<byte>();
        signature = Array.Empty<byte>();
        digestOid = "";
        sigOid = "";
        attrsBody = null;
        certificates = new List<byte[]>();
        encapsulated = null;
        var outer = DerParser.Sequence(cms);
        if (outer is not { Tag: 0x30 })
        {
            return false;
        }
        var rest = outer.Value.Body.AsMemory();
        DerParser.Next(ref rest);
        var signedData = DerParser.Next(ref rest);
        if (signedData == null)
        {
            return false;
        }
        var sdRest = signedData.Value.Body.AsMemory();
        var afterVersion = DerParser.Next(ref sdRest) ?? signedData;
        var afterDigests = (afterVersion.Value.Tag == 0x30 ? afterVersion.Value : signedData.Value).Body.AsMemory();
        DerParser.Next(ref afterDigests);
        DerParser.Next(ref afterDigests);
        var encap = DerParser.Next(ref afterDigests);
        encapsulated = ReadEncapContent(encap);
        if (DerParser.PeekTag(afterDigests) == 0xA0)
        {
            var certSet = DerParser.Next(ref afterDigests);
            if (certSet != null)
            {
                certificates = CertificatesIn(certSet.Value.Body);
            }
        }
        if (DerParser.PeekTag(afterDigests) == 0xA1)
        {
            DerParser.Next(ref afterDigests);
        }
        var signerInfos = DerParser.Next(ref afterDigests);
        if (signerInfos == null)
        {
            return certificates.Count > 0 || (encapsulated != null && encapsulated.Length > 0);
        }
        var infosRest = signerInfos.Value.Body.AsMemory();
        var firstInfo = DerParser.Next(ref infosRest);
        if (firstInfo is not { Tag: 0x30 })
        {
            return certificates.Count > 0 || (encapsulated != null && encapsulated.Length > 0);
        }
        var infoRest = firstInfo.Value.Body.AsMemory();
        DerParser.Next(ref infoRest);
        DerParser.Next(ref infoRest);
        var digestAlg = DerParser.Next(ref infoRest);
        if (DerParser.PeekTag(infoRest) == 0xA0)
        {
            attrsBody = (DerParser.Next(ref infoRest)?.Body);
        }
        var sigAlg = DerParser.Next(ref infoRest);
        var sigValue = DerParser.Next(ref infoRest);
        if (digestAlg == null || sigAlg == null || sigValue == null)
        {
            return certificates.Count > 0 || (encapsulated != null && encapsulated.Length > 0);
        }
        digestOid = ReadFirstOid(digestAlg.Value.Body) ?? "";
        sigOid = ReadFirstOid(sigAlg.Value.Body) ?? "";
        signature = sigValue.Value.Tag == 0x04 ? sigValue.Value.Body : sigValue.Value.Body;
        if (attrsBody != null)
        {
            signedBytes = Der.Wrap(0x31, attrsBody);
        }
        return signature.Length > 0 || certificates.Count > 0 || (encapsulated != null && encapsulated.Length > 0);
    }

    private static byte[]? ReadEncapContent(DerNode? encap)
    {
        if (encap == null)
        {
            return null;
        }
        var rest = encap.Value.Tag == 0x30 ? encap.Value.Body.AsMemory() : encap.Value.Raw.AsMemory();
        DerParser.Next(ref rest);
        if (DerParser.PeekTag(rest) != 0xA0)
        {
            return null;
        }
        var wrapped = DerParser.Next(ref rest);
        if (wrapped == null)
        {
            return null;
        }
        var inner = wrapped.Value.Body.AsMemory();
        var octet = DerParser.Next(ref inner);
        if (octet is { Tag: 0x04 })
        {
            return octet.Value.Body;
        }
        return wrapped.Value.Body.Length > 0 ? wrapped.Value.Body : null;
    }

    private static List<byte[]> CertificatesIn(byte[] bag)
    {
        var result = new List<byte[]>();
        var rest = bag.AsMemory();
        while (rest.Length > 0)
        {
            var next = DerParser.Next(ref rest);
            if (next == null)
            {
                break;
            }
            if (next.Value.Tag == 0x30)
            {
                result.Add(next.Value.Raw);
            }
        }
        return result;
    }

    private static byte[]? FindAttributeOctet(byte[] attrsBody, string oid)
    {
        foreach (var values in AttributeValues(attrsBody, oid))
        {
            var rest = values.AsMemory();
            var first = DerParser.Next(ref rest);
            if (first is { Tag: 0x04 })
            {
                return first.Value.Body;
            }
            if (values.Length > 0)
            {
                return values;
            }
        }
        return null;
    }

    private static DateTime? FindSigningTime(byte[] attrsBody)
    {
        foreach (var values in AttributeValues(attrsBody, SigningTimeOid))
        {
            var rest = values.AsMemory();
            var node = DerParser.Next(ref rest) ?? default;
            if (node.Tag is 0x17 or 0x18)
            {
                var text = Encoding.ASCII.GetString(node.Body);
                if (DateTime.TryParseExact(text, new[] { "yyMMddHHmmssZ", "yyyyMMddHHmmssZ", "yyMMddHHmmss", "yyyyMMddHHmmss" }, CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var parsed))
                {
                    return parsed;
                }
            }
        }
        return null;
    }

    private static IEnumerable<byte[]> AttributeValues(byte[] attrsBody, string oid)
    {
        var mem = attrsBody.AsMemory();
        while (mem.Length > 0)
        {
            var attrNode = DerParser.Next(ref mem);
            if (attrNode == null || attrNode.Value.Tag != 0x30)
            {
                yield break;
            }
            var attrRest = attrNode.Value.Body.AsMemory();
            var type = DerParser.Next(ref attrRest);
            var set = DerParser.Next(ref attrRest);
            if (type == null || DecodeOid(type.Value) != oid || set == null)
            {
                continue;
            }
            var setRest = (set.Value.Tag == 0x31 || set.Value.Tag == 0xA0) ? set.Value.Body.AsMemory() : set.Value.Raw.AsMemory();
            while (setRest.Length > 0)
            {
                var value = DerParser.Next(ref setRest);
                if (value == null)
                {
                    yield break;
                }
                yield return value.Value.Raw;
            }
        }
    }

    private static string? DecodeOid(DerNode node)
    {
        if (node.Tag != 0x06)
        {
            return ReadFirstOid(node.Raw);
        }
        return OidFromArcs(node.Body);
    }

    private static string? ReadFirstOid(byte[] algorithmBody)
    {
        if (algorithmBody.Length == 0 || algorithmBody[0] == 0x06)
        {
            var rest = algorithmBody.AsMemory();
            var oidNode = DerParser.Next(ref rest);
            if (oidNode is { Tag: 0x06 })
            {
                return OidFromArcs(oidNode.Value.Body);
            }
            return null;
        }
        return OidFromArcs(algorithmBody);
    }

    private static string? OidFromArcs(byte[] body)
    {
        if (body.Length == 0)
        {
            return null;
        }
        var arcs = new List<int> { body[0] / 40, body[0] % 40 };
        var index = 1;
        while (index < body.Length)
        {
            var value = 0;
            byte b;
            do
            {
                b = body[index++];
                value = (value << 7) | (b & 0x7F);
            } while ((b & 0x80) != 0 && index < body.Length);
            arcs.Add(value);
        }
        return string.Join('.', arcs);
    }

    private static HashAlgorithmName? HashFromOid(string oid)
    {
        switch (oid)
        {
            case "2.16.840.1.101.3.4.2.1":
            case "1.2.840.113549.1.1.11":
                return HashAlgorithmName.SHA256;
            case "2.16.840.1.101.3.4.2.2":
            case "1.2.840.113549.1.1.12":
                return HashAlgorithmName.SHA384;
            case "2.16.840.1.101.3.4.2.3":
            case "1.2.840.113549.1.1.13":
                return HashAlgorithmName.SHA512;
            case "1.3.14.3.2.26":
            case "1.2.840.113549.1.1.5":
                return HashAlgorithmName.SHA1;
        }
        return null;
    }

    public readonly record struct SignerView(
        byte[] SignedBytes,
        byte[] Signature,
        string DigestOid,
        string SigOid,
        byte[]? MessageDigest,
        byte[]? EncapsulatedContent,
        DateTime? SigningTime,
        IReadOnlyList<byte[]> Certificates);
}
