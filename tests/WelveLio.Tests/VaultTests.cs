/*
 * Runs the encrypted vault against a local API and TSA server, with each simulated device given
 * its own data folder. Online starts the server, points the client at it through environment
 * variables and builds signed-in users with the vault turned on. The tests move between devices by
 * switching XDG_DATA_HOME: they unlock with the recovery code, make concurrent manifest edits that
 * meet version conflicts, interrupt setup partway, and unlock while the server cannot be reached.
 */
using WelveLio.Envelope;
using WelveLio.Pdf;
using WelveLio.StubApi;
using WelveLio.Tokens;

namespace WelveLio.Tests;

/// <summary>The stand-in API and TSA with the client pointed at them (WELVELIO_API, WELVELIO_TSA);
/// each "device" or user gets its own local data folder (XDG_DATA_HOME: token, device id, vault key).</summary>
internal sealed class Online : IAsyncDisposable
{
    readonly Fixtures.Env _env = new();
    readonly Fixtures.TempDir _dir = new();
    /// <summary>
    /// Only StartAsync sets this, after the server is running.
    /// </summary>
    public StubServer Stub { get; private init; } = null!;

    public sealed record User(AccountSession Account, VaultStore Vault, EnvelopeStore Envelopes, string RecoveryCode);

    public static async Task<Online> StartAsync()
    {
        var online = new Online { Stub = await StubServer.StartAsync() };
        // These variables are set before any AccountSession or VaultStore is made, so those
        // objects talk to the local server.
        online._env.Set(("WELVELIO_API", online.Stub.ApiBase.ToString()), ("WELVELIO_TSA", online.Stub.TsaUrl.ToString()));
        return online;
    }

    public string File(string name) => _dir.File(name);

    /// <summary>
    /// A name that was used before reuses its folder, and a new name starts with empty local data.
    /// </summary>
    public void Device(string name) =>
        _env.Set(("XDG_DATA_HOME", Directory.CreateDirectory(_dir.File(name)).FullName));

    /// <summary>Signs in on a device of its own and turns the vault on.</summary>
    public async Task<User> UserAsync(string email)
    {
        Device(email);
        var account = new AccountSession();
        await account.RequestCodeAsync(email);
        // The server keeps the last sign-in code per email, so the test can finish sign-in without
        // a mailbox.
        await account.VerifyCodeAsync(Stub.LastCode(email)!);
        Assert.True(account.IsSignedIn, account.ErrorMessage);
        // The token is passed as a delegate and read on each request, which the interrupted-setup
        // test relies on.
        var vault = new VaultStore(() => account.Token);
        // A code only comes back when this call creates the vault key; on a device where the vault
        // is already enabled it returns null.
        var code = await vault.EnableIfNeededAsync();
        Assert.NotNull(code);
        // The master key is read through a delegate, so the envelope store sees later locks and
        // unlocks.
        return new User(account, vault, new EnvelopeStore(() => account.Token, () => vault.UnlockedMasterKey), code);
    }

    public async ValueTask DisposeAsync()
    {
        _env.Dispose();
        await Stub.DisposeAsync();
        _dir.Dispose();
    }
}

public class VaultTests
{
    [Fact]
    public async Task A_filed_signed_pdf_opens_on_a_second_device_with_the_recovery_code()
    {
        await using var online = await Online.StartAsync();
        using var cert = new Fixtures.InStore(Fixtures.Signer("Ana Popescu"));
        var (backend, identity) = await cert.IdentityAsync();
        var ana = await online.UserAsync("ana@example.com");
        System.IO.File.WriteAllBytes(online.File("lease.pdf"), Fixtures.Pdf());
        // The store certificate needs no PIN, so an empty one is passed.
        var signed = await PadesSigner.SignAsync(new SignRequest(online.File("lease.pdf"), SignMode.Automatic, identity, "", StampMeta.Empty, "_signed", StampTheme.Standard), backend);

        Assert.True(await ana.Vault.FileAsync(signed), ana.Vault.Error);
        Assert.True(Assert.Single(ana.Vault.Manifest.Nodes).Signed);
        // The vault is locked before moving to the second device, which must get the key from the
        // recovery code alone.
        ana.Vault.Lock();

        online.Device("second");
        var second = new VaultStore(() => ana.Account.Token);
        Assert.Null(await second.EnableIfNeededAsync());   // already enabled: no new key, stays locked
        Assert.False(second.IsUnlocked);
        // The code is lower-cased and its dashes are replaced by spaces, and it must still be
        // accepted.
        await second.UnlockWithRecoveryAsync(ana.RecoveryCode.ToLowerInvariant().Replace('-', ' '));
        Assert.True(second.IsUnlocked, second.Error);
        var copy = await second.DecryptToTempAsync(Assert.Single(second.Manifest.Nodes));
        Assert.Equal(System.IO.File.ReadAllBytes(signed), System.IO.File.ReadAllBytes(copy!));
    }

    [Fact]
    public async Task Wrong_code_manifest_edits_and_a_stale_version()
    {
        await using var online = await Online.StartAsync();
        var ana = await online.UserAsync("ana@example.com");
        online.Device("second");
        var second = new VaultStore(() => ana.Account.Token);
        // The code is well formed but not the user's, so it fails with the bad-code error and the
        // vault stays locked.
        await second.UnlockWithRecoveryAsync("ABCD-EFGH-JKMN-PQRS-TUVW-XYZ2");
        Assert.False(second.IsUnlocked);
        Assert.Equal(L10n.Get("vault_error_badCode"), second.Error);   // WrongKey
        await second.UnlockWithRecoveryAsync(ana.RecoveryCode);

        System.IO.File.WriteAllText(online.File("notes.txt"), "rent is due");
        Assert.True(await second.FileAsync(online.File("notes.txt")));
        await second.MakeFolderAsync("Leases", null);
        var file = second.Manifest.Nodes.Single(n => n.Kind == VaultNodeKind.File);
        await second.RenameAsync(file, "Rent.txt");
        await second.ToggleFavoriteAsync(second.Manifest.Node(file.Id)!);
        await ana.Vault.RefreshAsync();
        // The first device only sees the second device's folder, rename and favourite after it
        // refreshes.
        Assert.Equal(["Leases", "Rent.txt"], ana.Vault.Manifest.ChildrenOf(null).Select(n => n.Name));
        Assert.True(ana.Vault.Manifest.Node(file.Id)!.Favorite);

        // The second device moves the version on; the first, one version behind, meets the conflict,
        // takes up the second's manifest and reports it; the remove made again goes through.
        await second.RenameAsync(second.Manifest.Nodes.Single(n => n.Kind == VaultNodeKind.Folder), "Old");
        // The first device's manifest is one version behind, so the remove fails with a conflict,
        // and the newer manifest is taken up.
        await Assert.ThrowsAsync<VaultConflictException>(() => ana.Vault.RemoveAsync(ana.Vault.Manifest.Node(file.Id)!));
        // The same remove, retried on the updated manifest, succeeds.
        await ana.Vault.RemoveAsync(ana.Vault.Manifest.Node(file.Id)!);
        Assert.Null(ana.Vault.Error);
        // The removed file was the only stored object, so none are left.
        Assert.Equal(0, ana.Vault.StoredObjects);
        await second.RefreshAsync();
        Assert.Equal("Old", Assert.Single(second.Manifest.Nodes).Name);
    }

    [Fact]
    public async Task A_file_filed_on_another_device_is_not_written_over()
    {
        await using var online = await Online.StartAsync();
        var ana = await online.UserAsync("ana@example.com");
        online.Device("second");
        var second = new VaultStore(() => ana.Account.Token);
        await second.UnlockWithRecoveryAsync(ana.RecoveryCode);
        System.IO.File.WriteAllText(online.File("a.txt"), "a");
        System.IO.File.WriteAllText(online.File("b.txt"), "b");
        Assert.True(await second.FileAsync(online.File("a.txt")));

        // Filing reports a conflict through its result and Error, while RemoveAsync throws.
        Assert.False(await ana.Vault.FileAsync(online.File("b.txt")));   // one version behind
        Assert.Equal(L10n.Get("vault_error_conflict"), ana.Vault.Error);
        // The retry keeps the file from the other device and adds this one.
        Assert.True(await ana.Vault.FileAsync(online.File("b.txt")), ana.Vault.Error);
        await second.RefreshAsync();
        Assert.Equal(["a.txt", "b.txt"], second.Manifest.ChildrenOf(null).Select(n => n.Name));
    }

    [Fact]
    public async Task A_setup_whose_manifest_push_fails_still_hands_back_its_code()
    {
        await using var online = await Online.StartAsync();
        var ana = await online.UserAsync("ana@example.com");
        var calls = 0;
        // Signed out after the key wrap is stored (the third token read is the manifest push's).
        var vault = new VaultStore(() => ++calls < 3 ? ana.Account.Token : null);

        var code = await vault.StartOverAsync();

        Assert.NotNull(code);
        online.Device("second");
        var second = new VaultStore(() => ana.Account.Token);
        // The returned code opens the vault on another device, so the stored key wrap is enough
        // even though the manifest push failed.
        await second.UnlockWithRecoveryAsync(code);
        Assert.True(second.IsUnlocked, second.Error);
    }

    [Fact]
    public async Task Unlocking_with_the_device_key_while_the_server_is_unreachable_stays_locked()
    {
        await using var online = await Online.StartAsync();
        var ana = await online.UserAsync("ana@example.com");
        System.IO.File.WriteAllText(online.File("notes.txt"), "rent is due");
        Assert.True(await ana.Vault.FileAsync(online.File("notes.txt")));
        ana.Vault.Lock();

        // Nothing is expected to answer on port 9 of the local address, so the API cannot be
        // reached inside this block.
        using (new Fixtures.Env(("WELVELIO_API", "http://127.0.0.1:9/api/v1/")))
            await ana.Vault.UnlockAsync();

        // With the server unreachable, the device key alone does not unlock the vault.
        Assert.False(ana.Vault.IsUnlocked);
        // Outside the block the API points at the local server again, so the same call unlocks and
        // loads the manifest.
        await ana.Vault.UnlockAsync();
        Assert.Equal("notes.txt", Assert.Single(ana.Vault.Manifest.Nodes).Name);
    }
}
