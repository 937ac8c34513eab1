/*
 * Startup error dialog that picks a headline and suggestion from the exception type, always fills
 * the details, and returns DialogResult true from the retry button.
 */
using DevExpress.Xpf.Core;
using System.Windows;

namespace BelviFen.Desktop;

/// <summary>Allows a transient service/endpoint start-up problem to be retried.</summary>
public partial class StartupErrorWindow : DXWindow
{
    public StartupErrorWindow(Exception error)
    {
        InitializeComponent();
        Localization.Apply(this);
        // Other exception types keep whatever PrimaryMessage and Suggestion already hold.
        if (error is ServiceCompatibilityException)
        {
            PrimaryMessage.Text = Localization.T("Usługa BelviFen wymaga aktualizacji.",
                "BelviFen Service must be updated.");
            Suggestion.Text = Localization.Translate(error.Message);
        }
        else if (error is ServiceElevationCancelledException)
        {
            PrimaryMessage.Text = Localization.T("Usługa BelviFen nie została uruchomiona.",
                "BelviFen Service was not started.");
            Suggestion.Text = Localization.T(
                "Zgoda administratora została anulowana. Kliknij „Spróbuj ponownie”, aby ponownie wyświetlić UAC.",
                "Administrator approval was cancelled. Click Try again to display the UAC prompt again.");
        }
        // ToString includes the type, stack trace and inner exceptions, so a wrapped cause is
        // visible too.
        Details.Text = error.ToString();
    }

    private void Retry_Click(object sender, RoutedEventArgs e) => DialogResult = true;
    /// <summary>
    /// Toggles the details between shown and collapsed.
    /// </summary>
    private void Details_Click(object sender, RoutedEventArgs e) =>
        Details.Visibility = Details.Visibility == Visibility.Visible
            ? Visibility.Collapsed : Visibility.Visible;
}
