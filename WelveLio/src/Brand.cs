namespace WelveLio;

/// <summary>The strings that change when this is made the WelveLio product.</summary>
public static class Brand
{
    public const string DisplayName = "WelveLio";
    public const string LegalEntity = "TORROREL SRL";
    public const string WebsiteHost = "signer.example";
    public const string BundleIdentifier = "ro.torrorel.signer";
    public const string Version = "1.0.10";
    public const string Build = "86";
    public const string Channel = "appstore";
    public static string AboutLine => $"{DisplayName} · {LegalEntity}";
    public static Uri WebsiteUrl => new($"https://{WebsiteHost}");

    /// <summary>
    /// The trailing slash matters because callers append the endpoint as text, e.g.
    /// ".../api/v1/diagnostics".
    /// </summary>
    public static Uri ApiBaseUrl => ApiOverride ?? new($"https://{WebsiteHost}/api/v1/");
    /// <summary>WELVELIO_API points the app at another server, such as a local stand-in.</summary>
    static Uri? ApiOverride => System.Environment.GetEnvironmentVariable("WELVELIO_API") is { Length: > 0 } url ? new(url) : null;
}
