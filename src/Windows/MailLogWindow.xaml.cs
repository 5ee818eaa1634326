using System.Windows;
using System.Windows.Controls;

namespace Elwig.Windows;

/// <summary>
/// Shows the dispatch log that Utils.AddSentMails and Utils.AddSentMailBody write into
/// App.MailsPath (letters printed and e-mails sent, with their bodies): one entry per file there,
/// newest first; the selected file is shown as text.
/// </summary>
public partial class MailLogWindow : Window
{
    public MailLogWindow()
    {
        InitializeComponent();
        FileList.ItemsSource = Directory.Exists(App.MailsPath)
            ? new DirectoryInfo(App.MailsPath).EnumerateFiles("*", SearchOption.AllDirectories)
                .OrderByDescending(f => f.LastWriteTime)
                .Select(f => Path.GetRelativePath(App.MailsPath, f.FullName))
                .ToList()
            : [];
        if (FileList.Items.Count > 0)
            FileList.SelectedIndex = 0;
    }

    private void FileList_SelectionChanged(object sender, SelectionChangedEventArgs evt)
    {
        if (FileList.SelectedItem is not string name) return;
        using var reader = new StreamReader(new FileStream(Path.Combine(App.MailsPath, name), FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
        ContentInput.Text = reader.ReadToEnd();
        ContentInput.ScrollToEnd();
    }
}
