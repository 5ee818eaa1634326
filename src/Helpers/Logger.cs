namespace Elwig.Helpers;

/// <summary>
/// The program's log: one line per entry ("yyyy-MM-dd HH:mm:ss LEVEL message") in elwig.log in the
/// program's data directory (the same directory as App.DataPath). LogWindow shows it.
/// </summary>
public static class Logger
{
    public static string LogFile { get; set; } = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Elwig", "elwig.log");

    private static readonly Lock WriteLock = new();

    public static void Notice(string message) => Write("NOTICE", message);

    private static void Write(string level, string message)
    {
        lock (WriteLock)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(LogFile)!);
            File.AppendAllText(LogFile, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message.ReplaceLineEndings(" ")}{Environment.NewLine}");
        }
    }
}
