using System.Diagnostics;
using System.Net.Http;
using System.Windows;
using Elwig.Helpers;

namespace Elwig.Dialogs;

/// <summary>
/// Offers a newer version. On confirmation the installer is downloaded into the temp directory
/// (with a progress bar) and started; the dialog then returns true, so that the program exits and
/// the installer can replace it.
/// </summary>
public partial class UpdateDialog : Window
{
    private readonly string Url;
    private readonly CancellationTokenSource Cancellation = new();

    public UpdateDialog(string version, string url, long size)
    {
        Url = url;
        InitializeComponent();
        MessageText.Text = $"Eine neue Version von Elwig ist verfügbar: {version}\n" +
            $"Soll sie jetzt heruntergeladen ({size / 1024.0 / 1024.0:N1} MB) und installiert werden?";
    }

    private async void ConfirmButton_Click(object sender, RoutedEventArgs evt)
    {
        ConfirmButton.IsEnabled = false;
        var fileName = Path.Combine(Path.GetTempPath(), Path.GetFileName(new Uri(Url).LocalPath));
        try
        {
            using (var client = new HttpClient())
            using (var file = File.Create(fileName))
            {
                await client.DownloadAsync(Url, file, new Progress<double>(p => DownloadProgress.Value = p), Cancellation.Token);
            }
            Process.Start(new ProcessStartInfo(fileName) { UseShellExecute = true });
        }
        catch (Exception ex)
        {
            if (!Cancellation.IsCancellationRequested)
                MessageBox.Show($"Das Update konnte nicht installiert werden:\n\n{ex.Message}", "Update", MessageBoxButton.OK, MessageBoxImage.Error);
            ConfirmButton.IsEnabled = true;
            DownloadProgress.Value = 0;
            return;
        }
        DialogResult = true;
        Close();
    }

    private void CancelButton_Click(object sender, RoutedEventArgs evt)
    {
        Cancellation.Cancel();
    }
}
