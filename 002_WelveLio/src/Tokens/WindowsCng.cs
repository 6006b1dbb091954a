using System.Linq;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace WelveLio.Tokens;

/// <summary>Minimal subset of the PC/SC API for ISO 7816 smart-card readers.</summary>
public static class Pcsc
{
    private const int ScardSSuccess = 0;
    private const int ScardENoReadersAvailable = unchecked((int)0x8010002E);
    private const int ScardEInsufficientBuffer = unchecked((int)0x80100008);

    private const int ScardScopeUser = 0;

    private const int ScardShareExclusive = 1;

    private const int ScardShareShared = 2;

    private const int ScardProtocolT0 = 0x00000001;
    private const int ScardProtocolT1 = 0x00000002;
    private const int ScardLeaveCard = 0;

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardEstablishContext(int scope, nint r1, nint r2, out nint ctx);

    [DllImport("winscard.dll")]
    private static extern int SCardReleaseContext(nint ctx);

    [DllImport("winscard.dll", EntryPoint = "SCardListReadersW", CharSet = CharSet.Unicode)]
    private static extern int SCardListReaders(nint ctx, string? groups, char[]? readers, ref int length);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardConnect(nint ctx, string reader, int share, int proto, out nint card, ref int active);

    [DllImport("winscard.dll")]
    private static extern int SCardDisconnect(nint card, int disposition);

    [DllImport("winscard.dll")]
    private static extern int SCardTransmit(nint card, nint sendPci, byte[] send, int sendLen, nint recvPci, byte[] recv, ref int recvLen);

    [DllImport("winscard.dll", CharSet = CharSet.Unicode)]
    private static extern int SCardStatus(nint card, string? reader, ref int readerLen, ref int state, ref int proto, byte[]? atr, ref int atrLen);

    public static List<string> ListReaders()
    {
        // Every PC/SC failure in this method yields an empty list rather than an exception.
        if (SCardEstablishContext(ScardScopeUser, 0, 0, out var ctx) != ScardSSuccess) return [];
        try
        {
            var len = 0;
            var r = SCardListReaders(ctx, null, null, ref len);
            // The reader list is a multi-string ending in a double NUL. A length of 1 or less
            // means only a terminator, so there are no readers.
            if (r == ScardENoReadersAvailable || len <= 1) return [];
            if (r != ScardSSuccess && r != ScardEInsufficientBuffer) return [];
            var buf = new char[len];
            r = SCardListReaders(ctx, null, buf, ref len);
            if (r != ScardSSuccess) return [];
            // The length includes the embedded and trailing NULs. RemoveEmptyEntries drops them,
            // so only reader names remain.
            var s = new string(buf, 0, Math.Max(0, len));
            return [.. s.Split('\0', StringSplitOptions.RemoveEmptyEntries)];
        }
        finally { _ = SCardReleaseContext(ctx); }
    }

    /// <summary>The PC/SC API keeps one responder sequence per context/card. Providers can run while
    /// the chain is being finished, so serialize the complete select-key-card exchange.</summary>
    public static readonly object Gate = new();

    private static readonly nint IoPciT0 = GetPci(ScardProtocolT0);
    private static readonly nint IoPciT1 = GetPci(ScardProtocolT1);

    public static Card? Connect(string reader, bool exclusive = false)
    {
        // Each Card gets its own context, so callers needing one sequence across cards should hold
        // Gate.
        if (SCardEstablishContext(ScardScopeUser, 0, 0, out var ctx) != ScardSSuccess) return null;
        var active = 0;
        var share = exclusive ? ScardShareExclusive : ScardShareShared;
        if (SCardConnect(ctx, reader, share, ScardProtocolT0 | ScardProtocolT1, out var card, ref active) != ScardSSuccess)
        {
            // A failed connect owns no card handle, so only the context is released here.
            _ = SCardReleaseContext(ctx);
            return null;
        }
        // The Card owns both handles. Dispose releases the card first and then the context.
        return new Card(ctx, card, active);
    }

    private static nint GetPci(int proto)
    {
        // This builds an 8-byte SCARD_IO_REQUEST: the protocol at offset 0 and the structure
        // length (8) at offset 4. It is allocated once per protocol in a static field and shared
        // by every Send.
        var p = Marshal.AllocHGlobal(8);
        Marshal.WriteInt32(p, proto);
        Marshal.WriteInt32(p, 4, 8);
        return p;
    }

    public sealed class Card : IDisposable
    {
        private readonly nint _ctx, _card;

        private readonly int _proto;

        public Card(nint ctx, nint card, int proto) { _ctx = ctx; _card = card; _proto = proto; }
        /// <summary>
        /// Any active protocol other than T=0 is reported as T=1.
        /// </summary>
        public string ProtocolName => _proto == ScardProtocolT0 ? "T=0" : "T=1";

        /// <summary>Encode is the public entry for the PC/SC protocol adapter and its tests.</summary>
        public static byte[] Encode(byte ins, byte p1, byte p2, byte[]? data, int? le, bool t0)
        {
            // T=0 sends command data as Lc and only then reveals the status. Le > 0 cannot be
            // carried in the same APDU; the status 61 xx is the reader's way to request the body.
            List<byte> apdu = [0, ins, p1, p2];
            // Lc is a single byte, so the data must be 255 bytes or fewer for the length to be
            // encoded correctly.
            if (data is { Length: > 0 }) { apdu.Add((byte)data.Length); apdu.AddRange(data); }
            // Under T=0, when command data is present, Le is left out and the body is fetched
            // later through 61xx and GET RESPONSE. The cast keeps only the low byte, so an Le of
            // 256 is sent as 00.
            if (le is int l && !(t0 && data is { Length: > 0 })) apdu.Add(unchecked((byte)l));
            return [.. apdu];
        }

        public static int? GetResponseLe(ushort sw) => (sw & 0xFF00) != 0x6100 ? null : (sw & 0xFF) is 0 ? 256 : sw & 0xFF;

        /// <summary>The accepted ATR determines T=0/T=1 and therefore how APDUs are framed.</summary>
        public byte[] Atr()
        {
            var state = 0;
            var proto = 0;
            // 32 is the starting capacity for the ATR. SCardStatus updates atrLen, and the array
            // is trimmed to it. The return code is ignored, so a failed call can yield a
            // zero-filled or empty result.
            var atrLen = 32;
            var readerLen = 0;
            var atr = new byte[atrLen];
            _ = SCardStatus(_card, null, ref readerLen, ref state, ref proto, atr, ref atrLen);
            return atr[..Math.Max(0, atrLen)];
        }

        public Apdu Send(byte ins, byte p1, byte p2, byte[]? data, int? le)
        {
            var t0 = _proto == ScardProtocolT0;
            var apdu = Encode(ins, p1, p2, data, le, t0);
            // The buffer holds at least 256 bytes plus the two status bytes. A larger Le grows it
            // to Le + 2.
            var recv = new byte[Math.Max(le ?? 256, 256) + 2];
            var recvLen = recv.Length;
            var pci = t0 ? IoPciT0 : IoPciT1;
            if (SCardTransmit(_card, pci, apdu, apdu.Length, 0, recv, ref recvLen) != ScardSSuccess || recvLen < 2)
                throw new TokenException(TokenErrorKind.WrongProtocol, $"The card did not answer INS {ins:X2}.");
            // The status word is always the last two bytes received. For example, ...90 00 gives
            // 0x9000, and the rest is the body.
            var sw = (ushort)((recv[recvLen - 2] << 8) | recv[recvLen - 1]);
            var body = recv[..(recvLen - 2)];
            if (GetResponseLe(sw) is { } more)
            {
                // T=0 transport protocol: this status completes the receive phase and asks the
                // reader for the body; it is not an error or a true PIN-retry counter.
                var rest = Send(0xC0, 0, 0, null, more);
                // Each GET RESPONSE that itself answers 61xx recurses. The bytes come back in the
                // order they arrived, and the final status is the last one in the chain.
                var combined = new byte[body.Length + rest.Data.Length];
                body.CopyTo(combined, 0); rest.Data.CopyTo(combined, body.Length);
                return new Apdu(rest.Sw, combined);
            }
            if (t0 && data is { Length: > 0 } && le is { } n)
            {
                // Some old CCID/driver stacks drop the command body and answer a bare successful
                // status. One GET RESPONSE turns that into the correct body transfer; if the body
                // is still absent, the empty response is returned as it came.
                if (sw == 0x9000 && body.Length == 0 && n > 0)
                {
                    var retry = Send(0xC0, 0, 0, null, n);
                    // If the retry is also empty, the original bare 9000 and empty body are
                    // returned.
                    if (retry.Data.Length > 0) return retry;
                }
            }
            return new Apdu(sw, body);
        }

        public void Dispose()
        {
            _ = SCardDisconnect(_card, ScardLeaveCard);
            _ = SCardReleaseContext(_ctx);
        }
    }
}

/// <summary>Windows certificate store fallback.</summary>
public sealed partial class WindowsCngBackend : ITokenBackend
{
    public string Id => "cng";
    public TokenKind Kind => TokenKind.WindowsCng;

    public Task<IReadOnlyList<SigningIdentity>> AvailableIdentitiesAsync()
    {
        var list = new List<SigningIdentity>();
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            foreach (var c in store.Certificates)
                if (LooksLikeSigningCert(c)) list.Add(new SigningIdentity(
                    "cng." + c.Thumbprint,
                    c.GetNameInfo(X509NameType.SimpleName, false),
                    c.GetNameInfo(X509NameType.SimpleName, true),
                    c.NotAfter, TokenKind.WindowsCng, TrustStoreLooksQualified(c), Id));
        }
        catch (Exception ex) { SignLog.Line("[cng] " + ex.Message); }
        // A store error is logged, and whatever was collected before it is still returned.
        return Task.FromResult<IReadOnlyList<SigningIdentity>>(list);
    }

    public Task<byte[]?> CertificateAsync(SigningIdentity identity)
        => Task.FromResult(Find(identity)?.RawData);

    public Task<TokenSignature> SignAuthenticatedAttributesAsync(byte[] signedAttrsSet, SigningIdentity identity, string pin)
        => Task.FromResult(SignWith(Find(identity) ?? throw TokenException.NotFound(), signedAttrsSet));

    /// <summary>Signs with the store certificate whose DER matches the given one, as a fallback
    /// after the PC/SC path failed.</summary>
    public static TokenSignature? TrySignMatching(byte[] certificateDer, byte[] signedAttrsSet)
    {
        if (certificateDer.Length == 0) return null;
        try
        {
            using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
            store.Open(OpenFlags.ReadOnly);
            var cert = store.Certificates.Cast<X509Certificate2>().FirstOrDefault(
                c => c.HasPrivateKey && c.RawData.AsSpan().SequenceEqual(certificateDer));
            if (cert is null) return null;
            SignLog.Line("[cng] matching store certificate, signing after PC/SC HASH failed");
            return SignWith(cert, signedAttrsSet);
        }
        catch (TokenException) { throw; }
        catch (CryptographicException ex) when (LooksLikeBadPin(ex))
        {
            // Returning null lets the caller report the original PC/SC failure rather than this
            // fallback's PIN error.
            SignLog.Line("[cng] fallback PIN rejected; keeping the PC/SC error");
            return null;
        }
        catch (Exception ex)
        {
            SignLog.Line("[cng] fallback " + ex.Message);
            return null;
        }
    }

    private static TokenSignature SignWith(X509Certificate2 cert, byte[] signedAttrsSet)
    {
        try
        {
            // RSA hashes the attributes itself with SHA-256 and PKCS#1 v1.5 padding. ECDSA is
            // given the SHA-256 digest explicitly. On .NET, SignHash returns the raw r||s form,
            // not DER.
            if (cert.GetRSAPrivateKey() is RSA rsa)
                return new TokenSignature(
                    rsa.SignData(signedAttrsSet, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1),
                    cert.RawData, [], SignatureAlgorithm.RsaSha256);
            if (cert.GetECDsaPrivateKey() is ECDsa ec)
            {
                var digest = SHA256.HashData(signedAttrsSet);
                return new TokenSignature(
                    ec.SignHash(digest), cert.RawData, [], SignatureAlgorithm.EcdsaSha256);
            }
        }
        catch (CryptographicException ex) when (LooksLikeBadPin(ex))
        {
            // Key access failures whose message mentions a PIN, denial or cancellation surface as
            // a wrong PIN.
            throw TokenException.PinWrong();
        }
        // This is reached only when the certificate has neither an RSA nor an ECDSA private key.
        throw new TokenException(TokenErrorKind.Unsupported, "This Windows certificate cannot sign.");
    }

    private static X509Certificate2? Find(SigningIdentity identity)
    {
        using var store = new X509Store(StoreName.My, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadOnly);
        // Ids are accepted with or without the "cng." prefix. The thumbprint comparison is exact
        // and case-sensitive.
        var thumb = identity.Id.StartsWith("cng.") ? identity.Id[4..] : identity.Id;
        return store.Certificates.FirstOrDefault(c => c.Thumbprint == thumb);
    }

    private static bool LooksLikeSigningCert(X509Certificate2 cert)
    {
        // Certificates without a private key, or past NotAfter in local time, are never offered.
        if (!cert.HasPrivateKey || cert.NotAfter < DateTime.Now) return false;
        var subject = cert.GetNameInfo(X509NameType.SimpleName, false) ?? "";
        var issuer = cert.GetNameInfo(X509NameType.DnsName, false) ?? "";
        var alt = cert.GetNameInfo(X509NameType.SimpleName, true) ?? "";
        if (IsDevelopmentHost(subject) || IsDevelopmentHost(issuer) ||
            IsDevelopmentHost(alt))
            return false;
        var ku = cert.Extensions.OfType<X509KeyUsageExtension>().FirstOrDefault();
        // A certificate with no key usage extension is not excluded here. Only one that lists
        // neither signing bit is rejected.
        if (ku is not null && !ku.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation) &&
            !ku.KeyUsages.HasFlag(X509KeyUsageFlags.DigitalSignature))
            return false;
        // A qualified trust store, or the non-repudiation bit, accepts the certificate before the
        // extended key usage list is consulted.
        if (TrustStoreLooksQualified(cert)) return true;
        if (ku?.KeyUsages.HasFlag(X509KeyUsageFlags.NonRepudiation) == true) return true;
        var eku = cert.Extensions.OfType<X509EnhancedKeyUsageExtension>().FirstOrDefault();
        if (eku is not null)
            // Smart card logon, document signing and Adobe PDF signing.
            if (eku.EnhancedKeyUsages.Cast<Oid>().Any(o =>
                o.Value is "1.3.6.1.4.1.311.20.2.2" or "1.3.6.1.5.5.7.3.36" or "1.2.840.113583.1.1.5"))
                return true;
        // A certificate that has digital signature but fails every test above is not offered.
        return false;
    }

    private static bool IsDevelopmentHost(string name)
    {
        // The match is case-insensitive and ignores surrounding whitespace. "Dev.Local " matches
        // through the ".local" suffix.
        var value = name.Trim().ToLowerInvariant();
        return value is "localhost" or "127.0.0.1" or "::1" ||
               value.Contains("localhost", StringComparison.Ordinal) ||
               value.Contains("iis express", StringComparison.Ordinal) ||
               value.Contains("asp.net", StringComparison.Ordinal) ||
               value.EndsWith(".local", StringComparison.Ordinal);
    }

    private static bool LooksLikeBadPin(CryptographicException ex)
    {
        // The message text is lowercased first, so "PIN" and "pin" both count.
        var m = ex.Message.ToLowerInvariant();
        return m.Contains("pin") || m.Contains("denied") || m.Contains("cancelled");
    }
}
