using System.Windows;
using Elwig.Helpers;

namespace Elwig.Windows;

/// <summary>
/// Shows the program's log (Logger.LogFile), newest entries at the bottom.
/// </summary>
public partial class LogWindow : Window
{
    public LogWindow()
    {
        InitializeComponent();
        LoadLog();
    }

    private void LoadLog()
    {
        try
        {
            // The file is opened for reading only, so that the program can go on writing it.
            using var reader = new StreamReader(new FileStream(Logger.LogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite));
            LogInput.Text = reader.ReadToEnd();
        }
        catch (FileNotFoundException)
        {
            LogInput.Text = "";
        }
        catch (DirectoryNotFoundException)
        {
            LogInput.Text = "";
        }
        LogInput.ScrollToEnd();
    }

    private void RefreshButton_Click(object sender, RoutedEventArgs evt)
    {
        LoadLog();
    }
}
