/*
 * Tests of the helper layer. Client parameters are written and read back through the test
 * database, an INI file is parsed into Config, and the Utils conversions and formatting rules, the
 * Validator text checks and the ControlUtils item lookups are exercised. Only ClientParametersTest
 * touches the database; the other classes are plain in-memory checks.
 */
using Elwig.Helpers;

namespace Elwig.Tests;

public class ClientParametersTest(TestDb db) : IClassFixture<TestDb> {

    [Fact]
    public async Task UpdateValues_RoundTripsThroughTheDatabase() {
        ClientParameters p;
        // The constructor reads all values while the context is open, and the object keeps working
        // after the context is disposed.
        using (var ctx = new AppDbContext()) p = new ClientParameters(ctx);
        // A fresh database has no client yet.
        Assert.Null(p.Client);
        p.Name = "Winzergenossenschaft Solvolix"; p.NameType = "reg. Gen.m.b.H."; p.NameToken = "SOLVOLIX";
        p.Address = "Kellergasse 3"; p.Plz = 2000; p.Ort = "Stockerau";
        p.Iban = "AT611904300234573201"; p.HasRedWhite = true; p.MailSendPostal = 3; p.OrderingMemberList = 2;
        // The newline and the single quotes check that text needing SQL escaping survives the
        // round trip.
        p.TextEmailBody = "Sehr geehrtes Mitglied;\n'Anhang'";
        p.Sender2 = "Postfach 1, 2000 Stockerau";
        await p.UpdateValues();

        using (var ctx = new AppDbContext()) p = new ClientParameters(ctx);
        Assert.True(p.IsSolvolix);
        Assert.False(p.IsEvritec);
        // The full name joins Name and NameType with one space.
        Assert.Equal("Winzergenossenschaft Solvolix reg. Gen.m.b.H.", p.NameFull);
        Assert.Equal((2000, "AT611904300234573201", true, 3, 2), (p.Plz, p.Iban, p.HasRedWhite, p.MailSendPostal, p.OrderingMemberList));
        Assert.Null(p.Bic);
        Assert.Equal("Sehr geehrtes Mitglied;\n'Anhang'", p.TextEmailBody);
        Assert.Equal("Postfach 1, 2000 Stockerau", p.Sender2);

        // Back to the default sender line, which then follows the address.
        p.Sender2 = "Kellergasse 3, 2000 Stockerau";
        // Setting a value to null must read back as null, not as empty text.
        p.Iban = null;
        await p.UpdateValues();
        using (var ctx = new AppDbContext()) p = new ClientParameters(ctx);
        p.Address = "Kellergasse 5";
        Assert.Equal("Kellergasse 5, 2000 Stockerau", p.Sender2);
        Assert.Null(p.Iban);

        // The row the time triggers read stays as it was.
        using var cnx = await AppDbContext.ConnectAsync();
        // The stored value is the text "1".
        Assert.Equal("1", await cnx.ExecuteScalar("SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS'"));
    }
}

public class ConfigTest {

    [Fact]
    public void ReadsEveryKeyOfTheIniFile() {
        // A temporary directory, so that relative paths in the file can be checked against it.
        var dir = Directory.CreateTempSubdirectory("elwig-config-");
        try {
            var file = Path.Combine(dir.FullName, "config.ini");
            // Covers every section. The lower-case "branch" key shows that key case is ignored,
            // "p=w" shows the value is split only at the first '=', and booleans are given as
            // true, 1 and yes.
            File.WriteAllText(file, """
                ; comment
                [General]
                Database = db/elwig.sqlite3
                branch = Matzen
                Debug = true
                WeighingMode = box

                [Update]
                Url = https://example.org/update.json
                Auto = 1

                [Backup]
                Auto = yes
                Path = C:\Backups
                RetainDays = 3

                [Smtp]
                Host = mail.example.org
                Port = 465
                Mode = SslOnConnect
                Username = user
                Password = p=w
                From = wg@example.org
                Wait = 1.5

                [Sync]
                Url = https://example.org/sync
                Username = zwst
                Password = secret
                Main = true
                EncryptionKey = k1
                DecryptionKeys = k1, k2

                [Scale.A]
                Connection = serial://COM3:9600,8,N,1
                Events = true
                Required = true
                Limit = 3000

                [Scale.B]
                Connection = serial://COM4:19200
                SyncTime = true
                """);
            var c = new Config(file);
            // A relative database path resolves against the directory of the config file.
            Assert.Equal(Path.Combine(dir.FullName, "db/elwig.sqlite3"), c.DatabaseFile);
            // "box" maps to WeighingMode.Box regardless of case.
            Assert.Equal(("Matzen", true, WeighingMode.Box), (c.Branch, c.Debug, c.WeighingMode));
            Assert.Equal(("https://example.org/update.json", true), (c.UpdateUrl, c.UpdateAuto));
            Assert.True(c.BackupAuto);
            // Only the end is checked, since how the path is represented depends on the platform.
            Assert.EndsWith("Backups", c.BackupPath);
            // Only the days are in the file; hours, weeks and months keep their defaults of 24, 8
            // and 12.
            Assert.Equal((24, 3, 8, 12), (c.BackupRetainHours, c.BackupRetainDays, c.BackupRetainWeeks, c.BackupRetainMonths));
            Assert.Equal(("mail.example.org", 465, MailKit.Security.SecureSocketOptions.SslOnConnect, "user", "p=w", "wg@example.org"), c.Smtp);
            Assert.Equal(1.5, c.SmtpWait);
            Assert.Equal(("https://example.org/sync", "zwst", "secret", true, "k1"),
                (c.SyncUrl, c.SyncUsername, c.SyncPassword.ToString(), c.SyncMain, c.SyncEncryptionKey.ToString()));
            // The comma list is split and each key trimmed.
            Assert.Equal(["k1", "k2"], c.SyncDecryptionKeys!.Select(k => k.ToString()));
            Assert.Equal(2, c.Scales.Count);
            // Compared as a whole value; each [Scale.X] section becomes one entry, in file order,
            // with the id taken after the dot.
            Assert.Equal(new ScaleConfig("A", "serial://COM3:9600,8,N,1", true, false, true, 3000, null, 2000), c.Scales[0]);
            Assert.Equal(("B", false, true, false), (c.Scales[1].Id, c.Scales[1].Events, c.Scales[1].SyncTime, c.Scales[1].Required));

            // Without the file every value keeps its default; the database lies beside the config.
            var d = new Config(Path.Combine(dir.FullName, "missing.ini"));
            Assert.Equal((Path.Combine(dir.FullName, "database.sqlite3"), null, null, null), (d.DatabaseFile, d.Smtp, d.SyncUrl, d.SyncDecryptionKeys));
            Assert.Empty(d.Scales);
        } finally {
            // Recursive delete, in finally so it runs even when an assertion fails.
            dir.Delete(true);
        }
    }
}

public class UtilsTest {

    [Fact]
    public void Rules() {
        // The number is the date as yyyyMMdd, then the branch id, then the lnr padded to three
        // digits (7 → 007).
        Assert.Equal("20241005X007", Utils.GenerateLsNr(new DateOnly(2024, 10, 5), "X", 7));
        Assert.Equal("20241005A123", Utils.GenerateLsNr(new DateOnly(2024, 10, 5), "A", 123));
        Assert.Equal(Utils.CurrentLastSeason + 1, Utils.FollowingSeason);

        Assert.Equal(84, Utils.KmwToOe(17.0));
        Assert.Equal(73, 15.0.KmwToOe());
        // The conversions are not exact inverses: 17.0 → 84 but 84 → 17.1.
        Assert.Equal(17.1, Utils.OeToKmw(84));
        Assert.Equal(15.0, Utils.OeToKmw(73));

        // The house number is the last token only, so "1." stays part of the street. Surrounding
        // spaces are trimmed, and an address without a number yields an empty number.
        Assert.Equal(("Hauptstraße", "12a"), Utils.SplitAddress("Hauptstraße 12a"));
        Assert.Equal(("Straße des 1. Mai", "3/2/7"), Utils.SplitAddress("Straße des 1. Mai 3/2/7"));
        Assert.Equal(("Am Anger", "5-7"), Utils.SplitAddress(" Am Anger 5-7 "));
        Assert.Equal(("Kellergasse", ""), Utils.SplitAddress("Kellergasse"));

        // Slashes and colons become hyphens.
        Assert.Equal("Gutschrift 2024-1 - A-B", Utils.NormalizeFileName("Gutschrift 2024/1 - A:B"));
        // Entries of the second list appear in double quotes, all entries are joined with ", ",
        // and empty lists leave just the title and suffix.
        Assert.Equal("Mitglieder - 2024, \"Huber\" - Elwig", Utils.GetTitle("Mitglieder", ["2024"], ["Huber"]));
        Assert.Equal("Mitglieder - Elwig", Utils.GetTitle("Mitglieder", [], []));

        // Accepts a single date, a range, and ranges open at either end; a lone dash and a date
        // without its trailing dot are rejected.
        Assert.Matches(Utils.DateFromToRegex, "1.5.");
        Assert.Matches(Utils.DateFromToRegex, "1.5.2024-31.5.2024");
        Assert.Matches(Utils.DateFromToRegex, "1.5.-");
        Assert.Matches(Utils.DateFromToRegex, "-31.5.");
        Assert.DoesNotMatch(Utils.DateFromToRegex, "-");
        Assert.DoesNotMatch(Utils.DateFromToRegex, "1.5");
    }
}

public class ValidatorTest {

    /// <summary>
    /// Read from Utils so the expected text follows the same separator as the validator.
    /// </summary>
    private static readonly string S = Utils.GroupSeparator;

    [Fact]
    public void Decimal_GroupsDropsAndLimits() {
        // The arguments are text, caret, required, integer digits, fractional digits and an
        // optional allow-negative flag, and the result is text, caret and error. The third decimal
        // is dropped, and the inserted group separator moves the caret from 7 to 8.
        Assert.Equal(($"1{S}234,56", 8, null), Validator.CheckDecimalText("1234,567", 7, false, 4, 2));
        Assert.Equal(($"1{S}234,5", 4, null), Validator.CheckDecimalText($"12{S}34,5", 4, false, 4, 2));
        // The '.' becomes ',' and the 'x' is dropped, so the caret moves from 6 to 5.
        Assert.Equal(("-12,5", 5, null), Validator.CheckDecimalText("-12.5x", 6, false, 2, 1, true));
        // Without the negative flag the minus is removed and the caret moves back one.
        Assert.Equal(("12,5", 4, null), Validator.CheckDecimalText("-12,5", 5, false, 2, 1));
        // With 3 integer digits the fourth digit is cut off.
        Assert.Equal(("123", 3, null), Validator.CheckDecimalText("1234", 4, false, 3, 2));
        // A trailing comma is kept while the user is still typing.
        Assert.Equal(("17,", 3, null), Validator.CheckDecimalText("17,", 3, true, 2, 1));
        // Empty text is an error only when the third argument (required) is true.
        Assert.NotNull(Validator.CheckDecimalText("", 0, true, 2, 1).Error);
        Assert.Null(Validator.CheckDecimalText("", 0, false, 2, 1).Error);
        Assert.NotNull(Validator.CheckDecimalText("-", 1, false, 2, 1, true).Error);
        Assert.NotNull(Validator.CheckDecimalText(",", 1, false, 2, 1).Error);
    }

    [Fact]
    public void OtherTextRules() {
        // The letter before the caret is removed (caret 3 → 2), and the fifth digit exceeds the
        // limit of 4.
        Assert.Equal(("1234", 2, null), Validator.CheckIntegerText("1a2345", 3, true, 4));
        Assert.NotNull(Validator.CheckIntegerText("abc", 3, true, 4).Error);
        Assert.Null(Validator.CheckDateText("1.5.2024", 8, true).Error);
        // 31 February is not a valid date.
        Assert.NotNull(Validator.CheckDateText("31.2.2024", 9, true).Error);
        // Upper-cased with spaces removed; one removed space before the caret moves it from 4 to
        // 3.
        Assert.Equal(("GVK", 3, null), Validator.CheckSortIdText("gv k", 4, true));
        Assert.NotNull(Validator.CheckSortIdText("G", 1, true).Error);
        Assert.Null(Validator.CheckEmailAddressText("a.b@example.org", 0, true).Error);
        // A domain without a dot is rejected.
        Assert.NotNull(Validator.CheckEmailAddressText("a.b@example", 0, true).Error);
        // An address without a house number yields an error message.
        Assert.NotNull(Validator.CheckAddressText("Hauptstraße", true));
        Assert.Null(Validator.CheckAddressText("Hauptstraße 1", true));
        Assert.True(Validator.CheckLfbisNr("1234567"));
        Assert.False(Validator.CheckLfbisNr("123456"));
        Assert.True(Validator.CheckUstIdNr("ATU12345678"));
        Assert.False(Validator.CheckUstIdNr("HUBER"));
    }
}

public class ControlUtilsTest {

    [Fact]
    public void ItemsAreFoundByPrimaryKey() {
        var s1 = new Elwig.Models.Entities.DeliverySchedule { Year = 2024, DsNr = 1, DateString = "2024-09-01", ZwstId = "X", Description = "A" };
        var s2 = new Elwig.Models.Entities.DeliverySchedule { Year = 2024, DsNr = 2, DateString = "2024-09-02", ZwstId = "X", Description = "B" };
        var none = new NullItem();
        object[] source = [none, s1, s2];
        // Matches by the primary key values (year, dsnr), not by reference.
        Assert.Same(s2, ControlUtils.GetItemFromSourceWithPk(source, 2024, 2));
        Assert.Null(ControlUtils.GetItemFromSourceWithPk(source, 2023, 2));
        // A null key finds the NullItem placeholder in the source.
        Assert.Same(none, ControlUtils.GetItemFromSourceWithPk(source, (object?)null));
        // A new object of the same row (as after a context renewal) finds the one in the source.
        var b = new Elwig.Models.Entities.Branch { ZwstId = "X", Name = "Matzen" };
        // The lookup matches on the key, so it returns the instance held in the source even though
        // the searched object differs in other fields.
        Assert.Same(b, ControlUtils.GetItemFromSource([new Elwig.Models.Entities.Branch { ZwstId = "Y", Name = "Y" }, b],
            new Elwig.Models.Entities.Branch { ZwstId = "X", Name = "alt" }));
        Assert.Equal("B", ControlUtils.GetItemFromSource(["A", "B"], "B"));
    }
}
