/*
 * Starts and runs the desktop application: it creates the data folders, picks a config file,
 * checks the database, loads client parameters and branches, connects the configured scales,
 * chooses the local branch and weighing mode, and only then shows the main window. Process-wide
 * static state (config, version, scales, branch details, client parameters) is kept here for the
 * windows to read. A two-second timer polls the database file's write time and, when it moves
 * forward, asks every ContextWindow to reload. Timers and network events trigger update checks and
 * backups, and serial-port events swap scale entries between live scales and InvalidScale. The
 * Focus helpers reuse an open window that matches, or create and show a new one.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Helpers.Export;
using Elwig.Helpers.Printing;
using Elwig.Helpers.Weighing;
using Elwig.Models.Entities;
using Elwig.Services;
using Elwig.Windows;
using Microsoft.EntityFrameworkCore;

namespace Elwig {
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application {

        /// <summary>
        /// Common path for session data.
        /// </summary>
        public static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elwig");

        /// <summary>
        /// Path to mail gateway database.
        /// </summary>
        public static readonly string MailsPath = Path.Combine(DataPath, "mails");

        /// <summary>
        /// Path to configuration file.
        /// </summary>
        public static readonly string ConfigPath = Path.Combine(DataPath, "config.ini");

        /// <summary>
        /// Default installation path.
        /// </summary>
        public static readonly string InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elwig");

        /// <summary>
        /// Path for temporary files.
        /// </summary>
        public static readonly string TempPath = Path.Combine(Path.GetTempPath(), "Elwig");

        /// <summary>
        /// Indicates whether the app shall be immediately terminated.
        /// </summary>
        public static bool ForceShutdown { get; set; } = false;

        /// <summary>
        /// Gets or sets the currently used configuration.
        /// </summary>
        public static Config Config { get; private set; } = new Config(ConfigPath);

        /// <summary>
        /// Reads the file system on every access; it serves as the change marker that is compared
        /// against LastChanged.
        /// </summary>
        private static DateTime CurrentLastWrite =>
            File.GetLastWriteTime(Config.DatabaseFile);

        /// <summary>
        /// Set in the constructor; the static helpers below reach the window list and LastChanged
        /// through it.
        /// </summary>
        public static App CurrentApp;
        /// <summary>
        /// Write time of the database file that has already been handled. The timer and
        /// HintContextChange only move it forward, so each newer write time is reported once.
        /// </summary>
        private DateTime LastChanged;
        /// <summary>
        /// Only started in OnStartup when automatic updates are enabled and an update URL is
        /// configured.
        /// </summary>
        private readonly DispatcherTimer _autoUpdateTimer = new() { Interval = TimeSpan.FromHours(1) };
        /// <summary>
        /// Only started in OnStartup when automatic backups are enabled and the app is not in debug
        /// mode.
        /// </summary>
        private readonly DispatcherTimer _autoBackupTimer = new() { Interval = TimeSpan.FromMinutes(10) };

        /// <summary>
        /// Gets the current app version.
        /// </summary>
        public static Version Version { get; private set; } = new Version();

        /// <summary>
        /// Contains all configured scales (<see cref="InvalidScale"/> if connection failed).
        /// </summary>
        public static IList<IScale> Scales { get; private set; } = new List<IScale>();

        /// <summary>
        /// Gets the number of open windows.
        /// </summary>
        public static int NumWindows => CurrentApp.Windows.Count;

        /// <summary>
        /// Gets the count of branch entries.
        /// </summary>
        public static int BranchNum { get; private set; }

        /// <summary>
        /// Gets the ID of the local branch.
        /// </summary>
        public static string ZwstId { get; private set; }

        /// <summary>
        /// Gets the name of the local branch.
        /// </summary>
        public static string BranchName { get; private set; }

        /// <summary>
        /// Gets the postal code of the local branch.
        /// </summary>
        public static int? BranchPlz { get; private set; }

        /// <summary>
        /// Gets the name of the location of the local branch.
        /// </summary>
        public static string BranchLocation { get; private set; }

        /// <summary>
        /// Gets the address of the local branch.
        /// </summary>
        public static string BranchAddress { get; private set; }

        /// <summary>
        /// Gets the phone number of the local branch.
        /// </summary>
        public static string BranchPhoneNr { get; private set; }

        /// <summary>
        /// Gets the fax number of the local branch.
        /// </summary>
        public static string BranchFaxNr { get; private set; }

        /// <summary>
        /// Gets the mobile number of the local branch.
        /// </summary>
        public static string BranchMobileNr { get; private set; }

        /// <summary>
        /// All configured scales supporting commands.
        /// </summary>
        public static IList<ICommandScale> CommandScales {
            // Builds a new list on every access, so callers get a snapshot; later replacements in
            // Scales do not show up in a list already returned.
            get {
                var cScales = new List<ICommandScale>();
                cScales.AddRange(Scales.Where(s => s is ICommandScale).Cast<ICommandScale>());
                return cScales;
            }
        }

        /// <summary>
        /// All configured scales supporting events.
        /// </summary>
        public static IList<IEventScale> EventScales {
            // Same snapshot behaviour as CommandScales; a scale implementing both interfaces
            // appears in both lists.
            get {
                var eScales = new List<IEventScale>();
                eScales.AddRange(Scales.Where(s => s is IEventScale).Cast<IEventScale>());
                return eScales;
            }
        }

        /// <summary>
        /// Current instance of <see cref="ClientParameters"/>.
        /// </summary>
        public static ClientParameters Client { get; set; }

        /// <summary>
        /// Watcher for serial ports.
        /// </summary>
        public readonly SerialPortWatcher SerialPortWatcher = new SerialPortWatcher();

        /// <summary>
        /// Started in OnStartup only after the database check succeeded and LastChanged holds a
        /// baseline.
        /// </summary>
        private readonly DispatcherTimer ContextTimer = new() { Interval = TimeSpan.FromSeconds(2) };

        /// <summary>
        /// Dispatcher to call UI methods.
        /// </summary>
        public static Dispatcher MainDispatcher { get; private set; }



        public App() {
            // Makes the legacy code-page encodings available through Encoding.GetEncoding, which
            // .NET otherwise does not provide.
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

            // CreateDirectory does nothing when the folder already exists, so these calls are
            // harmless on every start.
            Directory.CreateDirectory(TempPath);
            Directory.CreateDirectory(DataPath);
            Directory.CreateDirectory(MailsPath);

            // Captures the UI thread's dispatcher so that background tasks and static helpers can
            // marshal UI work through MainDispatcher.
            MainDispatcher = Dispatcher;
            Scales = new List<IScale>();

            CurrentApp = this;
            Utils.OverrideCulture();

            // args[0] is the executable itself, so a second argument is taken as the config file
            // path. A relative path is resolved against the working directory, and the result
            // replaces the Config built from ConfigPath.
            var args = Environment.GetCommandLineArgs();
            if (args.Length >= 2)
                Config = new Config(Path.GetFullPath(args[1]));

            // LastChanged is updated before notifying, so the next tick does not report the same
            // write again.
            ContextTimer.Tick += (object sender, EventArgs evt) => {
                var dt = CurrentLastWrite;
                if (dt > LastChanged) {
                    LastChanged = dt;
                    OnContextChanged();
                }
            };
        }

        /// <summary>
        /// Used for context change notifications.
        /// </summary>
        private static void OnContextChanged() {
            // BeginInvoke only queues the work, so the timer tick returns without waiting for the
            // windows to reload.
            MainDispatcher.BeginInvoke(HintContextChange);
        }

        /// <summary>
        /// The order matters: the database is checked first, then branches and client parameters
        /// are loaded, then background jobs and scales are started. Branch selection can still
        /// abort before the main window opens, and every failure path calls ShutdownNow and
        /// returns.
        /// </summary>
        protected override async void OnStartup(StartupEventArgs evt) {
            Version = new Version(Assembly.GetAssembly(typeof(App))?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0.0");

            try {
                // A missing database file only shows an error. Any other failure first looks for
                // updates, when a URL is set and the internet is reachable, so a newer version can
                // be offered before the error is shown. It then offers a backup restore and shuts
                // down either way.
                await AppDbUpdater.CheckDb();
            } catch (FileNotFoundException exc) {
                InteractionService.ShowException("Datenbank nicht gefunden", "Die Datenbank konnte nicht gefunden werden", exc, false, true);
                ShutdownNow();
                return;
            } catch (Exception exc) {
                if (Config.UpdateUrl != null && Utils.HasInternetConnectivity()) {
                    await CheckForUpdates();
                }
                InteractionService.ShowException("Fehlerhafte Datenbank", "Schwerwiegender Fehler in der Datenbank, unbedingt den Programmierern melden!", exc, false, true);
                if (InteractionService.AskQuestion("Backup wiederherstellen", "Soll die Datenbank aus einem Backup wiederhergestellt werden?\n\nAchtung: Das kann zu Datenverlust führen!", false)) {
                    await BackupService.RestoreDatabase();
                }
                ShutdownNow();
                return;
            }

            // Taking the baseline only now means that writes made during the database check are
            // not reported as a context change.
            LastChanged = CurrentLastWrite;
            ContextTimer.Start();

            // Keyed by the lower-cased branch name, so the Config.Branch lookup below ignores
            // case. Branch names must therefore be unique regardless of case.
            var branches = new Dictionary<string, (string ZwstId, string Name, int? Plz, string Location, string Address, string PhoneNr, string FaxNr, string MobileNr)>();
            using (var ctx = new AppDbContext()) {
                // Fetch list of branches
                branches = await ctx.FetchBranches(null, true).ToDictionaryAsync(
                    b => b.Name.ToLower(),
                    b => (b.ZwstId, b.Name, b.PostalDest?.AtPlz?.Plz, b.PostalDest?.AtPlz?.Ort.Name, b.Address, b.PhoneNr, b.FaxNr, b.MobileNr)
                );

                // Fetch client parameters
                try {
                    // A failure here is handled like a broken database: show the error, offer a
                    // restore, then shut down.
                    Client = new ClientParameters(ctx);
                } catch (Exception exc) {
                    InteractionService.ShowException("Fehler", "Fehler beim Laden der Mandantendaten, unbedingt den Programmierern melden!", exc, false, true);
                    if (InteractionService.AskQuestion("Backup wiederherstellen", "Soll die Datenbank aus einem Backup wiederhergestellt werden?\n\nAchtung: Das kann zu Datenverlust führen!", false)) {
                        await BackupService.RestoreDatabase();
                    }
                    ShutdownNow();
                    return;
                }

                // Counts every fetched branch, not only the local one.
                BranchNum = branches.Count;
            }

            // These jobs are started without being awaited, so startup continues while they run.
            Utils.RunBackground("Temp File Cleanup", () => {
                Utils.CleanupTempFiles();
                return Task.CompletedTask;
            });

            Utils.RunBackground("PDF Initialization", async () => { Pdf.Init(); });

            Utils.RunBackground("JSON Schema Initialization", BillingData.Init);

            // Backs up once shortly after start, after a 500 ms delay, and then on every tick of
            // the ten-minute timer.
            if (Config.BackupAuto && !Config.Debug) {
                Utils.RunBackground("Automatisches Backup", async () => {
                    Directory.CreateDirectory(Config.BackupPath);
                    await Task.Delay(500);
                    await BackupService.TryDatabaseBackup();
                });
                _autoBackupTimer.Tick += (object sender, EventArgs e) => {
                    Utils.RunBackground("Automatisches Backup", async () => await BackupService.TryDatabaseBackup());
                };
                _autoBackupTimer.Start();
            }

            // The network handler and the hourly timer are registered even when there is no
            // connection at startup, so a later connection still triggers a check.
            if (Config.UpdateAuto && Config.UpdateUrl != null) {
                if (Utils.HasInternetConnectivity()) {
                    Utils.RunBackground("Auto Updater", async () => {
                        await Task.Delay(1000);
                        await CheckForUpdates();
                    });
                }
                NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
                _autoUpdateTimer.Tick += OnAutoUpdateTimer;
                _autoUpdateTimer.Start();
            }

            // Both handlers look up Scales by the same index as Config.Scales, which the loop
            // below keeps aligned.
            SerialPortWatcher.SerialPortConnected += OnSerialPortConnected;
            SerialPortWatcher.SerialPortDisconnected += OnSerialPortDisconnected;

            // Every config entry yields exactly one list entry, either the real scale or an
            // InvalidScale, which keeps the indices aligned with Config.Scales. A failed time sync
            // is ignored and the scale is still kept.
            var scales = new List<IScale>();
            foreach (var s in Config.Scales) {
                try {
                    IScale scale = Scale.FromConfig(s);
                    if (s.SyncTime && scale is ICommandScale sc)
                        try {
                            await sc.SetDateAndTime(DateTime.Now);
                        } catch { }
                    scales.Add(scale);
                } catch (Exception exc) {
                    scales.Add(new InvalidScale(s.Id));
                    // Scales that are not marked as required fail silently and only become
                    // InvalidScale.
                    if (s.Required) {
                        InteractionService.ShowException("Waagenfehler", $"Verbindung zu Waage {s.Id} konnte nicht hergestellt werden", exc, false, true);
                    }
                }
            }
            // The list is replaced in one step after the loop, so readers never see a partly
            // filled list.
            Scales = scales;

            // Determine branch
            if (Config.Branch != null) {
                // With a configured branch, its name must match a fetched branch, ignoring case.
                // Without one, the only branch is used. For example, two branches and no setting
                // means the local branch cannot be determined, and the app shuts down.
                if (!branches.ContainsKey(Config.Branch.ToLower())) {
                    InteractionService.ShowError(
                        "Ungültige Zweigstelle",
                        "Ungültige Zweigstelle in Konfigurationsdatei!"
                    );
                    ShutdownNow();
                    return;
                } else {
                    SetBranch(branches[Config.Branch.ToLower()]);
                }
            } else if (branches.Count == 1) {
                SetBranch(branches.First().Value);
            } else {
                InteractionService.ShowError(
                    "Ungültige Zweigstelle",
                    "Erkennen der lokalen Zweigstelle nicht möglich!"
                );
                ShutdownNow();
                return;
            }

            // Only fills in a weighing mode the config leaves unset. When none of the client flags
            // match, it stays null.
            if (!Config.WeighingMode.HasValue) {
                if (Client.IsSolvolix || Client.IsEvritec) {
                    Config.WeighingMode = WeighingMode.Net;
                } else if (Client.IsPelvanex || Client.IsLorlerel) {
                    Config.WeighingMode = WeighingMode.Box;
                } else if (Client.IsBaden || Client.IsMelteRen || Client.IsSelrafen) {
                    Config.WeighingMode = WeighingMode.Gross;
                }
            }

            // Launch Main Window
            base.OnStartup(evt);
            // Reached only when every check above passed; each early return leaves the app without
            // a main window.
            new MainWindow().Show();
        }

        /// <summary>
        /// Immediately closes the app without performing any operations.
        /// </summary>
        public static void ShutdownNow() {
            // The flag is set before Shutdown, so it is already true while the application closes.
            ForceShutdown = true;
            Current.Shutdown();
        }

        /// <summary>
        /// Prepares an orderly closing of the app (performs some operations).
        /// </summary>
        public async void ShutdownGracefully() {
            // Shows the busy cursor while the final backup runs.
            Mouse.OverrideCursor = Cursors.AppStarting;

            // Uses the same condition as the automatic backups. A failed backup is reported but
            // does not stop the shutdown.
            if (Config.BackupAuto && !Config.Debug) {
                try {
                    await BackupService.TryDatabaseBackup();
                } catch (Exception exc) {
                    InteractionService.ShowException("Automatisches Backup", exc, false, true);
                }
            }

            // Disposing the watcher first stops further connect and disconnect handling while the
            // scales are being disposed.
            SerialPortWatcher.Dispose();

            foreach (var scale in EventScales) {
                scale.Dispose();
            }

            Pdf.Cleanup();
            Shutdown();
        }

        /// <summary>
        /// Set database branch values and local branch properties.
        /// </summary>
        public static void SetBranch(Branch b) => SetBranch((
            b.ZwstId, b.Name,
            b.PostalDest?.AtPlz?.Plz, b.PostalDest?.AtPlz?.Ort.Name,
            b.Address, b.PhoneNr, b.FaxNr, b.MobileNr
        ));

        /// <summary>
        /// Set branch properties.
        /// </summary>
        private static void SetBranch((string ZwstId, string Name, int? Plz, string Location, string Address, string PhoneNr, string FaxNr, string MobileNr) entry) {
            ZwstId = entry.ZwstId;
            BranchName = entry.Name;
            BranchPlz = entry.Plz;
            // Keeps only the place name: it cuts at the first comma, then at " in ", " im ", " an
            // ", " am ", " bei " and " beim ", in that order. Example: "Neustadt an der Aach,
            // Land" becomes "Neustadt an der Aach" and then "Neustadt".
            BranchLocation = entry.Location?.Split(",")[0].Split(" in ")[0].Split(" im ")[0].Split(" an ")[0].Split(" am ")[0].Split(" bei ")[0].Split(" beim ")[0];
            BranchAddress = entry.Address;
            BranchPhoneNr = entry.PhoneNr;
            BranchFaxNr = entry.FaxNr;
            BranchMobileNr = entry.MobileNr;
        }

        /// <summary>
        /// Can be called directly after a local change or through the timer. Moving LastChanged
        /// forward here keeps the timer from reporting the same write a second time.
        /// </summary>
        public static void HintContextChange() {
            if (CurrentApp == null) return;

            var dt = CurrentLastWrite;
            if (dt > CurrentApp.LastChanged) {
                CurrentApp.LastChanged = dt;
            }

            // Each window receives its hint synchronously, while its reload is only queued, so all
            // windows are hinted before any of them reloads.
            MainDispatcher.Invoke(() => {
                foreach (var w in CurrentApp.Windows) {
                    if (w is ContextWindow cwin) {
                        MainDispatcher.Invoke(cwin.HintContextChange);
                        MainDispatcher.BeginInvoke(cwin.TryContextReload);
                    }
                }
            });
        }

        /// <summary>
        /// Skips the check while an UpdateDialog is open, so a second dialog is not stacked on top
        /// of it.
        /// </summary>
        private void OnAutoUpdateTimer(object sender, EventArgs evt) {
            foreach (var w in CurrentApp.Windows) {
                if (w is UpdateDialog) {
                    return;
                }
            }
            if (Utils.HasInternetConnectivity()) {
                Utils.RunBackground("Auto Updater", async () => await CheckForUpdates());
            }
        }

        /// <summary>
        /// Losing the network is ignored. When it comes back, the check waits two seconds and then
        /// looks for updates.
        /// </summary>
        private void OnNetworkAvailabilityChanged(object sender, NetworkAvailabilityEventArgs evt) {
            if (!evt.IsAvailable) {
                return;
            }
            if (Utils.HasInternetConnectivity()) {
                Utils.RunBackground("Auto Updater", async () => {
                    await Task.Delay(2000);
                    await CheckForUpdates();
                });
            }
        }

        private void OnSerialPortConnected(object sender, string name) {
            for (var i = 0; i < Config.Scales.Count; i++) {
                var s = Config.Scales[i];
                if (s.Connection?.StartsWith($"serial://{name}:") ?? false) {
                    if (Scales[i] is InvalidScale) {
                        try {
                            Scales[i] = Scale.FromConfig(s);
                            InteractionService.ShowInformation(
                                $"Waage {s.Id}",
                                $"Verbindung zu Waage {s.Id} wieder hergestellt!"
                            );
                        } catch (Exception exc) {
                            Scales[i] = new InvalidScale(s.Id);
                            InteractionService.ShowException("Waagenfehler", $"Verbindung zu Waage {s.Id} konnte nicht hergestellt werden", exc, false, true);
                        }
                    } else if (Scales[i] is IEventScale) {
                        InteractionService.ShowInformation(
                            $"Waage {s.Id}",
                            $"Verbindung zu Waage {s.Id} wieder hergestellt!"
                        );
                    }
                }
            }
            UpdateScales();
        }

        /// <summary>
        /// Only scales that are currently live are affected. Command scales are disposed, with
        /// dispose errors ignored, and replaced by InvalidScale. Event scales keep their instance
        /// after the warning.
        /// </summary>
        private void OnSerialPortDisconnected(object sender, string name) {
            for (var i = 0; i < Config.Scales.Count; i++) {
                var s = Config.Scales[i];
                if ((s.Connection?.StartsWith($"serial://{name}:") ?? false) && Scales[i] is not InvalidScale) {
                    InteractionService.ShowWarning(
                        $"Waagen {s.Id}",
                        $"Verbindung zu Waage {s.Id} unterbrochen!"
                    );
                    if (Scales[i] is ICommandScale) {
                        try {
                            Scales[i].Dispose();
                        } catch { }
                        Scales[i] = new InvalidScale(s.Id);
                    }
                }
            }
            UpdateScales();
        }

        /// <summary>
        /// Only delivery windows in receipt mode refresh their scales.
        /// </summary>
        public static void UpdateScales() {
            foreach (var w in CurrentApp.Windows) {
                if (w is DeliveryAdminWindow win && win.ViewModel.IsReceipt) {
                    win.UpdateScales();
                }
            }
        }

        /// <summary>
        /// Check for updated installer.
        /// </summary>
        public static async Task CheckForUpdates(bool showAlert = false) {
            // Returns silently when no update URL is configured.
            if (Config.UpdateUrl == null) {
                return;
            }
            try {
                var latest = await Utils.GetLatestInstallerUrl(Config.UpdateUrl);
                // Versions compare component by component, so 1.10.0 counts as newer than 1.9.0.
                if (new Version(latest.Version) > Version) {
                    // The dialog must be shown on the UI thread, since this method also runs from
                    // background tasks. Confirming the dialog ends the app.
                    await MainDispatcher.BeginInvoke(() => {
                        if (new UpdateDialog(latest.Version, latest.Url, latest.Size).ShowDialog() == true) {
                            ShutdownNow();
                        }
                    });
                } else if (showAlert) {
                    InteractionService.ShowInformation("Nach Updates suchen", $"Elwig ist auf dem aktuellsten Stand! (Version: {latest.Version})");
                }
            } catch (Exception exc) {
                // Automatic checks pass showAlert as false, so their failures stay silent; only a
                // check the user asks for reports errors.
                if (showAlert) {
                    InteractionService.ShowException("Nach Updates suchen", "Informationen konnten nicht abgerufen werden!", exc, false, true);
                }
            }
        }

        /// <summary>
        /// Database import and app restart.
        /// </summary>
        public static async Task ReplaceDatabase(string filename) {
            // The import runs on the thread pool to keep the UI responsive. On success the app
            // closes and must be restarted by the user; on failure it keeps running.
            try {
                await Task.Run(async () => await Database.Import(filename));
                InteractionService.ShowInformation("Datenbank ersetzen", "Das Ersetzen war erfolgreich!\n\nBitte starten Sie Elwig neu!");
                ShutdownNow();
            } catch (Exception exc) {
                InteractionService.ShowException("Datenbank ersetzen", "Fehler beim Ersetzen", exc, false, true);
            }
        }

        // Template for opening a new Window or focusing an existing window
        private static T FocusWindow<T>(Func<T> constructor, Predicate<T> selector = null) where T : Window {
            // Reuses the first open window of type T that the selector accepts, or any window of
            // that type when the selector is null. A minimized match is restored before it is
            // activated; otherwise a new window is created and shown.
            foreach (var w in CurrentApp.Windows) {
                if (w is T twin) {
                    if (selector == null || selector(twin)) {
                        if (twin.WindowState == WindowState.Minimized) {
                            twin.WindowState = WindowState.Normal;
                        }
                        twin.Activate();
                        return twin;
                    }
                }
            }
            var win = constructor();
            win.Show();
            return win;
        }

        /// <summary>
        /// Open or focus a <see cref="DeliveryAdminWindow"/> in receipt mode.
        /// </summary>
        public static DeliveryAdminWindow FocusReceipt() {
            // Only a window in receipt mode is reused; a member-filtered DeliveryAdminWindow is
            // not.
            return FocusWindow<DeliveryAdminWindow>(
                () => new DeliveryAdminWindow(true),
                w => w.ViewModel.IsReceipt
            );
        }

        /// <summary>
        /// Open or focus a <see cref="MemberBusinessSharesAdminWindow"/> for a specific member.
        /// </summary>
        public static MemberBusinessSharesAdminWindow FocusMemberBusinessSharesWindow(int mgnr) {
            // Reused only when its member filter has the same member number.
            return FocusWindow<MemberBusinessSharesAdminWindow>(
                () => new MemberBusinessSharesAdminWindow(mgnr),
                w => w.ViewModel.FilterMember?.MgNr == mgnr
            );
        }

        /// <summary>
        /// Open or focus a <see cref="DeliveryAdminWindow"/> for a specific member.
        /// </summary>
        public static DeliveryAdminWindow FocusMemberDeliveries(int mgnr) {
            // The selector tolerates a missing member filter, so an unfiltered window is not
            // reused for a member.
            return FocusWindow<DeliveryAdminWindow>(
                () => new DeliveryAdminWindow(mgnr),
                w => w.ViewModel.FilterMember?.MgNr == mgnr
            );
        }

        /// <summary>
        /// Open or focus a <see cref="AreaCmtAdminWindow"/> for a specific member.
        /// </summary>
        public static AreaCmtAdminWindow FocusMemberAreaCmts(int mgnr) {
            // Reused only when it is filtered on the same member number.
            return FocusWindow<AreaCmtAdminWindow>(
                () => new AreaCmtAdminWindow(mgnr),
                w => w.ViewModel.FilterMember.MgNr == mgnr
            );
        }

        /// <summary>
        /// Open or focus a <see cref="BaseDataWindow"/>.
        /// </summary>
        public static BaseDataWindow FocusBaseData() {
            // Without a selector, any open BaseDataWindow is reused, so at most one is opened
            // through this helper.
            return FocusWindow<BaseDataWindow>(
                () => new BaseDataWindow()
            );
        }

        /// <summary>
        /// Open or focus a <see cref="BaseDataWindow"/> and focus the <see cref="BaseDataWindow.AreaCommitmentTypes"/> nav.
        /// </summary>
        public static BaseDataWindow FocusBaseDataAreaCmtType() {
            // Works the same whether the window was just created or reused.
            var win = FocusBaseData();
            win.AreaCommitmentTypes.Focus();
            return win;
        }

        /// <summary>
        /// Open or focus a <see cref="BaseDataWindow"/> and focus the <see cref="BaseDataWindow.Seasons"/> nav and a specific year.
        /// </summary>
        public static BaseDataWindow FocusBaseDataSeason(int year) {
            var win = FocusBaseData();
            win.Seasons.Focus();
            // Selects the season whose primary key equals the given year.
            win.SeasonList.SelectItemWithPk(year);
            return win;
        }

        /// <summary>
        /// Open or focus a <see cref="OriginHierarchyWindow"/>.
        /// </summary>
        public static OriginHierarchyWindow FocusOriginHierarchy() {
            // Without a selector, any open OriginHierarchyWindow is reused.
            return FocusWindow<OriginHierarchyWindow>(
                () => new OriginHierarchyWindow()
            );
        }

        /// <summary>
        /// Open or focus a <see cref="OriginHierarchyWindow"/> and focus a specific KgNr.
        /// </summary>
        public static OriginHierarchyWindow FocusOriginHierarchyKg(int kgnr) {
            var win = FocusOriginHierarchy();
            // The KgNr is focused after the window is shown or activated.
            win.FocusKgNr(kgnr);
            return win;
        }

        /// <summary>
        /// Open or focus a <see cref="DeliveryAncmtAdminWindow"/>.
        /// </summary>
        public static DeliveryAncmtAdminWindow FocusDeliveryAncmt() {
            // Without a selector, any open DeliveryAncmtAdminWindow is reused.
            return FocusWindow<DeliveryAncmtAdminWindow>(
                () => new DeliveryAncmtAdminWindow()
            );
        }

        /// <summary>
        /// Open or focus a <see cref="DeliveryScheduleAdminWindow"/>.
        /// </summary>
        public static DeliveryScheduleAdminWindow FocusDeliverySchedule() {
            // Without a selector, any open DeliveryScheduleAdminWindow is reused.
            return FocusWindow<DeliveryScheduleAdminWindow>(
                () => new DeliveryScheduleAdminWindow()
            );
        }

        /// <summary>
        /// Open or focus a <see cref="PaymentVariantsWindow"/> for a specific year.
        /// </summary>
        public static PaymentVariantsWindow FocusPaymentVariants(int year) {
            // One window per year: the window for another year is not reused.
            return FocusWindow<PaymentVariantsWindow>(
                () => new PaymentVariantsWindow(year),
                w => w.Year == year
            );
        }

        /// <summary>
        /// Open or focus a <see cref="PaymentAdjustmentWindow"/> for a specific year.
        /// </summary>
        public static PaymentAdjustmentWindow FocusPaymentAdjustment(int year) {
            // One window per year, the same as for payment variants.
            return FocusWindow<PaymentAdjustmentWindow>(
                () => new PaymentAdjustmentWindow(year),
                w => w.Year == year
            );
        }

        /// <summary>
        /// Open or focus a <see cref="ChartWindow"/> for a specific season.
        /// </summary>
        public static ChartWindow FocusChartWindow(int year, int avnr) {
            // A window is reused only when both the year and the AvNr match.
            return FocusWindow<ChartWindow>(
                () => new ChartWindow(year, avnr),
                w => w.Year == year && w.AvNr == avnr
            );
        }

        /// <summary>
        /// Open or focus a <see cref="MemberAdminWindow"/> and select a specific member.
        /// </summary>
        public static MemberAdminWindow FocusMember(int mgnr) {
            // Any open member window is reused, and the requested member is selected in it.
            var win = FocusWindow<MemberAdminWindow>(
                () => new MemberAdminWindow()
            );
            win.FocusMember(mgnr);
            return win;
        }

        /// <summary>
        /// Open or focus a <see cref="MailWindow"/> for a specific season.
        /// </summary>
        public static MailWindow FocusMailWindow(int? year = null) {
            // Without a year, any open MailWindow is reused; with a year, only a window for that
            // year is reused.
            return FocusWindow<MailWindow>(
                () => new MailWindow(year),
                w => year == null || w.Year == year
            );
        }
    }
}
