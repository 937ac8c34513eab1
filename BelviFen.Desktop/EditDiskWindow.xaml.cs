using BelviFen.Management;
using System.Windows;
using System.Linq;

namespace BelviFen.Desktop;

public partial class EditDiskWindow : DevExpress.Xpf.Core.DXWindow
{
    private readonly ManagementPipeClient _client;
    private readonly DiskConfiguration _disk;
    public EditDiskWindow(ManagementPipeClient client, DiskConfiguration disk)
    {
        _client = client; _disk = disk; InitializeComponent();
        Localization.Apply(this);
        // Shows the byte limit in GiB; 5368709120 bytes displays as 5.
        DiskName.Text = disk.DisplayName; CacheSize.Value = disk.CacheLimitBytes / (decimal)(1024L * 1024 * 1024);
        // Offers letters D: to Z:, 23 entries.
        DriveLetter.ItemsSource = Enumerable.Range('D', 'Z' - 'D' + 1).Select(value => $"{(char)value}:").ToArray();
        DriveLetter.SelectedItem = $"{disk.PreferredDriveLetter}:";
        AutoMount.IsChecked = disk.AutoMount;
    }

    private async void Save_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // The GB value is scaled before the cast, so a fraction is kept: 2.5 GB becomes
            // 2684354560 bytes; checked makes an overflow throw, which is caught and shown. The
            // letter is the first character of the item, e.g. 'F' from "F:".
            var request = new UpdateDiskRequest(_disk.DiskId, DiskName.Text, checked((long)(Convert.ToDouble(CacheSize.Value) * 1024L * 1024 * 1024)), DriveLetter.SelectedItem.ToString()![0], AutoMount.IsChecked == true);
            await _client.SendAsync<UpdateDiskRequest, DiskConfiguration>("UpdateDisk", request);
            DialogResult = true;
        }
        catch (Exception ex) { MainWindow.ShowError(ex); }
    }
}
