/*
 * Writes members as vCard 3.0 text, one BEGIN/END block per member with name, address, telephone
 * numbers, e-mail addresses and member number, each value escaped by Esc. The constructor opens
 * the writer, ExportAsync fills and flushes it, and Dispose closes it.
 */
using Elwig.Models.Entities;
using System.Text;

namespace Elwig.Helpers.Export;

/// <summary>
/// The members as contacts (vCard 3.0), one card each, with their telephone numbers and e-mail
/// addresses.
/// </summary>
public class VCard : IExporter<Member> {

    public static string FileExtension => "vcf";

    private readonly StreamWriter _writer;

    public VCard(string filename) {
        // UTF-8 without a byte order mark, and CRLF line endings as vCard uses.
        _writer = new StreamWriter(filename, false, new UTF8Encoding(false)) { NewLine = "\r\n" };
    }

    public void Dispose() {
        GC.SuppressFinalize(this);
        _writer.Dispose();
    }

    public async Task ExportAsync(IEnumerable<Member> data, IProgress<double>? progress = null) {
        progress?.Report(0);
        var members = data.ToList();
        int i = 0;
        foreach (var m in members) {
            await _writer.WriteLineAsync("BEGIN:VCARD");
            await _writer.WriteLineAsync("VERSION:3.0");
            await _writer.WriteLineAsync($"UID:elwig-member-{m.MgNr}");
            if (m.IsJuridicalPerson) {
                // A juridical person has only a family name in N, and the name also goes into ORG.
                await _writer.WriteLineAsync($"N:{Esc(m.Name)};;;;");
                await _writer.WriteLineAsync($"ORG:{Esc(m.Name)}");
            } else {
                await _writer.WriteLineAsync($"N:{Esc(m.Name)};{Esc(m.GivenName)};{Esc(m.MiddleNames)};{Esc(m.Prefix)};{Esc(m.Suffix)}");
            }
            await _writer.WriteLineAsync($"FN:{Esc(m.FullName)}");
            // ADR fields in order: PO box, extended address, street, locality, region, postal
            // code, country, with the region left empty.
            await _writer.WriteLineAsync($"ADR;TYPE=HOME:;;{Esc(m.Address)};{Esc(m.PostalDest.AtPlz?.Ort.Name)};;{m.PostalDest.AtPlz?.Plz};Österreich");
            foreach (var t in m.TelephoneNumbers.OrderBy(t => t.Nr)) {
                // Type text containing "fax" gives FAX, "mobile" gives CELL, anything else gives
                // VOICE.
                var type = t.Type.Contains("fax") ? "FAX" : t.Type.Contains("mobile") ? "CELL" : "VOICE";
                await _writer.WriteLineAsync($"TEL;TYPE={type}:{Esc(t.Number)}");
            }
            foreach (var e in m.EmailAddresses.OrderBy(e => e.Nr))
                await _writer.WriteLineAsync($"EMAIL;TYPE=INTERNET:{Esc(e.Address)}");
            await _writer.WriteLineAsync($"NOTE:Mitglieds-Nr. {m.MgNr}");
            await _writer.WriteLineAsync("END:VCARD");
            progress?.Report(100.0 * ++i / members.Count);
        }
        await _writer.FlushAsync();
        progress?.Report(100);
    }

    /// <summary>
    /// The backslash is escaped first, so the backslashes added for commas, semicolons and newlines
    /// are not doubled.
    /// </summary>
    private static string Esc(string? s) => (s ?? "").Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;").Replace("\n", "\\n");
}
