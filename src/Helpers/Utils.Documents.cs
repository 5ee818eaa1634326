using Elwig.Documents;
using Elwig.Models.Entities;
using Elwig.Services;
using MimeKit;
using System.Linq;
using System.Threading.Tasks;

namespace Elwig.Helpers {
    public static partial class Utils {

        // --- documents: names App (SMTP sender), so it joins the build with App ---

        /// <summary>
        /// Generates the document (through a context of its own) and shows, saves (to filename,
        /// or where the user chooses), prints or e-mails it (to the member, with the subject and
        /// text given). Other modes do nothing.
        /// </summary>
        public static async Task ExportDocument(this Document doc, ExportMode mode, string? filename = null, (Member Member, string Subject, string Text)? email = null) {
            if (mode == ExportMode.SavePdf) {
                filename ??= InteractionService.SaveFile("Speichern unter...", NormalizeFileName(doc.Title), "pdf");
                if (filename == null) return;
            } else if (mode is not (ExportMode.Show or ExportMode.Print) && !(mode == ExportMode.Email && email != null)) {
                return;
            }
            using (var ctx = new AppDbContext()) {
                await doc.Generate(ctx);
            }
            if (mode == ExportMode.Show) {
                doc.Show();
            } else if (mode == ExportMode.SavePdf) {
                doc.SaveTo(filename!);
            } else if (mode == ExportMode.Print) {
                await doc.Print();
            } else if (mode == ExportMode.Email && email is var (m, subject, text)) {
                using var client = await GetSmtpClient();
                using var msg = new MimeMessage {
                    From = { new MailboxAddress(App.Client.NameFull, App.Config.Smtp!.Value.From) },
                    Subject = subject,
                    Body = new Multipart("mixed") {
                        new TextPart("plain") { Text = text },
                        doc.AsEmailAttachment(NormalizeFileName(doc.Title) + ".pdf"),
                    },
                };
                msg.To.AddRange(m.EmailAddresses.OrderBy(a => a.Nr).Select(a => new MailboxAddress(m.AdministrativeName, a.Address)));
                await client.SendAsync(msg);
                await client.DisconnectAsync(true);
                await AddSentMails([("email", m.MgNr, m.AdministrativeName, m.EmailAddresses.OrderBy(a => a.Nr).Select(a => a.Address).ToArray(), subject, [doc.Title])]);
            }
        }
    }
}
