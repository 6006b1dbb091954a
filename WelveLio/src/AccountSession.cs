using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;

namespace WelveLio
{
    // The signed-in user.
    public sealed record AccountUser(
        [property: System.Text.Json.Serialization.JsonPropertyName("id")] int Id,
        [property: System.Text.Json.Serialization.JsonPropertyName("email")] string Email,
        [property: System.Text.Json.Serialization.JsonPropertyName("first_name")] string FirstName,
        [property: System.Text.Json.Serialization.JsonPropertyName("last_name")] string LastName,
        [property: System.Text.Json.Serialization.JsonPropertyName("phone")] string Phone,
        [property: System.Text.Json.Serialization.JsonPropertyName("sync_mode")] string SyncMode)
    {
        // What to address them as. Name, when there is one, otherwise the email.
        public string DisplayName
        {
            get
            {
                // Null or empty name parts are skipped, so no stray space appears. FirstName "Ann"
                // with no LastName gives "Ann", and with neither part set the email is shown.
                string joined = string.Join(" ", new[] { FirstName, LastName }
                    .Where(s => !string.IsNullOrEmpty(s)));
                return !string.IsNullOrEmpty(joined) ? joined : Email;
            }
        }
    }

    // Owns the sign-in state for the app. Changes are announced through Changed.
    //
    // Sign-in is two steps to match the server: request a code, then trade the
    // code for a token. The token is what is kept between runs.
    public sealed class AccountSession
    {
        public enum StageKind { SignedOut, AwaitingCode, SignedIn }
        public StageKind Stage { get; private set; } = StageKind.SignedOut;

        /// <summary>
        /// IsSignedIn follows User, not Stage. Both are set together on sign-in and cleared
        /// together in DropSession.
        /// </summary>
        public AccountUser? User { get; private set; }

        // Kept separately from Stage because the screen needs to show it on the
        // code step without losing where it is.
        public string? PendingEmail { get; private set; }

        public string? ErrorMessage { get; set; }
        public string? Notice { get; set; }
        public bool Busy { get; private set; }
        public bool IsSignedIn => User != null;

        // Whether this account holds a paid WelveLio Envelopes licence.
        public bool HasEnvelopes { get; private set; }

        /// <summary>
        /// A single handler slot, so assigning replaces any earlier handler rather than adding one.
        /// </summary>
        public Action? Changed { get; set; }

        // Fires once a sign-in has finished.
        public Action? OnSignedIn { get; set; }

        private readonly AccountApi _api = new();
        private readonly string _tokenFile;
        private readonly string _pendingFile;

        public AccountSession()
        {
            string folder = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "WelveLio");
            // The folder is created before any file path is used, so later writes of the token and
            // pending email have somewhere to go.
            Directory.CreateDirectory(folder);
            _tokenFile = Path.Combine(folder, "account.token");
            _pendingFile = Path.Combine(folder, "account.pending-email");

            // Remember a code we asked for but never got as far as using, so leaving
            // the app or losing the connection does not mean asking for a new one.
            if (File.Exists(_pendingFile))
            {
                try
                {
                    // Trim removes a trailing newline. A blank file leaves Stage at SignedOut, and
                    // a read failure leaves the session as if nothing was pending.
                    PendingEmail = File.ReadAllText(_pendingFile).Trim();
                    if (!string.IsNullOrEmpty(PendingEmail))
                        Stage = StageKind.AwaitingCode;
                }
                catch { }
            }

            // Fire and forget. Checking the saved token would otherwise hold the
            // login screen up.
            _ = RestoreAsync();
        }

        // A stable id for this machine, so the server can tell our settings apart
        // from the rest. Made once, kept forever.
        public static string DeviceUuid
        {
            get
            {
                string file = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "WelveLio", "device.uuid");
                Directory.CreateDirectory(Path.GetDirectoryName(file)!);
                // Later reads return whatever the file holds, so the id stays the same across
                // runs. The file is read on every use of the property.
                if (File.Exists(file))
                    return File.ReadAllText(file).Trim();
                string id = Guid.NewGuid().ToString();
                File.WriteAllText(file, id);
                return id;
            }
        }

        public string? Token
        {
            get
            {
                // The file on disk is the only copy of the token, read afresh each time. Any read
                // failure counts as having no token.
                try { return File.Exists(_tokenFile) ? File.ReadAllText(_tokenFile).Trim() : null; }
                catch { return null; }
            }
            private set
            {
                // Null or empty removes the file instead of writing an empty one.
                if (string.IsNullOrEmpty(value)) File.Delete(_tokenFile);
                else File.WriteAllText(_tokenFile, value);
            }
        }

        private async Task RestoreAsync()
        {
            string? token = Token;
            // Without a saved token there is nothing to check, and a pending code step from the
            // constructor stays as it is.
            if (string.IsNullOrEmpty(token)) return;
            try
            {
                (var user, bool hasEnvelopes) = await _api.MeWithFeatures(token);
                User = user;
                HasEnvelopes = hasEnvelopes;
                Stage = StageKind.SignedIn;
                Changed?.Invoke();
            }
            catch
            {
                // A dead token stays in place. Signing in again just replaces it.
            }
        }

        public async Task RequestCodeAsync(string email)
        {
            // The address is trimmed and lower-cased, so the same address typed in different case
            // gives one pending email. The only check is for an '@'.
            string address = email.Trim().ToLowerInvariant();
            if (!address.Contains('@'))
            {
                ErrorMessage = L10n.Get("account_error_email");
                Changed?.Invoke();
                return;
            }
            Notice = null;
            Busy = true;
            Changed?.Invoke();
            try
            {
                await _api.RequestCode(address);
                // PendingEmail and Stage change only after the server accepted the request, so a
                // failed request keeps the email step.
                PendingEmail = address;
                Stage = StageKind.AwaitingCode;
                ErrorMessage = null;
                // Saving is best effort. If it fails, the code step is just not restored on the
                // next start.
                try { File.WriteAllText(_pendingFile, address); } catch { }
            }
            catch (Exception ex) { ErrorMessage = ex.Message; }
            finally { Busy = false; Changed?.Invoke(); }
        }

        public Task VerifyCodeAsync(string code) => VerifyCodeAsync(PendingEmail, code);

        public async Task VerifyCodeAsync(string? email, string code)
        {
            // An explicit email wins, then the pending one. With neither, the address is empty and
            // the email error is shown without a request.
            string address = (email ?? PendingEmail ?? "").Trim().ToLowerInvariant();
            // Only digits are kept, so "123 456" or "123-456" becomes "123456". Fewer than six are
            // rejected locally, and longer input is sent as it is.
            string digits = new string((code ?? "").Where(char.IsDigit).ToArray());
            if (!address.Contains('@'))
            {
                ErrorMessage = L10n.Get("account_error_email");
                Changed?.Invoke();
                return;
            }
            if (digits.Length < 6)
            {
                ErrorMessage = L10n.Get("account_error_codeWrong");
                Changed?.Invoke();
                return;
            }
            Busy = true;
            ErrorMessage = null;
            Changed?.Invoke();
            try
            {
                SignLog.Line($"account verify start email={address}");
                var result = await _api.VerifyCode(address, digits);
                // The token is stored before the feature lookup, so a failure there does not lose
                // the sign-in.
                Token = result.Token;
                User = result.User;
                PendingEmail = null;
                Stage = StageKind.SignedIn;
                ErrorMessage = null;
                try { File.Delete(_pendingFile); } catch { }
                SignLog.Line("account verify ok");
                // Whether the account holds Envelopes comes from /me.
                try
                {
                    // A second request. If it fails, HasEnvelopes keeps its current value and the
                    // sign-in still stands.
                    var (_, hasEnvelopes) = await _api.MeWithFeatures(result.Token);
                    HasEnvelopes = hasEnvelopes;
                }
                catch { }
                // An exception from OnSignedIn lands in the catch below and becomes ErrorMessage,
                // with the sign-in already kept.
                OnSignedIn?.Invoke();
            }
            catch (Exception ex)
            {
                SignLog.Line("account verify fail " + ex.Message);
                ErrorMessage = ex.Message;
            }
            finally { Busy = false; Changed?.Invoke(); }
        }

        // Back to the email step.
        public void StartOver()
        {
            // Token and User are left alone. Only the code step is undone.
            PendingEmail = null;
            Stage = StageKind.SignedOut;
            ErrorMessage = null;
            Notice = null;
            try { if (File.Exists(_pendingFile)) File.Delete(_pendingFile); } catch { }
            Changed?.Invoke();
        }

        public async Task SignOutAsync()
        {
            string? token = Token;
            // AccountApi.SignOut ignores request failures and status codes, so the local session
            // is dropped even when the server cannot be reached.
            if (!string.IsNullOrEmpty(token))
                await _api.SignOut(token);

            DropSession();
            Changed?.Invoke();
        }

        // Asks the server to delete the account, and only clears the local session
        // when it agreed. Returns whether it worked, so the caller can show its own
        // confirmation.
        public async Task<bool> DeleteAccountAsync()
        {
            Busy = true;
            ErrorMessage = null;
            Notice = null;
            Changed?.Invoke();
            try
            {
                string? token = Token;
                // Nothing is sent without a token. The finally block still clears Busy and raises
                // Changed.
                if (string.IsNullOrEmpty(token)) { ErrorMessage = L10n.Get("account_error_generic"); return false; }
                try
                {
                    await _api.DeleteAccount(token);
                }
                catch (Exception ex)
                {
                    ErrorMessage = ex.Message;
                    return false;
                }
                // Reached only after the server returned a success status.
                DropSession();
                Notice = L10n.Get("account_deleted");
                return true;
            }
            finally { Busy = false; Changed?.Invoke(); }
        }

        private void DropSession()
        {
            // Going through the Token setter deletes the token file.
            Token = null;
            User = null;
            HasEnvelopes = false;
            PendingEmail = null;
            Stage = StageKind.SignedOut;
            ErrorMessage = null;
            try { File.Delete(_pendingFile); } catch { }
        }

        // What this account chose, so a new machine comes up the way the player has
        // it rather than starting from nothing. Null when there is nothing to fetch
        // or the attempt failed, which tells the caller to keep what it has.
        public async Task<Dictionary<string, string>?> PullSettingsAsync()
        {
            string? token = Token;
            // No token means no request and a null result.
            if (string.IsNullOrEmpty(token)) return null;
            try { return await _api.PullSettings(token); }
            catch { return null; }
        }

        // Failures are ignored: the change is already saved here.
        public async Task PushSettingsAsync(Dictionary<string, string> settings)
        {
            string? token = Token;
            // Without a token the change stays local only.
            if (string.IsNullOrEmpty(token)) return;
            try { await _api.PushSettings(token, settings); }
            catch { }
        }
    }
}
