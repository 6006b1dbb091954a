// A stand-in for WelveLio's web API, for tests and local runs: sign-in by mailed code, the
// account itself, sign-out and account deletion. "Mailing" a code prints it to the console and
// keeps it readable in-process (StubState.LastCode).

using System.Text.Json;

namespace WelveLio.StubApi;

internal static class AccountRoutes
{
    public static void Map(RouteGroupBuilder api, StubState state)
    {
        // POST auth/request-code {email} -> 200 {"sent": true}
        api.MapPost("auth/request-code", async (HttpRequest request) =>
        {
            var body = await Api.ReadObjectAsync(request);
            var email = body is { } b ? Api.Text(b, "email") : null;
            if (email is null || !StubState.NormalizeEmail(email).Contains('@'))
                return Api.Error(StatusCodes.Status400BadRequest, "Enter a valid email address.");
            email = StubState.NormalizeEmail(email);
            var code = state.IssueCode(email);
            Console.WriteLine($"[mail] to {email}: your WelveLio sign-in code is {code}");
            return Results.Ok(new { sent = true });
        });

        // POST auth/verify-code {email, code, device} -> 200 {token, user}; a wrong or expired code -> 422.
        api.MapPost("auth/verify-code", async (HttpRequest request) =>
        {
            var body = await Api.ReadObjectAsync(request);
            if (body is not { } b || Api.Text(b, "email") is not { } email || Api.Text(b, "code") is not { } code)
                return Api.Error(StatusCodes.Status400BadRequest, "Send the email address and the code.");
            email = StubState.NormalizeEmail(email);
            if (!state.TakeCode(email, code.Trim()))
                return Api.Error(StatusCodes.Status422UnprocessableEntity, "That code is wrong or has expired.");
            JsonElement? device = b.TryGetProperty("device", out var d) && d.ValueKind == JsonValueKind.Object ? d : null;
            var (user, session) = state.SignIn(email, device);
            return Results.Ok(new { token = session.Token, user = Api.UserJson(user) });
        });

        // GET me -> 200 {user, features{envelopes}}
        api.MapGet("me", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            return Results.Ok(new { user = Api.UserJson(user), features = new { envelopes = user.Envelopes } });
        });

        // POST auth/logout -> 204; ends this token only.
        api.MapPost("auth/logout", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out var token, out var error) is null) return error;
            state.EndSession(token);
            return Results.NoContent();
        });

        // DELETE me -> 204; the account, all its tokens and its settings go.
        api.MapDelete("me", (HttpRequest request) =>
        {
            if (Api.Authenticate(request, state, out _, out var error) is not { } user) return error;
            state.DeleteUser(user.Id);
            return Results.NoContent();
        });
    }
}
