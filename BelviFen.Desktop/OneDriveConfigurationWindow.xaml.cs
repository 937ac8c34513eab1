/*
 * Runs a browser-based OAuth sign-in for a storage provider through the management service.
 * Connect_Click asks the service to begin a session and listens on the returned loopback redirect
 * address. It opens the authorization page in the default browser, then hands the received
 * callback URL and the session id back to the service. On success the window closes with
 * DialogResult true. The provider, name and vendor fields are fixed at construction and pick the
 * service operations and status texts.
 */
using System.Windows;
using System.Diagnostics;
using DevExpress.Xpf.Core;
using BelviFen.Management;

namespace BelviFen.Desktop;

public partial class OneDriveConfigurationWindow : DXWindow
{
    private readonly ManagementPipeClient _client;
    private readonly StorageProvider _provider;
    private readonly string _name;
    private readonly string _vendor;
    /// <summary>
    /// Preset for OneDrive; the protected constructor lets another provider reuse the whole flow.
    /// </summary>
    public OneDriveConfigurationWindow(ManagementPipeClient client) : this(client, StorageProvider.OneDrive, "OneDrive", "Microsoft") { }

    /// <summary>
    /// The same sign-in for another provider whose service operations are Begin{provider}OAuth and
    /// Complete{provider}OAuth; vendor names the account when the service reports none.
    /// </summary>
    protected OneDriveConfigurationWindow(ManagementPipeClient client, StorageProvider provider, string name, string vendor)
    {
        _client = client;
        _provider = provider;
        _name = name;
        _vendor = vendor;
        InitializeComponent();
        Title = name;
        ConnectButton.Content = "Połącz z " + name;
        Localization.Apply(this);
    }

    private async void Connect_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // Disabled so a second sign-in cannot start while one is pending; the finally block
            // turns it back on after success, cancellation or error.
            ConnectButton.IsEnabled = false;
            Status.Text = Localization.Translate("Przygotowywanie bezpiecznego logowania...");
            // The operation name comes from the enum name, so StorageProvider.OneDrive gives
            // BeginOneDriveOAuth; every provider shares the same response type.
            var start = await _client.SendAsync<object, BeginOneDriveOAuthResponse>(
                $"Begin{_provider}OAuth", new { });
            // The listener is created before the browser opens so the redirect cannot arrive with
            // nothing listening; await using disposes it on every exit path.
            await using var listener = new LoopbackOAuthListener(new Uri(start.RedirectUri));
            Process.Start(new ProcessStartInfo(start.AuthorizationUri) { UseShellExecute = true });
            Status.Text = Localization.Translate("Oczekiwanie na logowanie w przeglądarce...");
            // The 10-minute limit covers the browser wait and the completion request, and expiry
            // surfaces as OperationCanceledException.
            using var cancellation = new CancellationTokenSource(TimeSpan.FromMinutes(10));
            var callback = await listener.WaitForCallbackAsync(cancellation.Token);
            Status.Text = Localization.Translate("Zapisywanie zaszyfrowanego poświadczenia...");
            var view = await _client.SendAsync<CompleteOneDriveOAuthRequest, CloudProviderView>(
                $"Complete{_provider}OAuth",
                new CompleteOneDriveOAuthRequest(start.SessionId, callback.ToString()),
                cancellation.Token);
            // Without an account from the service the vendor fills in, e.g. "Microsoft account" in
            // English.
            Status.Text = "✓ " + Localization.T("Połączono", "Connected") + ": " +
                (view.Account ?? Localization.T("konto " + _vendor, _vendor + " account"));
            // Short pause so the success text is seen before the dialog closes.
            await Task.Delay(350);
            DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            Status.Text = Localization.Translate("Logowanie anulowano lub upłynął czas oczekiwania.");
        }
        catch (Exception error)
        {
            Status.Text = Localization.Translate($"Nie udało się połączyć z {_name}.");
            MainWindow.ShowError(error);
        }
        finally { ConnectButton.IsEnabled = true; }
    }
}
