/*
 * Tests for the banking export (EBICS credit-transfer XML in pain.001 versions 3 and 5) and the
 * vCard contact export, each written to one temporary file and read back. InitializeAsync seeds
 * two members. The first has a BIC, a mobile and a fax number and an e-mail address. The second
 * has no BIC and a semicolon in its name, so each export meets both the optional and the escaped
 * case.
 */
using System.Xml.Linq;
using Microsoft.EntityFrameworkCore;

using Elwig.Helpers;
using Elwig.Helpers.Export;
using Elwig.Models.Dtos;
using Elwig.Models.Entities;

namespace Elwig.Tests.Export;

public class BankingAndContactsTest(TestDb db) : IClassFixture<TestDb>, IAsyncLifetime
{
    /// <summary>
    /// Unique for each test instance and without an extension; both exporters write to this path
    /// and DisposeAsync deletes it.
    /// </summary>
    private readonly string _file = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}");

    public Task InitializeAsync() => db.Execute("""
        DELETE FROM member;
        INSERT OR IGNORE INTO AT_ort (okz, name) VALUES (1, 'Ort');
        INSERT OR IGNORE INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
        INSERT INTO member (mgnr, given_name, name, postal_dest, address, iban, bic) VALUES
            (1, 'Anna', 'Berger', '2000-1', 'Weg 1', 'AT611904300234573201', 'BKAUATWW'),
            (2, 'Karl', 'Huber; Sohn', '2000-1', 'Weg 2', 'AT483200000012345864', NULL);
        INSERT INTO member_telephone_number (mgnr, nr, type, number) VALUES (1, 1, 'mobile', '+43 660 1'), (1, 2, 'fax', '+43 2222 2');
        INSERT INTO member_email_address (mgnr, nr, address) VALUES (1, 1, 'anna@example.org');
        """);

    public Task DisposeAsync()
    {
        File.Delete(_file);
        return Task.CompletedTask;
    }

    private static async Task<List<Member>> Members()
    {
        using var ctx = new AppDbContext();
        // Ordered by member number, so index 0 is the member with a BIC and index 1 the one
        // without.
        return await ctx.Members.Include(m => m.TelephoneNumbers).Include(m => m.EmailAddresses).OrderBy(m => m.MgNr).ToListAsync();
    }

    [Theory]
    [InlineData(3, "BIC")]
    [InlineData(5, "BICFI")]
    public async Task Ebics_HoldsEveryTransferWithAmountAndIban(int version, string bicElement)
    {
        var members = await Members();
        var v = new PaymentVar { Year = 2024, AvNr = 2, Name = "Endabrechnung", DateString = "2025-03-01", TransferDateString = "2025-03-15", Data = "{}" };
        // The using block disposes the exporter, closing the file before it is loaded as XML.
        using (var e = new Ebics(v, _file, version, Ebics.AddressMode.Full, ("Winzer & Co", "AT02 2050 3021 0102 3600", "SPIHAT22XXX")))
            await e.ExportAsync([new Transaction(members[0], 1234.56m, "EUR", 1), new Transaction(members[1], 0.5m, "EUR", 2)]);

        var doc = XDocument.Load(_file);
        XNamespace ns = $"urn:iso:std:iso:20022:tech:xsd:pain.001.001.0{version}";
        Assert.Equal(ns, doc.Root!.Name.Namespace);
        // CtrlSum is the sum of all amounts, 1234.56 + 0.5 = 1235.06. Amounts are written with a
        // dot and two decimals, so 0.5 appears as 0.50 below.
        Assert.Equal("1235.06", doc.Descendants(ns + "GrpHdr").Single().Element(ns + "CtrlSum")!.Value);
        Assert.Equal("2", doc.Descendants(ns + "GrpHdr").Single().Element(ns + "NbOfTxs")!.Value);
        Assert.Equal("2025-03-15", doc.Descendants(ns + "ReqdExctnDt").Single().Value);
        // XElement.Value joins the text of all descendants, so only the first 19 characters are
        // compared. They show the debtor IBAN written without the spaces it was passed with.
        Assert.Equal("AT02205030210102360", doc.Descendants(ns + "DbtrAcct").Single().Value[..19]);
        Assert.Equal("Winzer & Co", doc.Descendants(ns + "Dbtr").Single().Element(ns + "Nm")!.Value);
        var txs = doc.Descendants(ns + "CdtTrfTxInf").ToList();
        Assert.Equal(["1234.56", "0.50"], txs.Select(t => t.Descendants(ns + "InstdAmt").Single().Value));
        Assert.Equal(["AT611904300234573201", "AT483200000012345864"], txs.Select(t => t.Descendants(ns + "CdtrAcct").Single().Value));
        // Only the first member has a BIC; for the second, no BIC element of either version is
        // written.
        Assert.Equal(["BKAUATWW"], txs.SelectMany(t => t.Descendants(ns + bicElement)).Select(b => b.Value));
        // With AddressMode.Full the creditor's postal code, taken from postal_dest '2000-1', is
        // included.
        Assert.Equal("2000", txs[0].Descendants(ns + "PstCd").Single().Value);
    }

    [Fact]
    public async Task VCard_OneCardPerMember()
    {
        using (var v = new VCard(_file))
            await v.ExportAsync(await Members());

        var text = await File.ReadAllTextAsync(_file);
        // Splitting on the marker gives one more piece than there are cards, so three pieces means
        // two cards.
        Assert.Equal(2, text.Split("BEGIN:VCARD").Length - 1);
        Assert.Contains("N:Berger;Anna;;;\r\n", text);
        Assert.Contains("TEL;TYPE=CELL:+43 660 1\r\n", text);
        Assert.Contains("TEL;TYPE=FAX:+43 2222 2\r\n", text);
        Assert.Contains("EMAIL;TYPE=INTERNET:anna@example.org\r\n", text);
        Assert.Contains("ADR;TYPE=HOME:;;Weg 1;Ort;;2000;Österreich\r\n", text);
        // The semicolon in the surname is escaped with a backslash, so it isn't read as a
        // separator between the N components.
        Assert.Contains("N:Huber\\; Sohn;Karl;;;\r\n", text);
    }
}
