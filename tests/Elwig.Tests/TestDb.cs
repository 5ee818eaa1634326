using Microsoft.Data.Sqlite;

using Elwig.Helpers;

// AppDbContext.DatabaseFileOverride is one static for the whole process, so test classes run one
// after the other.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Elwig.Tests;

/// <summary>
/// A fresh database file for one test class, with the program's schema made by
/// AppDbUpdater.CheckDb, and AppDbContext pointed at it. Use: `public class FooTest(TestDb db) :
/// IClassFixture&lt;TestDb&gt;`, then `new AppDbContext()` as the program does, or db.Execute(sql)
/// to insert test data.
/// </summary>
public sealed class TestDb : IAsyncLifetime
{
    public string FileName { get; } = Path.Combine(Path.GetTempPath(), $"elwig-test-{Guid.NewGuid():N}.sqlite3");

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(FileName, []);
        AppDbContext.DatabaseFileOverride = FileName;
        await AppDbUpdater.CheckDb();
    }

    public async Task Execute(string sql)
    {
        using var cnx = await AppDbContext.ConnectAsync();
        await cnx.ExecuteBatch(sql);
    }

    public Task DisposeAsync()
    {
        AppDbContext.DatabaseFileOverride = null;
        SqliteConnection.ClearAllPools();
        File.Delete(FileName);
        return Task.CompletedTask;
    }
}
