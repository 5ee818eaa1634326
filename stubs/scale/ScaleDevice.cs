// Stand-in for a scale terminal: the device end of the line protocol that the program's driver
// (src/Helpers/Weighing/SerialScale.cs, protocol in its header comment) speaks. It holds the weight
// it is given, numbers registered weighings, keeps its own clock and answers each request line.
using System.Globalization;
using System.Text;

namespace Elwig.Stubs.Scale;

public class ScaleDevice(Stream line, string manufacturer = "Stand-in", string model = "Line scale") {

    public int Weight { get; set; }
    public int LastId { get; private set; }
    public bool FillingClearance { get; private set; }
    public TimeSpan ClockOffset { get; private set; }
    public DateTime Now => DateTime.Now + ClockOffset;

    private readonly StreamWriter Writer = new(line, Encoding.ASCII) { NewLine = "\r\n", AutoFlush = true };
    private readonly object WriteLock = new();

    /// <summary>
    /// Answers requests until the line is closed.
    /// </summary>
    public void Run() {
        using var reader = new StreamReader(line, Encoding.ASCII);
        try {
            while (reader.ReadLine() is string req) {
                req = req.Trim();
                if (req.Length > 0) Send(Answer(req));
            }
        } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
    }

    public string Answer(string request) {
        var f = request.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        int nr = 1;
        if (f[0] is "CURRENT" or "WEIGH" && f.Length > 1 && (!int.TryParse(f[1], out nr) || nr != 1))
            return $"ERR Waage {f[1]} unbekannt";
        switch (f[0]) {
            case "INFO": return $"INFO {manufacturer};{model}";
            case "CURRENT": return $"WEIGHT {nr} {Weight} - {Now:yyyy-MM-dd HH:mm:ss}";
            case "WEIGH": return $"WEIGHT {nr} {Weight} {++LastId} {Now:yyyy-MM-dd HH:mm:ss}";
            case "EMPTY": Weight = 0; return "OK";
            case "OPEN": FillingClearance = true; return "OK";
            case "CLOSE": FillingClearance = false; return "OK";
            case "TIME":
                if (f.Length != 3 || !DateTime.TryParseExact($"{f[1]} {f[2]}", "yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var t))
                    return "ERR Ungültige Zeit";
                ClockOffset = t - DateTime.Now;
                return "OK";
            default: return $"ERR Unbekannter Befehl {f[0]}";
        }
    }

    /// <summary>
    /// A weighing started at the terminal itself (button at the scale).
    /// </summary>
    public void WeighAtTerminal() {
        Send($"EVENT 1 {Weight} {++LastId} {Now:yyyy-MM-dd HH:mm:ss}");
    }

    private void Send(string reply) {
        lock (WriteLock) Writer.WriteLine(reply);
    }
}
