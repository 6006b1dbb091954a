/*
 * Lists PC/SC readers, recognises the card in each by its ATR, and turns the first decodable
 * certificate in the card's object index into a signing identity. Identity ids have the form
 * "smartcard.<reader>.<certId>", and the certificate and signing calls find their reader again by
 * that prefix. A profile read from the card is cached per reader and ATR in _profiles, with recent
 * read failures held back for 30 seconds in _failures; both dictionaries are guarded by _lock.
 * Card I/O is serialised through Pcsc.Gate. Signing loads the profile, verifies the PIN, then
 * tries key references with MSE:SET and PSO until a signature verifies against the certificate.
 */
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelveLio.Crypto;

namespace WelveLio.Tokens;

/// <summary>
/// A PC/SC token backend for IDPrime and eToken cards, such as those certSIGN delivers: the
/// certificate is read from the card's object index, and the signature is made on the card
/// with MSE:SET followed by PSO.
/// </summary>
public sealed class SmartCardBackend : ITokenBackend
{
    public string Id => "smartcard";
    public TokenKind Kind => TokenKind.IdPrime;

    /// <summary>
    /// Guards only the two dictionaries below; it is held briefly around dictionary operations and
    /// never across card I/O.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// Profiles keyed by "reader|ATR hex", e.g. reader "R1" with ATR bytes 3B 7F gives "R1|3B7F".
    /// </summary>
    private readonly Dictionary<string, CardProfile> _profiles = new();
    /// <summary>
    /// UTC time of the last failed profile read for the same key; LoadProfile refuses to retry
    /// within 30 seconds of it.
    /// </summary>
    private readonly Dictionary<string, DateTime> _failures = new();
    /// <summary>
    /// Holds the last reader list that was logged, so repeated polls log the list only when it
    /// changes.
    /// </summary>
    private string _lastReadersLog = "";

    public async Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync()
    {
        // Blocking PC/SC calls run on the thread pool, and the whole enumeration holds Pcsc.Gate
        // so other card users of this process wait.
        return await Task.Run(() =>
        {
            lock (Pcsc.Gate)
            {
                var found = new List<SigningIdentity>();
                var readers = Pcsc.ListReaders();
                var line = readers.Count == 0 ? "[smartcard] no PC/SC readers" : "[smartcard] readers " + string.Join(" | ", readers);
                // Empty at start, so the first poll always logs.
                if (line != _lastReadersLog) { _lastReadersLog = line; SignLog.Line(line); }

                foreach (var slot in readers)
                {
                    try
                    {
                        // Shared connection; a null connection skips the reader without adding any
                        // identity.
                        using var card = Pcsc.Connect(slot, exclusive: false);
                        if (card == null) continue;
                        var atr = card.Atr();
                        if (CeiIdentityMap.MatchesContactAtr(atr))
                        {
                            SignLog.Line($"[smartcard] slot \"{slot}\" is a Romanian CEI; the contact CEI backend drives it");
                            continue;
                        }
                        // Cards with the listed ATR prefix still show up, as a placeholder marked
                        // unsupported, rather than vanishing from the list.
                        if (IsUnsupportedJava(atr)) { found.Add(Placeholder(slot, unsupported: true)); continue; }

                        // Uses or fills the cache; a read failure, including a cached one within
                        // 30 seconds, throws into the catch below.
                        var profile = LoadProfile(card, slot, Hex(atr), atr);
                        found.Add(IdentityFrom(profile, slot));
                    }
                    catch (Exception ex)
                    {
                        SignLog.Line($"[smartcard] slot \"{slot}\" {ex.Message}");
                        // A reader whose card throws gets an "unreadable" placeholder, so each
                        // reader with a non-CEI card yields exactly one entry.
                        found.Add(Placeholder(slot, unsupported: false));
                    }
                }
                return found;
            }
        });
    }

    public async Task<byte[]?> CertificateAsync(SigningIdentity identity)
    {
        return await Task.Run(() =>
        {
            lock (Pcsc.Gate)
            {
                // The identity's reader answers when its supported card yields a profile. Errors on one reader
                // move on to the next.
                foreach (var slot in Pcsc.ListReaders())
                {
                    // Selects the reader by id prefix; the cert id after it is not compared, so
                    // the profile of whatever card is now in that reader answers. E.g. id
                    // "smartcard.R1.2" matches reader "R1" but not reader "R".
                    if (!identity.Id.StartsWith("smartcard." + slot + ".", StringComparison.Ordinal)) continue;
                    try
                    {
                        using var card = Pcsc.Connect(slot, exclusive: false);
                        if (card == null) continue;
                        var atr = card.Atr();
                        // Same exclusions as the enumeration, so placeholder ids find no
                        // certificate and fall through to null.
                        if (CeiIdentityMap.MatchesContactAtr(atr) || IsUnsupportedJava(atr)) continue;
                        return LoadProfile(card, slot, Hex(atr), atr).CertificateDer;
                    }
                    catch { }
                }
                return null;
            }
        });
    }

    /// <summary>
    /// Signs SHA256(DER SET) of the CMS signed attributes on the card. The user PIN 0x11 is
    /// verified first; when the card's key map names the signature PIN 0x83 and the user PIN
    /// leaves the signing key locked, the signature PIN is tried once.
    /// </summary>
    public async Task<TokenSignature> SignAuthenticatedAttributesAsync(byte[] signedAttrsSet, SigningIdentity identity, string pin)
    {
        // Only a warning: the bytes are hashed and sent as given.
        if (signedAttrsSet.Length == 0 || signedAttrsSet[0] != 0x31) SignLog.Line("[smartcard] warning: signed attributes are not a DER SET");

        // Built before any card access, so an empty, non-ASCII or over-long PIN fails without
        // touching the card.
        var pinBlock = PinBlock(pin);
        // The one digest feeds both the PSO HASH template and the DigestInfo in ComputeSignature.
        var digest = SHA256.HashData(signedAttrsSet);

        return await Task.Run(() =>
        {
            lock (Pcsc.Gate)
            {
                // The identity's reader is used. Its errors propagate instead of
                // moving on to the next reader.
                foreach (var slot in Pcsc.ListReaders())
                {
                    if (!identity.Id.StartsWith("smartcard." + slot + ".", StringComparison.Ordinal)) continue;
                    // An exclusive connection is tried first, then a shared one.
                    using var card = Pcsc.Connect(slot, exclusive: true) ?? Pcsc.Connect(slot, exclusive: false);
                    if (card == null) continue;
                    var atr = card.Atr();
                    if (CeiIdentityMap.MatchesContactAtr(atr)) continue;   // contact CEI, not contactless
                    if (IsUnsupportedJava(atr))
                        throw new TokenException(TokenErrorKind.Unsupported,
                            "This token runs SafeNet's Java applet. Install the vendor PKCS#11 module, or use a token WelveLio can drive over PC/SC.");

                    // Runs before the PIN and outside the try below, so an unreadable certificate
                    // ends the call with SigningFailed and no CNG fallback.
                    var profile = LoadProfile(card, slot, Hex(atr), atr);

                    // Outside the try, so wrong, blocked and last-try PIN errors reach the caller
                    // unchanged and never trigger the CNG fallback.
                    VerifyPin(card, UserPinRef, pinBlock);
                    try
                    {
                        byte[] sig;
                        try
                        {
                            // Signature PIN fallback is allowed only when the chosen key map
                            // record points at PIN 0x83.
                            sig = ComputeSignature(card, digest, signedAttrsSet, profile, allowSignaturePin: profile.PinRef == SignaturePinRef);
                        }
                        catch (SignaturePinNeeded)
                        {
                            SignLog.Line("[smartcard] user PIN left the signing key locked; trying the signature PIN once");
                            // The same 16-byte block is sent under the signature PIN reference;
                            // allowSignaturePin is false on the retry, so a second locked key ends
                            // as SigningFailed instead of looping.
                            VerifyPin(card, SignaturePinRef, pinBlock);
                            sig = ComputeSignature(card, digest, signedAttrsSet, profile, allowSignaturePin: false);
                        }
                        // RSA with SHA-256 and no chain certificates; the certificate is the one
                        // read from the card.
                        return new TokenSignature(sig, profile.CertificateDer, Array.Empty<byte[]>(), SignatureAlgorithm.RsaSha256);
                    }
                    catch (TokenException ex) when (ex.Kind == TokenErrorKind.SigningFailed)
                    {
                        // A signing failure (not a PIN error) falls back to Windows CNG when it
                        // can sign with the key matching this certificate.
                        var native = WindowsCngBackend.TrySignMatching(profile.CertificateDer, signedAttrsSet);
                        if (native != null) return native;
                        throw;
                    }
                }
                // Reached when no reader matches the id, or every matching reader had no
                // connection or a contact CEI.
                throw TokenException.NotFound();
            }
        });
    }

    // MARK: profile

    private CardProfile LoadProfile(Pcsc.Card card, string slotName, string atrHex, byte[] atr)
    {
        // Reader name plus ATR hex, so the same card model in another reader gets its own entry.
        var key = slotName + "|" + atrHex;
        // Another card of the same model gives the same ATR in the same reader, so a profile cached
        // for the pair is dropped once the card in the reader no longer holds its certificate.
        CardProfile? known;
        lock (_lock) _profiles.TryGetValue(key, out known);
        // HoldsCertificate talks to the card, so it runs outside _lock; only the lookup and
        // removal take it.
        if (known != null && !HoldsCertificate(card, known)) lock (_lock) _profiles.Remove(key);
        lock (_lock)
        {
            if (_profiles.TryGetValue(key, out var cached)) return cached;
            // Negative cache: within 30 seconds of a failure this throws at once without reading
            // the card; a successful read below clears the entry.
            if (_failures.TryGetValue(key, out var failedAt) && DateTime.UtcNow - failedAt < TimeSpan.FromSeconds(30))
                throw new TokenException(TokenErrorKind.SigningFailed, "Certificate unreadable; not retrying for another few seconds.");
        }

        try
        {
            // Card I/O outside _lock; two threads could read the same card, and the last write
            // wins in the dictionary.
            var profile = ReadProfile(card, atr);
            lock (_lock)
            {
                _profiles[key] = profile;
                _failures.Remove(key);
            }
            return profile;
        }
        catch
        {
            // The failure time is stamped and the original exception is rethrown unchanged.
            lock (_lock) _failures[key] = DateTime.UtcNow;
            throw;
        }
    }

    /// <summary>
    /// Whether the card holds the certificate the profile was read from; an error on the card says no.
    /// </summary>
    private static bool HoldsCertificate(Pcsc.Card card, CardProfile profile)
    {
        // Re-reads the file at the profile's CertFileId with no length hint, so the size comes
        // from the file's FCI, and compares the decoded DER byte for byte.
        try { return DecodeCertificate(ReadFile(card, profile.CertFileId)) is { } der && der.AsSpan().SequenceEqual(profile.CertificateDer); }
        catch { return false; }
    }

    private CardProfile ReadProfile(Pcsc.Card card, byte[] atr)
    {
        // The 940 flag changes only logging here and the key candidates in ComputeSignature.
        var is940 = IdPrimeSigning.IsIdPrime940(atr);
        if (is940) SignLog.Line("[smartcard] ATR is IDPrime 940 / eToken 5110 CC");

        var indexBytes = ReadFile(card, IndexFileId);
        if (indexBytes.Length == 0) throw new TokenException(TokenErrorKind.SigningFailed, "The card's object index is empty.");

        // Only entries in directory "mscp" whose names start with "ksc" or "kxc" count.
        var certEntries = ParseIndex(indexBytes).Where(e => e.IsCertificate).ToList();
        if (certEntries.Count == 0) throw new TokenException(TokenErrorKind.SigningFailed, "No ksc/kxc certificate object in the mscp directory.");

        // Read once per profile and shared by every certificate entry tried.
        var keyMap = ReadKeyMap(card);

        Exception? last = null;
        foreach (var entry in certEntries)
        {
            try
            {
                // The length from the index is used when positive; otherwise ReadFile takes it
                // from the FCI, or reads until a short chunk.
                var certificate = DecodeCertificate(ReadFile(card, entry.FileId, entry.Length > 0 ? entry.Length : null));
                // A blob that does not decode skips to the next entry without recording an error.
                if (certificate == null) continue;

                var facts = CertificateFacts(certificate);
                // An entry whose name gives no hex cert id is treated as container 0.
                var certId = entry.CertId ?? 0;
                var record = keyMap.Where(r => r.ContainerIndex == certId).Take(1).ToList();
                // The record for this container wins, then the first record of the map, then none.
                // E.g. cert id 1 with records for containers 0 and 1 picks container 1's record;
                // with none the key ref is null and the user PIN is used.
                var chosen = record.Count > 0 ? (IdPrimeSigning.KeyMapRecord?)record[0] : keyMap.Count > 0 ? keyMap[0] : (IdPrimeSigning.KeyMapRecord?)null;

                return new CardProfile(
                    CertificateDer: certificate,
                    CommonName: facts.CommonName,
                    Issuer: facts.Issuer,
                    NotAfter: facts.NotAfter,
                    CertId: certId,
                    CertFileId: entry.FileId,
                    KeyRef: chosen?.KeyRef,
                    PinRef: PinReference(chosen),
                    ModulusBytes: facts.ModulusBytes,
                    IdPrime940: is940,
                    MapKeys: keyMap.Select(r => r.KeyRef).ToArray());
            }
            catch (Exception ex) { last = ex; }
        }
        // If entries only failed to decode, without throwing, no exception was kept and the
        // generic message is thrown.
        throw last ?? new TokenException(TokenErrorKind.SigningFailed, "no certificate object could be decoded");
    }

    private static byte PinReference(IdPrimeSigning.KeyMapRecord? record)
    {
        return record == null ? UserPinRef : IdPrimeSigning.PinRefFor(record.Value.PinIndex);
    }

    private readonly record struct IndexEntry(ushort FileId, int Length, string Name, string Directory, int? CertId)
    {
        /// <summary>
        /// StartsWith here compares with the current culture; the directory must be exactly "mscp".
        /// </summary>
        public bool IsCertificate => (Name.StartsWith("ksc") || Name.StartsWith("kxc")) && Directory == "mscp";
    }

    private static List<IndexEntry> ParseIndex(byte[] data)
    {
        // The first byte is the record count; zero or no data gives an empty list.
        if (data.Length == 0 || data[0] == 0) return new List<IndexEntry>();
        var result = new List<IndexEntry>();
        for (var i = 0; i < data[0]; i++)
        {
            // Fixed 21-byte records follow the count byte: record 0 at offset 1, record 2 at 43. A
            // count larger than the data stops at the last whole record.
            var o = 1 + i * 21;
            if (o + 21 > data.Length) break;
            var record = data[o..(o + 21)];
            // Bytes 0-1 are the big-endian file id and bytes 2-3 the big-endian length, e.g. 01 F4
            // gives 500.
            var fileId = (ushort)((record[0] << 8) | record[1]);
            var length = (record[2] << 8) | record[3];
            // Name is bytes 4-11 and directory bytes 12-20; Ascii cuts each at the first
            // non-printable byte, so zero padding is dropped.
            var name = Ascii(record[4..12]);
            var directory = Ascii(record[12..21]);
            // The cert id is the name's fourth and fifth characters read as two hex digits:
            // "kxc02" gives 2, "ksc1A" gives 26. A non-hex character in either gives null.
            int? certId = Nibble(record[7]) is { } hi && Nibble(record[8]) is { } lo ? hi * 16 + lo : null;
            result.Add(new IndexEntry(fileId, length, name, directory, certId));
        }
        return result;
    }

    /// <summary>
    /// Reads the key map in EF 0005; an unreadable map gives an empty list so the signer
    /// falls back to its other key references.
    /// </summary>
    private static List<IdPrimeSigning.KeyMapRecord> ReadKeyMap(Pcsc.Card card)
    {
        try
        {
            var data = ReadFile(card, KeyMapFileId);
            var records = IdPrimeSigning.ParseKeyMap(data);
            // Logs every occupied slot as key/cert/pin, which is the quickest way to see which
            // record LoadProfile will choose.
            SignLog.Line(records.Count == 0
                ? $"[smartcard] key map 0005 {data.Length} bytes, no occupied slots"
                : "[smartcard] key map 0005 " + string.Join(", ", records.Select(r => $"key {r.KeyRef:X2}/cert {r.ContainerIndex}/pin {r.PinIndex}")));
            return records;
        }
        catch (Exception ex)
        {
            SignLog.Line("[smartcard] key map 0005 unreadable: " + ex.Message);
            return new List<IdPrimeSigning.KeyMapRecord>();
        }
    }

    // MARK: file access

    private static byte[] ReadFile(Pcsc.Card card, ushort fileId, int? expected = null)
    {
        // The applet is selected again before every file read, so reads work after any other
        // command has changed the card's selection.
        SelectApplet(card);

        var file = new[] { (byte)(fileId >> 8), (byte)(fileId & 0xFF) };
        // SELECT by file id with P1 and P2 zero; the response data is treated as FCI for the size
        // lookup.
        var response = card.Send(0xA4, 0x00, 0x00, file, 0);
        if (!response.Ok) throw new TokenException(TokenErrorKind.SigningFailed, $"SELECT {fileId:X4} returned SW {response.Sw:X4}.");

        // With no size from either source, ReadBinary reads until the card stops giving data or
        // the 32768-byte cap.
        expected ??= FileSizeFromFci(response.Data);
        return ReadBinary(card, expected);
    }

    private static Apdu SelectApplet(Pcsc.Card card)
    {
        // SELECT by AID; a failure is only logged, and the file SELECT that follows decides
        // whether the read goes on.
        var response = card.Send(0xA4, 0x04, 0x0C, AppletAid);
        if (!response.Ok) SignLog.Line($"[smartcard] SELECT AID SW {response.Sw:X4}");
        return response;
    }

    /// <summary>
    /// 224 bytes per READ BINARY; MaxObjectBytes caps both the read loop and sizes accepted from
    /// the FCI.
    /// </summary>
    private const int ReadChunk = 224;
    private const int MaxObjectBytes = 32768;
    private const ushort IndexFileId = 0x0101;
    private const ushort KeyMapFileId = 0x0005;
    private const byte UserPinRef = 0x11;
    private const byte SignaturePinRef = 0x83;
    private static readonly byte[] UnsupportedJavaAtr = { 0x3B, 0xD5, 0x18, 0x00, 0x81, 0x31, 0xFE, 0x7D, 0x80, 0x73, 0xC8, 0x21, 0x10, 0xF4 };
    private static readonly byte[] AppletAid = { 0xA0, 0x00, 0x00, 0x00, 0x18, 0x80, 0x00, 0x00, 0x00, 0x06, 0x62 };

    private static byte[] ReadBinary(Pcsc.Card card, int? length)
    {
        var output = new List<byte>();
        var offset = 0;

        while (offset < MaxObjectBytes)
        {
            // A known length stops the loop once it has been reached.
            if (length is { } target && output.Count >= target) break;

            var le = ReadChunk;
            // The last chunk is trimmed to what remains: a 500-byte file reads 224, 224, then 52.
            if (length is { } total) le = Math.Min(le, total - output.Count);
            if (le <= 0) break;

            // The offset is split over P1 (7 bits) and P2, e.g. offset 448 gives P1 01 and P2 C0;
            // the 32768 cap keeps offsets within 15 bits.
            var p1 = (byte)((offset >> 8) & 0x7F);
            var p2 = (byte)(offset & 0xFF);

            var response = card.Send(0xB0, p1, p2, null, le);

            // 6C xx means "ask again with the length the card gave you".
            if ((response.Sw & 0xFF00) == 0x6C00 && (response.Sw & 0xFF) > 0)
            {
                response = card.Send(0xB0, p1, p2, null, response.Sw & 0xFF);
            }

            // These statuses end the read like end of data; the bytes gathered so far are returned
            // rather than an error.
            if (response.Sw is 0x6282 or 0x6A86 or 0x6B00) break;
            if (!response.Ok || response.Data.Length == 0) break;

            output.AddRange(response.Data);
            offset += response.Data.Length;
            // A chunk shorter than asked for is taken as the end of the file.
            if (response.Data.Length < le) break;
        }

        return output.ToArray();
    }

    private static int? FileSizeFromFci(byte[] data)
    {
        // A byte-wise scan, not a TLV walk: the first tag 80 or 81 with length 2 and a size from 1
        // to 32768 wins. E.g. 80 02 01 F4 gives 500.
        for (var i = 0; i + 3 < data.Length; i++)
        {
            if (data[i] is 0x80 or 0x81 && data[i + 1] == 2)
            {
                var size = (data[i + 2] << 8) | data[i + 3];
                if (size > 0 && size <= MaxObjectBytes) return size;
            }
        }
        return null;
    }

    // MARK: certificate

    private static byte[]? DecodeCertificate(byte[] blob)
    {
        if (blob.Length <= 4) return null;
        // A blob starting 01 00 is taken as a 4-byte header followed by compressed data.
        if (blob[0] == 0x01 && blob[1] == 0x00)
        {
            var little = blob[2] | (blob[3] << 8);
            var big = (blob[2] << 8) | blob[3];
            var capacity = Math.Min(MaxObjectBytes, Math.Max(Math.Max(little, big) + 512, 16 * 1024));

            var payload = blob[4..];
            // The first candidate that inflates to a valid certificate wins; if none does, the
            // payload itself is tried as plain DER.
            foreach (var candidate in DeflateCandidates(payload))
            {
                var inflated = Inflate(candidate, capacity);
                if (inflated == null) continue;
                if (ValidDer(inflated) is { } der) return der;
            }
            return ValidDer(payload);
        }
        // Without that header the whole blob must be the DER certificate.
        return ValidDer(blob);
    }

    private static IEnumerable<byte[]> DeflateCandidates(byte[] payload)
    {
        yield return payload;
        // Besides raw deflate, tries skipping a 2-byte zlib header (first byte 0x78) and a 10-byte
        // gzip header (1F 8B).
        if (payload.Length > 2 && payload[0] == 0x78) yield return payload[2..];
        if (payload.Length > 10 && payload[0] == 0x1F && payload[1] == 0x8B) yield return payload[10..];
    }

    private static byte[]? Inflate(byte[] input, int capacity)
    {
        try
        {
            using var source = new MemoryStream(input);
            using var inflater = new System.IO.Compression.DeflateStream(source, System.IO.Compression.CompressionMode.Decompress);
            using var destination = new MemoryStream();
            inflater.CopyTo(destination);
            var bytes = destination.ToArray();
            // Empty output, output of a million bytes or more, and any exception all give null, so
            // the caller moves to the next candidate.
            return bytes.Length > 0 && bytes.Length < 1_000_000 ? bytes : null;
        }
        catch { return null; }
    }

    private static byte[]? ValidDer(byte[] data)
    {
        // Must start with a SEQUENCE tag, and the parsed node has to parse as a certificate before
        // its raw bytes are returned.
        if (data.Length == 0 || data[0] != 0x30) return null;
        var node = DerParser.Sequence(data);
        if (node == null || WelveLio.Crypto.X509Certificate.Parse(node.Value.Raw) == null) return null;
        return node.Value.Raw;
    }

    private readonly record struct Facts(string CommonName, string Issuer, DateTime? NotAfter, int? ModulusBytes);

    private static Facts CertificateFacts(byte[] der)
    {
        // Names and expiry come from X509Identity; the modulus size comes from the .NET RSA key,
        // in bytes, so a 2048-bit key gives 256.
        var identity = X509Identity.Parse(der);
        int? modulus = null;
        try
        {
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(der);
            using var key = cert.GetRSAPublicKey();
            if (key != null) modulus = key.KeySize / 8;
        }
        catch { }
        return new Facts(identity?.CommonName ?? "", identity?.IssuerCommonName ?? "", identity?.NotAfter, modulus);
    }

    // MARK: pin

    private static byte[] PinBlock(string pin)
    {
        // An empty PIN asks for a PIN rather than failing; the 16-byte block is ASCII padded with
        // zeros, so "1234" gives 31 32 33 34 and twelve zero bytes.
        if (string.IsNullOrEmpty(pin))
            throw new TokenException(TokenErrorKind.PinRequired, L10n.Get("pin_title"));
        if (pin.Any(c => c > 127))
            throw new TokenException(TokenErrorKind.SigningFailed, "The PIN must contain only ASCII characters.");
        var ascii = System.Text.Encoding.ASCII.GetBytes(pin);
        if (ascii.Length > 16)
            throw new TokenException(TokenErrorKind.SigningFailed, "The PIN is longer than the 16 characters this card accepts.");
        var block = new byte[16];
        ascii.CopyTo(block, 0);
        return block;
    }

    private static void VerifyPin(Pcsc.Card card, byte pinRef, byte[] pinBlock)
    {
        SelectApplet(card);

        // VERIFY with no data, used as a probe to read the remaining tries without spending one.
        var probe = card.Send(0x20, 0x00, pinRef);
        var probeRetries = RetriesLeft(probe.Sw);
        SignLog.Line($"[smartcard] PIN {pinRef:X2} probe SW {probe.Sw:X4} retries {probeRetries?.ToString() ?? "unknown"}");
        if (probe.Sw is 0x6983 or 0x6984) throw TokenException.Blocked();

        // A card is never counted down to blocked: when the probe reports one attempt left,
        // the PIN is only sent once the person has confirmed the last try.
        var lastChance = LastPinAttempt.Take();
        // A probe status without a retry count gives null here, and the PIN is sent anyway.
        if (probeRetries == 0) throw TokenException.Blocked();
        if (probeRetries == 1 && !lastChance) throw TokenException.LastTry();
        if (probeRetries == 1) SignLog.Line("[smartcard] using the last PIN attempt, confirmed by the person");

        // The real VERIFY with the padded block.
        var response = card.Send(0x20, 0x00, pinRef, pinBlock);
        if (response.Ok)
        {
            SignLog.Line($"[smartcard] PIN {pinRef:X2} accepted");
            return;
        }
        // A 63Cx answer reports the tries left, e.g. 63C2 gives PinWrong(2); other failures are
        // blocked or generic.
        if (RetriesLeft(response.Sw) is { } left) throw TokenException.PinWrong(left);
        if (response.Sw is 0x6983 or 0x6984) throw TokenException.Blocked();
        throw new TokenException(TokenErrorKind.SigningFailed, $"The card rejected the PIN (SW {response.Sw:X4}).");
    }

    /// <summary>
    /// 63C3 gives 3; any status outside 63C0-63CF, including 9000, gives null.
    /// </summary>
    private static int? RetriesLeft(ushort sw) => (sw & 0xFFF0) == 0x63C0 ? sw & 0x0F : null;

    // MARK: signing

    private static byte[] ComputeSignature(Pcsc.Card card, byte[] digest, byte[] signedAttrsSet, CardProfile profile, bool allowSignaturePin)
    {
        // Key refs come from IdPrimeSigning, which weighs the cert id, the mapped key, every key
        // in the map and the 940 flag; they are tried in its order.
        var candidates = IdPrimeSigning.CandidateKeyRefs(profile.CertId, profile.KeyRef, profile.MapKeys, profile.IdPrime940);
        var le = CandidateLengths(profile.ModulusBytes);
        var hashTemplate = IdPrimeSigning.HashTemplate(digest);
        var digestInfo = IdPrimeSigning.Sha256DigestInfo(digest);

        SignLog.Line($"[smartcard] {card.ProtocolName} cert={profile.CertId} mapped={profile.KeyRef?.ToString("X2") ?? "-"} 940={profile.IdPrime940} keys {string.Join(",", candidates.Select(k => k.ToString("X2")))} Le {string.Join(",", le)}");

        var last = "no key reference was accepted";
        // Set when any PSO CDS answers 6982; that is the only case that can ask the caller for the
        // signature PIN.
        var sawLockedKey = false;

        foreach (var keyRef in candidates)
        {
            foreach (var (description, mseData) in IdPrimeSigning.MseTemplates(keyRef))
            {
                // MSE:SET for signing with this template; a refusal moves to the next template of
                // the same key.
                var mse = card.Send(0x22, 0x41, 0xB6, mseData);
                if (!mse.Ok) { last = $"MSE:SET key {keyRef:X2} {description} SW {mse.Sw:X4}"; continue; }

                // PSO HASH with the hash template, without Le and with Le 32, each followed by
                // PSO CDS over the hash the card now holds.
                foreach (int? hashLe in new int?[] { null, 32 })
                {
                    var psoHash = card.Send(0x2A, 0x90, 0xA0, hashTemplate, hashLe);
                    // A failed PSO HASH skips PSO CDS for this Le variant only.
                    if (!psoHash.Ok) { last = $"PSO HASH key {keyRef:X2} {description} SW {psoHash.Sw:X4}"; continue; }
                    if (psoHash.Data.Length == 0) SignLog.Line($"[smartcard] PSO HASH key {keyRef:X2} {description} accepted, no echo");
                    else if (IdPrimeSigning.EchoLooksLikeDigest(psoHash.Data, digest)) SignLog.Line($"[smartcard] PSO HASH key {keyRef:X2} {description} echo {psoHash.Data.Length} bytes");
                    else SignLog.Line($"[smartcard] PSO HASH key {keyRef:X2} {description} echo {Convert.ToHexString(psoHash.Data)} (continuing)");

                    // PSO CDS with no data signs the hash the card now holds; the first signature
                    // that verifies ends the whole search.
                    if (TryPsoCds(card, null, le, keyRef, signedAttrsSet, profile.CertificateDer, ref last, ref sawLockedKey) is { } sig) return sig;
                }

                // For templates whose third byte is 0x02 or 0x40, one more PSO CDS is tried with
                // the full SHA-256 DigestInfo as data.
                if (mseData[2] is 0x02 or 0x40)
                {
                    if (TryPsoCds(card, digestInfo, le, keyRef, signedAttrsSet, profile.CertificateDer, ref last, ref sawLockedKey) is { } sig) return sig;
                }
            }
        }

        // Otherwise the error carries the text of the last failed step and kind SigningFailed,
        // which lets the caller try CNG.
        if (allowSignaturePin && sawLockedKey) throw new SignaturePinNeeded();
        throw new TokenException(TokenErrorKind.SigningFailed, "The card would not sign: " + last);
    }

    private static byte[]? TryPsoCds(Pcsc.Card card, byte[]? data, int[] lengths, byte keyRef, byte[] signedAttrsSet, byte[] certificateDer, ref string last, ref bool sawLockedKey)
    {
        // Each expected signature length is tried as Le in turn; a 6C xx answer is retried once
        // with the length the card gave.
        foreach (var length in lengths)
        {
            var response = card.Send(0x2A, 0x9E, 0x9A, data, length);
            if ((response.Sw & 0xFF00) == 0x6C00 && (response.Sw & 0xFF) > 0)
            {
                response = card.Send(0x2A, 0x9E, 0x9A, data, response.Sw & 0xFF);
            }
            // Any non-OK status is logged and the next length tried; 6982 also marks the key as
            // locked for the signature PIN decision.
            if (!response.Ok) { last = $"PSO CDS key {keyRef:X2} SW {response.Sw:X4}"; if (response.Sw == 0x6982) sawLockedKey = true; SignLog.Line("[smartcard] " + last); continue; }
            // Answers under 64 bytes are not taken as signatures; they are recorded and the next
            // length is tried.
            if (response.Data.Length >= 64)
            {
                // A 9000 answer is not proof of a signature: the bytes have to verify against
                // the certificate on this card before they count.
                if (!IdPrimeSigning.RsaSignatureMatches(certificateDer, signedAttrsSet, response.Data))
                {
                    last = $"PSO CDS key {keyRef:X2} {response.Data.Length} bytes, not a match for the certificate";
                    SignLog.Line("[smartcard] " + last);
                    continue;
                }
                SignLog.Line($"[smartcard] key {keyRef:X2} signed {response.Data.Length} bytes");
                return response.Data;
            }
            last = $"PSO CDS key {keyRef:X2} SW {response.Sw:X4} {response.Data.Length} bytes";
        }
        return null;
    }

    private static int[] CandidateLengths(int? modulus)
    {
        var list = new List<int> { 256 };
        // 256 bytes is always tried; a 3072- or 4096-bit key also adds 384 or 512. A null or other
        // modulus gives only 256.
        if (modulus is 384 or 512) list.Add(modulus.Value);
        return list.Distinct().ToArray();
    }

    /// <summary>
    /// Private control flow: thrown by ComputeSignature and caught only in
    /// SignAuthenticatedAttributesAsync.
    /// </summary>
    private sealed class SignaturePinNeeded : Exception { }

    // MARK: glue

    private static SigningIdentity IdentityFrom(CardProfile profile, string slot)
    {
        // The id format is what CertificateAsync and signing match by prefix; an empty common name
        // falls back to the reader name.
        return new SigningIdentity(
            Id: $"smartcard.{slot}.{profile.CertId}",
            CommonName: string.IsNullOrEmpty(profile.CommonName) ? slot : profile.CommonName,
            Issuer: string.IsNullOrEmpty(profile.Issuer) ? "Smart card" : profile.Issuer,
            ValidUntil: profile.NotAfter,
            Kind: TokenKind.IdPrime,
            IsQualified: false,
            BackendId: "smartcard",
            IsPlaceholder: false);
    }

    private static SigningIdentity Placeholder(string slot, bool unsupported)
    {
        // Placeholder ids end in "unsupported" or "unreadable", never a cert id, and IsPlaceholder
        // marks them as not signable.
        return new SigningIdentity(
            Id: "smartcard." + slot + "." + (unsupported ? "unsupported" : "unreadable"),
            CommonName: string.IsNullOrEmpty(slot) ? "certSIGN / SafeNet token" : slot,
            Issuer: unsupported ? "Unsupported card (SafeNet Java applet)" : "Card detected, certificate unreadable",
            ValidUntil: null,
            Kind: TokenKind.IdPrime,
            IsQualified: false,
            BackendId: "smartcard",
            IsPlaceholder: true);
    }

    private static bool IsUnsupportedJava(byte[] atr)
    {
        // A prefix match: any ATR that starts with all the table's bytes counts, whatever follows.
        return atr.Length >= UnsupportedJavaAtr.Length && atr.AsSpan(0, UnsupportedJavaAtr.Length).SequenceEqual(UnsupportedJavaAtr);
    }

    private static string Hex(byte[] data) => Convert.ToHexString(data);

    /// <summary>
    /// Keeps bytes up to the first one outside 0x20-0x7E, so padding and anything after it are
    /// dropped.
    /// </summary>
    private static string Ascii(byte[] bytes) => System.Text.Encoding.ASCII.GetString(bytes.TakeWhile(b => b >= 0x20 && b < 0x7F).ToArray());

    /// <summary>
    /// Value of one hex digit in either case, or null for anything else.
    /// </summary>
    private static int? Nibble(byte b) => b switch
    {
        >= (byte)'0' and <= (byte)'9' => b - '0',
        >= (byte)'A' and <= (byte)'F' => b - 'A' + 10,
        >= (byte)'a' and <= (byte)'f' => b - 'a' + 10,
        _ => null,
    };

    /// <summary>
    /// CertFileId lets HoldsCertificate re-read the same file; MapKeys holds every key ref in the
    /// map for the candidate list.
    /// </summary>
    private sealed record CardProfile(
        byte[] CertificateDer, string CommonName, string Issuer, DateTime? NotAfter,
        int CertId, ushort CertFileId, byte? KeyRef, byte PinRef, int? ModulusBytes,
        bool IdPrime940, byte[] MapKeys);
}
