/*
 * Passes App's temp and mail paths, its SMTP settings and its ZwstId to the Utils.cs overloads
 * that do the work. It also shows two dialogs, each returning null when cancelled.
 */
using Elwig.Dialogs;
using Elwig.Models.Entities;
using MailKit.Net.Smtp;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Elwig.Helpers {
    // The Utils members that name App or the dialogs; the work is done in Utils.cs.
    public static partial class Utils {

        public static void CleanupTempFiles() => CleanupTempFiles(App.TempPath);

        /// <summary>
        /// Throws InvalidOperationException when no SMTP server is configured.
        /// </summary>
        public static Task<SmtpClient> GetSmtpClient() => GetSmtpClient(App.Config.Smtp ?? throw new InvalidOperationException("Kein SMTP-Server konfiguriert"));

        public static Task UploadExportData(string path, string url, string username, ReadOnlyMemory<char> password) =>
            UploadExportData(path, url, username, password, App.ZwstId);

        public static Task AddSentMails(IEnumerable<(string Type, int MgNr, string Name, string[] Addresses, string Subject, string[] Attachments)> mails) =>
            AddSentMails(App.MailsPath, mails);

        public static Task AddSentMailBody(string subject, string body, int count) =>
            AddSentMailBody(App.MailsPath, subject, body, count);

        public static (int Weight, string? Reason)? ShowManualWeighingDialog(string? reason) {
            var d = new ManualWeighingDialog(reason);
            // ShowDialog returns bool?, and only true gives a result.
            return d.ShowDialog() == true ? (d.Weight, d.Reason) : null;
        }

        /// <summary>
        /// Code null: depreciate in place; digits: the target MgNr; else the target LsNr.
        /// </summary>
        public static (string? Code, int[]? Weights)? ShowDeliverySplittingDialog(Delivery d) {
            var dlg = new DeliverySplittingDialog(d);
            // A member number, say 123, becomes the code "123"; without one the LsNr is used, and
            // a null LsNr leaves Code null.
            return dlg.ShowDialog() == true ? (dlg.MgNr?.ToString() ?? dlg.LsNr, dlg.Weights) : null;
        }
    }
}
