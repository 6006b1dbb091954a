/*
 * Parses a DER-encoded CMS ContentInfo with a hand-walked DER reader and checks the first signer's
 * signature against a certificate the caller supplies. TryReadSigner is the one parser that both
 * public entry points share. It walks ContentInfo, then SignedData, then the first SignerInfo, and
 * collects certificates, encapsulated content, signed attributes, algorithm OIDs, the signature
 * value and a timestamp token. TryDescribe packs these into a SignerView and also pulls the
 * message-digest and signing-time attributes out of the signed-attribute body.
 * SignatureMatchesCertificate picks the bytes that were signed and passes them to MatchesAny,
 * which tries digest, padding and encoding combinations until one verifies. No state is kept
 * between calls; every helper works only on the byte arrays passed to it.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace WelveLio.Crypto
{
    /// <summary>
    /// Offline verification of a CMS/PKCS#7 signature. The signer is read straight from the DER
    /// of the SignedData structure, and its RSA or ECDSA signature over the signed-attribute
    /// block is checked against a given certificate's public key. Where the signer names no
    /// usable digest algorithm, the common ones are tried in turn.
    /// </summary>
    internal static class CmsVerify
    {
        // RSASSA-PSS
        private const string RsaPss = "1.2.840.113549.1.1.10";
        /// <summary>
        /// Attribute types are matched as dotted strings against DecodeOid's output in
        /// AttributeValues.
        /// </summary>
        private const string MessageDigestOid = "1.2.840.113549.1.9.4";
        private const string SigningTimeOid = "1.2.840.113549.1.9.5";

        /// <summary>
        /// What was found for the first signer of a SignedData structure, trusting nothing
        /// outside it.
        /// </summary>
        public readonly record struct SignerView(
            byte[] SignedBytes,
            byte[] Signature,
            string DigestOid,
            string SigOid,
            byte[]? MessageDigest,
            byte[]? EncapsulatedContent,
            DateTime? SigningTime,
            IReadOnlyList<byte[]> Certificates,
            byte[]? TimestampToken = null);

        /// <summary>
        /// Returns true when the first signer yields a signature, at least one certificate, or
        /// non-empty encapsulated content. Any exception during parsing is swallowed and gives
        /// false, and view keeps its empty default.
        /// </summary>
        public static bool TryDescribe(byte[] cms, out SignerView view)
        {
            // The out parameter is assigned before the try so it is definitely set on every path,
            // including the catch.
            view = new SignerView([], [], "", "", null, null, null, []);
            try
            {
                if (!TryReadSigner(cms, out var signed, out var signature,
                        out var digestOid, out var sigOid,
                        out var attrsBody, out var certificates,
                        out var encapsulated, out var timestampToken))
                {
                    return false;
                }
                byte[]? messageDigest = null;
                DateTime? signingTime = null;
                // Without a [0] signed-attributes block, MessageDigest and SigningTime stay null.
                if (attrsBody != null)
                {
                    messageDigest = FindAttributeOctet(attrsBody, MessageDigestOid);
                    signingTime = FindSigningTime(attrsBody);
                }
                view = new SignerView(signed, signature, digestOid, sigOid,
                                      messageDigest, encapsulated, signingTime,
                                      certificates, timestampToken);
                return signature.Length > 0 || certificates.Count > 0
                       || (encapsulated != null && encapsulated.Length > 0);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Whether <paramref name="cms"/>'s signature checks out cryptographically against
        /// <paramref name="certificate"/>'s public key. Without a signed-attributes block, the
        /// encapsulated content or the caller-supplied detached <paramref name="content"/> is
        /// taken as the signed bytes.
        /// </summary>
        public static bool SignatureMatchesCertificate(
            byte[] cms,
            X509Certificate2 certificate,
            byte[]? content = null)
        {
            // A failed parse does not end the check on its own when detached content is supplied.
            // A false result from TryReadSigner always comes with an empty signature, so
            // MatchesAny then returns false.
            if (!TryReadSigner(
                    cms, out var signed, out var signature,
                    out var digestOid, out var sigOid,
                    out var attrsBody, out var certificates,
                    out var encapsulated, out _)
                && (content == null || content.Length == 0))
            {
                return false;
            }
            // signed is empty when the signer has no signed-attributes block. The encapsulated
            // content is tried first, and caller content replaces the signed bytes only if that
            // attempt does not verify. If neither is available, MatchesAny gets empty bytes and
            // returns false.
            if (signed.Length == 0)
            {
                // Detached-content case: with no signedAttrs block present, the signed bytes
                // are the encapsulated (or caller-supplied detached) content itself.
                if (encapsulated != null && encapsulated.Length > 0
                    && signature.Length > 0
                    && MatchesAny(certificate, encapsulated, signature, digestOid, sigOid))
                {
                    return true;
                }
                if (content != null && content.Length > 0)
                {
                    signed = content;
                }
            }
            // Only the signature over signed is checked here; the message-digest attribute is read
            // by TryDescribe and is not compared in this method.
            return MatchesAny(certificate, signed, signature, digestOid, sigOid);
        }

        /// <summary>
        /// Returns true on the first combination that verifies. The digest list holds just the
        /// declared hash when the signer's OID maps to one; otherwise it is SHA-256, SHA-384,
        /// SHA-512, SHA-1 in that order. An RSA key is tried before an ECDSA key, and a certificate
        /// that exposes neither gives false.
        /// </summary>
        private static bool MatchesAny(
            X509Certificate2 certificate, byte[] signedBytes, byte[] signature,
            string digestOid, string sigOid)
        {
            if (signedBytes.Length == 0 || signature.Length == 0)
            {
                return false;
            }
            var digests = new List<HashAlgorithmName>();
            var named = HashFromOid(digestOid);
            if (named is { } declared)
            {
                digests.Add(declared);
            }
            else
            {
                foreach (var fallback in new[]
                         {
                             HashAlgorithmName.SHA256, HashAlgorithmName.SHA384,
                             HashAlgorithmName.SHA512, HashAlgorithmName.SHA1,
                         })
                {
                    if (!digests.Contains(fallback))
                    {
                        digests.Add(fallback);
                    }
                }
            }
            // For an RSASSA-PSS signer only PSS padding is tried; otherwise PKCS#1 v1.5 comes
            // before PSS. Example: a declared SHA-256 digest with a non-PSS OID gives two RSA
            // attempts, SHA-256 with PKCS1 and then SHA-256 with PSS.
            var preferPss = sigOid == RsaPss;

            if (certificate.GetRSAPublicKey() is { } rsa)
            {
                foreach (var digest in digests)
                {
                    foreach (var padding in preferPss
                        ? new[] { RSASignaturePadding.Pss }
                        : new[] { RSASignaturePadding.Pkcs1, RSASignaturePadding.Pss })
                    {
                        // A CryptographicException for one combination is ignored so the remaining
                        // combinations are still tried.
                        try
                        {
                            if (rsa.VerifyData(signedBytes, signature, digest, padding))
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

            // Reached when every RSA attempt fails or the key is not RSA.
            if (certificate.GetECDsaPublicKey() is { } ecdsa)
            {
                // P-384 and larger keys conventionally hash with SHA-384; try it first unless
                // the signer names its digest or the digest list already names it.
                if (named == null && ecdsa.KeySize >= 384 && !digests.Contains(HashAlgorithmName.SHA384))
                {
                    digests.Insert(0, HashAlgorithmName.SHA384);
                }
                // Each digest is tried with both ECDSA signature encodings: the DER SEQUENCE form
                // used in CMS first, then the fixed-width r||s concatenation.
                foreach (var digest in digests)
                {
                    try
                    {
                        if (ecdsa.VerifyData(signedBytes, signature, digest, DSASignatureFormat.Rfc3279DerSequence))
                        {
                            return true;
                        }
                    }
                    catch (CryptographicException)
                    {
                    }
                    try
                    {
                        if (ecdsa.VerifyData(
                                signedBytes, signature, digest, DSASignatureFormat.IeeeP1363FixedFieldConcatenation))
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

        /// <summary>
        /// Runs the same parse as the full overload and discards the attributes, certificates,
        /// content and timestamp.
        /// </summary>
        private static bool TryReadSigner(
            byte[] cms,
            out byte[] signedBytes, out byte[] signature,
            out string digestOid, out string sigOid)
        {
            return TryReadSigner(
                cms,
                out signedBytes, out signature, out digestOid, out sigOid,
                out _, out _, out _, out _);
        }

        /// <summary>
        /// Parses the first SignerInfo out of a DER-encoded ContentInfo holding SignedData:
        /// the signed attributes (re-tagged as the SET they are signed as), the signature value,
        /// the digest and signature algorithm OIDs, the embedded certificates, the encapsulated
        /// content and, from the unsigned attributes, an RFC 3161 timestamp token.
        /// </summary>
        private static bool TryReadSigner(
            byte[] cms,
            out byte[] signedBytes,
            out byte[] signature,
            out string digestOid,
            out string sigOid,
            out byte[]? attrsBody,
            out List<byte[]> certificates,
            out byte[]? encapsulated,
            out byte[]? timestampToken)
        {
            // Every out value gets an empty default first, so each early return leaves all of them
            // defined.
            timestampToken = null;
            signedBytes = [];
            signature = [];
            digestOid = "";
            sigOid = "";
            attrsBody = null;
            certificates = [];
            encapsulated = null;
            // True only when DerParser.Sequence yields a node and that node's tag is SEQUENCE.
            static bool TrySequence(byte[] data, out DerNode node)
            {
                var parsed = DerParser.Sequence(data);
                if (parsed != null)
                {
                    node = parsed.Value;
                    return node.Tag == DerTags.Sequence;
                }
                node = default;
                return false;
            }
            if (!TrySequence(cms, out var contentInfo))
            {
                return false;
            }

            // ContentInfo is SEQUENCE { contentType, [0] EXPLICIT content }; the content type is
            // skipped and not compared.
            var reader = contentInfo.Body.AsMemory();
            DerParser.Next(ref reader);           // ContentType
            var explicitNode = DerParser.Next(ref reader);
            if (explicitNode == null)
            {
                return false;
            }
            var explicitBody = explicitNode.Value.Body.AsMemory();
            // The explicit [0] normally holds the SignedData SEQUENCE. If its first child is
            // missing or is not a SEQUENCE, the wrapper's own body is read as the SignedData
            // fields.
            var signedData = DerParser.Next(ref explicitBody) ?? explicitNode.Value;
            var signedReader = signedData.Tag == DerTags.Sequence
                ? signedData.Body.AsMemory()
                : explicitNode.Value.Body.AsMemory();
            // SignedData fields are consumed in ASN.1 order: version, digestAlgorithms,
            // encapContentInfo, optional [0] certificates, optional [1] CRLs, signerInfos. Each
            // Next advances the same reader, so this order must be kept.
            DerParser.Next(ref signedReader);     // Version
            DerParser.Next(ref signedReader);     // DigestAlgorithms SET
            var encap = DerParser.Next(ref signedReader);
            encapsulated = ReadEncapContent(encap);
            // The tag is peeked first so that an absent [0] does not consume the SignerInfos SET.
            if (DerParser.PeekTag(signedReader) is byte a0 && a0 == DerTags.ContextSpecificConstructedTag0)
            {
                var set = DerParser.Next(ref signedReader);
                if (set != null)
                {
                    certificates = CertificatesIn(set.Value.Body);
                }
            }
            // CRLs in [1] are skipped without being read.
            if (DerParser.PeekTag(signedReader) is byte a1 && a1 == DerTags.ContextSpecificConstructedTag1)
            {
                DerParser.Next(ref signedReader);
            }
            // Without a SignerInfos SET the parse still succeeds when certificates or content were
            // found, so certificate-only structures can still be described.
            var infos = DerParser.Next(ref signedReader);     // SignerInfos SET
            if (infos == null)
            {
                return certificates.Count > 0
                       || (encapsulated != null && encapsulated.Length > 0);
            }

            var signerInfos = infos.Value.Body.AsMemory();
            // Only the first SignerInfo is read; any later signers are ignored.
            var firstSigner = DerParser.Next(ref signerInfos);
            if (firstSigner == null || firstSigner.Value.Tag != DerTags.Sequence)
            {
                if (certificates.Count > 0)
                {
                    return true;
                }
                return encapsulated != null && encapsulated.Length > 0;
            }
            // SignerInfo order: version, sid, digestAlgorithm, optional [0] signedAttrs,
            // signatureAlgorithm, signature, optional [1] unsignedAttrs.
            var signerReader = firstSigner.Value.Body.AsMemory();
            DerParser.Next(ref signerReader);             // Version
            DerParser.Next(ref signerReader);             // SignerIdentifier
            var digestNode = DerParser.Next(ref signerReader);
            if (DerParser.PeekTag(signerReader) is byte s0 && s0 == DerTags.ContextSpecificConstructedTag0)
            {
                var attrs = DerParser.Next(ref signerReader);
                // attrsBody keeps only the contents of the [0] node, without its tag and length
                // bytes.
                attrsBody = attrs?.Body;
            }
            var sigAlg = DerParser.Next(ref signerReader);
            var value = DerParser.Next(ref signerReader);
            // If a required field is missing, the result falls back to the certificate and content
            // test, and the OIDs and signature stay empty.
            if (digestNode == null || sigAlg == null || value == null)
            {
                if (certificates.Count > 0)
                {
                    return true;
                }
                return encapsulated != null && encapsulated.Length > 0;
            }
            // The contents of each AlgorithmIdentifier are read for their first OID; an unreadable
            // one becomes the empty string.
            digestOid = ReadFirstOid(digestNode.Value.Body) ?? "";
            sigOid = ReadFirstOid(sigAlg.Value.Body) ?? "";
            signature = value.Value.Body;
            // The unsigned attributes may carry an id-aa-signatureTimeStampToken; the first one
            // found is kept and other attributes are skipped.
            if (DerParser.PeekTag(signerReader) is byte s1 && s1 == DerTags.ContextSpecificConstructedTag1)
            {
                var uAttrs = DerParser.Next(ref signerReader);
                if (uAttrs != null)
                {
                    var uBody = uAttrs.Value.Body.AsMemory();
                    // Stops at the first timestamp attribute found or when the unsigned set is
                    // used up.
                    while (timestampToken == null && DerParser.Next(ref uBody) is DerNode attr)
                    {
                        var attrReader = attr.Body.AsMemory();
                        // The attribute type is compared as raw encoded TLV bytes against
                        // Pdf.Timestamp.AttributeOid, not as a dotted string.
                        if (DerParser.Next(ref attrReader) is DerNode oidNode
                            && oidNode.Raw.AsSpan().SequenceEqual(Pdf.Timestamp.AttributeOid)
                            && DerParser.Next(ref attrReader) is DerNode tokenValueSet)
                        {
                            var tokenValue = tokenValueSet.Body.AsMemory();
                            // The token is kept as the full TLV of the first value in the
                            // attribute's SET.
                            timestampToken = DerParser.Next(ref tokenValue) is DerNode token ? token.Raw : null;
                        }
                    }
                }
            }

            if (attrsBody != null)
            {
                // The signature covers the signed attributes encoded as a SET, but they are
                // carried under an implicit [0] tag, so the body is re-wrapped with the SET tag
                // before it is verified.
                signedBytes = Der.Wrap(DerTags.Set, attrsBody);
            }

            return signature.Length > 0 || certificates.Count > 0
                   || (encapsulated != null && encapsulated.Length > 0);
        }

        /// <summary>
        /// The eContent bytes of an EncapsulatedContentInfo, or null when there are none. A
        /// constructed OCTET STRING has its segments reassembled in document order.
        /// </summary>
        private static byte[]? ReadEncapContent(DerNode? encap)
        {
            if (encap == null)
            {
                return null;
            }
            // A SEQUENCE is entered through its body; any other node is read from its own raw TLV.
            var inner = encap.Value.Tag == DerTags.Sequence
                        ? encap.Value.Body.AsMemory()
                        : encap.Value.Raw.AsMemory();
            DerParser.Next(ref inner);          // eContentType OID
            // Without a [0] after the content type there is no eContent, and the result is null.
            if (DerParser.PeekTag(inner) is not byte explicitTag || explicitTag != DerTags.ContextSpecificConstructedTag0)
            {
                return null;
            }
            var explicitNode = DerParser.Next(ref inner);
            if (explicitNode == null)
            {
                return null;
            }
            var body = explicitNode.Value.Body.AsMemory();
            var octet = DerParser.Next(ref body);
            if (octet != null && octet.Value.Tag == DerTags.OctetString)
            {
                return octet.Value.Body;
            }
            // Segments are concatenated until the end or the first node that is not a primitive
            // OCTET STRING. Example: segments of 3 and 2 bytes give a 5-byte array.
            if (octet != null && octet.Value.Tag == DerTags.ConstructedOctetString)
            {
                var segments = octet.Value.Body.AsMemory();
                var reassembled = new List<byte>();
                while (DerParser.Next(ref segments) is DerNode segment && segment.Tag == DerTags.OctetString)
                {
                    reassembled.AddRange(segment.Body);
                }
                return reassembled.ToArray();
            }
            if (explicitNode.Value.Body.Length == 0)
            {
                // An empty [0] wrapper means the content is detached, not encapsulated.
                return null;
            }
            // For any other first child, the whole [0] body is returned, including that child's
            // tag and length.
            return explicitNode.Value.Body;
        }

        /// <summary>
        /// Keeps each SEQUENCE in the certificate set as its full DER TLV and skips other node
        /// types; the walk stops at the first node that fails to parse.
        /// </summary>
        private static List<byte[]> CertificatesIn(byte[] bag)
        {
            var list = new List<byte[]>();
            var reader = bag.AsMemory();
            while (reader.Length > 0)
            {
                var node = DerParser.Next(ref reader);
                if (node == null)
                {
                    break;
                }
                if (node.Value.Tag == DerTags.Sequence)
                {
                    list.Add(node.Value.Raw);
                }
            }
            return list;
        }

        /// <summary>
        /// The first value of attribute <paramref name="oid"/> inside a signed-attributes body:
        /// the contents of an OCTET STRING, otherwise the raw value itself.
        /// </summary>
        private static byte[]? FindAttributeOctet(byte[] attrsBody, string oid)
        {
            // Only the first value that yields bytes is used: the contents of an OCTET STRING, or
            // else the raw TLV if it is not empty.
            foreach (var value in AttributeValues(attrsBody, oid))
            {
                var inner = value.AsMemory();
                if (DerParser.Next(ref inner) is DerNode node && node.Tag == DerTags.OctetString)
                {
                    return node.Body;
                }
                if (value.Length > 0)
                {
                    return value;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts UTCTime and GeneralizedTime and tries the two-digit-year formats first. Text
        /// that matches no format moves on to the next value, and null is returned once the values
        /// run out.
        /// </summary>
        private static DateTime? FindSigningTime(byte[] attrsBody)
        {
            foreach (var value in AttributeValues(attrsBody, SigningTimeOid))
            {
                var inner = value.AsMemory();
                var node = DerParser.Next(ref inner);
                if (node is { Tag: DerTags.UtcTime or DerTags.GeneralizedTime })
                {
                    var text = Encoding.ASCII.GetString(node.Value.Body);
                    // Times are read as UTC, also those without a Z suffix.
                    if (DateTime.TryParseExact(
                            text,
                            ["yyMMddHHmmssZ", "yyyyMMddHHmmssZ", "yyMMddHHmmss", "yyyyMMddHHmmss"],
                            CultureInfo.InvariantCulture,
                            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                            out var time))
                    {
                        return time;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Lazily yields every value of every attribute whose type decodes to oid, so duplicate
        /// attributes give their values in document order. A non-SEQUENCE entry ends the walk,
        /// while an entry missing its type or its values is skipped.
        /// </summary>
        private static IEnumerable<byte[]> AttributeValues(
            byte[] attrsBody, string oid)
        {
            var mem = attrsBody.AsMemory();
            while (mem.Length > 0)
            {
                var attrNode = DerParser.Next(ref mem);
                if (attrNode == null || attrNode.Value.Tag != DerTags.Sequence)
                {
                    break;
                }
                var reader = attrNode.Value.Body.AsMemory();
                var attrType = DerParser.Next(ref reader);
                var attrValues = DerParser.Next(ref reader);
                if (attrType == null || attrValues == null
                    || DecodeOid(attrType.Value) != oid)
                {
                    continue;
                }
                // Values sit in a SET or a [0] wrapper; any other node is taken as a single
                // value. Each value is yielded as its raw TLV.
                var setNode = attrValues.Value;
                var innerRaw = setNode.Tag == DerTags.Set || setNode.Tag == DerTags.ContextSpecificConstructedTag0
                    ? setNode.Body.AsMemory() : setNode.Raw.AsMemory();
                while (innerRaw.Length > 0)
                {
                    DerNode? next = DerParser.Next(ref innerRaw);
                    if (next == null)
                    {
                        break;
                    }
                    yield return next.Value.Raw;
                }
            }
        }

        /// <summary>
        /// An OID node is decoded from its contents; any other node goes through ReadFirstOid on
        /// its full TLV.
        /// </summary>
        private static string? DecodeOid(DerNode node)
        {
            return node.Tag == DerTags.Oid ? OidFromArcs(node.Body) : ReadFirstOid(node.Raw);
        }

        /// <summary>
        /// The OID of an algorithm identifier's contents: when they do not start with an OID
        /// tag they are decoded as OID arcs directly, otherwise the first child OID is read.
        /// </summary>
        private static string? ReadFirstOid(byte[] algorithmBody)
        {
            if (algorithmBody.Length > 0 && algorithmBody[0] != DerTags.Oid)
            {
                return OidFromArcs(algorithmBody);
            }
            var reader = algorithmBody.AsMemory();
            var first = DerParser.Next(ref reader);
            return first != null && first.Value.Tag == DerTags.Oid
                ? OidFromArcs(first.Value.Body)
                : null;
        }

        /// <summary>
        /// The first byte packs two arcs as 40*X+Y, and each later arc is base-128 with the high
        /// bit marking continuation. Example: 2A 86 48 gives 42 → 1 and 2, then 0x86 → 6 with
        /// continuation, then (6 &lt;&lt; 7) | 0x48 = 840, so "1.2.840". A last byte that still has
        /// its high bit set ends the arc at the end of the body.
        /// </summary>
        private static string? OidFromArcs(byte[] body)
        {
            if (body.Length == 0)
            {
                return null;
            }
            var arcs = new List<int> { body[0] / 40, body[0] % 40 };
            int index = 1;
            while (index < body.Length)
            {
                int value = 0;
                byte octet;
                do
                {
                    octet = body[index++];
                    value = (value << 7) | (octet & 0x7f);
                } while ((octet & 0x80) != 0 && index < body.Length);
                arcs.Add(value);
            }
            return string.Join(".", arcs);
        }

        /// <summary>
        /// Maps both the bare hash OIDs and the RSA-with-hash signature OIDs to a hash name. Any
        /// other OID gives null, which makes MatchesAny use its fallback list.
        /// </summary>
        private static HashAlgorithmName? HashFromOid(string oid)
        {
            return oid switch
            {
                "2.16.840.1.101.3.4.2.1" or "1.2.840.113549.1.1.11" => HashAlgorithmName.SHA256,
                "2.16.840.1.101.3.4.2.2" or "1.2.840.113549.1.1.12" => HashAlgorithmName.SHA384,
                "2.16.840.1.101.3.4.2.3" or "1.2.840.113549.1.1.13" => HashAlgorithmName.SHA512,
                "1.3.14.3.2.26" or "1.2.840.113549.1.1.5" => HashAlgorithmName.SHA1,
                _ => null,
            };
        }
    }
}
