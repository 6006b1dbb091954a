// A stand-in for WelveLio's web API, for tests and local runs: the preferences kept on the
// account. The client pushes its full snapshot each time, so PUT replaces the stored map.

using System.Text.Json;

namespace WelveLio.StubApi;

internal static class SettingsRoutes
{
    public static void Map(RouteGroupBuilder api, StubState state)
    {
        // GET settings?device_uuid= -> 200 {settings{...}}
        api.MapGet("settings", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return Results.Ok(new { settings = state.GetSettings(user.Id) });
        });

        // PUT settings {settings{...}, device_uuid} -> 200 {settings{...}}
        api.MapPut("settings", async (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            var body = await Api.ReadObjectAsync(request);
            if (body is not { } b || !b.TryGetProperty("settings", out var s) || s.ValueKind != JsonValueKind.Object)
                return Api.Error(StatusCodes.Status400BadRequest, "Send the settings as an object.");
            var map = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
            foreach (var p in s.EnumerateObject())
            {
                if (p.Value.ValueKind is JsonValueKind.Object or JsonValueKind.Array)
                    return Api.Error(StatusCodes.Status422UnprocessableEntity, $"Setting {p.Name} must be a string, number or boolean.");
                map[p.Name] = p.Value.Clone();
            }
            state.PutSettings(user.Id, map);
            return Results.Ok(new { settings = map });
        });
    }
}
