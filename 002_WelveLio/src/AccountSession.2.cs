// AccountSession — the signed-in state behind the account tab, talking to the server through AccountApi.cs. Keeps a token file in
// LocalApplicationData\WelveLio. Notifies via the [Changed] hook so the owner re-paints; [OnSignedIn] fires after a code is accepted.

using System.Text.Json;

namespace WelveLio;

/// <summary>
/// Stage and User move together except at launch, where a saved pending e-mail sets AwaitingCode
/// before RestoreAsync may flip it to SignedIn. IsSignedIn follows User alone.
/// </summary>
public sealed class AccountSession
{
    private readonly AccountApi _api = new();
    private readonly string _tokenFile;
    private readonly string _pendingFile;

    public StageKind Stage { get; private set; } = StageKind.SignedOut;
    public AccountUser? User { get; private set; }
    public string? PendingEmail { get; private set; }
    public string? ErrorMessage { get; set; }
    public string? Notice { get; set; }
    public bool Busy { get; private set; }
    public bool IsSignedIn => User is not null;

    public Action? Changed { get; set; }
    public Action? OnSignedIn { get; set; }

    /// <summary>
    /// The pending e-mail is read before RestoreAsync starts, so a valid stored token overrides the
    /// AwaitingCode stage once the server answers.
    /// </summary>
    public AccountSession()
    {
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio");
        Directory.CreateDirectory(folder);
        _tokenFile = Path.Combine(folder, "account.token");
        _pendingFile = Path.Combine(folder, "account.pending-email");

        if (File.Exists(_pendingFile))
        {
            try
            {
                // Blank or whitespace-only content leaves the stage SignedOut. A read failure is
                // swallowed, so a bad file never blocks construction.
                PendingEmail = File.ReadAllText(_pendingFile).Trim();
                if (!string.IsNullOrEmpty(PendingEmail)) Stage = StageKind.AwaitingCode;
            }
            catch { }
        }

        // Fire-and-forget: the constructor returns before the token is checked, and Changed fires
        // later only if the restore succeeds. Exceptions from Me are caught inside RestoreAsync.
        _ = RestoreAsync();
    }

    /// A device identity for settings push/pull — a UUID kept in [LocalApplicationData]\WelveLio\device.uuid.
    public static string DeviceUuid
    {
        get
        {
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "WelveLio", "device.uuid");
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            // The first read creates and stores a new id, and every later read returns that same
            // text.
            if (File.Exists(path)) return File.ReadAllText(path).Trim();
            var id = Guid.NewGuid().ToString();
            File.WriteAllText(path, id);
            return id;
        }
    }

    /// Token lives in a file in LocalApplicationData\WelveLio — clearing that folder sheds it.
    public string? Token
    {
        get
        {
            // A missing or unreadable file reads as null, so callers treat both as signed out.
            try { return File.Exists(_tokenFile) ? File.ReadAllText(_tokenFile).Trim() : null; }
            catch { return null; }
        }
        private set
        {
            // Null or empty deletes the file rather than writing an empty token.
            if (string.IsNullOrEmpty(value)) File.Delete(_tokenFile);
            else File.WriteAllText(_tokenFile, value!);
        }
    }

    /// Called on launch to sign back in with a stored token.
    private async Task RestoreAsync()
    {
        var saved = Token;
        if (string.IsNullOrEmpty(saved)) return;
        try
        {
            // Any failure, whether network, bad status or missing user, lands in the catch. The
            // stored token is kept, so the next launch tries it again.
            User = await _api.Me(saved!);
            Stage = StageKind.SignedIn;
            Changed?.Invoke();
        }
        catch { /* Stale token — stay signed-out; they can sign back in from the tab. */ }
    }

    public async Task RequestCodeAsync(string email)
    {
        // The address is normalised here, so the pending file and the verify call both see the
        // lowercased form.
        var address = email.Trim().ToLowerInvariant();
        if (!address.Contains('@'))
        {
            ErrorMessage = L10n.Get("account_error_email");
            Changed?.Invoke();
            return;
        }
        // Notice is cleared only once the address passes the check. An invalid address keeps the
        // old notice next to the error.
        Notice = null;
        Busy = true;
        Changed?.Invoke();
        try
        {
            await _api.RequestCode(address);
            PendingEmail = address;
            Stage = StageKind.AwaitingCode;
            ErrorMessage = null;
            // Stage and PendingEmail are already set, so a failed write only loses the
            // resume-after-restart.
            try { File.WriteAllText(_pendingFile, address); } catch { /* tab still has the email in memory for this session. */ }
        }
        catch (Exception ex) { ErrorMessage = ex.Message; }
        finally { Busy = false; Changed?.Invoke(); }
    }

    /// <summary>
    /// An empty PendingEmail falls through to the '@' check and shows the e-mail error.
    /// </summary>
    public async Task VerifyCodeAsync(string code) => await VerifyCodeAsync(PendingEmail ?? "", code);

    /// Checks the code for the given email, falling back to the pending one.
    public async Task VerifyCodeAsync(string email, string code)
    {
        var address = (email ?? PendingEmail ?? "").Trim().ToLowerInvariant();
        // Non-digits such as spaces or dashes are stripped, so "123-456" becomes "123456". More
        // than six digits passes here and is left to the server.
        var digits = new string((code ?? "").Where(char.IsDigit).ToArray());
        if (!address.Contains('@')) { ErrorMessage = L10n.Get("account_error_email"); Changed?.Invoke(); return; }
        if (digits.Length < 6) { ErrorMessage = L10n.Get("account_error_codeWrong"); Changed?.Invoke(); return; }
        Busy = true; ErrorMessage = null; Changed?.Invoke();
        try
        {
            SignLog.Line("account verify start email=" + address);
            var (tok, me) = await _api.VerifyCode(address, digits);
            // The token is written to disk before User is set, so a later launch can restore even
            // if the UI never repaints.
            Token = tok;
            User = me;
            PendingEmail = null;
            Stage = StageKind.SignedIn;
            ErrorMessage = null;
            try { File.Delete(_pendingFile); } catch { /* best effort */ }
            SignLog.Line("account verify ok");
            // OnSignedIn runs before Busy is cleared and before the final Changed.
            OnSignedIn?.Invoke();
        }
        catch (Exception ex) { SignLog.Line("account verify fail " + ex.Message); ErrorMessage = ex.Message; }
        finally { Busy = false; Changed?.Invoke(); }
    }

    /// Back from the code screen to the email one.
    public void StartOver()
    {
        PendingEmail = null;
        Stage = StageKind.SignedOut;
        ErrorMessage = null;
        Notice = null;
        try { if (File.Exists(_pendingFile)) File.Delete(_pendingFile); } catch { /* best effort */ }
        Changed?.Invoke();
    }

    /// Pulls the account's settings and returns them; null when signed out or when the pull fails.
    public async Task<Dictionary<string, string>?> PullSettingsAsync()
    {
        var token = Token;
        if (string.IsNullOrEmpty(token)) return null;
        try { return await _api.PullSettings(token!); }
        catch { return null; }
    }

    /// Cheap no-op when not signed in — safe to call after any settings change without checking Stage first.
    public async Task PushSettingsAsync(Dictionary<string, string> settings)
    {
        var token = Token;
        if (string.IsNullOrEmpty(token)) return;
        try { await _api.PushSettings(token!, settings); }
        catch { /* best effort */ }
    }

    public async Task SignOutAsync()
    {
        var token = Token;
        // The token is read from disk and then erased; AccountApi.SignOut swallows transport
        // errors. A non-success status does not throw there either, so DropSession always runs.
        if (!string.IsNullOrEmpty(token)) await _api.SignOut(token!);
        DropSession();
        Changed?.Invoke();
    }

    /// Deletes the account on the server, then drops the local session and leaves a notice.
    public async Task<bool> DeleteAccountAsync()
    {
        Busy = true; ErrorMessage = null; Notice = null; Changed?.Invoke();
        try
        {
            var tok = Token;
            // With no token there is nothing to delete, so this reports the generic error and the
            // finally block still clears Busy.
            if (string.IsNullOrEmpty(tok)) { ErrorMessage = L10n.Get("account_error_generic"); return false; }
            try
            {
                await _api.DeleteAccount(tok!);
            }
            catch (Exception ex) { ErrorMessage = ex.Message; return false; }
            // Reached only after the server confirms, so a failed delete keeps the local session
            // intact.
            DropSession();
            Notice = L10n.Get("account_deleted");
            return true;
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    private void DropSession()
    {
        // The token setter deletes the file, so the next launch has nothing to restore.
        Token = null;
        User = null;
        PendingEmail = null;
        Stage = StageKind.SignedOut;
        ErrorMessage = null;
        try { File.Delete(_pendingFile); } catch { /* best effort */ }
    }

    /// Where the sign-in flow stands.
    public enum StageKind
    {
        SignedOut,
        AwaitingCode,
        SignedIn
    }
}
