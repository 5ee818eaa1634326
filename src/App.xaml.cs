/*
 * Central WPF application object: it holds the program-wide state as static members, namely the
 * configuration, client parameters, current branch details and the list of connected scales.
 * OnStartup sets that state in motion. It starts a two-second poll of the database file's write
 * time, optional periodic backups and update checks, and builds one scale object per configured
 * scale before showing the main window. Serial-port events then swap individual scale entries
 * between live objects and InvalidScale placeholders by index. Database changes are pushed to
 * every open ContextWindow. The Focus helpers reuse an already open window where one matches
 * instead of opening a duplicate.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.NetworkInformation;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Elwig.Dialogs;
using Elwig.Windows;
using Elwig.Helpers;
using Elwig.Helpers.Weighing;
using Elwig.Helpers.Printing;
using Elwig.Models.Entities;
using Elwig.Services;
using System.Linq;

namespace Elwig;

public partial class App : Application
{
    /// <summary>
    /// Shadows Application.Current with the typed instance, so static members can reach instance
    /// state such as LastChanged and the dispatcher.
    /// </summary>
    public static new App Current => (App)Application.Current;
    public static Dispatcher MainDispatcher => Current.Dispatcher;

    /// <summary>
    /// Under the common application data folder, so the data and config file are shared by all
    /// Windows users of the machine.
    /// </summary>
    public static readonly string DataPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elwig");
    public static readonly string MailsPath = Path.Combine(DataPath, "mails");
    public static readonly string ConfigPath = Path.Combine(DataPath, "config.ini");
    public static readonly string InstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), "Elwig");
    /// <summary>
    /// Per-user temp folder, unlike DataPath.
    /// </summary>
    public static readonly string TempPath = Path.Combine(Path.GetTempPath(), "Elwig");

    public static Config Config { get; private set; } = new();
    public static Version Version { get; } = new(Assembly.GetExecutingAssembly().GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion.Split('+')[0] ?? "0.0.0.0");

    /// <summary>
    /// The branch properties keep these placeholder defaults until SetBranch or the four-argument
    /// InitializeConfig runs.
    /// </summary>
    public static int BranchNum { get; private set; }
    public static string ZwstId { get; private set; } = "?";
    public static string BranchName { get; private set; } = "Unbekannt";
    public static int? BranchPlz { get; private set; }
    public static string? BranchLocation { get; private set; }
    public static string? BranchAddress { get; private set; }
    public static string? BranchPhoneNr { get; private set; }
    public static string? BranchFaxNr { get; private set; }
    public static string? BranchMobileNr { get; private set; }

    /// <summary>
    /// OnStartup fills this list with exactly one entry per Config.Scales entry, in the same order;
    /// the serial-port handlers rely on that index alignment.
    /// </summary>
    public static IList<IScale> Scales { get; private set; } = new List<IScale>();
    /// <summary>
    /// Builds a new filtered list on every read, so adding to or removing from the result does not
    /// change Scales.
    /// </summary>
    public static IList<ICommandScale> CommandScales
    {
        get
        {
            var list = new List<ICommandScale>();
            list.AddRange(Scales.Where(s => s is ICommandScale).Cast<ICommandScale>());
            return list;
        }
    }

    /// <summary>
    /// Also a fresh copy per read; ShutdownGracefully iterates it to dispose the event-driven
    /// scales.
    /// </summary>
    public static IList<IEventScale> EventScales
    {
        get
        {
            var list = new List<IEventScale>();
            list.AddRange(Scales.Where(s => s is IEventScale).Cast<IEventScale>());
            return list;
        }
    }

    public static bool ForceShutdown { get; set; } = false; /* forces shutdown even if CheckForUnsavedChanges fails */

    public static ClientParameters Client { get; set; } = new();

    /// <summary>
    /// Hits the file system on every read; compared against LastChanged to detect database writes.
    /// </summary>
    private static DateTime CurrentLastWrite => File.GetLastWriteTime(Config.DatabaseFile);

    // Event listeners
    public readonly SerialPortWatcher SerialPortWatcher = new();

    // Internal fields
    private readonly DispatcherTimer _autoUpdateTimer = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// Created for every instance but only started when automatic backups are enabled and Debug is
    /// off.
    /// </summary>
    private readonly DispatcherTimer _autoBackupTimer = new() { Interval = TimeSpan.FromMinutes(10) };
    /// <summary>
    /// Polls the database file's write time every two seconds.
    /// </summary>
    private readonly DispatcherTimer ContextTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Last database write time already reported; both the poll and HintContextChange advance it,
    /// so one write triggers a single notification.
    /// </summary>
    private DateTime LastChanged;

    public App() : base()
    {
        // https://stackoverflow.com/questions/50858209
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

        // Runs in the constructor, before any window is created, so all UI sees the overridden
        // culture.
        Utils.OverrideCulture();

        // Create main directories
        Directory.CreateDirectory(TempPath);
        // CreateDirectory does nothing if the folder already exists, so these run safely on every
        // start.
        Directory.CreateDirectory(DataPath);
        Directory.CreateDirectory(MailsPath);

        // Only a strictly newer write time counts as a change; an unchanged or older timestamp is
        // ignored.
        ContextTimer.Tick += (_, _) =>
        {
            var lastWrite = CurrentLastWrite;
            if (lastWrite > LastChanged)
            {
                LastChanged = lastWrite;
                OnContextChanged();
            }
        };
    }

    /// <summary>
    /// Sets only Config and leaves client, branch and scales untouched.
    /// </summary>
    public static void InitializeConfig(Config config)
    {
        Config = config;
    }

    /// <summary>
    /// Unlike the other overload, this also resets Scales to an empty list.
    /// </summary>
    public static void InitializeConfig(Config config, ClientParameters client, Branch branch, int branchNum)
    {
        Config = config;
        Client = client;
        SetBranch(branch);
        BranchNum = branchNum;
        Scales = new List<IScale>();
    }

    /// <summary>
    /// BeginInvoke queues the work, so the timer tick returns without waiting for the windows to
    /// react.
    /// </summary>
    private static void OnContextChanged()
    {
        // Called for Windows with a context of this program
        Current.Dispatcher.BeginInvoke(HintContextChange);
    }

    /// <summary>
    /// async void because it overrides a void method; awaited scale time syncs delay the main
    /// window until every configured scale has been handled.
    /// </summary>
    protected override async void OnStartup(StartupEventArgs evt)
    {
        // Sets the baseline before the timer starts, so the current database state is not reported
        // as a change on the first tick.
        LastChanged = CurrentLastWrite;
        ContextTimer.Start();

        // Initialize (auto) backup
        if (Config.BackupAuto && !Config.Debug)
        {
            // One backup is taken shortly after start, with the backup folder created first; later
            // ones come from the 10-minute timer.
            Utils.RunBackground("Automatisches Backup", async () =>
            {
                Directory.CreateDirectory(Config.BackupPath);
                await Task.Delay(500);
                await BackupService.TryDatabaseBackup();
            });

            _autoBackupTimer.Tick += (_, _) =>
            {
                Utils.RunBackground("Automatisches Backup", async () =>
                {
                    await BackupService.TryDatabaseBackup();
                });
            };
            _autoBackupTimer.Start();
        }

        // Initialize (auto) update checker
        if (Config.UpdateAuto && Config.UpdateUrl != null)
        { 
            // The immediate check runs only when connectivity exists now; the timer and the
            // network event still get registered for later checks.
            if (Utils.HasInternetConnectivity())
            {
                Utils.RunBackground("Auto Updater", async () =>
                {
                    await Task.Delay(1000);
                    await CheckForUpdates();
                });
            }

            NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
            _autoUpdateTimer.Tick += OnAutoUpdateTimer;
            _autoUpdateTimer.Start();
        }

        // Initialize COM port watcher
        SerialPortWatcher.SerialPortConnected += OnSerialPortConnected;
        SerialPortWatcher.SerialPortDisconnected += OnSerialPortDisconnected;

        // Initialize scales
        var list = new List<IScale>();
        foreach (var s in Config.Scales)
        {
            try
            {
                var scale = Scale.FromConfig(s);
                // A failed time sync is swallowed, so the scale is still added and usable.
                if (s.SyncTime)
                {
                    if (scale is ICommandScale cs)
                    {
                        try { await cs.SetDateAndTime(DateTime.Now); }
                        catch { }
                    }
                }
                list.Add(scale);
            }
            catch (Exception ex)
            {
                // A scale that cannot be created keeps its slot as an InvalidScale, preserving
                // index alignment; an error is shown only if that scale is marked Required.
                list.Add(new InvalidScale(s.Id));
                if (s.Required)
                    InteractionService.ShowException(
                        "Waagenfehler", $"Verbindung zu Waage {s.Id} konnte nicht hergestellt werden",
                        ex, false, true
                    );
            }
        }
        // Replaces Scales only after the whole loop, with the fully built list.
        Scales = list;

        base.OnStartup(evt);
        new MainWindow().Show();
    }

    /// <summary>
    /// ForceShutdown is set before Shutdown so shutdown proceeds even if the unsaved-changes check
    /// fails.
    /// </summary>
    public static void ShutdownNow()
    {
        ForceShutdown = true;
        Current.Shutdown();
    }

    /// <summary>
    /// A failed final backup is reported but does not stop the shutdown sequence.
    /// </summary>
    public async void ShutdownGracefully()
    {
        Mouse.OverrideCursor = Cursors.AppStarting;
        if (Config.BackupAuto && !Config.Debug)
        {
            try
            {
                await BackupService.TryDatabaseBackup();
            }
            catch (Exception ex)
            {
                InteractionService.ShowException("Automatisches Backup", ex, false, true);
            }
        }
        SerialPortWatcher.Dispose();
        // Only event scales are disposed here; command scales in Scales are not.
        foreach (var scale in EventScales)
        {
            scale.Dispose();
        }
        Pdf.Cleanup();
        Shutdown();
    }

    public static void SetBranch(Branch b)
    {
        // Plz and location come through null-conditional access, so a branch without postal
        // destination yields null for both.
        SetBranch((b.ZwstId, b.Name, b.PostalDest?.AtPlz?.Plz, b.PostalDest?.AtPlz?.Ort.Name,
            b.Address, b.PhoneNr, b.FaxNr, b.MobileNr));
    }

    private static void SetBranch((string zwstId, string name, int? plz, string? location, string? address, string? phonenr, string? faxnr, string? mobilenr) entry)
    {
        ZwstId = entry.zwstId;
        BranchName = entry.name;
        BranchPlz = entry.plz;
        // Keeps only the text before the first comma and then before the first " in ", " im ", "
        // an ", " am ", " bei " or " beim "; e.g. "Oberdorf an der Straße, Nord" becomes
        // "Oberdorf".
        BranchLocation = entry.location?.Split(",")[0].Split(" in ")[0].Split(" im ")[0].Split(" an ")[0].Split(" am ")[0].Split(" bei ")[0].Split(" beim ")[0];
        BranchAddress = entry.address;
        BranchPhoneNr = entry.phonenr;
        BranchFaxNr = entry.faxnr;
        BranchMobileNr = entry.mobilenr;
    }

    // Context changes

    public static void HintContextChange()
    {
        // Safe to call before an App exists or after it is gone; it then does nothing.
        if (Current == null) return;
        var lastWrite = CurrentLastWrite;
        // Advancing LastChanged here stops the two-second poll from reporting the same write
        // again.
        if (lastWrite > Current.LastChanged)
        {
            Current.LastChanged = lastWrite;
        }
        // Window enumeration must happen on the UI thread; each window's HintContextChange runs at
        // once while TryContextReload is queued to run afterwards.
        Current.Dispatcher.Invoke(() =>
        {
            foreach (var wnd in Current.Windows)
            {
                if (wnd is ContextWindow cwnd)
                {
                    Current.Dispatcher.Invoke(cwnd.HintContextChange);
                    Current.Dispatcher.BeginInvoke(cwnd.TryContextReload);
                }
            }
        });
    }

    // Event listeners

    private void OnAutoUpdateTimer(object? sender, EventArgs evt)
    {
        // Do not check if an update process is currently running
        foreach (var wnd in Current.Windows)
        {
            // Skips this hourly check while an UpdateDialog is open, so a second dialog is not
            // stacked on a running update.
            if (wnd is UpdateDialog)
            {
                return;
            }
        }

        if (Utils.HasInternetConnectivity())
        {
            Utils.RunBackground("Auto Updater", async () =>
            {
                await CheckForUpdates();
            });
        }
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs evt)
    {
        // Only a network becoming available triggers a check; losing the network is ignored.
        if (!evt.IsAvailable)
        {
            return;
        }

        if (Utils.HasInternetConnectivity())
        {
            Utils.RunBackground("Auto Updater", async () =>
            {
                // Short delay before checking once the network returns.
                await Task.Delay(2000);
                await CheckForUpdates();
            });
        }
    }

    void OnSerialPortConnected(object? sender, string name)
    {
        for (int i = 0; i < Config.Scales.Count; i++)
        {
            var s = Config.Scales[i];
            if (s.Connection?.StartsWith("serial://" + name + ":") ?? false)
            {
                // Only placeholder entries are rebuilt from config; a failed rebuild puts a fresh
                // placeholder back in the same slot.
                if (Scales[i] is InvalidScale)
                {
                    try
                    {
                        Scales[i] = Scale.FromConfig(s);
                        InteractionService.ShowInformation("Waage " + s.Id, $"Verbindung zu Waage {s.Id} wieder hergestellt!");
                    }
                    catch (Exception ex)
                    {
                        Scales[i] = new InvalidScale(s.Id);
                        InteractionService.ShowException(
                            "Waagenfehler", $"Verbindung zu Waage {s.Id} konnte nicht hergestellt werden",
                            ex, false, true
                        );
                    }
                }
                else if (Scales[i] is IEventScale)
                {
                    InteractionService.ShowInformation("Waage " + s.Id, $"Verbindung zu Waage {s.Id} wieder hergestellt!");
                }
            }
        }
        // Receipt windows are refreshed on every event, even when no configured scale used this
        // port.
        UpdateScales();
    }

    void OnSerialPortDisconnected(object? sender, string name)
    {
        for (int i = 0; i < Config.Scales.Count; i++)
        {
            var s = Config.Scales[i];
            // Already-invalid entries are skipped, so a disconnect is reported at most once per
            // scale until it reconnects.
            if ((s.Connection?.StartsWith("serial://" + name + ":") ?? false) && Scales[i] is not InvalidScale)
            {
                InteractionService.ShowWarning("Waagen " + s.Id, $"Verbindung zu Waage {s.Id} unterbrochen!");

                // Only command scales are disposed and swapped for a placeholder; event scales
                // stay in the list, so on reconnect they are only announced.
                if (Scales[i] is ICommandScale)
                {
                    try
                    {
                        Scales[i].Dispose();
                    }
                    catch { }
                    Scales[i] = new InvalidScale(s.Id);
                }
            }
        }
        UpdateScales();
    }

    /// <summary>
    /// Only DeliveryAdminWindow instances in receipt mode refresh their scale lists.
    /// </summary>
    public static void UpdateScales()
    {
        foreach (var wnd in Current.Windows)
        {
            if (wnd is DeliveryAdminWindow recWnd && recWnd.ViewModel.IsReceipt)
            {
                recWnd.UpdateScales();
            }
        }
    }

    public static async Task CheckForUpdates(bool showAlert = false)
    {
        // Without an update URL the method returns quietly, even when showAlert is set.
        if (Config.UpdateUrl == null) return;
        (string tag, string url, long size) latest;
        try
        {
            latest = await Utils.GetLatestInstallerUrl(Config.UpdateUrl);
            // Compares parsed versions, so tag "1.10.0" counts as newer than 1.9.3 where a plain
            // string comparison would not; an unparsable tag falls into the catch.
            if (new Version(latest.tag) > Version)
            {
                // The dialog must be created on the UI thread; a true dialog result forces an
                // immediate shutdown.
                await Current.Dispatcher.BeginInvoke(() =>
                {
                    if (new UpdateDialog(latest.tag, latest.url, latest.size).ShowDialog().GetValueOrDefault())
                    {
                        ShutdownNow();
                    }
                });
            }
            else if (showAlert)
            {
                InteractionService.ShowInformation("Nach Updates suchen", $"Elwig ist auf dem aktuellsten Stand! (Version: {latest.tag})");
            }
        }
        catch (Exception ex)
        {
            // Errors are shown only for an explicit check with showAlert; background checks fail
            // silently.
            if (showAlert)
            {
                InteractionService.ShowException("Nach Updates suchen", "Informationen konnten nicht abgerufen werden!", ex, false, true);
            }
        }
    }

    /// <summary>
    /// The import runs on a thread pool task so the UI stays responsive; success forces a shutdown
    /// and restart prompt, while failure leaves the program running.
    /// </summary>
    public static async Task ReplaceDatabase(string filename, IEnumerable<ReadOnlyMemory<char>>? keys = null)
    {
        try
        {
            await Task.Run(async () =>
            {
                await Helpers.Export.Database.Import(filename, keys);
            });
            InteractionService.ShowInformation("Datenbank ersetzen", "Das Ersetzen war erfolgreich!\n\nBitte starten Sie Elwig neu!");
            ShutdownNow();
        }
        catch (Exception ex)
        {
            InteractionService.ShowException("Datenbank ersetzen", "Fehler beim Ersetzen", ex, false, true);
        }
    }

    /// <summary>
    /// Restores and activates the first open window of type T that passes the selector, or with no
    /// selector any window of that type; otherwise it builds and shows a new one. Callers always
    /// get a visible window back.
    /// </summary>
    private static T FocusWindow<T>(Func<T> constructor, Predicate<T>? selector = null) where T : Window
    {
        foreach (var wnd in Current.Windows)
        {
            if (wnd is T ncwnd && (selector == null || selector(ncwnd)))
            {
                if (ncwnd.WindowState == WindowState.Minimized)
                    ncwnd.WindowState = WindowState.Normal;
                ncwnd.Activate();
                return ncwnd;
            }
        }
        var cwnd = constructor();
        cwnd.Show();
        return cwnd;
    }

    /// <summary>
    /// Reuses only a delivery window in receipt mode, not one opened for a member.
    /// </summary>
    public static DeliveryAdminWindow FocusReceipt() => FocusWindow(
        () => new DeliveryAdminWindow(true),
        w => w.ViewModel.IsReceipt
    );

    public static MemberBusinessSharesAdminWindow FocusMemberBusinessSharesWindow(int mgnr) => FocusWindow(
        () => new MemberBusinessSharesAdminWindow(mgnr),
        w => w.ViewModel.FilterMember?.MgNr == mgnr
    );

    public static DeliveryAdminWindow FocusMemberDeliveries(int mgnr) => FocusWindow(
        () => new DeliveryAdminWindow(mgnr),
        w => w.ViewModel.FilterMember?.MgNr == mgnr
    );

    public static AreaCmtAdminWindow FocusMemberAreaCmts(int mgnr) => FocusWindow(
        () => new AreaCmtAdminWindow(mgnr),
        w => w.ViewModel.FilterMember.MgNr == mgnr
    );

    public static BaseDataWindow FocusBaseData() => FocusWindow(
        () => new BaseDataWindow()
    );

    /// <summary>
    /// Gets or opens the base data window, then moves focus to its area commitment types control.
    /// </summary>
    public static BaseDataWindow FocusBaseDataAreaCmtType()
    {
        var wnd = FocusBaseData();
        wnd.AreaCommitmentTypes.Focus();
        return wnd;
    }

    public static BaseDataWindow FocusBaseDataSeason(int year)
    {
        var wnd = FocusBaseData();
        wnd.Seasons.Focus();
        // Navigates an existing or new base data window to the given season.
        wnd.FocusSeason(year);
        return wnd;
    }

    public static OriginHierarchyWindow FocusOriginHierarchy() => FocusWindow(
        () => new OriginHierarchyWindow()
    );

    public static OriginHierarchyWindow FocusOriginHierarchyKg(int kgnr)
    {
        var wnd = FocusOriginHierarchy();
        // Any open origin hierarchy window is reused and then navigated to the given KgNr.
        wnd.FocusKgNr(kgnr);
        return wnd;
    }

    public static DeliveryAncmtAdminWindow FocusDeliveryAncmt() => FocusWindow(
        () => new DeliveryAncmtAdminWindow()
    );

    public static DeliveryScheduleAdminWindow FocusDeliverySchedule() => FocusWindow(
        () => new DeliveryScheduleAdminWindow()
    );

    public static PaymentVariantsWindow FocusPaymentVariants(int year) => FocusWindow(
        () => new PaymentVariantsWindow(year),
        w => w.Year == year
    );

    public static PaymentAdjustmentWindow FocusPaymentAdjustment(int year) => FocusWindow(
        () => new PaymentAdjustmentWindow(year),
        w => w.Year == year
    );

    /// <summary>
    /// A chart window is reused only when both year and AvNr match.
    /// </summary>
    public static ChartWindow FocusChartWindow(int year, int avnr) => FocusWindow(
        () => new ChartWindow(year, avnr),
        w => w.Year == year && w.AvNr == avnr
    );

    public static MemberAdminWindow FocusMember(int mgnr)
    {
        // Any open member window is reused regardless of which member it shows; FocusMember then
        // navigates it to mgnr.
        var wnd = FocusWindow(() => new MemberAdminWindow());
        wnd.FocusMember(mgnr);
        return wnd;
    }

    /// <summary>
    /// With no year given, any open mail window matches; with a year, only one showing that year
    /// does.
    /// </summary>
    public static MailWindow FocusMailWindow(int? year = null) => FocusWindow(
        () => new MailWindow(year),
        w => !year.HasValue || w.Year == year.Value
    );
}
