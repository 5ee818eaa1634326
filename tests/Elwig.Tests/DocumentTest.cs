/*
 * Integration tests that render each kind of document from the seeded season data, save it as a
 * PDF and read the words back with PdfPig to check headings, totals and page counts. Each test
 * instance reseeds the shared test database in InitializeAsync and points the static Document
 * settings at its own temporary directory, which DisposeAsync removes. Every test calls Generate
 * with a context before reading text through the Text helper. Some tests load members in a context
 * that is closed before the document is built, so the document must load anything missing through
 * the context given to Generate.
 */
using Microsoft.EntityFrameworkCore;
using UglyToad.PdfPig;

using Elwig.Documents;
using Elwig.Helpers;
using Elwig.Models.Dtos;
using Elwig.Services;

namespace Elwig.Tests;

/// <summary>
/// Documents generated from the data of SeasonDataTest, read back with PdfPig.
/// </summary>
public class DocumentTest(TestDb db) : IClassFixture<TestDb>, IAsyncLifetime
{
    /// <summary>
    /// A fresh, uniquely named directory for each test instance; DisposeAsync deletes it with
    /// everything in it.
    /// </summary>
    private readonly string Dir = Directory.CreateTempSubdirectory("elwig-docs-").FullName;

    public async Task InitializeAsync()
    {
        // Document.TempDir and Document.Client are static, so they are set again before every test
        // rather than kept per instance.
        Document.TempDir = Dir;
        Document.Client = new ClientParameters();
        // Tables are emptied before the season data is inserted again; rewriting every INSERT INTO
        // as INSERT OR IGNORE lets rows that survived the deletes stay without a unique-key
        // failure. The schedule holds two announcements, 2500 kg and 1200 kg, which the
        // announcement list test adds up.
        await db.Execute("DELETE FROM delivery_schedule; DELETE FROM delivery; DELETE FROM area_commitment_contract; DELETE FROM member; DELETE FROM season; " + (SeasonDataTest.Data + """
            INSERT INTO delivery_schedule (year, dsnr, date, zwstid, description) VALUES (2024, 1, '2024-09-20', 'A', 'Leseplan Weiß');
            INSERT INTO delivery_announcement (year, dsnr, mgnr, sortid, weight, type) VALUES (2024, 1, 1, 'GV', 2500, 'manual'), (2024, 1, 2, 'GV', 1200, 'manual');
            """).Replace("INSERT INTO", "INSERT OR IGNORE INTO"));
    }

    public Task DisposeAsync()
    {
        // Deletes recursively, so any files the documents left in the directory go with it.
        Directory.Delete(Dir, true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Saves to a unique file under the system temp path and checks that the PDF has as many pages
    /// as the document reports. It returns one string per page, with the words joined by single
    /// spaces, so assertions don't depend on line breaks or positions. The file is deleted in
    /// finally, even when the page-count assertion fails.
    /// </summary>
    private static string[] Text(Document doc)
    {
        var path = Path.Combine(Path.GetTempPath(), $"elwig-doc-{Guid.NewGuid():N}.pdf");
        try
        {
            doc.SaveTo(path);
            using var pdf = PdfDocument.Open(path);
            Assert.Equal(doc.TotalPages, pdf.NumberOfPages);
            return pdf.GetPages().Select(p => string.Join(" ", p.GetWords().Select(w => w.Text))).ToArray();
        }
        finally
        {
            File.Delete(path);
        }
    }

    [Fact]
    public async Task DeliveryJournal_ListsPartsWithBranchTotals()
    {
        using var ctx = new AppDbContext();
        using var doc = new DeliveryJournal("Saison 2024", await DeliveryJournalData.FromQuery(ctx.DeliveryParts.Where(p => p.Year == 2024), ["Saison 2024"]));
        await doc.Generate(ctx);
        var text = string.Join(" ", Text(doc));
        Assert.Contains("Lieferjournal", text);
        Assert.Contains("20240910A001", text);
        Assert.Contains("Berger Anna", text);
        Assert.Contains("Grüner Veltliner", text);
        // Branch subtotals: weight-averaged gradation (4000 kg at 17.0, 3000 kg at 18.0) and weight.
        Assert.Contains("Alpha: (Teil-)Lieferungen: 1 (2)", text);
        // Worked example: (4000 × 17.0 + 3000 × 18.0) / 7000 = 122000 / 7000 ≈ 17.43, printed as
        // 17.4. A branch's gradation and weight follow its header in the word stream. N1 and N0
        // format in the test thread's culture.
        Assert.Contains($"{17.4:N1} {7000:N0} Beta: (Teil-)Lieferungen: 1 (1)", text);
        Assert.Contains("Gesamt: (Teil-)Lieferungen: 2 (3)", text);
        // The grand total of 8500 minus Alpha's 7000 leaves 1500 kg for Beta's single part. The
        // footer with the title and page number closes the text.
        Assert.EndsWith($"{8500:N0} Lieferjournal Saison 2024 Seite 1", text);
    }

    [Fact]
    public async Task DeliveryConfirmation_LoadsTheMembersDeliveriesAndAddressesTheMember()
    {
        using var ctx = new AppDbContext();
        // The include chain brings in the postal code and place name that appear in the asserted
        // address block.
        var m = await ctx.Members.Include(m => m.PostalDest.AtPlz!.Ort).SingleAsync(m => m.MgNr == 1);
        using var doc = new DeliveryConfirmation(2024, m) { Location = "Ort", Date = new DateOnly(2024, 12, 1) };
        await doc.Generate(ctx);
        var text = string.Join(" ", Text(doc));
        Assert.Contains("Anna Berger Weg 1 2000 Ort", text);
        Assert.Contains("Ort, am 01.12.2024", text);
        Assert.Contains("Anlieferungsbestätigung 2024", text);
        Assert.Contains("20240910A001", text);
        // A delivery number from the same season must be missing, because only this member's
        // deliveries are listed.
        Assert.DoesNotContain("20240911B001", text);
        Assert.Contains($"ungeb.: {1000:N0}", text);
        Assert.Contains($"Gesamt: 1 Lieferungen (2) {7000:N0}", text);
    }

    /// <summary>
    /// Gives member 1 a branch, a default_kgnr, an e-mail address and a billing address. The data
    /// sheet and the mail-recipient confirmation below both print these.
    /// </summary>
    private Task AddContacts() => db.Execute("""
        UPDATE member SET zwstid = 'A', default_kgnr = 10001 WHERE mgnr = 1;
        INSERT INTO member_email_address (mgnr, nr, address) VALUES (1, 1, 'anna@example.org');
        INSERT INTO member_billing_address (mgnr, name, postal_dest, address) VALUES (1, 'Weingut Berger', '2000-1', 'Hof 3');
        """);

    [Fact]
    public async Task MemberDataSheet_OfAMemberFoundBySearch()
    {
        await AddContacts();
        // As the members window: the search's context is closed before the form and the data sheet read the member.
        var m = MemberService.Search("berger", ["berger"]).Single();
        // The addresses must already be loaded by Search, since its context is closed by this
        // point.
        Assert.Equal(["anna@example.org"], m.EmailAddresses.Select(a => a.Address));
        using var doc = new MemberDataSheet(m);
        using var ctx = new AppDbContext();
        await doc.Generate(ctx);
        var text = string.Join(" ", Text(doc));
        // The billing address is printed with the postal code and place resolved from '2000-1',
        // followed by the member's branch and the place of its default_kgnr.
        Assert.Contains("Rechnungsadresse Weingut Berger, Hof 3, 2000 Ort, Teil Zweigstelle Alpha Stammgemeinde Kg", text);
        // The mobile number from the seed and the e-mail address added above appear together in
        // the contact section.
        Assert.Contains("Mobiltelefon +43 660 1 E-Mail anna@example.org", text);
    }

    [Fact]
    public async Task DeliveryConfirmation_OfAMailRecipient_GoesToTheBillingAddress()
    {
        await AddContacts();
        // As the mail window loads its recipients, in a context that is closed when the documents are made.
        List<Elwig.Models.Entities.Member> recipients;
        using (var rctx = new AppDbContext())
            recipients = await rctx.Members.Where(m => m.IsActive).Include(m => m.Branch).Include(m => m.EmailAddresses).Include(m => m.TelephoneNumbers).ToListAsync();
        using var ctx = new AppDbContext();
        var data = await DeliveryConfirmationDeliveryData.ForSeason(ctx.DeliveryParts, 2024);
        var m = recipients.Single(m => m.MgNr == 1);
        using var doc = new DeliveryConfirmation(2024, m, new DateOnly(2024, 12, 1), data[1]);
        await doc.Generate(ctx);
        // The address block on the first page must show the billing name and address instead of
        // the member's own.
        Assert.Contains("Weingut Berger Hof 3 2000 Ort, Teil", Text(doc)[0]);
    }

    [Fact]
    public async Task MemberList_SumsAreaCommitmentsOfTheFilteredTypes()
    {
        using var ctx = new AppDbContext();
        var data = await MemberListData.FromQuery(ctx.Members.OrderBy(m => m.MgNr), ["Flächenbindung GV"], ["GV"]);
        // Only commitments of type GV are summed per member. The column total in the Gesamt line
        // is 10000 + 20000 = 30000.
        Assert.Equal([10000, 20000], data.Rows.Select(r => r.AreaCmt));
        using var doc = new MemberList("Flächenbindung GV", data);
        await doc.Generate(ctx);
        var text = string.Join(" ", Text(doc));
        Assert.Contains("Mitgliederliste", text);
        Assert.Contains("Berger Anna", text);
        Assert.Contains($"Gesamt: 2 Mitglieder {18:N0} {30000:N0}", text);
    }

    [Fact]
    public async Task DeliveryAncmtList_GroupsBySchedule()
    {
        using var ctx = new AppDbContext();
        using var doc = new DeliveryAncmtList("Leseplan", await DeliveryAncmtListData.FromQuery(ctx.DeliveryAnnouncements.OrderBy(a => a.MgNr), ["Leseplan"]));
        await doc.Generate(ctx);
        var text = string.Join(" ", Text(doc));
        // Both announcements fall under the one schedule, whose heading carries their sum, 2500 +
        // 1200 = 3700 kg.
        Assert.Contains($"20.09.2024 – Alpha – Leseplan Weiß {3700:N0}", text);
        Assert.Contains($"2 Huber Karl GV {1200:N0}", text);
    }

    [Fact]
    public async Task Merge_PadsDoublePagedPartsToEvenPages()
    {
        using var ctx = new AppDbContext();
        var members = await ctx.Members.Include(m => m.PostalDest.AtPlz!.Ort).OrderBy(m => m.MgNr).ToListAsync();
        using var a = new Letterhead(members[0]);
        using var b = new MemberDataSheet(members[1]);
        // The merged document keeps the part documents, so flags set on them later take effect
        // when it is generated again.
        using var merged = Document.Merge([a, b]);
        await merged.Generate(ctx);
        // A one-page letterhead plus a one-page data sheet gives two pages with no padding.
        Assert.Equal(2, merged.TotalPages);
        foreach (var d in new Document[] { a, b }) d.IsDoublePaged = true;
        await merged.Generate(ctx);
        // With double paging each one-page part is padded to two pages, giving 2 × 2 = 4, and the
        // data sheet starts on the third page.
        Assert.Equal(4, merged.TotalPages);
        var pages = Text(merged);
        Assert.Contains("Anna Berger", pages[0]);
        // The second page is only padding, so it repeats none of the letterhead's address.
        Assert.DoesNotContain("Weg 1", pages[1]);
        Assert.Contains("Stammdatenblatt", pages[2]);
        Assert.Contains("Karl Huber", pages[2]);
    }
}
