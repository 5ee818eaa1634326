/*
 * Runs the main window: it turns menu entries on or off from the configuration, dispatches menu
 * and button clicks, and shows per-season statistics and report exports. Long work such as
 * imports, backups, sync transfers and report building runs inside Task.Run with a wait cursor,
 * and errors go to InteractionService. Sync status is checked in the background at startup, after
 * the network comes back and on an hourly timer, and each check updates the sync button glyphs
 * through App.MainDispatcher. SeasonInput decides which season buttons are enabled and which
 * statistics are shown, and the report buttons run the season billing steps before they write ODS
 * tables.
 */
using System;
using System.ComponentModel;
using System.Data.Common;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Elwig.Controls;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Helpers.Export;
using Elwig.Helpers.Weighing;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;
using Elwig.Services;
using Microsoft.EntityFrameworkCore;
using Microsoft.Win32;

namespace Elwig.Windows;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : ContextWindow
{
    /// <summary>
    /// Started in OnInit. Each tick calls OnSyncTimer, which checks sync state again only while
    /// Utils.HasInternetConnectivity reports a connection.
    /// </summary>
    private readonly DispatcherTimer _syncTimer = new() { Interval = TimeSpan.FromHours(1) };

    /// <summary>
    /// The version text falls back to "?" when the assembly has no version, and it gets a suffix
    /// when App.Client.Client has no value. Menu entries that need an update URL, SMTP settings or
    /// a sync URL are disabled when that setting is missing. The sync button uses
    /// Visibility.Hidden, which keeps its layout space instead of collapsing it.
    /// </summary>
    public MainWindow()
    {
        InitializeComponent();

        var version = System.Reflection.Assembly.GetExecutingAssembly().GetName().Version;
        VersionField.Text = $"Version: {version?.ToString() ?? "?"} – " + App.BranchName;
        if (!App.Client.Client.HasValue) VersionField.Text += " (Unbekannt)";
        Menu_Help_Update.IsEnabled = App.Config.UpdateUrl != null;
        Menu_Help_Smtp.IsEnabled = App.Config.Smtp.HasValue;
        Menu_Sync.IsEnabled = App.Config.SyncUrl != null;
        SyncButton.Visibility = App.Config.SyncUrl != null ? Visibility.Visible : Visibility.Hidden;
        Menu_Database_Upload.IsEnabled = App.Config.SyncUrl != null;
        Menu_Database_Download.IsEnabled = App.Config.SyncUrl != null;
        SeasonInput.Value = Utils.CurrentLastSeason;
    }

    /// <summary>
    /// The first sync check waits 200 ms and runs only when a connection exists at startup. The
    /// network subscription and the timer are set up either way, so a connection that appears later
    /// still leads to a check.
    /// </summary>
    protected override async Task OnInit(AppDbContext ctx)
    {
        await base.OnInit(ctx);
        if (Utils.HasInternetConnectivity()) CheckSync(200);
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        _syncTimer.Tick += OnSyncTimer;
        _syncTimer.Start();
    }


    /// <summary>
    /// When other windows are open and no forced shutdown is pending, each AdministrationWindow
    /// that is editing or creating is asked to close, and any exception from Close is ignored.
    /// After a 100 ms pause on the UI thread, the list is checked again. A window that refused or
    /// failed to close still matches, and only then is the user asked; answering no cancels the
    /// close. In every other case the whole application shuts down.
    /// </summary>
    private void Window_Closing(object sender, CancelEventArgs evt)
    {
        if (App.NumWindows > 1 && !App.ForceShutdown)
        {
            foreach (var w in Application.Current.Windows.Cast<Window>().Where(w => w is AdministrationWindow { IsEditing: true } or AdministrationWindow { IsCreating: true }))
            {
                try { w.Close(); } catch { }
            }
            Thread.Sleep(100);
            if (App.NumWindows > 1 &&
                Application.Current.Windows.Cast<Window>().Any(w => w is AdministrationWindow { IsEditing: true } or AdministrationWindow { IsCreating: true }) &&
                !InteractionService.AskConfirmation("Elwig beenden", "Es sind noch weitere Fenster geöffnet.\nSollen alle Fenster geschlossen werden?"))
            {
                evt.Cancel = true;
                return;
            }
        }
        App.CurrentApp.ShutdownGracefully();
    }


    private void Menu_Help_About_Click(object sender, RoutedEventArgs evt)
    {
        new AboutWindow().Show();
    }

    private async void Menu_Help_Update_Click(object sender, RoutedEventArgs evt)
    {
        await App.CheckForUpdates(true);
    }

    /// <summary>
    /// Success means the SMTP client from Utils.GetSmtpClient connected and then disconnected
    /// cleanly. Any exception along the way is shown instead of the success message. The cursor is
    /// reset after the catch, so it is restored in both cases.
    /// </summary>
    private async void Menu_Help_Smtp_Click(object sender, RoutedEventArgs evt)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            using var client = await Utils.GetSmtpClient();
            await client.DisconnectAsync(true);
            InteractionService.ShowInformation("Erfolg", "E -Mail-Einstellungen erfolgreich überprüft!");
        }
        catch (Exception ex) { InteractionService.ShowException(ex); }
        Mouse.OverrideCursor = null;
    }

    private void Menu_Help_Directory_Click(object sender, RoutedEventArgs evt)
    {
        // Opens App.DataPath in Explorer. A failed start is silently ignored.
        try { Process.Start(new ProcessStartInfo("explorer.exe", App.DataPath)); }
        catch { }
    }

    private void Menu_Help_Config_Click(object sender, RoutedEventArgs evt)
    {
        // The "runas" verb needs UseShellExecute to be true and asks for elevation. If the user
        // declines the elevation prompt, the start throws, and the empty catch swallows that.
        try { Process.Start(new ProcessStartInfo() { FileName = "notepad.exe", Arguments = App.ConfigPath, Verb = "runas", UseShellExecute = true }); }
        catch { }
    }

    private void Menu_Help_Log_Click(object sender, RoutedEventArgs evt)
    {
        new LogWindow().Show();
    }


    /// <summary>
    /// Each scale is set on its own, so an exception from one scale is shown and the loop moves on
    /// to the next. The closing information message appears even if some scales failed.
    /// </summary>
    private async void Menu_Scale_SetDateTime_Click(object sender, RoutedEventArgs evt)
    {
        if (App.CommandScales.Count == 0)
        {
            InteractionService.ShowError("Datum und Uhrzeit setzen", "Es sind keine geeigneten Waagen verfügbar!");
            return;
        }
        foreach (ICommandScale s in App.CommandScales)
        {
            try { await s.SetDateAndTime(DateTime.Now); }
            catch (Exception ex) { InteractionService.ShowException(ex); }
        }
        InteractionService.ShowInformation("Datum und Uhrzeit setzen", "Datum und Uhrzeit auf entsprechenden Waagen gesetzt!");
    }


    private void Menu_Database_Query_Click(object sender, RoutedEventArgs evt)
    {
        new QueryWindow().Show();
    }

    private void Menu_Database_Open_Click(object sender, RoutedEventArgs evt)
    {
        // GetDirectoryName returns null for a root path or a null input. In that case no folder is
        // opened.
        var p = Path.GetDirectoryName(App.Config.DatabaseFile);
        if (p != null) Process.Start("explorer.exe", p);
    }

    private void Menu_Database_Export_Click(object sender, RoutedEventArgs evt)
    {
    }

    /// <summary>
    /// Several export archives can be picked at once and are imported in interactive mode on a
    /// background thread. The wait cursor is set only after the dialog is confirmed. It is cleared
    /// after the catch, so cancel, success and failure all restore it.
    /// </summary>
    private async void Menu_Database_Import_Click(object sender, RoutedEventArgs evt)
    {
        try
        {
            OpenFileDialog dialog = new() {
                Title = "Export-Datei auswählen - Elwig",
                DefaultExt = "elwig.zip", Filter = "Elwig-Export-Datei (*.elwig.zip)|*.elwig.zip",
                Multiselect = true,
            };
            if (dialog.ShowDialog() == true)
            {
                Mouse.OverrideCursor = Cursors.Wait;
                await Task.Run(async () => await ElwigData.Import(dialog.FileNames, ElwigData.ImportMode.Interactively));
            }
        }
        catch (Exception ex) { InteractionService.ShowException(ex); }
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Database_Backup_Click(object sender, RoutedEventArgs evt)
    {
        try
        {
            // The suggested name carries today's date, for example database_2024-10-05. The
            // handler does not ask before overwriting.
            string? filename = InteractionService.SaveFile("Datenbank-Sicherung", $"database_{DateTime.Today:yyyy-MM-dd}", "sql.zip");
            if (filename != null)
            {
                // Adds the double extension when it is missing. For example "backup" becomes
                // "backup.sql.zip" and "backup.zip" becomes "backup.zip.sql.zip".
                if (!filename.EndsWith(".sql.zip")) filename += ".sql.zip";
                Mouse.OverrideCursor = Cursors.Wait;
                await Task.Run(async () => await Database.ExportSql(filename, true));
            }
        }
        catch (Exception ex) { InteractionService.ShowException(ex); }
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Database_Restore_Click(object sender, RoutedEventArgs evt)
    {
        await BackupService.RestoreDatabase();
    }

    /// <summary>
    /// Download always comes before upload. The main device downloads with the flag set to true and
    /// then uploads modified data. Any other device downloads with the flag set to false and then
    /// uploads only its branch deliveries.
    /// </summary>
    private async void SyncButton_Click(object sender, RoutedEventArgs evt)
    {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            if (App.Config.SyncMain)
            {
                await SyncService.Download(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, true);
                await SyncService.UploadModified(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
            }
            else
            {
                await SyncService.Download(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, false);
                await SyncService.UploadBranchDeliveries(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
            }
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Sync_Download_Click(object sender, RoutedEventArgs evt)
    {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            // Passes App.Config.SyncMain as the flag, which matches what SyncButton_Click passes
            // for each kind of device.
            await SyncService.Download(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, App.Config.SyncMain);
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Sync_UploadBranchDeliveries_Click(object sender, RoutedEventArgs evt)
    {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            await SyncService.UploadBranchDeliveries(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
        });
        Mouse.OverrideCursor = null;
    }

    private async void Menu_Sync_UploadModified_Click(object sender, RoutedEventArgs evt)
    {
        if (App.Config.SyncUrl == null) return;
        // Only the main device may upload. Other devices get a notice and return before the cursor
        // changes.
        if (!App.Config.SyncMain)
        {
            InteractionService.ShowInformation("Mitglieder und Lieferungen hochladen", "Hochladen nicht möglich: Dieses Gerät ist nicht das Hauptgerät!");
            return;
        }

        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            await SyncService.UploadModified(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
        });
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Finds the newest database archive on the sync server and asks for confirmation. It downloads
    /// the archive into App.TempPath, asks a second time, and then has the main dispatcher replace
    /// the local database. Each early return leaves only the lambda, so the cursor is still reset
    /// afterwards.
    /// </summary>
    private async void Menu_Database_Download_Click(object sender, RoutedEventArgs evt)
    {
        if (App.Config.SyncUrl == null) return;
        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            try
            {
                // Only files named database.*.zip count. Sorting by timestamp descending makes files[0]
                // the newest match; a missing or unparsable "modified" leaves Timestamp null.
                var files = (await Utils.GetExportMetaData(App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword)).Select(f => new
                {
                    Name = f!["name"]!.AsValue().GetValue<string>(),
                    Timestamp = f["modified"] != null && DateTime.TryParseExact(f["modified"]!.AsValue().GetValue<string>(), "yyyy-MM-ddTHH:mm:ssK", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t) ? t : (DateTime?) null,
                    Url = f["url"]!.AsValue().GetValue<string>(),
                    Size = f["size"]!.AsValue().GetValue<long>(),
                }).Where(f => f.Name.StartsWith("database.") && f.Name.EndsWith(".zip")).OrderByDescending(f => f.Timestamp).ToList();
                // Entries without a parsed timestamp sort after all dated ones, because a null
                // DateTime? compares lower. So an undated archive is chosen only when no dated one
                // exists.
                if (files.Count == 0)
                {
                    InteractionService.ShowError("Datenbank herunterladen", "Die Datenbank wurde noch nicht vom Hauptgerät hochgeladen!");
                    return;
                }

                var file = files[0];
                // The size uses long integer division, so 3,000,000 bytes becomes 2929 and then 2,
                // and shows as "ca. 2 MB". Anything under 1 MB shows as 0. A null timestamp
                // formats as empty text.
                if (!InteractionService.AskContinue("Datenbank herunterladen", $"Es wurde eine komprimierte Datenbank (ca. {file.Size / 1024 / 1024} MB) vom {file.Timestamp:dd.MM.yyyy, HH:mm} gefunden.\n\n" +
                                                    $"Wollen Sie wirklich die aktuelle Datenbank unwiederruflich\nlöschen und durch die gefundene ersetzen?\n\n" +
                                                    $"Das kann zu Datenverlust führen!"))
                    return;

                // FileMode.Create overwrites an earlier download with the same name. Both using
                // blocks end before the second prompt, so the file is fully written and closed
                // before it can be used as the replacement.
                var filename = Path.Combine(App.TempPath, file.Name);
                using (var client = Utils.GetHttpClient(App.Config.SyncUsername, App.Config.SyncPassword))
                using (var stream = new FileStream(filename, FileMode.Create))
                    await client.DownloadAsync(file.Url, stream);
                
                if (!InteractionService.AskContinue("Datenbank herunterladen", "Die Datenbank wurde erfolgreich heruntergeladen!\n\nSoll die Datenbank wirklich unwiederruflich ersetzt werden?\n\nWenn Sie unsicher sind sprechen Sie sich mit dem Benutzer des Hauptgerätes ab!"))
                    return;
                    
                // App.ReplaceDatabase is scheduled on the main dispatcher rather than run on this
                // worker thread.
                await App.MainDispatcher.BeginInvoke(async () => await App.ReplaceDatabase(filename));
            }
            catch (HttpRequestException ex)
            {
                // HttpRequestException and TaskCanceledException, which also covers HTTP timeouts,
                // get a hint to check the internet connection. Any other exception is shown
                // without that hint.
                InteractionService.ShowException("Datenbank herunterladen", "Eventuell Internetverbindung prüfen!", ex);
            }
            catch (TaskCanceledException ex)
            {
                InteractionService.ShowException("Datenbank herunterladen", "Eventuell Internetverbindung prüfen!", ex);
            }
            catch (Exception ex) { InteractionService.ShowException("Datenbank herunterladen", ex); }
        });
        Mouse.OverrideCursor = null;
    }

    /// <summary>
    /// Only the main device may upload, and only after an extra confirmation. The whole database is
    /// exported as SQL into App.TempPath and then sent with Utils.UploadExportData.
    /// </summary>
    private async void Menu_Database_Upload_Click(object sender, RoutedEventArgs evt)
    {
        if (App.Config.SyncUrl == null) return;
        if (!App.Config.SyncMain)
        {
            InteractionService.ShowInformation("Datenbank hochladen", "Hochladen nicht möglich: Dieses Gerät ist nicht das Hauptgerät!");
            return;
        }

        if (!InteractionService.AskContinue("Datenbank hochladen", "Sind Sie wirklich sicher, dass Sie die Datenbank dieses\nGerätes hochladen möchten? Das sollte nur vom Hauptgerät aus passieren!"))
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            try
            {
                // The temporary name fits the database.*.zip pattern that
                // Menu_Database_Download_Click filters for. A file left by an earlier upload is
                // overwritten.
                var file = Path.Combine(App.TempPath, "database.sql.zip");
                await Database.ExportSql(file, true);

                await Utils.UploadExportData(file, App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword);
                InteractionService.ShowInformation("Datenbank hochladen", "Hochladen der gesamten Datenbank erfolgreich!");
            }
            catch (HttpRequestException ex)
            {
                InteractionService.ShowException("Datenbank hochladen", "Eventuell Internetverbindung prüfen!", ex);
            }
            catch (TaskCanceledException ex)
            {
                InteractionService.ShowException("Datenbank hochladen", "Eventuell Internetverbindung prüfen!", ex);
            }
            catch (Exception ex) { InteractionService.ShowException("Datenbank hochladen", ex); }
        });
        Mouse.OverrideCursor = null;
    }


    private void MemberAdminButton_Click(object sender, RoutedEventArgs evt)
    {
        new MemberAdminWindow().Show();
    }


    private void ReceiptButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusReceipt();
    }

    private void DeliveryAdminButton_Click(object sender, RoutedEventArgs evt)
    {
        new DeliveryAdminWindow(false).Show();
    }

    private void DeliveryAncmtButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusDeliveryAncmt();
    }

    private void BaseDataButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusBaseData();
    }

    private void MailButton_Click(object sender, RoutedEventArgs evt)
    {
        App.FocusMailWindow();
    }


    /// <summary>
    /// Passing null for both arguments reuses the season handler to reload the buttons and
    /// statistics. After that, sync is checked at once, with no connectivity test.
    /// </summary>
    protected override async Task OnRenewContext(AppDbContext ctx)
    {
        SeasonInput_TextChanged(null, null);
        CheckSync();
    }

    private void OnSyncTimer(object? sender, EventArgs evt)
    {
        if (Utils.HasInternetConnectivity())
            CheckSync();
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs evt)
    {
        // Events that report lost connectivity are ignored. When the network returns and a
        // connection is confirmed, the check starts after a 1000 ms delay.
        if (!evt.IsAvailable)
            return;
        if (Utils.HasInternetConnectivity())
            CheckSync(1000);
    }

    /// <summary>
    /// Nothing is awaited directly; the work is handed to Utils.RunBackground under a label. After
    /// the delay, a separate AppDbContext is used only for the query and disposed before the UI
    /// update. On the main device, SyncService.ChangesAvailable is called with four arguments;
    /// other devices pass an extra null. The result picks one of two glyph pairs, and when there
    /// are no changes the second glyph is blank.
    /// </summary>
    private async void CheckSync(int delay = 0)
    {
        if (App.Config.SyncUrl == null) return;
        Utils.RunBackground("Daten Synchronisieren", async () =>
        {
            await Task.Delay(delay);

            bool ch = false;
            using (var ctx = new AppDbContext())
            {
                ch = App.Config.SyncMain
                    ? await SyncService.ChangesAvailable(ctx, App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword)
                    : await SyncService.ChangesAvailable(ctx, App.Config.SyncUrl, App.Config.SyncUsername, App.Config.SyncPassword, null);
            }

            await App.MainDispatcher.BeginInvoke(() => {
                if (ch)
                {
                    SyncButton_1.Text = "\uEA6A";
                    SyncButton_2.Text = "\uEA81";
                }
                else
                {
                    SyncButton_1.Text = "\uE895";
                    SyncButton_2.Text = "";
                }
            });
        });
    }

    private void SeasonFinish_Expanded(object sender, RoutedEventArgs evt)
    {
        // Height the window takes while the season panel is expanded; SeasonFinish_Collapsed sets
        // it back to 390.
        Height = 660;
    }

    private void SeasonFinish_Collapsed(object sender, RoutedEventArgs evt)
    {
        Height = 390;
    }

    /// <summary>
    /// A season counts as found when FetchSeasons(year) yields one row; SingleOrDefaultAsync throws
    /// if it yields more than one. The six season buttons follow that result. The statistics are
    /// reset to "-" first, so numbers from the previously shown year never remain while loading or
    /// when no season exists. ctx lives until the awaited Task.Run finishes.
    /// </summary>
    private async void SeasonInput_TextChanged(object? sender, TextChangedEventArgs? evt)
    {
        using var ctx = new AppDbContext();

        int? year = SeasonInput.Value;
        var isCurrentSeason = await ctx.FetchSeasons(year).SingleOrDefaultAsync() != null;
        DeliveryConfirmationButton.IsEnabled = isCurrentSeason;
        PaymentButton.IsEnabled = isCurrentSeason;
        OverUnderDeliveryButton.IsEnabled = isCurrentSeason;
        BreakdownButton.IsEnabled = isCurrentSeason;
        AreaCommitmentsButton.IsEnabled = isCurrentSeason;
        BreakdownMemberVarietyButton.IsEnabled = isCurrentSeason;

        SeasonStatMembersTotal.Text = "-";
        SeasonStatMembersCtrd.Text = "-";
        SeasonStatWeightTotal.Text = "-";
        SeasonStatWeightCtrd.Text = "-";
        SeasonStatWeightUnCtrd.Text = "-";
        SeasonStatArea.Text = "-";
        if (isCurrentSeason)
        {
            await Task.Run(async () =>
            {
                var membersTotal = await ctx.Deliveries.Where(d => d.Year == year).Select(d => d.Member).Distinct().CountAsync();
                // year is dereferenced here. The block runs only after a season was found for that
                // year.
                var areaCmts = ctx.AreaCommitments.ActiveAreaCommitments(year!.Value);
                var membersCtrd = await areaCmts.Select(c => c.Member).Distinct().CountAsync();

                var weightTotal = await ctx.DeliveryParts.Where(p => p.Year == year).SumAsync(p => p.Weight);
                // Buckets whose Discr is not "_" count as contracted weight, and the uncontracted
                // weight is the total minus that value. For example, 10,000 kg delivered with
                // 7,500 kg in such buckets shows 2,500 kg uncontracted.
                var ctrdWeight = await ctx.DeliveryPartBuckets.Where(b => b.Year == year && b.Discr != "_").SumAsync(b => b.Value);
                var area = await areaCmts.SumAsync(c => c.Area);

                await App.MainDispatcher.BeginInvoke(() => {
                    // Throws away stale results. If the user moves from 2023 to 2024 before the
                    // 2023 queries finish, their numbers are never shown.
                    if (year != SeasonInput.Value) return;
                    // N0 prints whole numbers with the current culture's group separators.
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

    private void DeliveryConfirmationButton_Click(object sender, RoutedEventArgs evt)
    {
        // Does nothing while SeasonInput holds no value. The same guard opens the other season
        // handlers.
        if (SeasonInput.Value is not int year) return;
        App.FocusMailWindow(year).AddDeliveryConfirmation();
    }

    private void PaymentButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SeasonInput.Value is not int year) return;
        App.FocusPaymentVariants(year);
    }

    private async void OverUnderDeliveryButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SeasonInput.Value is not int year) return;
        // All four report handlers follow the same sequence. They ask for a target file, then on a
        // worker thread finish the season, calculate buckets and signal a context change. Only
        // then do they read the report rows through a new AppDbContext and write the tables.
        // Cancelling the file dialog returns before the cursor changes.
        string? filename = InteractionService.SaveFile($"Über-/Unterlieferungen {year}", $"Über-Unterlieferungen-{year}", "ods");
        if (filename == null) return;

        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            try
            {
                var billing = await Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();
                using var ctx = new AppDbContext();
                var tbl1 = await OverUnderDeliveryData.ForSeason(ctx.OverUnderDeliveryRows, year);
                var tbl2 = await AreaCmtUnderDeliveryData.ForSeason(ctx.AreaCmtUnderDeliveryRows, year);
                using var ods = new OdsFile(filename);
                // With red/white enabled, the second and third parts of the result become two
                // separate tables; otherwise only the first part is written. The area-commitment
                // under-delivery table is always added last.
                if (App.Client.HasRedWhite)
                {
                    await ods.AddTable(tbl1.Item2, true);
                    await ods.AddTable(tbl1.Item3, true);
                }
                else
                {
                    await ods.AddTable(tbl1.Item1, true);
                }
                await ods.AddTable(tbl2, true);
            }
            catch (Exception ex) { InteractionService.ShowException(ex); }
        });
        Mouse.OverrideCursor = null;
    }

    private async void BreakdownButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SeasonInput.Value is not int year) return;
        string? filename = InteractionService.SaveFile($"Sorten-/Qualitätsaufschlüsselung {year}", $"Aufschlüsselung-{year}", "ods");
        if (filename == null) return;

        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            try
            {
                var billing = await Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();
                using var ctx = new AppDbContext();
                using var ods = new OdsFile(filename);
                // The season-wide table comes first, followed by one table per branch from
                // FetchBranches(null, true), in the order the query returns them.
                var tblTotal = await WeightBreakdownData.ForSeason(ctx.WeightBreakDownRows, year);
                await ods.AddTable(tblTotal, true);
                var branches = await ctx.FetchBranches(null, true).ToListAsync();
                foreach (var branch in branches)
                {
                    var tbl = await WeightBreakdownData.ForSeason(ctx.WeightBreakDownRows, year, branch);
                    await ods.AddTable(tbl, true);
                }
            }
            catch (Exception ex) { InteractionService.ShowException(ex); }
        });
        Mouse.OverrideCursor = null;
    }

    private async void AreaCommitmentsButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SeasonInput.Value is not int year) return;
        string? filename = InteractionService.SaveFile($"Flächenbindungen {year}", $"Flächenbindungen-{year}", "ods");
        if (filename == null) return;

        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            try
            {
                var billing = await Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();
                using var ctx = new AppDbContext();
                // The table of totals per member comes first, followed by the table of individual
                // commitments.
                var tbl1 = await MemberAreaCmtTotalsData.ForSeason(ctx.MemberAreaCmtTotalsRows, year);
                var tbl2 = await MemberAreaCmtsData.ForSeason(ctx.MemberAreaCmtsRows, year);
                using var ods = new OdsFile(filename);
                await ods.AddTable(tbl1, true);
                await ods.AddTable(tbl2, true);
            }
            catch (Exception ex) { InteractionService.ShowException(ex); }
        });
        Mouse.OverrideCursor = null;
    }

    private async void BreakdownMemberVarietyButton_Click(object sender, RoutedEventArgs evt)
    {
        if (SeasonInput.Value is not int year) return;
        string? filename = InteractionService.SaveFile($"Liefermengen/Ertrag {year}", $"Liefermengen-Ertrag-{year}", "ods");
        if (filename == null) return;

        Mouse.OverrideCursor = Cursors.Wait;
        await Task.Run(async () =>
        {
            try
            {
                var billing = await Billing.Create(year);
                await billing.FinishSeason();
                await billing.CalculateBuckets();
                App.HintContextChange();
                using var ctx = new AppDbContext();
                // This report holds a single table of deliveries and yields per member and
                // variety.
                var tbl = await MemberDeliveryYieldsPerVarietyData.ForSeason(ctx.MemberDeliveryPerVariantRows, year);
                using var ods = new OdsFile(filename);
                await ods.AddTable(tbl, true);
            }
            catch (Exception ex) { InteractionService.ShowException(ex); }
        });
        Mouse.OverrideCursor = null;
    }
}
