// A stand-in for WelveLio's web API and an RFC 3161 time-stamp authority, for tests and local
// runs. StubServer builds the app (shared by Program.Main and by tests) and, started in-process,
// gives a test the addresses to point the client at and the in-memory state to read back.

using System.Net;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace WelveLio.StubApi;

public sealed class StubServer : IAsyncDisposable
{
    private readonly WebApplication _app;
    private bool _stopped;

    private StubServer(WebApplication app)
    {
        _app = app;
        State = app.Services.GetRequiredService<StubState>();
        Tsa = app.Services.GetRequiredService<TimeStampAuthority>();
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();
        BaseUrl = new Uri(address.TrimEnd('/') + "/");
    }

    /// <summary>The server root, e.g. http://127.0.0.1:41234/.</summary>
    public Uri BaseUrl { get; }

    /// <summary>Where the client's Brand.ApiBaseUrl should point; ends in "/api/v1/".</summary>
    public Uri ApiBase => new(BaseUrl, "api/v1/");

    /// <summary>The time-stamp authority's URL, for Timestamp.Authorities.</summary>
    public Uri TsaUrl => new(BaseUrl, "tsa");

    public StubState State { get; }

    /// <summary>The authority, with its root and TSA certificates.</summary>
    public TimeStampAuthority Tsa { get; }

    /// <summary>The code last "mailed" to the address, or null.</summary>
    public string? LastCode(string email) => State.LastCode(email);

    /// <summary>The account's stored settings as text (strings as they are, other values as JSON), or null without such an account.</summary>
    public Dictionary<string, string>? Settings(string email) =>
        State.FindUser(email) is { } user
            ? State.GetSettings(user.Id).ToDictionary(p => p.Key,
                p => p.Value.ValueKind == System.Text.Json.JsonValueKind.String ? p.Value.GetString()! : p.Value.GetRawText())
            : null;

    /// <summary>Every diagnostics report received, in order (Number 1, 2, ...).</summary>
    public IReadOnlyList<DiagnosticsReport> Reports => State.Reports;

    /// <summary>Starts a server on 127.0.0.1 at a free port, answering update checks from releasesDir.</summary>
    public static async Task<StubServer> StartAsync(string? releasesDir = null)
    {
        var args = new List<string> { "--urls", "http://127.0.0.1:0" };
        if (releasesDir is not null) args.AddRange(["--releases", releasesDir]);
        var app = Build([.. args], quiet: true);
        await app.StartAsync();
        return new StubServer(app);
    }

    /// <summary>
    /// Builds the app from command-line style arguments: --urls (default http://127.0.0.1:5080; only
    /// loopback IP addresses are allowed) and --releases &lt;dir&gt;.
    /// </summary>
    public static WebApplication Build(string[] args, bool quiet = false)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions
        {
            Args = args,
            ApplicationName = typeof(StubServer).Assembly.GetName().Name,
            ContentRootPath = AppContext.BaseDirectory,
        });
        var urls = builder.Configuration["urls"];
        if (string.IsNullOrWhiteSpace(urls)) builder.WebHost.UseUrls(urls = "http://127.0.0.1:5080");
        foreach (var url in urls.Split(';', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
        {
            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || !IPAddress.TryParse(uri.Host.Trim('[', ']'), out var ip) || !IPAddress.IsLoopback(ip))
                throw new ArgumentException($"The stub listens on loopback addresses only (e.g. http://127.0.0.1:5080), not {url}.");
        }
        if (quiet) builder.Logging.SetMinimumLevel(LogLevel.Warning);

        var releases = builder.Configuration["releases"];
        var state = new StubState(string.IsNullOrWhiteSpace(releases) ? null : Path.GetFullPath(releases));
        var tsa = new TimeStampAuthority();
        builder.Services.AddSingleton(state);
        builder.Services.AddSingleton(tsa);

        var app = builder.Build();
        var api = app.MapGroup("/api/v1");
        AccountRoutes.Map(api, state);
        SettingsRoutes.Map(api, state);
        UpdateRoutes.Map(api, state);
        DiagnosticsRoutes.Map(api, state);
        VaultRoutes.Map(api, state);
        EnvelopeRoutes.Map(api, state);
        TsaRoutes.Map(app, tsa);
        app.MapFallback(() => Api.Error(StatusCodes.Status404NotFound, "No such route."));
        return app;
    }

    public async Task StopAsync()
    {
        if (_stopped) return;
        _stopped = true;
        await _app.StopAsync();
    }

    public async ValueTask DisposeAsync()
    {
        await StopAsync();
        await _app.DisposeAsync();
        Tsa.Dispose();
    }
}
