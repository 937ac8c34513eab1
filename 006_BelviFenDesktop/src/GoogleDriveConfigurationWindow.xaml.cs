using System.Windows;
using System.Diagnostics;
using DevExpress.Xpf.Core;
using BelviFen.Management;

namespace BelviFen.Desktop;

/// <summary>
/// Google Drive sign-in through the service, in the same steps as OneDriveConfigurationWindow.
/// </summary>
public partial class GoogleDriveConfigurationWindow : DXWindow
{
    private readonly ManagementPipeClient _client;
    public GoogleDriveConfigurationWindow(ManagementPipeClient client)
    {
        _client = client;
        InitializeComponent();
        Localization.Apply(this);
    }

    /// <summary>
    /// The button stays disabled for the whole sign-in, so a second click cannot start a parallel
    /// OAuth session.
    /// </summary>
    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            ConnectButton.IsEnabled = false;
            Status.Text = Localization.Translate("Przygotowywanie bezpiecznego logowania...");
            var start = await _client.SendAsync<object, BeginGoogleDriveOAuthResponse>(
                "BeginGoogleDriveOAuth", new { });
            // The listener is opened before the browser starts, so the redirect cannot arrive
            // before anything listens.
            await using var listener = new LoopbackOAuthListener(new Uri(start.RedirectUri));
            Process.Start(new ProcessStartInfo(start.AuthorizationUri) { UseShellExecute = true });
            Status.Text = Localization.Translate("Oczekiwanie na logowanie w przeglądarce...");
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var callback = await listener.WaitForCallbackAsync(cancellation.Token);
            Status.Text = Localization.Translate("Zapisywanie zaszyfrowanego poświadczenia...");
            var view = await _client.SendAsync<CompleteGoogleDriveOAuthRequest, CloudProviderView>(
                "CompleteGoogleDriveOAuth",
                new CompleteGoogleDriveOAuthRequest(start.SessionId, callback.ToString()),
                cancellation.Token);
            Status.Text = "✓ " + Localization.T("Połączono", "Connected") + ": " +
                (view.Account ?? Localization.T("konto Google", "Google account"));
            await Task.Delay(350);
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            Status.Text = Localization.Translate("Logowanie anulowano lub upłynął czas oczekiwania.");
        }
        catch (Exception error)
        {
            Status.Text = Localization.Translate("Nie udało się połączyć z Google Drive.");
            MainWindow.ShowError(error);
        }
        finally { ConnectButton.IsEnabled = true; }
    }
}
