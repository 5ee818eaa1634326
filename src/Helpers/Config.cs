using MailKit.Security;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Elwig.Helpers {

    /// <summary>
    /// One configured scale. Connection is e.g. "serial://COM3:9600,8,N,1"; Events makes the driver
    /// also an IEventScale; Limit (kg) and Log (file) are handed to the driver.
    /// </summary>
    public record ScaleConfig(string Id, string? Connection, bool Events, bool SyncTime, bool Required,
        int? Limit, string? Log, int Timeout);

    /// <summary>
    /// Reads the ini file (sections in brackets, "key = value" lines, ';' or '#' comments; section
    /// and key names ignore case). Missing keys keep their defaults; the database and backups then
    /// live next to the config file.
    /// <code>
    /// [General]  Database, Branch, Debug, WeighingMode (Gross|Net|Box)
    /// [Update]   Url, Auto
    /// [Backup]   Auto, Path, RetainHours, RetainDays, RetainWeeks, RetainMonths
    /// [Smtp]     Host, Port, Mode (None|Auto|SslOnConnect|StartTls), Username, Password, From, Wait (s)
    /// [Sync]     Url, Username, Password, Main, EncryptionKey, DecryptionKeys (separated by ',')
    /// [Scale.ID] Connection, Events, SyncTime, Required, Limit, Log, Timeout (ms)
    /// </code>
    /// </summary>
    public partial class Config {

        public string FileName { get; }

        public string DatabaseFile;
        public string? Branch;
        public bool Debug;
        public WeighingMode? WeighingMode;

        public string? UpdateUrl;
        public bool UpdateAuto;

        public bool BackupAuto;
        public string BackupPath;
        public int BackupRetainHours = 24;
        public int BackupRetainDays = 14;
        public int BackupRetainWeeks = 8;
        public int BackupRetainMonths = 12;

        public (string Host, int Port, SecureSocketOptions Mode, string? Username, string? Password, string From)? Smtp;
        public double SmtpWait;

        public string? SyncUrl;
        public string SyncUsername = "";
        public ReadOnlyMemory<char> SyncPassword;
        public bool SyncMain;
        public ReadOnlyMemory<char> SyncEncryptionKey;
        public IEnumerable<ReadOnlyMemory<char>>? SyncDecryptionKeys;

        public IList<ScaleConfig> Scales = [];

        public Config(string path) {
            FileName = path;
            var dir = Path.GetDirectoryName(path) ?? "";
            DatabaseFile = Path.Combine(dir, "database.sqlite3");
            BackupPath = Path.Combine(dir, "backups");
            Read();
        }

        private void Read() {
            var ini = File.Exists(FileName) ? Parse(File.ReadAllLines(FileName)) : [];
            string? Get(string section, string key) => ini.GetValueOrDefault(section.ToLowerInvariant())?.GetValueOrDefault(key.ToLowerInvariant());

            var dir = Path.GetDirectoryName(FileName) ?? "";
            if (Get("General", "Database") is string db) DatabaseFile = Path.Combine(dir, db);
            Branch = Get("General", "Branch");
            Debug = IsTrue(Get("General", "Debug"));
            WeighingMode = Get("General", "WeighingMode") is string wm ? Enum.Parse<WeighingMode>(wm, true) : null;

            UpdateUrl = Get("Update", "Url");
            UpdateAuto = IsTrue(Get("Update", "Auto"));

            BackupAuto = IsTrue(Get("Backup", "Auto"));
            if (Get("Backup", "Path") is string bp) BackupPath = Path.Combine(dir, bp);
            BackupRetainHours = int.Parse(Get("Backup", "RetainHours") ?? $"{BackupRetainHours}");
            BackupRetainDays = int.Parse(Get("Backup", "RetainDays") ?? $"{BackupRetainDays}");
            BackupRetainWeeks = int.Parse(Get("Backup", "RetainWeeks") ?? $"{BackupRetainWeeks}");
            BackupRetainMonths = int.Parse(Get("Backup", "RetainMonths") ?? $"{BackupRetainMonths}");

            if (Get("Smtp", "Host") is string host && Get("Smtp", "From") is string from) {
                Smtp = (host, int.Parse(Get("Smtp", "Port") ?? "587"),
                    Enum.Parse<SecureSocketOptions>(Get("Smtp", "Mode") ?? "StartTls", true),
                    Get("Smtp", "Username"), Get("Smtp", "Password"), from);
            } else {
                Smtp = null;
            }
            SmtpWait = double.Parse(Get("Smtp", "Wait") ?? "0", System.Globalization.CultureInfo.InvariantCulture);

            SyncUrl = Get("Sync", "Url");
            SyncUsername = Get("Sync", "Username") ?? "";
            SyncPassword = (Get("Sync", "Password") ?? "").AsMemory();
            SyncMain = IsTrue(Get("Sync", "Main"));
            SyncEncryptionKey = (Get("Sync", "EncryptionKey") ?? "").AsMemory();
            SyncDecryptionKeys = Get("Sync", "DecryptionKeys")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries)
                .Select(k => k.AsMemory()).ToList();

            Scales = ini.Where(s => s.Key.StartsWith("scale.")).Select(s => new ScaleConfig(
                s.Value[""], s.Value.GetValueOrDefault("connection"), IsTrue(s.Value.GetValueOrDefault("events")),
                IsTrue(s.Value.GetValueOrDefault("synctime")), IsTrue(s.Value.GetValueOrDefault("required")),
                s.Value.GetValueOrDefault("limit") is string l ? int.Parse(l) : null, s.Value.GetValueOrDefault("log"),
                int.Parse(s.Value.GetValueOrDefault("timeout") ?? "2000")
            )).ToList();
        }

        private static bool IsTrue(string? value) {
            return value?.ToLowerInvariant() is "1" or "true" or "yes" or "on" or "ja";
        }

        /// <summary>
        /// Section names are lower-cased; each section also holds its original name after the dot
        /// (e.g. the scale id) under the empty key.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Parse(IEnumerable<string> lines) {
            var ini = new Dictionary<string, Dictionary<string, string>>();
            var section = new Dictionary<string, string>();
            foreach (var raw in lines) {
                var line = raw.Trim();
                if (line.Length == 0 || line[0] is ';' or '#') continue;
                if (line.StartsWith('[') && line.EndsWith(']')) {
                    var name = line[1..^1].Trim();
                    section = new() { [""] = name.Contains('.') ? name[(name.IndexOf('.') + 1)..] : name };
                    ini[name.ToLowerInvariant()] = section;
                } else if (line.IndexOf('=') is int i and > 0) {
                    section[line[..i].Trim().ToLowerInvariant()] = line[(i + 1)..].Trim();
                }
            }
            return ini;
        }
    }
}
