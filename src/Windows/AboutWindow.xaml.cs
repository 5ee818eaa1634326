/*
 * Shows the program version and a link to the data folder. Link clicks open their address through
 * the shell, or in Explorer for the data folder.
 */
using System;
using System.Diagnostics;
using System.Windows;
using System.Windows.Navigation;

namespace Elwig.Windows {
    public partial class AboutWindow : Window {
        public AboutWindow() {
            InitializeComponent();
            Version.Text = App.Version.ToString();
            DataPathLink.NavigateUri = new Uri(App.DataPath);
        }

        private void Hyperlink_RequestNavigate(object sender, RequestNavigateEventArgs e) {
            try {
                // Any exception from starting the process is swallowed, so a failed link simply
                // does nothing.
                Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true });
            } catch { }
        }

        private void Hyperlink_RequestNavigate_Explorer(object sender, RequestNavigateEventArgs e) {
            try {
                Process.Start("explorer.exe", e.Uri.AbsoluteUri);
            } catch { }
        }
    }
}
