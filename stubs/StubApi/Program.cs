// A stand-in for WelveLio's web API and an RFC 3161 time-stamp authority, for tests and local runs.
//   dotnet run --project stubs/StubApi -- --urls http://127.0.0.1:5080 --releases <dir>

namespace WelveLio.StubApi;

internal static class Program
{
    public static async Task Main(string[] args)
    {
        var app = StubServer.Build(args);
        var state = app.Services.GetRequiredService<StubState>();
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            foreach (var url in app.Urls)
                Console.WriteLine($"[stub] API {url.TrimEnd('/')}/api/v1/  TSA {url.TrimEnd('/')}/tsa  releases {state.ReleasesDir ?? "(none)"}");
        });
        await app.RunAsync();
    }
}
