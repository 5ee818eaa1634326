using System;
using System.Globalization;
using System.IO;
using System.IO.Ports;
using System.Text;
using System.Threading;
using System.Threading.Channels;
using System.Threading.Tasks;

namespace Elwig.Helpers.Weighing;

/// <summary>
/// Driver for a scale terminal on a serial line, connection "serial://PORT:BAUD[,DATABITS,PARITY,STOPBITS]"
/// (e.g. "serial://COM3:9600,8,N,1"; parity N/E/O/M/S; on Linux PORT is a device path).
/// Plain line protocol, ASCII, each line ends with CR LF; the terminal answers every request with
/// exactly one line:
/// <code>
/// INFO                           -> INFO &lt;manufacturer&gt;;&lt;model&gt;
/// CURRENT [n]                    -> WEIGHT &lt;n&gt; &lt;kg&gt; - &lt;yyyy-MM-dd&gt; &lt;HH:mm:ss&gt;     (not registered)
/// WEIGH [n]                      -> WEIGHT &lt;n&gt; &lt;kg&gt; &lt;id&gt; &lt;yyyy-MM-dd&gt; &lt;HH:mm:ss&gt;  (registered, id from the terminal)
/// EMPTY                          -> OK                                  (empty the scale)
/// OPEN | CLOSE                   -> OK                                  (grant / revoke filling clearance)
/// TIME &lt;yyyy-MM-dd&gt; &lt;HH:mm:ss&gt;   -> OK                                  (set the terminal's clock)
/// any request that fails        -> ERR &lt;text&gt;
/// </code>
/// n is the scale number on the terminal (omitted: the terminal chooses). A terminal weighing on
/// its own (button at the scale) sends "EVENT &lt;n&gt; &lt;kg&gt; &lt;id&gt; &lt;date&gt; &lt;time&gt;" unasked; only
/// SerialEventScale passes these on.
/// </summary>
public class SerialScale : ICommandScale {

    public string Manufacturer { get; }
    public string Model { get; }
    public string ScaleTerminalId { get; }
    public bool IsReady => Port.IsOpen && !Closed;
    public bool HasFillingClearance { get; private set; }
    public int? WeightLimit { get; }
    public string LogPath { get; }

    protected readonly SerialPort Port;
    protected readonly StreamReader Reader;
    private readonly int Timeout;
    private readonly Channel<string> Replies = Channel.CreateUnbounded<string>();
    private readonly SemaphoreSlim Lock = new(1, 1);
    private bool Closed = false;

    public SerialScale(ScaleConfig config) {
        ScaleTerminalId = config.Id;
        WeightLimit = config.Limit;
        LogPath = config.Log ?? "";
        Timeout = config.Timeout;

        var con = config.Connection!["serial://".Length..];
        var sep = con.LastIndexOf(':');
        if (sep <= 0) throw new ArgumentException($"Ungültige Verbindung für Waage {config.Id}: {config.Connection}");
        var p = con[(sep + 1)..].Split(',');
        Port = new SerialPort(con[..sep], int.Parse(p[0]),
            p.Length > 2 ? p[2].ToUpperInvariant() switch { "E" => Parity.Even, "O" => Parity.Odd, "M" => Parity.Mark, "S" => Parity.Space, _ => Parity.None } : Parity.None,
            p.Length > 1 ? int.Parse(p[1]) : 8,
            p.Length > 3 ? p[3] switch { "2" => StopBits.Two, "1.5" => StopBits.OnePointFive, _ => StopBits.One } : StopBits.One) {
            ReadTimeout = Timeout, WriteTimeout = Timeout, Encoding = Encoding.ASCII,
        };
        Port.Open();
        try {
            Reader = new StreamReader(Port.BaseStream, Encoding.ASCII);
            // The handshake runs synchronously (the caller may block the UI thread), then a loop
            // takes over reading.
            Write("INFO");
            var reply = Reader.ReadUntil("\r\n") ?? throw new IOException($"Waage {ScaleTerminalId} antwortet nicht");
            Log("<", reply.TrimEnd());
            var info = Expect(reply.TrimEnd(), "INFO").Split(';');
            Manufacturer = info[0];
            Model = info.Length > 1 ? info[1] : "";
        } catch {
            Port.Dispose();
            throw;
        }
        Port.ReadTimeout = SerialPort.InfiniteTimeout;
        _ = Task.Run(ReadLoop);
    }

    private async Task ReadLoop() {
        try {
            while (!Closed && await Reader.ReadUntilAsync("\r\n").ConfigureAwait(false) is string line) {
                line = line.TrimEnd();
                Log("<", line);
                if (line.StartsWith("EVENT ")) {
                    OnEvent(line);
                } else {
                    Replies.Writer.TryWrite(line);
                }
            }
        } catch (Exception) when (Closed) {
        } catch (Exception ex) {
            Replies.Writer.TryComplete(ex);
            return;
        }
        Replies.Writer.TryComplete();
    }

    protected virtual void OnEvent(string line) { }

    private void Write(string request) {
        Log(">", request);
        Port.Write(request + "\r\n");
    }

    private void Log(string dir, string line) {
        if (LogPath != "") File.AppendAllText(LogPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {dir} {line}\n");
    }

    protected async Task<string> Command(string request) {
        await Lock.WaitAsync().ConfigureAwait(false);
        try {
            // A reply that came after its request timed out must not answer this one.
            while (Replies.Reader.TryRead(out _)) { }
            Write(request);
            try {
                return await Replies.Reader.ReadAsync().AsTask().WaitAsync(TimeSpan.FromMilliseconds(Timeout)).ConfigureAwait(false);
            } catch (TimeoutException) {
                throw new TimeoutException($"Waage {ScaleTerminalId} antwortet nicht");
            } catch (ChannelClosedException) {
                throw new IOException($"Verbindung zu Waage {ScaleTerminalId} unterbrochen");
            }
        } finally {
            Lock.Release();
        }
    }

    private string Expect(string reply, string keyword) {
        if (reply.StartsWith("ERR"))
            throw new IOException($"Waage {ScaleTerminalId}: {reply[3..].Trim()}");
        if (reply != keyword && !reply.StartsWith(keyword + " "))
            throw new FormatException($"Ungültige Antwort von Waage {ScaleTerminalId}: {reply}");
        return reply[keyword.Length..].Trim();
    }

    protected WeighingResult ParseWeight(string reply, string keyword) {
        var f = Expect(reply, keyword).Split(' ', StringSplitOptions.RemoveEmptyEntries);
        if (f.Length != 5 || !int.TryParse(f[1], NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var weight) ||
            !DateOnly.TryParseExact(f[3], "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var date) ||
            !TimeOnly.TryParseExact(f[4], "HH:mm:ss", CultureInfo.InvariantCulture, DateTimeStyles.None, out var time))
            throw new FormatException($"Ungültige Antwort von Waage {ScaleTerminalId}: {reply}");
        var id = f[2] == "-" ? null : f[2];
        return new() {
            Weight = weight, WeighingId = id, Date = date, Time = time,
            FullWeighingId = id == null ? null : $"{ScaleTerminalId}/{date:yyyy-MM-dd}/{id}",
        };
    }

    public async Task<WeighingResult> GetCurrentWeight(int? scaleNr = null) {
        return ParseWeight(await Command($"CURRENT {scaleNr}".Trim()).ConfigureAwait(false), "WEIGHT");
    }

    public async Task<WeighingResult> Weigh(int? scaleNr = null) {
        var res = ParseWeight(await Command($"WEIGH {scaleNr}".Trim()).ConfigureAwait(false), "WEIGHT");
        if (res.WeighingId == null) throw new FormatException($"Waage {ScaleTerminalId} lieferte keine Wägungsnummer");
        return res;
    }

    public async Task Empty() {
        Expect(await Command("EMPTY").ConfigureAwait(false), "OK");
    }

    public async Task GrantFillingClearance() {
        Expect(await Command("OPEN").ConfigureAwait(false), "OK");
        HasFillingClearance = true;
    }

    public async Task RevokeFillingClearance() {
        Expect(await Command("CLOSE").ConfigureAwait(false), "OK");
        HasFillingClearance = false;
    }

    public async Task SetDateAndTime(DateTime dateTime) {
        Expect(await Command($"TIME {dateTime:yyyy-MM-dd HH:mm:ss}").ConfigureAwait(false), "OK");
    }

    public void Dispose() {
        Closed = true;
        Port.Dispose();
        GC.SuppressFinalize(this);
    }
}

/// <summary>
/// A SerialScale whose terminal also weighs on its own; its EVENT lines raise WeighingEvent.
/// </summary>
public class SerialEventScale(ScaleConfig config) : SerialScale(config), IEventScale {

    public event IEventScale.EventHandler<WeighingEventArgs>? WeighingEvent;

    protected override void OnEvent(string line) {
        try {
            WeighingEvent?.Invoke(this, new WeighingEventArgs(ParseWeight(line, "EVENT")));
        } catch (FormatException) { }
    }
}
