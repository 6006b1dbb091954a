using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace WelveLio.Win;

/// <summary>The vault's dialogs that more than one page opens.</summary>
internal static class VaultDialogs
{
    /// <summary>
    /// Shows the recovery code a new vault was given (VaultStore.EnableIfNeededAsync), once: it
    /// is the only way back into the vault on another device. Copy keeps the dialog open.
    /// </summary>
    public static async Task ShowRecoveryAsync(string phrase)
    {
        var body = new StackPanel { Spacing = 14, Width = 420 };
        body.Children.Add(new TextBlock { Text = L10n.Get("vault_recovery_body"), TextWrapping = TextWrapping.Wrap, Opacity = 0.75 });
        body.Children.Add(new TextBlock
        {
            Text = phrase, FontSize = 20, FontFamily = new Microsoft.UI.Xaml.Media.FontFamily("Cascadia Mono"),
            IsTextSelectionEnabled = true, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Center,
        });
        var dialog = new ContentDialog
        {
            Title = L10n.Get("vault_recovery_title"),
            Content = body,
            SecondaryButtonText = L10n.Get("vault_recovery_copy"),
            CloseButtonText = L10n.Get("action_done"),
            DefaultButton = ContentDialogButton.Close,
            XamlRoot = (App.Window?.Content as FrameworkElement)?.XamlRoot,
        };
        Fields.Theme(dialog);
        dialog.SecondaryButtonClick += (_, e) =>
        {
            e.Cancel = true;
            var data = new Windows.ApplicationModel.DataTransfer.DataPackage();
            data.SetText(phrase);
            Windows.ApplicationModel.DataTransfer.Clipboard.SetContent(data);
        };
        await dialog.ShowAsync();
    }
}
