using Elwig.Helpers;

namespace Elwig.Tests;

public class ClientParametersTest(TestDb db) : IClassFixture<TestDb> {

    [Fact]
    public async Task UpdateValues_RoundTripsThroughTheDatabase() {
        ClientParameters p;
        using (var ctx = new AppDbContext()) p = new ClientParameters(ctx);
        Assert.Null(p.Client);
        p.Name = "Winzergenossenschaft Solvolix"; p.NameType = "reg. Gen.m.b.H."; p.NameToken = "SOLVOLIX";
        p.Address = "Kellergasse 3"; p.Plz = 2000; p.Ort = "Stockerau";
        p.Iban = "AT611904300234573201"; p.HasRedWhite = true; p.MailSendPostal = 3; p.OrderingMemberList = 2;
        p.TextEmailBody = "Sehr geehrtes Mitglied;\n'Anhang'";
        p.Sender2 = "Postfach 1, 2000 Stockerau";
        await p.UpdateValues();

        using (var ctx = new AppDbContext()) p = new ClientParameters(ctx);
        Assert.True(p.IsSolvolix);
        Assert.False(p.IsEvritec);
        Assert.Equal("Winzergenossenschaft Solvolix reg. Gen.m.b.H.", p.NameFull);
        Assert.Equal((2000, "AT611904300234573201", true, 3, 2), (p.Plz, p.Iban, p.HasRedWhite, p.MailSendPostal, p.OrderingMemberList));
        Assert.Null(p.Bic);
        Assert.Equal("Sehr geehrtes Mitglied;\n'Anhang'", p.TextEmailBody);
        Assert.Equal("Postfach 1, 2000 Stockerau", p.Sender2);

        // Back to the default sender line, which then follows the address.
        p.Sender2 = "Kellergasse 3, 2000 Stockerau";
        p.Iban = null;
        await p.UpdateValues();
        using (var ctx = new AppDbContext()) p = new ClientParameters(ctx);
        p.Address = "Kellergasse 5";
        Assert.Equal("Kellergasse 5, 2000 Stockerau", p.Sender2);
        Assert.Null(p.Iban);

        // The row the time triggers read stays as it was.
        using var cnx = await AppDbContext.ConnectAsync();
        Assert.Equal("1", await cnx.ExecuteScalar("SELECT value FROM client_parameter WHERE param = 'ENABLE_TIME_TRIGGERS'"));
    }
}

public class ConfigTest {

    [Fact]
    public void ReadsEveryKeyOfTheIniFile() {
        var dir = Directory.CreateTempSubdirectory("elwig-config-");
        try {
            var file = Path.Combine(dir.FullName, "config.ini");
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
            Assert.Equal(Path.Combine(dir.FullName, "db/elwig.sqlite3"), c.DatabaseFile);
            Assert.Equal(("Matzen", true, WeighingMode.Box), (c.Branch, c.Debug, c.WeighingMode));
            Assert.Equal(("https://example.org/update.json", true), (c.UpdateUrl, c.UpdateAuto));
            Assert.True(c.BackupAuto);
            Assert.EndsWith("Backups", c.BackupPath);
            Assert.Equal((24, 3, 8, 12), (c.BackupRetainHours, c.BackupRetainDays, c.BackupRetainWeeks, c.BackupRetainMonths));
            Assert.Equal(("mail.example.org", 465, MailKit.Security.SecureSocketOptions.SslOnConnect, "user", "p=w", "wg@example.org"), c.Smtp);
            Assert.Equal(1.5, c.SmtpWait);
            Assert.Equal(("https://example.org/sync", "zwst", "secret", true, "k1"),
                (c.SyncUrl, c.SyncUsername, c.SyncPassword.ToString(), c.SyncMain, c.SyncEncryptionKey.ToString()));
            Assert.Equal(["k1", "k2"], c.SyncDecryptionKeys!.Select(k => k.ToString()));
            Assert.Equal(2, c.Scales.Count);
            Assert.Equal(new ScaleConfig("A", "serial://COM3:9600,8,N,1", true, false, true, 3000, null, 2000), c.Scales[0]);
            Assert.Equal(("B", false, true, false), (c.Scales[1].Id, c.Scales[1].Events, c.Scales[1].SyncTime, c.Scales[1].Required));

            // Without the file every value keeps its default; the database lies beside the config.
            var d = new Config(Path.Combine(dir.FullName, "missing.ini"));
            Assert.Equal((Path.Combine(dir.FullName, "database.sqlite3"), null, null, null), (d.DatabaseFile, d.Smtp, d.SyncUrl, d.SyncDecryptionKeys));
            Assert.Empty(d.Scales);
        } finally {
            dir.Delete(true);
        }
    }
}
