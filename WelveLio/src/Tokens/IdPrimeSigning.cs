namespace WelveLio.Tokens;

/// <summary>
/// The IDPrime card's own formats and templates: the key map in EF 0005, the key references to
/// try, and the data of MSE:SET, PSO HASH and PSO CDS.
/// </summary>
public static class IdPrimeSigning
{
    /// <summary>
    /// One occupied slot of the key map: the card's key reference, the container (certificate id)
    /// it belongs to and the index of the PIN that unlocks it.
    /// </summary>
    public readonly record struct KeyMapRecord(byte KeyRef, int ContainerIndex, int PinIndex);

    /// <summary>
    /// The IDPrime 940 / eToken 5110 CC answers with these ATR bytes first.
    /// </summary>
    private static readonly byte[] IdPrime940Atr = { 0x3B, 0x7F, 0x96, 0x00, 0x00, 0x80, 0x31, 0x80, 0x65, 0xB0, 0x85 };

    public static bool IsIdPrime940(byte[] atr) => atr.AsSpan().StartsWith(IdPrime940Atr);

    /// <summary>
    /// EF 0005 holds one 3-byte slot per key: key reference, container index, PIN index. A slot
    /// whose key reference is 00 is free; a trailing partial slot is ignored.
    /// </summary>
    public static List<KeyMapRecord> ParseKeyMap(byte[] data)
    {
        var records = new List<KeyMapRecord>();
        for (var o = 0; o + 3 <= data.Length; o += 3)
            if (data[o] != 0) records.Add(new KeyMapRecord(data[o], data[o + 1], data[o + 2]));
        return records;
    }

    /// <summary>
    /// PIN index 3 is the signature PIN at reference 83; every other index signs under the user
    /// PIN 11.
    /// </summary>
    public static byte PinRefFor(int pinIndex) => pinIndex == 3 ? (byte)0x83 : (byte)0x11;

    /// <summary>
    /// The mapped key first, then the map's other keys, then the reference the card family gives
    /// container n by default: 81 + n on the 940, 10 + n on the others.
    /// </summary>
    public static List<byte> CandidateKeyRefs(int certId, byte? mappedKey, byte[] mapKeys, bool idPrime940)
    {
        var list = new List<byte>();
        if (mappedKey is { } mapped) list.Add(mapped);
        list.AddRange(mapKeys);
        list.Add((byte)((idPrime940 ? 0x81 : 0x10) + certId));
        return list.Distinct().ToList();
    }

    /// <summary>
    /// PSO HASH data: the SHA-256 digest as a hash-code object, 90 20 followed by the 32 bytes.
    /// </summary>
    public static byte[] HashTemplate(byte[] digest) => [0x90, (byte)digest.Length, .. digest];

    /// <summary>
    /// The PKCS#1 DigestInfo for SHA-256: the AlgorithmIdentifier with NULL parameters, then the
    /// digest as an OCTET STRING.
    /// </summary>
    public static byte[] Sha256DigestInfo(byte[] digest) =>
        [0x30, 0x31, 0x30, 0x0D, 0x06, 0x09, 0x60, 0x86, 0x48, 0x01, 0x65, 0x03, 0x04, 0x02, 0x01, 0x05, 0x00, 0x04, 0x20, .. digest];

    /// <summary>
    /// MSE:SET digital-signature templates for a key, in the order they are tried: algorithm 42
    /// (RSA PKCS#1 v1.5 over the SHA-256 the card holds after PSO HASH), then algorithm 02 (RSA
    /// PKCS#1 v1.5 over a DigestInfo sent with PSO CDS). The algorithm is always the third byte.
    /// </summary>
    public static IEnumerable<(string Description, byte[] Data)> MseTemplates(byte keyRef)
    {
        yield return ("alg 42 (SHA-256 on card)", [0x80, 0x01, 0x42, 0x84, 0x01, keyRef]);
        yield return ("alg 02 (DigestInfo)", [0x80, 0x01, 0x02, 0x84, 0x01, keyRef]);
    }

    /// <summary>
    /// A PSO HASH echo counts when it is the digest itself or ends with it (a 90 20 wrapped echo).
    /// </summary>
    public static bool EchoLooksLikeDigest(byte[] echo, byte[] digest) => echo.AsSpan().EndsWith(digest);

    public static bool RsaSignatureMatches(byte[] certificateDer, byte[] signedAttrsSet, byte[] signature) =>
        TokenSignatureCheck.Matches(certificateDer, signedAttrsSet, signature, SignatureAlgorithm.RsaSha256);
}
