/*
 * Confirmation dialog that returns true only after the checkbox is ticked and the use-remote
 * button is pressed; cancel returns false.
 */
using DevExpress.Xpf.Core;
using System.Windows;

namespace BelviFen.Desktop;

public partial class RecoveryConflictWindow : DXWindow
{
    public RecoveryConflictWindow() { InitializeComponent(); Localization.Apply(this); }
    private void Confirmation_Changed(object sender, RoutedEventArgs e) =>
        UseRemoteButton.IsEnabled = Confirmation.IsChecked == true;
    private void Cancel_Click(object sender, RoutedEventArgs e) => DialogResult = false;
    private void UseRemote_Click(object sender, RoutedEventArgs e)
    {
        // Checked again on click rather than relying only on the button's enabled state.
        if (Confirmation.IsChecked == true) DialogResult = true;
    }
}
