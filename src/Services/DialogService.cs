using System.Windows;
using System.Windows.Controls;

namespace Elwig.Services;

/// <summary>
/// A small modeless "please wait" window over the first open window of a given type, for work
/// the user has to wait for.
/// </summary>
public static class DialogService {
    private static Window? LoadingDialog;

    public static void ShowLoadingDialog(string text, Type? parent = null) {
        CloseLoadingDialog();
        var owner = Application.Current.Windows.Cast<Window>().FirstOrDefault(w => parent == null || parent.IsInstanceOfType(w));
        LoadingDialog = new Window {
            Title = "Elwig",
            Content = new TextBlock { Text = text, Margin = new Thickness(20), HorizontalAlignment = HorizontalAlignment.Center },
            SizeToContent = SizeToContent.WidthAndHeight,
            ResizeMode = ResizeMode.NoResize,
            WindowStyle = WindowStyle.ToolWindow,
            ShowInTaskbar = false,
            Owner = owner,
            WindowStartupLocation = owner != null ? WindowStartupLocation.CenterOwner : WindowStartupLocation.CenterScreen,
        };
        LoadingDialog.Show();
    }

    public static void CloseLoadingDialog() {
        LoadingDialog?.Close();
        LoadingDialog = null;
    }
}
