/*
 * Shows a running management operation as a list of steps and keeps it current by polling the
 * service. The constructor renders the snapshot it is given, and PollAsync starts once the window
 * loads. Each poll re-renders the window, and the loop ends on the first non-Running state, a
 * request error or the window closing; the end state is kept in FinalProgress. Cancel is offered
 * only for some operation kinds and sends a cancel request whose effect is seen through the next
 * poll.
 */
using System.Windows;
using System.Windows.Media;
using DevExpress.Xpf.Core;
using BelviFen.Management;

namespace BelviFen.Desktop;

public partial class OperationProgressWindow : DXWindow
{
    private readonly ManagementPipeClient _client;
    private readonly Guid _operationId;
    /// <summary>
    /// Set by the Closed handler and read by the poll loop, which must neither keep polling nor set
    /// DialogResult on a closed window.
    /// </summary>
    private bool _closed;

    public OperationProgressWindow(ManagementPipeClient client, ManagementOperationProgress operation)
    {
        _client = client;
        _operationId = operation.OperationId;
        InitializeComponent();
        Localization.Apply(this);
        Heading.Text = Localization.Translate(operation.Kind);
        // Cancel is shown only when Kind contains one of these substrings, compared
        // case-insensitively.
        CancelButton.Visibility = operation.Kind.Contains("integralności", StringComparison.OrdinalIgnoreCase) ||
                                  operation.Kind.Contains("ochrony", StringComparison.OrdinalIgnoreCase) ||
                                  operation.Kind.Contains("eksport", StringComparison.OrdinalIgnoreCase) ||
                                  operation.Kind.Contains("napraw", StringComparison.OrdinalIgnoreCase) ||
                                  operation.Kind.Contains("odzyskiw", StringComparison.OrdinalIgnoreCase)
            ? Visibility.Visible : Visibility.Collapsed;
        // At least 1, so an operation with no steps still has a valid range.
        Progress.Maximum = Math.Max(1, operation.Steps.Count);
        Render(operation);
        Loaded += async (_, _) => await PollAsync();
        // The title-bar close can end the dialog while the operation runs; polling stops with it.
        Closed += (_, _) => _closed = true;
    }

    /// <summary>
    /// Stays null if the window closes before an end state is seen; the error path fills it with a
    /// synthesized Failed state.
    /// </summary>
    public ManagementOperationProgress? FinalProgress { get; private set; }

    private async Task PollAsync()
    {
        // Polls every 350 ms until the state leaves Running, a request throws or the window is
        // closed; the first two enable Close.
        while (!_closed)
        {
            try
            {
                var progress = await _client.SendAsync<object, ManagementOperationProgress>(
                    "GetOperationProgress", new { OperationId = _operationId });
                Render(progress);
                if (progress.State != ManagementOperationState.Running)
                {
                    FinalProgress = progress;
                    CloseButton.IsEnabled = true;
                    CancelButton.Visibility = Visibility.Collapsed;
                    // Only Completed closes the window automatically, unless the user closed it
                    // first; Failed and other end states stay open so the user can read the steps
                    // and message.
                    if (progress.State == ManagementOperationState.Completed) { await Task.Delay(450); if (!_closed) DialogResult = true; }
                    break;
                }
            }
            catch (Exception error)
            {
                // The synthesized state reuses the heading text as the kind and the error message
                // as the message; the steps are not re-rendered, so the last shown list remains.
                FinalProgress = new ManagementOperationProgress(_operationId, Heading.Text,
                    Guid.Empty, ManagementOperationState.Failed, 0, Array.Empty<string>(),
                    error.Message, error.ToString(), 0, 0, null, 0, 0, 0, 0, 0, null,
                    0, 0, null);
                CloseButton.IsEnabled = true; break;
            }
            await Task.Delay(350);
        }
    }

    private void Render(ManagementOperationProgress operation)
    {
        // With 4 steps and CurrentStep 1 while Running the bar is at 2; Completed fills it to 4,
        // and a CurrentStep past the end is capped at the step count.
        Progress.Value = Math.Min(operation.Steps.Count,
            operation.State == ManagementOperationState.Completed ? operation.Steps.Count : operation.CurrentStep + 1);
        Steps.ItemsSource = operation.Steps.Select((text, index) =>
        {
            // In a Failed state the steps before CurrentStep count as done, and the failing step
            // gets the gray marker because the current marker needs Running.
            bool done = operation.State == ManagementOperationState.Completed || index < operation.CurrentStep;
            bool current = operation.State == ManagementOperationState.Running && index == operation.CurrentStep;
            var color = done ? Brushes.SeaGreen : current ? Brushes.DodgerBlue : Brushes.Gray;
            return new StepView(done ? "✓" : current ? "●" : "○", Localization.Translate(text), color);
        }).ToArray();
        if (operation.State == ManagementOperationState.Failed &&
            !string.IsNullOrWhiteSpace(operation.Message))
            Heading.Text = Localization.Translate(operation.Message);

        // Chunk counters take priority over the message. Export kinds show range, downloaded
        // bytes, speed and remaining time ("—" when unknown); other kinds show verified chunks,
        // data and error count.
        if (operation.ChunksTotal > 0 || operation.ChunksChecked > 0)
        {
            ScanProgress.Visibility = Visibility.Visible;
            ScanProgress.Text = operation.Kind.Contains("eksport", StringComparison.OrdinalIgnoreCase)
                ? $"Chunks: {operation.ChunksChecked} / {operation.ChunksTotal}   {Localization.T("Zakres", "Range")}: {MainWindow.Size(operation.BytesChecked)} / {MainWindow.Size(operation.BytesTotal)}   {Localization.T("Pobrano", "Downloaded")}: {MainWindow.Size(operation.DownloadedBytes)}   {Localization.T("Prędkość", "Speed")}: {MainWindow.Size((long)operation.SpeedBytesPerSecond)}/s   {Localization.T("Pozostało", "Remaining")}: {operation.EstimatedRemaining?.ToString(@"hh\:mm\:ss") ?? "—"}"
                : $"{Localization.T("Zweryfikowano", "Verified")}: {operation.ChunksChecked} / {operation.ChunksTotal} chunks   {Localization.T("Dane", "Data")}: {MainWindow.Size(operation.BytesChecked)} / {MainWindow.Size(operation.BytesTotal)}   {Localization.T("Błędy", "Errors")}: {operation.IntegrityErrors}";
        }
        else if (operation.State == ManagementOperationState.Running && !string.IsNullOrWhiteSpace(operation.Message) &&
                 !string.Equals(operation.Message, operation.Steps.ElementAtOrDefault(operation.CurrentStep), StringComparison.Ordinal))
        {
            // A running message is shown only when it differs from the current step's own text; a
            // CurrentStep out of range yields null, so the message then shows.
            ScanProgress.Visibility = Visibility.Visible;
            ScanProgress.Text = Localization.Translate(operation.Message);
        }
        else ScanProgress.Visibility = Visibility.Collapsed;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();
    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        CancelButton.IsEnabled = false;
        try
        {
            // The returned bool is not used; the window reflects the cancellation only once
            // polling sees the operation leave Running.
            await _client.SendAsync<object, bool>("CancelOperation", new { OperationId = _operationId });
        }
        catch (Exception error) { MainWindow.ShowError(error); }
    }

    /// <summary>
    /// Item type for the steps list: marker glyph, translated text and its color.
    /// </summary>
    private sealed record StepView(string Marker, string Text, Brush Brush);
}
