using WelveLio.Pdf;
using WelveLio.StubApi;
using WelveLio.Tokens;

namespace WelveLio.Tests;

/// <summary>The jobs that talk to WelveLio's web API and a time-stamp authority, against the in-process stand-in.</summary>
public class CloudTests
{
    /// <summary>WELVELIO_API/WELVELIO_TSA at the stand-in, and XDG_DATA_HOME as the device's local app data
    /// (token, device id, settings, log).</summary>
    static Fixtures.Env Device(StubServer stub, Fixtures.TempDir dir) =>
        new(("WELVELIO_API", stub.ApiBase.ToString()), ("WELVELIO_TSA", stub.TsaUrl.ToString()), ("XDG_DATA_HOME", dir.Path));

    static async Task<AccountSession> SignIn(StubServer stub, string email)
    {
        var session = new AccountSession();
        await session.RequestCodeAsync(email);
        await session.VerifyCodeAsync(stub.LastCode(email)!);
        return session;
    }

    [Fact]
    public async Task Sign_in_by_email_code_is_kept_for_the_next_start_until_sign_out()
    {
        await using var stub = await StubServer.StartAsync();
        using var dir = new Fixtures.TempDir();
        using var env = Device(stub, dir);
        var session = new AccountSession();
        await session.RequestCodeAsync(" Ana@Example.RO ");
        var code = stub.LastCode("ana@example.ro")!;
        Assert.Equal("ana@example.ro", new AccountSession().PendingEmail);
        // A wrong code made by adding one mod 1,000,000 and padding to six digits never equals the
        // real one: 123456 gives 123457, and 999999 gives 000000.
        await session.VerifyCodeAsync($"{(int.Parse(code) + 1) % 1_000_000:D6}");
        Assert.Equal("That code is wrong or has expired.", session.ErrorMessage);
        Assert.False(session.IsSignedIn);

        // A space inside the code is accepted.
        await session.VerifyCodeAsync(code[..3] + " " + code[3..]);
        Assert.True(session.IsSignedIn);
        Assert.False(session.HasEnvelopes);   // the stand-in answers unpaid
        Assert.Equal("ana@example.ro", session.User!.Email);
        // The paid flag changes only on the server; a session restored from the saved token picks
        // it up by itself, polled up to 250 times 20 ms apart.
        stub.State.FindUser("ana@example.ro")!.Envelopes = true;
        var restored = new AccountSession();
        for (var i = 0; i < 250 && !restored.HasEnvelopes; i++) await Task.Delay(20);
        Assert.Equal(session.User, restored.User);
        Assert.True(restored.HasEnvelopes);

        await restored.SignOutAsync();
        Assert.False(restored.IsSignedIn);
        // Signing out the restored session also clears the token seen by the first session on this
        // device, and ends every server session of the user.
        Assert.Null(session.Token);
        Assert.Empty(stub.State.SessionsOf(session.User.Id));
    }

    [Fact]
    public async Task Deleting_the_account_removes_it_on_the_server_and_signs_out()
    {
        await using var stub = await StubServer.StartAsync();
        using var dir = new Fixtures.TempDir();
        using var env = Device(stub, dir);
        var session = await SignIn(stub, "ion@example.ro");

        Assert.True(await session.DeleteAccountAsync());
        Assert.False(session.IsSignedIn);
        Assert.Null(stub.State.FindUser("ion@example.ro"));
        Assert.Equal(L10n.Get("account_deleted"), session.Notice);
    }

    [Fact]
    public async Task Settings_pushed_on_one_device_are_applied_on_another()
    {
        await using var stub = await StubServer.StartAsync();
        using var first = new Fixtures.TempDir();
        using var second = new Fixtures.TempDir();
        using var env = Device(stub, first);
        var settings = new SignSettings { Reason = "I agree to the terms", WelcomeShown = true };
        await (await SignIn(stub, "ana@example.ro")).PushSettingsAsync(settings.CloudSnapshot());

        // A new XDG_DATA_HOME makes the second SignIn a separate device.
        env.Set(("XDG_DATA_HOME", second.Path));
        var other = new SignSettings();
        Assert.True(other.ApplyCloud((await (await SignIn(stub, "ana@example.ro")).PullSettingsAsync())!));
        Assert.Equal("I agree to the terms", other.Reason);
        // WelcomeShown is not sent with the cloud snapshot, so the other device keeps its default.
        Assert.False(other.WelcomeShown);
        Assert.False(stub.Settings("ana@example.ro")!.ContainsKey("sign.welcome"));
    }

    [Fact]
    public async Task A_newer_release_is_offered_and_downloaded_with_its_checksum()
    {
        using var releases = new Fixtures.TempDir();
        // Writes a package file and its release.json, without platform or arch, in a folder named
        // after the version.
        void Release(string version, int build)
        {
            var folder = Directory.CreateDirectory(Path.Combine(releases.Path, version)).FullName;
            File.WriteAllBytes(Path.Combine(folder, $"WelveLio-{version}-x64.zip"), Fixtures.Pdf());
            File.WriteAllText(Path.Combine(folder, "release.json"), $$"""{"version": "{{version}}", "build": {{build}}, "file": "WelveLio-{{version}}-x64.zip"}""");
        }
        Release("1.0.11", 87);
        await using var stub = await StubServer.StartAsync(releases.Path);
        using var dir = new Fixtures.TempDir();
        using var env = Device(stub, dir);
        env.Set(("TMPDIR", dir.Path));

        Assert.True(await AppUpdate.Current.CheckAsync());
        Assert.Equal("1.0.11", AppUpdate.Current.Available?.Version);
        Assert.Equal(Fixtures.Pdf(), File.ReadAllBytes(await AppUpdate.Current.DownloadAsync(null, default)));
        // The server hashes the package afresh on each check, but the client still holds the hash
        // from its last check, so the changed bytes are refused.
        File.WriteAllBytes(Path.Combine(releases.Path, "1.0.11", "WelveLio-1.0.11-x64.zip"), Fixtures.Pdf().Reverse().ToArray());
        var refused = await Assert.ThrowsAsync<InvalidOperationException>(() => AppUpdate.Current.DownloadAsync(null, default));
        Assert.Contains("checksum", refused.Message);

        Directory.Delete(Path.Combine(releases.Path, "1.0.11"), true);
        // Only 1.0.10 build 86 is left, which is not newer, so the check succeeds but offers
        // nothing.
        Release("1.0.10", 86);
        Assert.True(await AppUpdate.Current.CheckAsync());
        Assert.Null(AppUpdate.Current.Available);
    }

    [Fact]
    public async Task A_diagnostics_report_with_the_sign_log_returns_its_id()
    {
        await using var stub = await StubServer.StartAsync();
        using var dir = new Fixtures.TempDir();
        using var env = Device(stub, dir);
        // IsRecording is process-wide, so the finally turns it off even when an assert fails.
        SignLog.IsRecording = true;
        try
        {
            SignLog.Line(@"sign C:\Users\ana\contract.pdf as Ana Popescu");
            var id = await DiagnosticsReporter.SendAsync(SignLog.Read(), "It stopped.", null, null, ["Ana Popescu"]);
            var report = Assert.Single(stub.Reports);
            Assert.Equal(report.ReportId, id);
            // The Windows path and the listed name are masked before sending.
            Assert.Contains("sign «path».pdf as «redacted»", report.Log);
        }
        finally { SignLog.IsRecording = false; }
    }

    [Fact]
    public void Redaction_skips_a_null_name() =>
        Assert.Equal("sign as «redacted»", DiagnosticsReporter.Redact("sign as Ana Popescu", [null, "Ana Popescu"]));

    /// <summary>
    /// Signs a fresh fixture PDF with the store certificate, with every argument fixed except the
    /// time-stamp policy.
    /// </summary>
    static async Task<string> Sign(Fixtures.TempDir dir, Fixtures.InStore cert, string name, TimestampPolicy policy)
    {
        var source = dir.File(name);
        File.WriteAllBytes(source, Fixtures.Pdf());
        var (backend, identity) = await cert.IdentityAsync();
        return await PadesSigner.SignAsync(new SignRequest(source, SignMode.Automatic, identity, "", StampMeta.Empty, "_signed", StampTheme.Standard, null, policy), backend);
    }

    [Fact]
    public async Task A_signature_with_a_required_time_stamp_carries_the_authority_time()
    {
        await using var stub = await StubServer.StartAsync();
        using var dir = new Fixtures.TempDir();
        using var env = Device(stub, dir);
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));

        var result = Assert.Single(SignatureVerifier.Verify(await Sign(dir, cert, "a.pdf", TimestampPolicy.Required)));
        Assert.True(result.IsTrustworthy);
        Assert.Equal("WelveLio Stub TSA", result.TimestampAuthority);
        Assert.InRange(result.TimestampedAt!.Value, DateTime.UtcNow.AddMinutes(-1), DateTime.UtcNow.AddMinutes(1));
        Assert.Equal(1, stub.Tsa.Issued);
    }

    [Fact]
    public async Task Without_a_reachable_authority_only_a_required_time_stamp_fails()
    {
        using var dir = new Fixtures.TempDir();
        using var env = new Fixtures.Env(("WELVELIO_TSA", "http://127.0.0.1:9/"), ("XDG_DATA_HOME", dir.Path));
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));

        // Required fails without an authority, while AttemptQualified still gives a trustworthy
        // signature, only without a time-stamp.
        await Assert.ThrowsAsync<TimestampUnavailableException>(() => Sign(dir, cert, "a.pdf", TimestampPolicy.Required));
        var result = Assert.Single(SignatureVerifier.Verify(await Sign(dir, cert, "b.pdf", TimestampPolicy.AttemptQualified)));
        Assert.True(result.IsTrustworthy);
        Assert.Null(result.TimestampedAt);
    }
}
