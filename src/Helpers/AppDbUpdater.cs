using System.Reflection;

namespace Elwig.Helpers;

/// <summary>
/// Brings the database file to the schema version of the program: the scripts
/// Resources/Sql/{n}-{n+1}.sql (embedded) lead from version n (PRAGMA user_version; an empty file
/// is version 0) to n+1.
/// </summary>
public static class AppDbUpdater
{
    public const int RequiredSchemaVersion = 1;

    /// <summary>
    /// Throws FileNotFoundException when the database file is missing, at once rather than in the
    /// task, so that a waiting caller catches it as such; any other exception means
    /// the file is damaged or cannot be upgraded.
    /// </summary>
    public static Task CheckDb()
    {
        var path = AppDbContext.DatabaseFile;
        if (!File.Exists(path))
            throw new FileNotFoundException("Datenbank nicht gefunden", path);
        return UpdateDb();
    }

    private static async Task UpdateDb()
    {
        using var cnx = await AppDbContext.ConnectAsync();
        var version = Convert.ToInt32(await cnx.ExecuteScalar("PRAGMA user_version"));
        if (version > RequiredSchemaVersion)
            throw new InvalidOperationException($"Die Datenbank (Version {version}) ist neuer als das Programm (Version {RequiredSchemaVersion})");

        for (; version < RequiredSchemaVersion; version++)
        {
            // A script that fails leaves the transaction open; closing the connection rolls it back.
            await cnx.ExecuteBatch("BEGIN");
            await cnx.ExecuteEmbeddedScript(Assembly.GetExecutingAssembly(), $"Elwig.Resources.Sql.{version}-{version + 1}.sql");
            await cnx.ExecuteBatch($"PRAGMA user_version = {version + 1}; COMMIT");
        }

        await cnx.IntegrityCheck();
        await cnx.ForeignKeyCheck();
    }
}
