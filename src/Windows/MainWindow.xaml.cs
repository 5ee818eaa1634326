using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Helpers.Export;
using Elwig.Helpers.Weighing;
using Elwig.Models.Dtos;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;
using System;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace Elwig.Windows;

public partial class MainWindow : ContextWindow {

    private readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromHours(1) };

    public MainWindow() {
        InitializeComponent();

        var version = Assembly.GetExecutingAssembly().GetName().Version;
        VersionField.Text = $"Version: {version?.ToString() ?? "?"} – {App.BranchName}";
#if !DEBUG
        if (App.Client.Client == null) VersionField.Text += " (Unbekannt)";
#endif

        Menu_Help_Update.IsEnabled = App.Config.UpdateUrl != null;
        Menu_Help_Smtp.IsEnabled = App.Config.Smtp != null;

        Menu_Sync.IsEnabled = App.Config.SyncUrl != null;
        SyncButton.Visibility = App.Config.SyncUrl != null ? Visibility.Visible : Visibility.Hidden;
        Menu_Database_Upload.IsEnabled = App.Config.SyncUrl != null;
        Menu_Database_Download.IsEnabled = App.Config.SyncUrl != null;
        SeasonInput.Value = Utils.CurrentLastSeason;
    }

    protected override async Task OnInit(AppDbContext ctx) {
        await base.OnInit(ctx);
        if (Utils.HasInternetConnectivity()) CheckSync(200);
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _syncTimer.Tick += OnSyncTimer;
        _syncTimer.Start();
    }

    private void Window_Closing(object sender, CancelEventArgs evt) {
        // cancel window close when other windows are open, but ask for confirmation when a member in edit mode
        if (App.Current.Windows.Count > 1 && !App.ForceShutdown) {

            // Close all editing windows
            foreach (var w in Application.Current.Windows.Cast<Window>().Where(w => w is AdministrationWindow a && (a.IsEditing || a.IsCreating))) {
                try { w.Close(); } catch {}
            }

            // Check and ask on remaining open data administration windows
            Thread.Sleep(100); // Allow some time to save
            if (App.Current.Windows.Count > 1) {
                if (Application.Current.Windows.Cast<Window>().Any(w => w is AdministrationWindow a && (a.IsCreating || a.IsEditing)) &&
                    !InteractionService.AskConfirmation("Elwig beenden", "Es sind noch weitere Fenster geöffnet.\nSollen alle Fenster geschlossen werden?")) {
                    evt.Cancel = true;
                    return;
                }
            }
        }
        App.Current.ShutdownGracefully();
    }

    private void Menu_Help_About_Click(object sender, RoutedEventArgs evt) {
        new AboutWindow().Show();
    }

    private async void Menu_Help_Update_Click(object sender, RoutedEventArgs evt) {
        await App.CheckForUpdates(true);
    }

    private async void Menu_Help_Smtp_Click(object sender, RoutedEventArgs evt) {
        Mouse.OverrideCursor = Cursors.Wait;
        try {
            using var client = await Utils.GetSmtpClient();
            await client.DisconnectAsync(true);
            InteractionService.ShowInformation("Erfolg", "E -Mail-Einstellungen erfolgreich überprüft!");
        } catch (Exception ex) {
            InteractionService.ShowException(ex);
        }
        Mouse.OverrideCursor = null;
    }

    private void Menu_Help_Directory_Click(object sender, RoutedEventArgs evt) {
        try {
            System.Diagnostics.Process.Start("explorer.exe", App.DataPath);
        } catch {}
    }

    private void Menu_Help_Config_Click(object sender, RoutedEventArgs evt) {
        try {
            var cmd = new System.Diagnostics.ProcessStartInfo() {
                FileName = "notepad.exe", Arguments = App.ConfigPath,
                Verb = "runas", UseShellExecute = true
            };
            System.Diagnostics.Process.Start(cmd);
        } catch {}
    }

    private void Menu_Help_Log_Click(object sender, RoutedEventArgs evt) {
        new LogWindow().Show();
    }

    private async void Menu_Scale_SetDateTime_Click(object sender, RoutedEventArgs evt) {
        if (App.CommandScales.Count == 0) {
            InteractionService.ShowError("Datum und Uhrzeit setzen", "Es sind keine geeigneten Waagen verfügbar!");
            return;
        }
        foreach (var scale in App.CommandScales) {
            try {
                await scale.SetDateAndTime(DateTime.Now);
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        }
        InteractionService.ShowInformation("Datum und Uhrzeit setzen", "Datum und Uhrzeit auf entsprechenden Waagen gesetzt!");
    }

    private void Menu_Database_Query_Click(object sender, RoutedEventArgs evt) {
        new QueryWindow().Show();
    }

    private void Menu_Database_Open_Click(object sender, RoutedEventArgs evt) {
        var dir = Path.GetDirectoryName(App.Config.DatabaseFile);
        if (dir != null) System.Diagnostics.Process.Start("explorer.exe", dir);
    }

    private void Menu_Database_Export_Click(object sender, RoutedEventArgs evt) {}

    private async void Menu_Database_Import_Click(object sender, RoutedEventArgs evt) {
        try {
            var dialog = new OpenFileDialog() {
                Title = "Export-Datei auswählen - Elwig",
                DefaultExt = "elwig.zip",
                Filter = "Elwig-Export-Datei (*.elwig.zip)|*.elwig.zip",
                Multiselect = true,
            };
            if (dialog.ShowDialog() != true) return;
            Mouse.OverrideCursor = Cursors.Wait;
            await Task.Run(async () => {
                await ElwigData.Import(dialog.FileNames, ElwigData.ImportMode.Interactively);
            });
        } catch (Exception ex) {
            InteractionService.ShowException(ex);
        }
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Database_Backup_Click(object sender, RoutedEventArgs evt) {
        try {
            var filename = InteractionService.SaveFile("Datenbank-Sicherung", $"database_{DateTime.Today:yyyy-MM-dd}", "sql.zip");
            if (filename == null) return;
            if (!filename.EndsWith(".sql.zip")) filename += ".sql.zip";
            Mouse.OverrideCursor = Cursors.Wait;
            await Task.Run(async () => await Database.ExportSql(filename));
        } catch (Exception ex) {
            InteractionService.ShowException(ex);
        }
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Database_Restore_Click(object sender, RoutedEventArgs evt) {
        await BackupService.RestoreDatabase();
    }

    private async void SyncButton_Click(object sender, RoutedEventArgs evt) {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            if (App.Config.SyncMain) {
                await SyncService.Download(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, true, App.Config.SyncDecryptionKeys);
                await SyncService.UploadModified(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, App.Config.SyncEncryptionKey);
            } else {
                await SyncService.Download(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, false, App.Config.SyncDecryptionKeys);
                await SyncService.UploadBranchDeliveries(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, encryptionKey: App.Config.SyncEncryptionKey);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Sync_Download_Click(object sender, RoutedEventArgs evt) {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            await SyncService.Download(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, App.Config.SyncMain, App.Config.SyncDecryptionKeys);
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Sync_UploadBranchDeliveries_Click(object sender, RoutedEventArgs evt) {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            await SyncService.UploadBranchDeliveries(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, encryptionKey: App.Config.SyncEncryptionKey);
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Sync_UploadModified_Click(object sender, RoutedEventArgs evt) {
        if (App.Config.SyncUrl == null) return;
        if (!App.Config.SyncMain) {
            InteractionService.ShowInformation("Mitglieder und Lieferungen hochladen", "Hochladen nicht möglich: Dieses Gerät ist nicht das Hauptgerät!");
            return;
        }
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            await SyncService.UploadModified(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, App.Config.SyncEncryptionKey);
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Database_Download_Click(object sender, RoutedEventArgs evt) {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            try {
                var meta = await Utils.GetExportMetaData(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
                var backups = meta.Select(f => (
                    Name: f["name"]!.AsValue().GetValue<string>(),
                    Timestamp: DateTime.TryParseExact(f["modified"]?.AsValue().GetValue<string>(), "yyyy-MM-ddTHH:mm:ssK", System.Globalization.CultureInfo.InvariantCulture,
                                                      System.Globalization.DateTimeStyles.None, out var t) ? t : (DateTime?)null,
                    Url: f["url"]!.AsValue().GetValue<string>(),
                    Size: f["size"]!.AsValue().GetValue<long>()
                )).Where(f => f.Name.StartsWith("database.") && f.Name.EndsWith(".zip")).OrderByDescending(f => f.Timestamp).ToList();
                if (backups.Count == 0) {
                    InteractionService.ShowError("Datenbank herunterladen", "Die Datenbank wurde noch nicht vom Hauptgerät hochgeladen!");
                    return;
                }
                var backup = backups[0];
                if (!InteractionService.AskContinue("Datenbank herunterladen",
                    $"Es wurde eine komprimierte Datenbank (ca. {backup.Size / 1024 / 1024} MB) vom {backup.Timestamp:dd.MM.yyyy, HH:mm} gefunden.\n\n" +
                    $"Wollen Sie wirklich die aktuelle Datenbank unwiederruflich\nlöschen und durch die gefundene ersetzen?\n\nDas kann zu Datenverlust führen!"
                )) return;
                string filename;
                using (var client = Utils.GetHttpClient(App.Config.SyncUsername, App.Config.SyncPassword)) {
                    filename = Path.Combine(App.TempPath, backup.Name);
                    using var fstream = new FileStream(filename, FileMode.Create);
                    await client.DownloadAsync(backup.Url, fstream);
                }
                if (!InteractionService.AskContinue("Datenbank herunterladen",
                    "Die Datenbank wurde erfolgreich heruntergeladen!\n\nSoll die Datenbank wirklich unwiederruflich ersetzt werden?\n\n" +
                    "Wenn Sie unsicher sind sprechen Sie sich mit dem Benutzer des Hauptgerätes ab!"
                )) return;
                await App.Current.Dispatcher.BeginInvoke(async () => await App.ReplaceDatabase(filename, App.Config.SyncDecryptionKeys));
            } catch (HttpRequestException ex) {
                InteractionService.ShowException("Datenbank herunterladen",  "Eventuell Internetverbindung prüfen!", ex);
            } catch (TaskCanceledException ex) {
                InteractionService.ShowException("Datenbank herunterladen",  "Eventuell Internetverbindung prüfen!", ex);
            } catch (Exception ex) {
                InteractionService.ShowException("Datenbank herunterladen", ex);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Database_Upload_Click(object sender, RoutedEventArgs evt) {
        if (App.Config.SyncUrl == null) return;
        if (!App.Config.SyncMain) {
            InteractionService.ShowInformation("Datenbank hochladen", "Hochladen nicht möglich:\nDieses Gerät ist nicht das Hauptgerät!");
            return;
        }
        if (!InteractionService.AskContinue("Datenbank hochladen", 
            "Sind Sie wirklich sicher, dass Sie die Datenbank dieses\n" +
            "Gerätes hochladen möchten? Das sollte nur vom Hauptgerät aus passieren!"
        )) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            try {
                var path = Path.Combine(App.TempPath, "database.sql.zip");
                await Database.ExportSql(path, true, App.Config.SyncEncryptionKey);
                await Utils.UploadExportData(path, App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
                InteractionService.ShowInformation("Datenbank hochladen", "Hochladen der gesamten Datenbank erfolgreich!");
            } catch (HttpRequestException ex) {
                InteractionService.ShowException("Datenbank hochladen",  "Eventuell Internetverbindung prüfen!", ex);
            } catch (TaskCanceledException ex) {
                InteractionService.ShowException("Datenbank hochladen",  "Eventuell Internetverbindung prüfen!", ex);
            } catch (Exception ex) {
                InteractionService.ShowException("Datenbank hochladen", ex);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private void MemberAdminButton_Click(object sender, RoutedEventArgs evt) {
        new MemberAdminWindow().Show();
    }

    private void ReceiptButton_Click(object sender, RoutedEventArgs evt) {
        App.FocusReceipt();
    }

    private void DeliveryAdminButton_Click(object sender, RoutedEventArgs evt) {
        new DeliveryAdminWindow(false).Show();
    }

    private void DeliveryAncmtButton_Click(object sender, RoutedEventArgs evt) {
        App.FocusDeliveryAncmt();
    }

    private void BaseDataButton_Click(object sender, RoutedEventArgs evt) {
        App.FocusBaseData();
    }

    private void MailButton_Click(object sender, RoutedEventArgs evt) {
        App.FocusMailWindow();
    }

    protected override async Task OnRenewContext(AppDbContext ctx) {
        SeasonInput_TextChanged(null, null);
        CheckSync();
    }

    private void OnSyncTimer(object? sender, EventArgs evt) {
        if (Utils.HasInternetConnectivity()) CheckSync();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs evt) {
        if (!evt.IsAvailable) return;
        if (Utils.HasInternetConnectivity()) CheckSync(1000);
    }

    private async void CheckSync(int delay = 0) {
        if (App.Config.SyncUrl == null) return;
        Utils.RunBackground("Daten Synchronisieren", async () => {
            await Task.Delay(delay);
            bool ch = false;
            using var ctx = new AppDbContext();
            if (App.Config.SyncMain) {
                ch = await SyncService.ChangesAvailable(ctx, App.Config.SyncUrl, App.Config.SyncUsername,
                    App.Config.SyncPassword);
            } else {
                ch = await SyncService.ChangesAvailable(ctx, App.Config.SyncUrl, App.Config.SyncUsername,
                    App.Config.SyncPassword, null);
            }
            await App.Current.Dispatcher.BeginInvoke(() => {
                if (ch) {
                    SyncButton_1.Text = "\uEA6A";
                    SyncButton_2.Text = "\uEA81";
                } else {
                    SyncButton_1.Text = "\uE895";
                    SyncButton_2.Text = "";
                }
            });
        });
    }

    private void SeasonFinish_Expanded(object sender, RoutedEventArgs evt) {
        Height = 660;
    }

    private void SeasonFinish_Collapsed(object sender, RoutedEventArgs evt) {
        Height = 390;
    }

    private async void SeasonInput_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs evt) {
        using var ctx = new AppDbContext();
        int? year = SeasonInput.Value;
        var seasonExists = await ctx.FetchSeasons(year).SingleOrDefaultAsync() != null;
        DeliveryConfirmationButton.IsEnabled = seasonExists;
        PaymentButton.IsEnabled = seasonExists;
        OverUnderDeliveryButton.IsEnabled = seasonExists;
        BreakdownButton.IsEnabled = seasonExists;
        AreaCommitmentsButton.IsEnabled = seasonExists;
        BreakdownMemberVarietyButton.IsEnabled = seasonExists;
        SeasonStatMembersTotal.Text = "-";
        SeasonStatMembersCtrd.Text = "-";
        SeasonStatWeightTotal.Text = "-";
        SeasonStatWeightCtrd.Text = "-";
        SeasonStatWeightUnCtrd.Text = "-";
        SeasonStatArea.Text = "-";
        if (seasonExists) {
            await Task.Run(async () => {
                var membersTotal = await ctx.Deliveries.Where(d => d.Year == year).Select(d => d.Member).Distinct().CountAsync();
                var areaCmts = Utils.ActiveAreaCommitments(ctx.AreaCommitments, year!.Value);
                var membersCtrd = await areaCmts.Select(c => c.Member).Distinct().CountAsync();
                var weightTotal = await ctx.DeliveryParts.Where(p => p.Year == year).SumAsync(p => p.Weight);
                var ctrdWeight = await ctx.DeliveryPartBuckets.Where(b => b.Year == year && b.Discr != "_").SumAsync(b => b.Value);
                var area = await areaCmts.SumAsync(c => c.Area);
                await App.Current.Dispatcher.BeginInvoke(() => {
                    if (year != SeasonInput.Value) return;
                    SeasonStatMembersTotal.Text = $"{membersTotal:N0}";
                    SeasonStatMembersCtrd.Text = $"{membersCtrd:N0}";
                    SeasonStatWeightTotal.Text = $"{weightTotal:N0} kg";
                    SeasonStatWeightCtrd.Text = $"{ctrdWeight:N0} kg";
                    SeasonStatWeightUnCtrd.Text = $"{weightTotal - ctrdWeight:N0} kg";
                    SeasonStatArea.Text = $"{area:N0} m²";
                });
            });
        }
    }

    private void DeliveryConfirmationButton_Click(object sender, RoutedEventArgs evt) {
        if (SeasonInput.Value is not { } year) return;
        App.FocusMailWindow(year).AddDeliveryConfirmation();
    }

    private void PaymentButton_Click(object sender, RoutedEventArgs evt) {
        if (SeasonInput.Value is not { } year) return;
        App.FocusPaymentVariants(year);
    }

    private async void OverUnderDeliveryButton_Click(object sender, RoutedEventArgs evt) {
        if (SeasonInput.Value is not { } year) return;
        var filename = InteractionService.SaveFile($"Über-/Unterlieferungen {year}", $"Über-Unterlieferungen-{year}", "ods");
        if (filename == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            try {
                var billing = await Helpers.Billing.Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();

                using var ctx = new AppDbContext();
                var (tbl1, tbl2Red, tbl2White) = await OverUnderDeliveryData.ForSeason(ctx.OverUnderDeliveryRows, year);
                var tbl3 = await AreaCmtUnderDeliveryData.ForSeason(ctx.AreaCmtUnderDeliveryRows, year);

                using var ods = new OdsFile(filename);
                if (App.Client.HasRedWhite) {
                    await ods.AddTable(tbl2Red, true);
                    await ods.AddTable(tbl2White, true);
                } else {
                    await ods.AddTable(tbl1, true);
                }
                await ods.AddTable(tbl3, true);
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private async void BreakdownButton_Click(object sender, RoutedEventArgs evt) {
        if (SeasonInput.Value is not { } year) return;
        var filename = InteractionService.SaveFile($"Sorten-/Qualitätsaufschlüsselung {year}", $"Aufschlüsselung-{year}", "ods");
        if (filename == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            try {
                var billing = await Helpers.Billing.Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();

                using var ctx = new AppDbContext();
                using var ods = new OdsFile(filename);
                var tbl1 = await WeightBreakdownData.ForSeason(ctx.WeightBreakDownRows, year);
                await ods.AddTable(tbl1, true);
                foreach (var b in await ctx.FetchBranches().ToListAsync()) {
                    var tbl2 = await WeightBreakdownData.ForSeason(ctx.WeightBreakDownRows, year, b);
                    await ods.AddTable(tbl2, true);
                }
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private async void AreaCommitmentsButton_Click(object sender, RoutedEventArgs evt) {
        if (SeasonInput.Value is not { } year) return;
        var filename = InteractionService.SaveFile($"Flächenbindungen {year}", $"Flächenbindungen-{year}", "ods");
        if (filename == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            try {
                var billing = await Helpers.Billing.Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();

                using var ctx = new AppDbContext();
                var tbl1 = await MemberAreaCmtTotalsData.ForSeason(ctx.MemberAreaCmtTotalsRows, year);
                var tbl2 = await MemberAreaCmtsData.ForSeason(ctx.MemberAreaCmtsRows, year);
                using var ods = new OdsFile(filename);
                await ods.AddTable(tbl1, true);
                await ods.AddTable(tbl2, true);
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private async void BreakdownMemberVarietyButton_Click(object sender, RoutedEventArgs evt) {
        if (SeasonInput.Value is not { } year) return;
        var filename = InteractionService.SaveFile($"Liefermengen/Ertrag {year}", $"Liefermengen-Ertrag-{year}", "ods");
        if (filename == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () => {
            try {
                var billing = await Helpers.Billing.Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();

                using var ctx = new AppDbContext();
                var tbl = await MemberDeliveryYieldsPerVarietyData.ForSeason(ctx.MemberDeliveryPerVariantRows, year);
                using var ods = new OdsFile(filename);
                await ods.AddTable(tbl, true);
            } catch (Exception ex) {
                InteractionService.ShowException(ex);
            }
        });
        Mouse.OverrideCursor = null;
    }
}
