/*
 * Dialog that connects a Dropbox account through the management pipe. In the OAuth path, the
 * service returns authorization and redirect URIs, a loopback listener waits on the redirect, and
 * the browser opens. The captured callback URI then goes back with the session ID to finish the
 * login. A developer-token path sends a token directly instead. Custom-app settings are locked
 * once the provider is configured, and either success sets DialogResult true after a short pause
 * so the status can be read.
 */
using BelviFen.Management;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;

namespace BelviFen.Desktop;

public partial class DropboxConfigurationWindow : DevExpress.Xpf.Core.DXWindow
{
    private readonly ManagementPipeClient _client;
    private readonly CloudProviderView? _provider;
    public DropboxConfigurationWindow(ManagementPipeClient client, CloudProviderView? provider = null)
    {
        _client = client; _provider = provider; InitializeComponent();
        Localization.Apply(this);
        // A null provider counts as not configured, so the custom-app checkbox starts unchecked
        // and editable with an empty key.
        var configured = provider?.IsConfigured == true;
        UseCustomApp.IsChecked = provider?.UseCustomApp == true;
        // A stored key is shown only when the provider already uses a custom app.
        CustomAppKey.Text = provider?.UseCustomApp == true ? provider.CustomAppKey ?? string.Empty : string.Empty;
        UseCustomApp.IsEnabled = !configured;
        CustomAppKey.IsEnabled = !configured && UseCustomApp.IsChecked == true;
        Status.Text = configured ? $"{Localization.T("Połączono", "Connected")}: {provider?.Account ?? Localization.T("konto Dropbox", "Dropbox account")}. {Localization.T("Aby zmienić aplikację Dropbox, najpierw rozłącz konto.", "Disconnect the account before changing the Dropbox application.")}" : Localization.T("Stan: Niepołączono.", "Status: Not connected.");
        // The developer token panel shows only when the policy allows it, from the provider flag
        // and the BELVIFEN_DEVELOPER_MODE variable.
        DeveloperPanel.Visibility = DeveloperModePolicy.IsEnabled(provider?.DeveloperTokenEnabled == true, Environment.GetEnvironmentVariable("BELVIFEN_DEVELOPER_MODE")) ? Visibility.Visible : Visibility.Collapsed;
    }
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            SetBusy(true, "Przygotowywanie bezpiecznego logowania...");
            // The key text is sent only when the custom-app box is checked; otherwise null is
            // sent.
            var request = new BeginDropboxOAuthRequest(UseCustomApp.IsChecked == true, UseCustomApp.IsChecked == true ? CustomAppKey.Text : null);
            var start = await _client.SendAsync<BeginDropboxOAuthRequest, BeginDropboxOAuthResponse>("BeginDropboxOAuth", request);
            var expectedRedirect = new Uri(start.RedirectUri);
            // Built from the service's redirect URI before the browser is launched; await using
            // disposes it when the handler exits, including on errors.
            await using var listener = new LoopbackOAuthListener(expectedRedirect);
            Status.Text = Localization.Translate("Oczekiwanie na logowanie w przeglądarce...");
            Process.Start(new ProcessStartInfo(start.AuthorizationUri) { UseShellExecute = true });
            // One ten-minute budget covers both the browser wait and the completion call, because
            // the same token is passed to both.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var callback = await listener.WaitForCallbackAsync(timeout.Token);

            Status.Text = Localization.Translate("Kończenie autoryzacji i bezpieczne zapisywanie poświadczenia...");
            var completion = new CompleteDropboxOAuthRequest(start.SessionId, callback.ToString());
            var account = await _client.SendAsync<CompleteDropboxOAuthRequest, CloudProviderView>("CompleteDropboxOAuth", completion, timeout.Token);
            Status.Text = "✓ " + Localization.T("Połączono", "Connected") + ": " + (account.Account ?? Localization.T("konto Dropbox", "Dropbox account"));
            await Task.Delay(450);
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            Status.Text = Localization.Translate("Logowanie anulowano lub upłynął czas oczekiwania.");
        }
        catch (Exception ex)
        {
            Status.Text = Localization.Translate("Nie udało się połączyć z Dropbox.");
            MainWindow.ShowError(ex);
        }
        finally { SetBusy(false, null); }
    }
    private void UseCustomApp_Changed(object sender, RoutedEventArgs e)
        => CustomAppKey.IsEnabled = _provider?.IsConfigured != true && UseCustomApp.IsChecked == true;
    private void ShowCustomAppHelp_Click(object sender, RoutedEventArgs e)
        => DevExpress.Xpf.Core.DXMessageBox.Show("1. Utwórz aplikację w Dropbox App Console.\n2. Wybierz Scoped access.\n3. Wybierz App folder.\n4. Dodaj Redirect URI:\n   http://127.0.0.1:53682/oauth/dropbox/callback/\n5. Nadaj scopes:\n   account_info.read\n   files.metadata.read\n   files.metadata.write\n   files.content.read\n   files.content.write\n6. Skopiuj App Key do BelviFen.\n\nApp Secret nie jest używany.", "Własna aplikacja Dropbox", MessageBoxButton.OK, MessageBoxImage.Information);
    private async void DeveloperSave_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            DeveloperSaveButton.IsEnabled = false;
            Status.Text = "Testowanie tokenu developerskiego...";
            var account = await _client.SendAsync<ConfigureDropboxRequest, CloudProviderView>("ConfigureDropbox", new ConfigureDropboxRequest(DeveloperToken.Password));
            // Cleared only after the service accepts the token; on failure the token stays in the
            // box for another try.
            DeveloperToken.Clear();
            Status.Text = "✓ Połączono w trybie developerskim: " + account.Account;
            await Task.Delay(350);
            DialogResult = true;
        }
        catch (Exception ex) { MainWindow.ShowError(ex); }
        finally { DeveloperSaveButton.IsEnabled = true; }
    }
    /// <summary>
    /// A null status leaves the current text unchanged, which is how the finally block in
    /// Connect_Click keeps the final message.
    /// </summary>
    private void SetBusy(bool busy, string? status)
    {
        ConnectButton.IsEnabled = !busy;
        DeveloperSaveButton.IsEnabled = !busy;
        if (status is not null) Status.Text = Localization.Translate(status);
    }
}
