using System.Net.Http.Headers;
using System.Security.Cryptography;
using WelveLio.Crypto;

namespace WelveLio.Pdf;

/// <summary>RFC 3161 zaman damgası: imza değerinin SHA-256 özeti için zaman damgası belirteci alınır ve
/// imzanın imzasız özniteliği olarak hazırlanır.</summary>
public static class Timestamp
{
    /// <summary>Sırayla denenen zaman damgası sağlayıcıları; WELVELIO_TSA (virgülle ayrılmış) varsa onun listesi.</summary>
    public static string[] Authorities =>
        System.Environment.GetEnvironmentVariable("WELVELIO_TSA") is { Length: > 0 } list
            ? list.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : ["https://timestamp.sectigo.com", "http://timestamp.digicert.com"];

    // 1.2.840.113549.1.9.16.2.14 — signature-time-stamp-token
    public static readonly byte[] AttributeOid = Der.Oid("1.2.840.113549.1.9.16.2.14");

    /// <summary>
    /// Returns null when no authority yields a verified token. One request, with one nonce, is sent
    /// to each authority in turn.
    /// </summary>
    public static async Task<byte[]?> TokenAsync(byte[] signatureValue, TimeSpan timeout)
    {
        // A signature time-stamp covers the signature value, not the document.
        var digest = SHA256.HashData(signatureValue);
        // Nonce: 0x00 öneki + 8 rasgele bayt; INTEGER pozitif kalır.
        var request = Request(digest, RandomNumberGenerator.GetBytes(8));

        // HttpClient.Timeout applies per request, so with two authorities the total wait can reach
        // twice the timeout.
        using var http = new HttpClient { Timeout = timeout };
        foreach (var authority in Authorities)
        {
            try
            {
                using var content = new ByteArrayContent(request);
                content.Headers.ContentType = new MediaTypeHeaderValue("application/timestamp-query");
                using var response = await http.PostAsync(authority, content);
                if (response.StatusCode == System.Net.HttpStatusCode.OK)
                {
                    var token = TokenFromResponse(await response.Content.ReadAsByteArrayAsync());
                    if (token != null)
                    {
                        // Belirtecin bizim özetimize ait olduğu TSTInfo içindeki imprint ile doğrulanır.
                        var info = TimestampInfo.Parse(token);
                        if (info != null && info.Imprint.AsSpan().SequenceEqual(digest)) return token;
                    }
                }
            }
            catch
            {
                // Sağlayıcıya ulaşılamazsa sıradakine geçilir.
            }
            // Logged after any failure, whether an exception, a non-200 status, an unusable
            // response or an imprint mismatch.
            SignLog.Line("timestamp " + authority + " no answer");
        }
        return null;
    }

    /// <summary>TimeStampReq: sürüm 1, SHA-256 özeti, nonce ve certReq = TRUE.</summary>
    public static byte[] Request(byte[] digest, byte[] nonce) =>
        Der.Sequence(
            Der.Integer(1),
            Der.Sequence(Der.Algorithm(Der.Sha256, true), Der.OctetString(digest)),
            Der.Integer([.. new byte[] { 0 }, .. nonce]),
            [0x01, 0x01, 0xFF]);                                    // certReq = TRUE

    /// <summary>TimeStampResp içinden TimeStampToken’ı (ContentInfo) çıkarır; yanıt geçersizse <c>null</c>.</summary>
    public static byte[]? TokenFromResponse(byte[] data)
    {
        // TimeStampResp is a SEQUENCE of PKIStatusInfo and an optional token, and a rejection
        // carries no token.
        if (DerParser.Sequence(data) is not { Tag: 0x30 } answer) return null;
        var cursor = answer.Body.AsMemory();

        // PKIStatusInfo: yalnızca "granted" (0) ve "grantedWithMods" (1) kabul edilir.
        if (DerParser.Next(ref cursor) is not { } status) return null;
        var statusCursor = status.Body.AsMemory();
        if (DerParser.Next(ref statusCursor) is not { } grant) return null;
        // Only a one-byte INTEGER 0 or 1 passes; rejection (2) and higher statuses return null.
        if (grant.Tag != 0x02 || grant.Body.Length != 1 || grant.Body[0] > 1) return null;

        if (DerParser.Next(ref cursor) is not { Tag: 0x30 } token) return null;
        // Raw keeps the tag and length, so the full ContentInfo is returned.
        return token.Raw;
    }

    /// <summary>Belirteci signature-time-stamp-token imzasız özniteliğine sarar.</summary>
    public static byte[] UnsignedAttribute(byte[] token) =>
        Der.Sequence(AttributeOid, Der.Set([token]));
}

/// <summary>
/// The message comes from a localization key, so it follows the current language.
/// </summary>
public sealed class TimestampUnavailableException : Exception
{
    public TimestampUnavailableException() : base(L10n.Get("timestamp_error_unavailable")) { }
}
