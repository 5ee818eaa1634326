/*
 * Round-trip tests for whole-database export and import: an SQL dump, plain or zipped and
 * optionally encrypted, and a raw SQLite file. Each test seeds one member whose text needs
 * escaping, changes the live database, imports the file and checks through fresh connections which
 * state won. An import must restore the data, the schema version and the triggers. A wrong key or
 * broken foreign keys must make it fail and leave the live database as it was.
 */
using Microsoft.Data.Sqlite;

using Elwig.Helpers;
using Elwig.Helpers.Export;

namespace Elwig.Tests.Export;

public class DatabaseTest(TestDb db) : IClassFixture<TestDb>
{
    /// <summary>
    /// Opens a new connection for each query, so no connection is held open across an import.
    /// </summary>
    private static async Task<object?> Scalar(string sql)
    {
        using var cnx = await AppDbContext.ConnectAsync();
        return await cnx.ExecuteScalar(sql);
    }

    private async Task Seed()
    {
        // The doubled quote, the line break, the semicolon and the euro sign must survive being
        // written out as SQL text and parsed again.
        await db.Execute("""
            DELETE FROM member;
            INSERT OR IGNORE INTO AT_ort (okz, name) VALUES (1, 'Ort');
            INSERT OR IGNORE INTO AT_plz_dest (id, plz, okz) VALUES ('2000-1', 2000, 1);
            INSERT INTO member (mgnr, name, postal_dest, address, comment) VALUES (1, 'O''Brien', '2000-1', 'Weg 1', 'zwei
            Zeilen; €');
            """);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public async Task ExportSql_ThenImport_GivesTheSameDatabase(bool zip)
    {
        await Seed();
        var file = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.sql" + (zip ? ".zip" : ""));
        try
        {
            await Database.ExportSql(file, zip);
            // No file with the .tmp suffix may remain next to the export once it has finished.
            Assert.False(File.Exists(file + ".tmp"));
            var version = await Scalar("PRAGMA user_version");
            // Emptying the table first means the reappearing row proves the import wrote it.
            await db.Execute("DELETE FROM member");

            await Database.Import(file);
            Assert.Equal("O'Brien", await Scalar("SELECT name FROM member WHERE mgnr = 1"));
            // The line break in the raw literal follows the source file's line endings, so both
            // sides are compared with \n.
            Assert.Equal("zwei\nZeilen; €", ((string)(await Scalar("SELECT comment FROM member WHERE mgnr = 1"))!).ReplaceLineEndings("\n"));
            Assert.Equal(version, await Scalar("PRAGMA user_version"));
            // The time triggers came back with the schema.
            Assert.Equal(1L, await Scalar("SELECT count(*) FROM sqlite_schema WHERE type = 'trigger' AND name = 't_member_u'"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task EncryptedZip_NeedsAMatchingKey()
    {
        await Seed();
        var file = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.sql.zip");
        try
        {
            await Database.ExportSql(file, true, "geheim".AsMemory());
            await db.Execute("UPDATE member SET name = 'Neu'");

            // No key and a wrong key are refused and leave the database as it is.
            await Assert.ThrowsAnyAsync<Exception>(() => Database.Import(file));
            await Assert.ThrowsAnyAsync<Exception>(() => Database.Import(file, ["falsch".AsMemory()]));
            Assert.Equal("Neu", await Scalar("SELECT name FROM member WHERE mgnr = 1"));

            // The keys are tried in turn; a wrong first key doesn't stop the second one from
            // opening the file.
            await Database.Import(file, ["falsch".AsMemory(), "geheim".AsMemory()]);
            Assert.Equal("O'Brien", await Scalar("SELECT name FROM member WHERE mgnr = 1"));
        }
        finally
        {
            File.Delete(file);
        }
    }

    [Fact]
    public async Task Import_RefusesADatabaseWithBrokenForeignKeys()
    {
        await Seed();
        var file = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.sqlite3");
        try
        {
            File.Copy(db.FileName, file);
            // Pooling=false makes disposal really close the copy, so Import and the final delete
            // can open it.
            using (var cnx = new SqliteConnection($"Data Source={file};Pooling=false"))
            {
                cnx.Open();
                // With foreign_keys off, the update can leave the member pointing at a postal
                // destination that doesn't exist.
                await cnx.ExecuteBatch("PRAGMA foreign_keys = OFF; UPDATE member SET postal_dest = 'nirgends'");
            }
            await Assert.ThrowsAsync<DatabaseForeignKeyViolationException>(() => Database.Import(file));
            // The live row still holds its valid value, so the refused import changed nothing.
            Assert.Equal("2000-1", await Scalar("SELECT postal_dest FROM member WHERE mgnr = 1"));
        }
        finally
        {
            File.Delete(file);
        }
    }
}
