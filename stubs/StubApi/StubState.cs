// A stand-in for WelveLio's web API, for tests and local runs: the in-memory state every route
// shares. Nothing is written to disk; a new server starts empty. One lock guards it all.

using System.Security.Cryptography;
using System.Text.Json;

namespace WelveLio.StubApi;

/// <summary>An account, made on its first sign-in.</summary>
public sealed class StubUser
{
    public required int Id { get; init; }
    public required string Email { get; init; }
    public string FirstName { get; set; } = "";
    public string LastName { get; set; } = "";
    public string Phone { get; set; } = "";
    public string SyncMode { get; set; } = "auto";
    /// <summary>Whether GET me reports the paid Envelopes licence (features.envelopes). Unpaid
    /// unless a test's own call grants it (here, or through StubState.GrantEnvelopes).</summary>
    public bool Envelopes { get; set; }
}

/// <summary>A bearer token and what the client said about its device when it signed in.</summary>
public sealed record StubSession(string Token, int UserId, JsonElement? Device, DateTimeOffset Created);

/// <summary>One received diagnostics upload. Fields holds every text part (log, message, device_uuid, ...).</summary>
public sealed record DiagnosticsReport(
    int Number,
    string ReportId,
    DateTimeOffset Received,
    int? UserId,
    IReadOnlyDictionary<string, string> Fields,
    byte[]? Screenshot)
{
    public string Log => Fields.TryGetValue("log", out var log) ? log : "";
}

public sealed partial class StubState
{
    /// <summary>How long a mailed code stays good.</summary>
    public static readonly TimeSpan CodeLifetime = TimeSpan.FromMinutes(15);

    private readonly object _gate = new();
    private readonly Dictionary<string, (string Code, DateTimeOffset Expires)> _codes = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _lastMailed = new(StringComparer.Ordinal);
    private readonly Dictionary<int, StubUser> _users = new();
    private readonly Dictionary<string, StubSession> _sessions = new(StringComparer.Ordinal);
    private readonly Dictionary<int, Dictionary<string, JsonElement>> _settings = new();
    private readonly List<DiagnosticsReport> _reports = new();
    private readonly HashSet<string> _envelopeGrants = new(StringComparer.Ordinal);
    private int _nextUserId = 1;

    public StubState(string? releasesDir) => ReleasesDir = releasesDir;

    /// <summary>Folder scanned for release.json files on each update check; null means no releases.</summary>
    public string? ReleasesDir { get; }

    public static string NormalizeEmail(string email) => email.Trim().ToLowerInvariant();

    // ── codes ───────────────────────────────────────────────────────────────────────────────────

    /// <summary>Makes a fresh random 6-digit code for the address, replacing any earlier one.</summary>
    public string IssueCode(string email)
    {
        var code = RandomNumberGenerator.GetInt32(0, 1_000_000).ToString("D6");
        lock (_gate)
        {
            _codes[email] = (code, DateTimeOffset.UtcNow + CodeLifetime);
            _lastMailed[email] = code;
        }
        return code;
    }

    /// <summary>The code last mailed to the address (even if already used), or null.</summary>
    public string? LastCode(string email)
    {
        lock (_gate) return _lastMailed.TryGetValue(NormalizeEmail(email), out var code) ? code : null;
    }

    /// <summary>Uses up a matching, unexpired code; false when there is none.</summary>
    public bool TakeCode(string email, string code)
    {
        lock (_gate)
        {
            if (!_codes.TryGetValue(email, out var pending)) return false;
            if (pending.Expires < DateTimeOffset.UtcNow) { _codes.Remove(email); return false; }
            if (!CryptographicOperations.FixedTimeEquals(
                    System.Text.Encoding.UTF8.GetBytes(pending.Code), System.Text.Encoding.UTF8.GetBytes(code)))
                return false;
            _codes.Remove(email);
            return true;
        }
    }

    // ── users and tokens ────────────────────────────────────────────────────────────────────────

    public StubUser? FindUser(string email)
    {
        lock (_gate) return _users.Values.FirstOrDefault(u => u.Email == NormalizeEmail(email));
    }

    /// <summary>For a test: the account made for this address on its first sign-in holds the Envelopes licence.</summary>
    public void GrantEnvelopes(string email)
    {
        lock (_gate) _envelopeGrants.Add(NormalizeEmail(email));
    }

    /// <summary>Finds the account for the address, making it on first sign-in, and opens a session.</summary>
    public (StubUser User, StubSession Session) SignIn(string email, JsonElement? device)
    {
        lock (_gate)
        {
            var user = _users.Values.FirstOrDefault(u => u.Email == email);
            if (user is null)
            {
                user = new StubUser { Id = _nextUserId++, Email = email, Envelopes = _envelopeGrants.Contains(email) };
                _users[user.Id] = user;
            }
            var token = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32))
                .TrimEnd('=').Replace('+', '-').Replace('/', '_');
            var session = new StubSession(token, user.Id, device?.Clone(), DateTimeOffset.UtcNow);
            _sessions[token] = session;
            return (user, session);
        }
    }

    public StubUser? UserForToken(string token)
    {
        lock (_gate)
            return _sessions.TryGetValue(token, out var s) && _users.TryGetValue(s.UserId, out var u) ? u : null;
    }

    public IReadOnlyList<StubSession> SessionsOf(int userId)
    {
        lock (_gate) return _sessions.Values.Where(s => s.UserId == userId).ToList();
    }

    public bool EndSession(string token)
    {
        lock (_gate) return _sessions.Remove(token);
    }

    /// <summary>Removes the account with its sessions, settings and pending code.</summary>
    public void DeleteUser(int userId)
    {
        lock (_gate)
        {
            if (!_users.Remove(userId, out var user)) return;
            foreach (var token in _sessions.Where(p => p.Value.UserId == userId).Select(p => p.Key).ToList())
                _sessions.Remove(token);
            _settings.Remove(userId);
            _codes.Remove(user.Email);
        }
    }

    // ── settings ────────────────────────────────────────────────────────────────────────────────

    /// <summary>A copy of the account's stored settings (empty when none were pushed).</summary>
    public Dictionary<string, JsonElement> GetSettings(int userId)
    {
        lock (_gate)
            return _settings.TryGetValue(userId, out var s) ? new(s, StringComparer.Ordinal) : new(StringComparer.Ordinal);
    }

    /// <summary>Replaces the account's settings as a whole: the client always pushes its full snapshot.</summary>
    public void PutSettings(int userId, Dictionary<string, JsonElement> settings)
    {
        lock (_gate) _settings[userId] = new Dictionary<string, JsonElement>(settings, StringComparer.Ordinal);
    }

    // ── diagnostics ─────────────────────────────────────────────────────────────────────────────

    public DiagnosticsReport AddReport(int? userId, IReadOnlyDictionary<string, string> fields, byte[]? screenshot)
    {
        lock (_gate)
        {
            var number = _reports.Count + 1;
            var report = new DiagnosticsReport(number, $"R-{number:D5}", DateTimeOffset.UtcNow, userId, fields, screenshot);
            _reports.Add(report);
            return report;
        }
    }

    public IReadOnlyList<DiagnosticsReport> Reports
    {
        get { lock (_gate) return _reports.ToList(); }
    }
}
