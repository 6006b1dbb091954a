/*
 * Builds the card reader page: a 4-digit PIN box, a Read button, a busy ring and a result list,
 * stacked in that order. A click holds the token scans and reads the card on a worker thread with
 * the typed PIN. It lists each non-empty field as a dim label over a selectable value, or shows
 * the error text in red. The finally block then puts the scan hold back as it was, empties the PIN
 * box and re-enables the button.
 */
using Microsoft.UI.Text;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using WelveLio.Tokens;

namespace WelveLio.Win;

/// <summary>
/// The card reader page under Certificates: what a Romanian identity card (CEI) in a contact
/// reader holds, read behind its 4-digit authentication PIN (CeiContactSession.ReadCardInformation).
/// Nothing read is kept; leaving the page forgets it.
/// </summary>
internal static class CardInfoPage
{
    /// <summary>
    /// Each call returns a new panel whose click handler captures its own controls and the given
    /// model, so nothing outlives the page.
    /// </summary>
    public static UIElement Build(AppModel model)
    {
        var panel = new StackPanel { Spacing = 12 };
        panel.Children.Add(Fields.Note(L10n.Get("card_hint")));
        var pin = Fields.Secret(L10n.Get("card_pin"));
        // The box takes at most 4 characters, the length of the card's authentication PIN.
        pin.MaxLength = 4;
        var read = Fields.Primary(L10n.Get("card_read"));
        var busy = new ProgressRing { Width = 24, Height = 24, IsActive = false };
        var result = new StackPanel { Spacing = 6 };
        read.Click += async (_, _) =>
        {
            // The PIN is copied out before the await so the worker thread never touches the
            // PasswordBox.
            var code = pin.Password;
            read.IsEnabled = false;
            busy.IsActive = true;
            result.Children.Clear();
            // The token scans stay off the reader while the card is being read.
            var held = model.Tokens.HoldScans;
            // The earlier value is kept in held so the finally block restores it, and a hold
            // already set before the click stays set afterwards.
            model.Tokens.HoldScans = true;
            try
            {
                // Task.Run keeps the card traffic off the UI thread; the await comes back to the
                // UI thread, so the result rows can be added directly.
                var info = await Task.Run(() => CeiContactSession.ReadCardInformation(code));
                foreach (var (key, value) in new (string, string?)[]
                {
                    ("card_name", info.DisplayName), ("card_personal", info.PersonalNumber),
                    ("card_document", info.DocumentNumber), ("card_birth", info.DateOfBirth?.ToString("d", L10n.Culture)),
                    ("card_birthplace", info.PlaceOfBirth), ("card_sex", info.Sex), ("card_nationality", info.Nationality),
                    ("card_address", info.Address), ("card_authority", info.Authority),
                    ("card_issued", info.DateOfIssue?.ToString("d", L10n.Culture)),
                    ("card_expires", info.DateOfExpiry?.ToString("d", L10n.Culture)), ("card_issuer", info.Issuer),
                })
                {
                    // Null and empty values are skipped; a missing date becomes null through ?.
                    // and is skipped the same way.
                    if (string.IsNullOrEmpty(value)) continue;
                    result.Children.Add(new TextBlock { Text = L10n.Get(key), FontSize = 12, Opacity = 0.65 });
                    result.Children.Add(new TextBlock { Text = value, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap, IsTextSelectionEnabled = true });
                }
                // When the result reports IsEmpty, a note is added below whatever rows were
                // listed.
                if (info.IsEmpty) result.Children.Add(Fields.Note(L10n.Get("error_cardNotRead")));
            }
            catch (Exception e)
            {
                result.Children.Add(new TextBlock { Text = HumanError.Text(e), TextWrapping = TextWrapping.Wrap, Foreground = Brandkit.Brush(Brandkit.DangerInk) });
            }
            finally
            {
                model.Tokens.HoldScans = held;
                // The PIN is wiped after every attempt, read or failed, so each read needs it
                // typed again.
                pin.Password = "";
                read.IsEnabled = true;
                busy.IsActive = false;
            }
        };
        panel.Children.Add(pin);
        panel.Children.Add(read);
        panel.Children.Add(busy);
        panel.Children.Add(result);
        return panel;
    }
}
