// A stand-in for an RFC 3161 time-stamp authority, for tests and local runs: the HTTP side
// (RFC 3161 §3.4). The work is done by TimeStampAuthority.

namespace WelveLio.StubApi;

internal static class TsaRoutes
{
    /// <summary>Requests are a hash and a few fields; anything far larger is not a TimeStampReq.</summary>
    private const int MaxRequestBytes = 64 * 1024;

    public static void Map(WebApplication app, TimeStampAuthority tsa)
    {
        // POST /tsa (application/timestamp-query) -> 200 application/timestamp-reply.
        // A request the authority refuses is still a 200, with the refusal inside the reply.
        app.MapPost("/tsa", async (HttpRequest request) =>
        {
            if (!string.Equals(request.ContentType?.Split(';')[0].Trim(), "application/timestamp-query", StringComparison.OrdinalIgnoreCase))
                return Api.Error(StatusCodes.Status415UnsupportedMediaType, "Send application/timestamp-query.");
            using var body = new MemoryStream();
            if (request.ContentLength is not > MaxRequestBytes) await request.Body.CopyToAsync(body);
            if (request.ContentLength > MaxRequestBytes || body.Length > MaxRequestBytes)
                return Api.Error(StatusCodes.Status413PayloadTooLarge, "The request is too large.");
            return Results.Bytes(tsa.Respond(body.ToArray()), "application/timestamp-reply");
        });
    }
}
