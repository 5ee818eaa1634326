/*
 * Starts the application by loading the configuration, checking the database, and reading branches
 * and client parameters. It then picks the local branch and a default weighing mode, and runs the
 * WPF app. Each fatal step shows a message and returns exit code 1. A database failure may first
 * offer a newer installer or a backup restore. The configuration is handed to App twice, first
 * alone and later with the loaded data.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Elwig.Dialogs;
using Elwig.Helpers;
using Elwig.Helpers.Billing;
using Elwig.Helpers.Printing;
using Elwig.Models.Entities;
using Elwig.Services;

namespace Elwig {
    public static class Program {

        /// <summary>
        /// WPF windows and dialogs, including those shown before the app runs, need a
        /// single-threaded apartment.
        /// </summary>
        [STAThread]
        public static int Main(string[] args) {
            // The path is taken from the second argument, so a single argument still falls back to
            // App.ConfigPath.
            var config = new Config(args.Length >= 2 ? Path.GetFullPath(args[1]) : App.ConfigPath);
            // Makes the config available for the database check; it is set again at the end with
            // parameters and branch data.
            App.InitializeConfig(config);

            try {
                // Main is synchronous, so the async check is blocked on.
                AppDbUpdater.CheckDb().GetAwaiter().GetResult();
            } catch (FileNotFoundException ex) {
                InteractionService.ShowException("Datenbank nicht gefunden", "Die Datenbank konnte nicht gefunden werden", ex, false, true);
                return 1;
            } catch (Exception ex) {
                // On any other database error, a newer installer is offered first when an update
                // URL is set and the machine is online. Accepting it exits with code 0, and any
                // failure of this check is ignored.
                if (config.UpdateUrl != null && Utils.HasInternetConnectivity()) try {
                    var (version, url, size) = Utils.GetLatestInstallerUrl(config.UpdateUrl).Result;
                    if (new Version(version) > App.Version) {
                        var updateDlg = new UpdateDialog(version, url, size);
                        var result = updateDlg.ShowDialog();
                        if (result == true) return 0;
                    }
                } catch { }
                InteractionService.ShowException("Fehlerhafte Datenbank", "Schwerwiegender Fehler in der Datenbank, unbedingt den Programmierern melden!", ex, crit: true);
                if (InteractionService.AskQuestion("Backup wiederherstellen", "Soll die Datenbank aus einem Backup wiederhergestellt werden?\n\nAchtung: Das kann zu Datenverlust führen!")) BackupService.RestoreDatabase().Wait();
                return 1;
            }

            IDictionary<string, Branch> branches;
            ClientParameters parameters;
            using (var db = new AppDbContext()) {
                // Keys are lowercased names, so the configured branch below is matched
                // case-insensitively.
                branches = db.FetchBranches().ToDictionaryAsync(b => b.Name.ToLower()).AsTask().Result;
                try {
                    parameters = new ClientParameters(db);
                } catch (Exception ex) {
                    InteractionService.ShowException("Fehler", "Fehler beim Laden der Mandantendaten, unbedingt den Programmierern melden!", ex, crit: true);
                    if (InteractionService.AskQuestion("Backup wiederherstellen", "Soll die Datenbank aus einem Backup wiederhergestellt werden?\n\nAchtung: Das kann zu Datenverlust führen!")) BackupService.RestoreDatabase().Wait();
                    return 1;
                }
            }

            // A configured branch wins; without one, a sole existing branch is used, otherwise
            // startup stops.
            Branch? branch;
            if (config.Branch != null) {
                if (!branches.ContainsKey(config.Branch.ToLower())) {
                    InteractionService.ShowError("Ungültige Zweigstelle", "Ungültige Zweigstelle in Konfigurationsdatei!");
                    return 1;
                }
                branch = branches[config.Branch.ToLower()];
            } else if (branches.Count == 1) {
                branch = branches.First().Value;
            } else {
                InteractionService.ShowError("Ungültige Zweigstelle", "Erkennen der lokalen Zweigstelle nicht möglich!");
                return 1;
            }

            // Only fills in a missing weighing mode from the client flags; if no flag matches, it
            // stays null.
            if (config.WeighingMode == null) {
                if (parameters.IsSolvolix || parameters.IsEvritec) config.WeighingMode = WeighingMode.Net;
                else if (parameters.IsPelvanex || parameters.IsLorlerel) config.WeighingMode = WeighingMode.Box;
                else if (parameters.IsWelvilin || parameters.IsGrPeltelor || parameters.IsSelrafen) config.WeighingMode = WeighingMode.Gross;
            }

            // Failures here are reported but do not stop startup.
            try {
                Utils.CleanupTempFiles();
                Pdf.Init();
                BillingData.Init().Wait();
            } catch (Exception ex) {
                InteractionService.ShowException("Fehler", "Fehler beim Initialisieren, unbedingt den Programmierern melden!", ex, crit: true);
            }

            App.InitializeConfig(config, parameters, branch, branches.Count);

            var app = new App();
            app.InitializeComponent();
            return app.Run();
        }

    }
}
