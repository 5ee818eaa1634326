/*
 * Keeps timestamped SQL backups of the application database in the configured backup folder and
 * thins them out by age. TryDatabaseBackup exports a new zip only when no backup's name-encoded
 * timestamp is at or after the database's last write, then prunes. Backup names carry the database
 * file's last-write time rather than the export time, so an unchanged database keeps matching an
 * existing backup. PruneBackups keeps the newest file per recent hour, day, week, month and
 * tertial and deletes the rest. RestoreDatabase replaces the database with a user-picked file
 * after confirmation.
 */
using Elwig.Helpers;
using Elwig.Helpers.Export;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Input;

namespace Elwig.Services;

public static class BackupService
{
    public static bool IsAnyBackupUpToDate
    {
        get
        {
            var lastDbWrite = File.GetLastWriteTime(App.Config.DatabaseFile);
            // File times are rounded up by 1 second
            lastDbWrite += new TimeSpan(0, 0, -1);
            // The first 19 characters of each name are parsed with the same format BackupDatabase
            // writes. An empty folder makes Any false, so a backup is made.
            return Directory.GetFiles(App.Config.BackupPath, "????-??-??_??-??-??.*.zip")
                .Any(n => DateTime.ParseExact(Path.GetFileName(n)[..19], "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture) >= lastDbWrite);
        }
    }

    public static async Task TryDatabaseBackup()
    {
        if (IsAnyBackupUpToDate) return;

        await BackupDatabase();
        PruneBackups();
    }

    public static async Task BackupDatabase()
    {
        await Database.ExportSql(Path.Combine(App.Config.BackupPath, $"{File.GetLastWriteTime(App.Config.DatabaseFile):yyyy-MM-dd_HH-mm-ss}.sql.zip"), true);
    }

    public static void PruneBackups()
    {
        // Paths to keep are collected here, so a file picked by several rules counts only once.
        var retain = new HashSet<string>();

        // last n times
        var backups = Directory.GetFiles(App.Config.BackupPath, "????-??-??_??-??-??.*.zip")
            .Select(n => (n, DateTime.ParseExact(Path.GetFileName(n)[..19], "yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture)))
            .OrderByDescending(t => t.Item2)
            .ToArray();
        // The list is sorted newest first, so each loop's break keeps the newest file of that
        // period. With BackupRetainHours set to 3, the current hour and the two before are
        // checked. An hour without a file keeps nothing but still uses up one of the three.
        var dt = DateTime.Now;
        for (var i = 0; i < App.Config.BackupRetainHours; i++)
        {
            foreach (var (n, t) in backups)
            {
                if (t.Date == dt.Date && t.Hour == dt.Hour)
                {
                    retain.Add(n);
                    break;
                }
            }
            dt = dt.AddHours(-1);
        }

        // last n days
        dt = DateTime.Now;
        for (var i = 0; i < App.Config.BackupRetainDays; i++)
        {
            foreach (var (n, t) in backups)
            {
                if (t.Date == dt.Date)
                {
                    retain.Add(n);
                    break;
                }
            }
            dt = dt.AddDays(-1);
        }

        // last n weeks
        dt = DateTime.Now;
        for (var i = 0; i < App.Config.BackupRetainWeeks; i++)
        {
            foreach (var (n, t) in backups)
            {
                var (tYear, tWeek) = t.GetYearAndWeek();
                var (dYear, dWeek) = dt.GetYearAndWeek();
                // Year and week are compared together, so the same week number in different years
                // does not match.
                if (tYear == dYear && tWeek == dWeek)
                {
                    retain.Add(n);
                    break;
                }
            }
            dt = dt.AddDays(-7);
        }

        // last n months+years
        dt = DateTime.Now;
        for (var i = 0; i < App.Config.BackupRetainMonths; i++)
        {
            foreach (var (n, t) in backups)
            {
                if (t.Year == dt.Year && t.Month == dt.Month)
                {
                    retain.Add(n);
                    break;
                }
            }
            dt = dt.AddMonths(-1);
        }

        // last n tertials
        dt = new DateTime(DateTime.Now.Year+1, 3, 1);
        // Starting in March of next year and stepping back four months 600 times spans 200 years.
        // Every tertial in that span that has a backup keeps its newest file. Unlike the other
        // rules, no config value limits this.
        for (var i = 0; i < 600; i++)
        {
            foreach (var (n, t) in backups)
            {
                var (tYear, tTertial) = t.GetYearAndTertial();
                var (dYear, dTertial) = dt.GetYearAndTertial();
                if (tYear == dYear && tTertial == dTertial)
                {
                    retain.Add(n);
                    break;
                }
            }
            dt = dt.AddMonths(-4);
        }

        // Failed deletes are ignored, so such a file stays until a later prune.
        foreach (var (n, _) in backups)
            if (!retain.Contains(n))
                try { File.Delete(n); } catch { }

        // Leftover .tmp files in the backup folder are removed on every prune.
        foreach (var n in Directory.GetFiles(App.Config.BackupPath, "*.tmp"))
            try { File.Delete(n); } catch { }
    }

    public static async Task RestoreDatabase()
    {
        try
        {
            var dlg = new OpenFileDialog
            {
                Title = "Datenbank wiederherstellen - Elwig",
                DefaultDirectory = App.Config.BackupPath,
                InitialDirectory = App.Config.BackupPath,
                DefaultExt = "sql.zip",
                Filter = "SQLite-Datenbank (*.sqlite3, *.sqlite3.zip, *.sql, *.sql.zip)|*.sqlite3;*.sqlite3.zip;*.sql;*.sql.zip",
            };
            if (dlg.ShowDialog() == true)
            {
                // Declining returns from inside the try, and the cursor reset after it still runs.
                if (!InteractionService.AskContinue("Datenbank wiederherstellen", "Soll die Datenbank wirklich unwiederruflich durch die wiederhergestellte Version ersetzt werden?")) return;
                Mouse.OverrideCursor = Cursors.Wait;
                await App.ReplaceDatabase(dlg.FileName);
            }
        }
        catch (Exception e)
        {
            InteractionService.ShowException(e, false, true);
        }
        // Reached after success, cancel or a shown exception, so the wait cursor never stays set.
        Mouse.OverrideCursor = null;
    }
}
