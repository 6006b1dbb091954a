// A stand-in for WelveLio's web API, for tests and local runs: helpers every route file shares
// (the {"message": "..."} error body, reading a JSON body, the Bearer token).

using System.Text.Json;

namespace WelveLio.StubApi;

internal static class Api
{
    /// <summary>The error shape the client reads: {"message": "..."}.</summary>
    public static IResult Error(int status, string message) =>
        Results.Json(new { message }, statusCode: status);

    /// <summary>The request body as a JSON object, or null when it is missing, not JSON or not an object.</summary>
    public static async Task<JsonElement?> ReadObjectAsync(HttpRequest request)
    {
        try
        {
            var body = await JsonSerializer.DeserializeAsync<JsonElement>(request.Body);
            return body.ValueKind == JsonValueKind.Object ? body : null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>A string member of a JSON object, or null when absent or not a string.</summary>
    public static string? Text(JsonElement obj, string name) =>
        obj.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>The token after "Bearer ", or null.</summary>
    public static string? BearerToken(HttpRequest request)
    {
        var header = request.Headers.Authorization.ToString();
        return header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase) && header.Length > 7
            ? header[7..].Trim()
            : null;
    }

    /// <summary>
    /// The signed-in user behind the request's Bearer token. When there is none, <paramref name="error"/>
    /// is the 401 to answer with.
    /// </summary>
    public static StubUser? Authenticate(HttpRequest request, StubState state, out string token, out IResult error)
    {
        token = BearerToken(request) ?? "";
        var user = token.Length > 0 ? state.UserForToken(token) : null;
        error = user is null
            ? Error(StatusCodes.Status401Unauthorized, token.Length == 0 ? "Sign in first." : "Your session has ended. Sign in again.")
            : Results.Empty;
        return user;
    }

    /// <summary>The user object as the client's AccountUser reads it.</summary>
    public static object UserJson(StubUser user) => new
    {
        id = user.Id,
        email = user.Email,
        first_name = user.FirstName,
        last_name = user.LastName,
        phone = user.Phone,
        sync_mode = user.SyncMode,
    };
}
