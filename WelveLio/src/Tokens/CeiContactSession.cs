namespace WelveLio.Tokens;

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using WelveLio.Crypto;

/// <summary>
/// The identity card's contact chip, read and signed without any helper process.
///
/// Every session starts at the master file (00 A4 00 0C, data 3F 00). It then
/// selects the root applet, and after that the applet holding the wanted files:
/// E.DATA for the identity files and GenPKI for the signing certificate and key.
///
/// The identity files open with a four-digit PIN, which is tried on each known
/// reference. Signing takes a six-digit PIN at reference 05. A PIN goes out first
/// in 12-byte FF-padded form. It is sent again bare only when the padded command
/// did not reach the PIN.
///
/// Signing hashes the signed attributes with SHA-384. The card returns a P-384
/// signature, which is checked against the certificate before it is used.
/// Files are read in chunks, and the read is retried with the exact length when
/// the card answers 6Cxx.
/// </summary>
public static class CeiContactSession
{
    /// <summary>
    /// A chunk length below 256 keeps every READ BINARY within a short Le byte.
    /// </summary>
    private const int ReadChunk = 224;
    /// <summary>
    /// This caps each file at 32 KiB, so a card that never signals the end cannot loop forever.
    /// </summary>
    private const int MaxObjectBytes = 32 * 1024;
    public static string? FirstPresentReader()
    {
        // Takes the shared PC/SC lock for the whole scan, so slot detection does not interleave
        // with other card traffic behind the same gate.
        lock (Pcsc.Gate)
            foreach (var reader in Pcsc.ListReaders())
                try
                {
                    // The connection is disposed on every path, so the chosen reader is released
                    // before the caller reconnects to it.
                    using var card = Pcsc.Connect(reader, exclusive: false);
                    if (card is null) continue;
                    var atr = card.Atr();
                    if (CeiIdentityMap.LooksLikeCeiReader(reader, atr))
                    {
                        SignLog.Line($"[cei] slot \"{reader}\" ATR {(atr.Length == 0 ? "(none)" : Convert.ToHexString(atr))}");
                        return reader;
                    }
                }
                catch (Exception ex) { SignLog.Line($"[cei] slot \"{reader}\" {ex.Message}"); }
        return null;
    }

    public static CeiCardInfo ReadCardInformation(string authPin)
    {
        // Non-digits are removed before the length check, so "12 34" counts as the four-digit PIN
        // 1234.
        var pin = new string(authPin.Where(char.IsDigit).ToArray());
        if (pin.Length != 4)
            throw new TokenException(TokenErrorKind.PinRequired, L10n.Get("card_pin"));
        var reader = FirstPresentReader() ?? throw TokenException.NotFound();
        using var card = Pcsc.Connect(reader, exclusive: false)
            ?? throw TokenException.NotFound();
        SignLog.Line("[cei] contact identity read start");
        SignLog.Line($"[cei] slot \"{reader}\" ATR {(card.Atr() is { Length: > 0 } atr ? Convert.ToHexString(atr) : "(none)")}");
        // The status of the master-file select is only logged. The root applet select that follows
        // is the one that must succeed.
        var root = card.Send(0xA4, 0x00, 0x0C, [0x3F, 0x00]);
        SignLog.Line($"[cei] SELECT MF SW {root.Sw:X4}");
        SelectAid(card, CeiIdentityMap.RootAid, "SELECT root");
        SelectAid(card, CeiIdentityMap.EdataAid, "SELECT EDATA");
        VerifyAuthPin(card, pin);
        var info = new CeiCardInfo();
        foreach (var fileId in CeiIdentityMap.EdataFileIds)
        {
            var data = TryReadFile(card, fileId);
            if (data.Length > 0) CeiEdata.Absorb(data, fileId, info);
            // Reading stops as soon as the 13-digit personal number, surname, address and document
            // number are all present, which saves the remaining file reads.
            if (PrintedIdentityComplete(info)) break;
        }
        if (!string.IsNullOrEmpty(info.DisplayName)) CeiHolder.Remember(info.DisplayName);
        // Failing to read the certificate here only loses the certificate fields. The identity
        // data already read is still returned.
        try
        {
            PrepareGenPki(card);
            var cert = ReadSigningCertificate(card);
            CeiHolder.Remember(cert);
            var parsed = X509Identity.Parse(cert);
            if (parsed is not null) info.MergeCertificate(parsed);
        }
        catch (Exception ex) { SignLog.Line($"[cei] certificate after identity {ex.Message}"); }
        SignLog.Line($"[cei] identity fields cnp={info.PersonalNumber.Length > 0} address={info.Address.Length > 0} cert={info.ReadCertificate}");
        // Throws only when neither the identity files nor the certificate produced any data.
        if (info.IsEmpty)
            throw new TokenException(TokenErrorKind.SigningFailed, "The card opened but released no identity files.");
        return info;
    }

    public static byte[] ReadHolderCertificate()
    {
        lock (Pcsc.Gate)
        {
            var reader = FirstPresentReader() ?? throw TokenException.NotFound();
            using var card = Pcsc.Connect(reader, exclusive: false) ?? throw TokenException.NotFound();
            SignLog.Line($"[cei] contact certificate read on \"{reader}\"");
            PrepareGenPki(card);
            return ReadSigningCertificate(card);
        }
    }

    public static TokenSignature Sign(byte[] signedAttrs, string pin)
    {
        // Non-digits are removed first, so six digits with separators still pass.
        var digits = new string(pin.Where(char.IsDigit).ToArray());
        if (digits.Length != 6)
            throw new TokenException(TokenErrorKind.Unsupported, L10n.Get("token_cei_sign_pin"));
        lock (Pcsc.Gate)
        {
            var reader = FirstPresentReader() ?? throw TokenException.NotFound();
            using var card = Pcsc.Connect(reader, exclusive: false) ?? throw TokenException.NotFound();
            SignLog.Line($"[cei] contact sign on \"{reader}\"");
            PrepareGenPki(card);
            // The certificate is read under GenPKI before VERIFY, both to name the holder and to check
            // the signature afterwards.
            var certificate = ReadSigningCertificate(card);
            CeiHolder.Remember(certificate);          // the name comes off the cert, read before any PIN
            // Signing is refused unless the PIN at reference 05 verifies. A wrong or blocked PIN
            // throws before any key is selected.
            VerifyPin(card, 0x05, digits);
            var digest = SHA384.HashData(signedAttrs);
            return new TokenSignature(ComputeSignature(card, digest, certificate), certificate,
                WelveLio.Pdf.TrustStore.Intermediates(certificate), SignatureAlgorithm.EcdsaSha384);
        }
    }

    /// <summary>
    /// The card's own object tree starts at the master file, and the GenPKI
    /// applet has to be selected through the root applet before the signing
    /// certificate will open.
    /// </summary>
    private static void PrepareGenPki(Pcsc.Card card)
    {
        var root = card.Send(0xA4, 0x00, 0x0C, [0x3F, 0x00]);
        SignLog.Line($"[cei] SELECT MF SW {root.Sw:X4}");
        SelectAid(card, CeiIdentityMap.RootAid, "SELECT root");
        SelectAid(card, CeiIdentityMap.GenPkiAid, "SELECT GenPKI");
    }

    private static void SelectAid(Pcsc.Card card, byte[] aid, string label)
    {
        var result = card.Send(0xA4, 0x04, 0x0C, aid);
        SignLog.Line($"[cei] {label} SW {result.Sw:X4}");
        if (!result.Ok)
            throw new TokenException(TokenErrorKind.SigningFailed,
                $"{label} returned SW {result.Sw:X4}.");
    }

    private static bool PrintedIdentityComplete(CeiCardInfo info) =>
        info.PersonalNumber.Length == 13 &&
        !string.IsNullOrEmpty(info.Surname) &&
        !string.IsNullOrEmpty(info.Address) &&
        !string.IsNullOrEmpty(info.DocumentNumber);

    /// <summary>
    /// References are tried in order. A definite wrong-PIN answer stops the loop at once, since
    /// trying the PIN on another reference would spend another retry.
    /// </summary>
    private static void VerifyAuthPin(Pcsc.Card card, string pin)
    {
        TokenException? blocked = null;
        foreach (var reference in CeiIdentityMap.EdataPinRefs)
        {
            try
            {
                VerifyPin(card, reference, pin);
                SignLog.Line($"[cei] EDATA PIN accepted on ref {reference:X2}");
                return;
            }
            catch (TokenException ex) when (ex.Kind == TokenErrorKind.PinIncorrect) { throw; }
            catch (TokenException ex) when (ex.Kind == TokenErrorKind.Blocked) { blocked = ex; }
            catch (TokenException) { SignLog.Line($"[cei] EDATA PIN ref {reference:X2} unused or rejected before check"); }
        }
        // A blocked PIN found on the way is what the person is told, not a generic refusal.
        if (blocked != null) throw blocked;
        throw new TokenException(TokenErrorKind.SigningFailed,
            "The card did not accept the 4-digit PIN on any known reference.");
    }

    private static byte[] TryReadFile(Pcsc.Card card, ushort fileId)
    {
        try { return ReadFile(card, fileId); }
        catch (Exception ex)
        {
            SignLog.Line($"[cei] READ {fileId:X4} skipped ({ex.Message})");
            return [];
        }
    }

    private static void VerifyPin(Pcsc.Card card, byte reference, string pin)
    {
        var ascii = System.Text.Encoding.ASCII.GetBytes(pin);
        // Example: PIN 1234 is sent as 31 32 33 34 followed by eight FF bytes, twelve bytes in
        // all.
        var padded = new byte[12];
        Array.Fill(padded, (byte)0xFF);
        ascii.CopyTo(padded, 0);
        var response = card.Send(0x20, 0x00, reference, padded);
        if (!response.Ok && DidNotReachThePin(response.Sw))
        {
            SignLog.Line($"[cei] VERIFY ref {reference:X2} SW {response.Sw:X4}; retrying unpadded");
            response = card.Send(0x20, 0x00, reference, ascii);
        }
        if (response.Ok) return;
        SignLog.Line($"[cei] VERIFY ref {reference:X2} SW {response.Sw:X4}");
        if (response.Sw is 0x6983 or 0x6984) throw TokenException.Blocked();
        // 63Cx carries the number of tries left in its low nibble. For example, 63C2 means two
        // tries remain.
        if ((response.Sw & 0xFFF0) == 0x63C0) throw TokenException.PinWrong(response.Sw & 0x0F);
        if (response.Sw == 0x6300) throw TokenException.PinWrong();
        throw new TokenException(TokenErrorKind.SigningFailed,
            $"The card rejected the PIN (SW {response.Sw:X4}).");
    }

    // A padded VERIFY that did not reach the PIN: a wrong length, or a command
    // the card refused on its parameters or file. Only these earn the unpadded
    // retry; a real PIN refusal comes back as 63Cx or 6983.
    private static bool DidNotReachThePin(ushort sw) =>
        sw == 0x6700 || sw is >= 0x6A80 and <= 0x6A9F;

    private static byte[] ComputeSignature(Pcsc.Card card, byte[] digest, byte[] certificate)
    {
        const byte keyRef = 0x8E;
        // MSE SET for digital signature selects the card's key reference 8E.
        var set = Tlv(0x80, [0xFF, 0x20, 0x08, 0x00])
                   .Concat(Tlv(0x84, [keyRef])).ToArray();
        var mse = card.Send(0x22, 0x41, 0xA4, set);
        if (!mse.Ok)
            throw new TokenException(TokenErrorKind.SigningFailed,
                $"The card rejected the signing key (SW {mse.Sw:X4}).");

        // Internal authenticate over the bare hash first. If the card hands back
        // nothing, set the PSO signing environment and compute the signature over
        // the hash right-aligned in at least 48 bytes.
        var raw = card.Send(0x88, 0x00, 0x00, digest, expectedLength: 256);
        // The fallback runs when the card fails INTERNAL AUTHENTICATE or answers it with no data.
        if (!raw.Ok || raw.Data.Length == 0)
        {
            var wrapped = Tlv(0x80, [0x54]).Concat(Tlv(0x84, [keyRef])).ToArray();
            if (card.Send(0x22, 0x41, 0xB6, wrapped).Ok)
            {
                // A SHA-384 digest is already 48 bytes, so it goes in unchanged. A shorter digest
                // would be zero-filled on the left.
                var wide = new byte[Math.Max(48, digest.Length)];
                digest.CopyTo(wide, wide.Length - digest.Length);
                raw = card.Send(0x2A, 0x9E, 0x9A, wide, expectedLength: 256);
            }
        }
        var signature = NormaliseSignature(raw.Data, 48);
        // A well-formed signature still throws unless the status was 9000 or one that
        // ReadReturnedData accepts.
        if (signature is null || (!raw.Ok && !CeiIdentityMap.ReadReturnedData(raw.Sw)))
            throw new TokenException(TokenErrorKind.SigningFailed,
                $"The card would not sign (SW {raw.Sw:X4}).");
        // The signature is never returned unless it verifies under the certificate's public key
        // over the same digest.
        if (!VerifyP384(certificate, digest, signature))
            throw new TokenException(TokenErrorKind.SigningFailed,
                "The card produced a signature that does not match its certificate.");
        SignLog.Line($"[cei] contact signature verified, {signature.Length} bytes");
        return signature;
    }

    private static byte[] Tlv(byte tag, byte[] value) =>
        new byte[] { tag, (byte)value.Length }.Concat(value).ToArray();

    // The card answers either with raw r||s or with a DER SEQUENCE of the two
    // INTEGERs; the latter is rebuilt as fixed-width r||s.
    private static byte[]? NormaliseSignature(byte[] data, int width)
    {
        // A 96-byte answer is taken as raw r||s without parsing.
        if (data.Length == width * 2) return data;
        if (data.Length == 0 || data[0] != 0x30) return null;
        var sequence = DerParser.Sequence(data);
        if (sequence is null) return null;
        var body = sequence.Value.Body.AsMemory();
        var rValue = DerParser.Next(ref body);
        if (rValue is not { Tag: 0x02 }) return null;
        var sValue = DerParser.Next(ref body);
        if (sValue is not { Tag: 0x02 }) return null;
        var rNorm = FitInteger(rValue.Value.Body, width);
        if (rNorm is null) return null;
        var sNorm = FitInteger(sValue.Value.Body, width);
        if (sNorm is null) return null;
        return rNorm.Concat(sNorm).ToArray();
    }

    private static bool VerifyP384(byte[] certificate, byte[] digest, byte[] signature)
    {
        try
        {
            using var cert = new System.Security.Cryptography.X509Certificates.X509Certificate2(certificate);
            using var key = cert.GetECDsaPublicKey();
            // Any parse or key failure counts as a mismatch rather than an exception.
            return key is not null && key.VerifyHash(digest, signature);
        }
        catch { return false; }
    }

    private static byte[] ReadSigningCertificate(Pcsc.Card card)
    {
        SelectAid(card, CeiIdentityMap.GenPkiAid, "SELECT GenPKI");
        var der = ReadFile(card, 0xCE8E);
        if (der.Length == 0)
            throw new TokenException(TokenErrorKind.SigningFailed, "Signing certificate unreadable.");
        // Cuts off any padding read after the outer DER SEQUENCE, so the certificate bytes end
        // where its encoding ends.
        return TrimDer(der);
    }

    private static byte[] ReadFile(Pcsc.Card card, ushort fileId)
    {
        var select = new byte[] { (byte)(fileId >> 8), (byte)(fileId & 0xFF) };
        var resp = card.Send(0xA4, 0x02, 0x0C, select);
        SignLog.Line($"[cei] SELECT {fileId:X4} SW {resp.Sw:X4}");
        if (!resp.Ok)
            throw new TokenException(TokenErrorKind.SigningFailed,
                $"SELECT {fileId:X4} returned SW {resp.Sw:X4}.");
        var data = new List<byte>();
        var offset = 0;
        while (offset < MaxObjectBytes)
        {
            // The offset goes in P1 and P2, with bit 7 of P1 cleared so it is not read as a short
            // file identifier. This limits offsets to 15 bits, which covers the 32 KiB cap.
            var p1 = (byte)((offset >> 8) & 0x7F);
            var p2 = (byte)(offset & 0xFF);
            var read = card.Send(0xB0, p1, p2, expectedLength: ReadChunk);
            if ((read.Sw & 0xFF00) == 0x6C00)
            {
                var exact = read.Sw & 0xFF;
                // 6C00 gives no usable length, so the read ends with the data gathered so far.
                if (exact == 0) break;
                read = card.Send(0xB0, p1, p2, expectedLength: exact);
            }
            if (!CeiIdentityMap.ReadReturnedData(read.Sw) || read.Data.Length == 0) break;
            data.AddRange(read.Data);
            offset += read.Data.Length;
            // A short chunk or any status other than 9000 marks the end of the file. For example,
            // 224 bytes and then 100 bytes give a 324-byte file.
            if (read.Sw != 0x9000 || read.Data.Length < ReadChunk) break;
        }
        SignLog.Line($"[cei] READ {fileId:X4} {data.Count} bytes");
        return data.ToArray();
    }

    private static byte[] TrimDer(byte[] data)
    {
        if (data.Length == 0 || data[0] != 0x30) return data;
        return DerParser.Sequence(data)?.Raw ?? data;
    }

    // An ECDSA integer is signed, so a value whose leading bit is set carries a
    // zero byte that a fixed-width window cannot hold. Zero padding is stripped
    // before the window is rebuilt; anything that still will not fit is
    // malformed rather than something to truncate.
    private static byte[]? FitInteger(byte[] value, int width)
    {
        Span<byte> span = value;
        while (span.Length > width && span[0] == 0x00) span = span[1..];
        if (span.Length > width) return null;
        var fixedWidth = new byte[width];
        span.CopyTo(fixedWidth.AsSpan(width - span.Length));
        return fixedWidth;
    }
}
