// A stand-in for WelveLio's web API, for tests and local runs: diagnostics reports. Each upload is
// kept in memory, numbered, and readable in-process (StubState.Reports).

namespace WelveLio.StubApi;

internal static class DiagnosticsRoutes
{
    /// <summary>The limit the client trims its log to.</summary>
    public const int MaxLogChars = 500_000;

    public static void Map(RouteGroupBuilder api, StubState state)
    {
        // POST diagnostics (multipart: log, message?, device_uuid, ..., screenshot file?) -> 201 {report_id}
        api.MapPost("diagnostics", async (HttpRequest request) =>
        {
            // The token is optional: a report from a signed-out app, or with a stale token, is still taken.
            var token = Api.BearerToken(request);
            var user = token is null ? null : state.UserForToken(token);
            if (!request.HasFormContentType)
                return Api.Error(StatusCodes.Status415UnsupportedMediaType, "Send the report as multipart/form-data.");
            var form = await request.ReadFormAsync();
            var fields = form.ToDictionary(f => f.Key, f => f.Value.ToString(), StringComparer.Ordinal);
            if (!fields.TryGetValue("log", out var log) || log.Length == 0)
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "The report has no log.");
            if (log.Length > MaxLogChars)
                return Api.Error(StatusCodes.Status413PayloadTooLarge, $"The log is over {MaxLogChars} characters.");
            byte[]? screenshot = null;
            if (form.Files.GetFile("screenshot") is { } file)
            {
                using var buffer = new MemoryStream();
                await file.CopyToAsync(buffer);
                screenshot = buffer.ToArray();
            }
            var report = state.AddReport(user?.Id, fields, screenshot);
            Console.WriteLine($"[diagnostics] {report.ReportId}: {log.Length} chars of log"
                              + (screenshot is null ? "" : $", {screenshot.Length} bytes of screenshot"));
            // report_id is a string: the client reads it with GetString().
            return Results.Json(new { report_id = report.ReportId }, statusCode: StatusCodes.Status201Created);
        });
    }
}
