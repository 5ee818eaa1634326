/*
 * Drives the serial scale driver built by Scale.FromConfig against a simulated terminal,
 * ScaleDevice, joined to it through two pseudo-terminals that socat links together. The
 * constructor starts socat and waits for both link paths. Each test opens the device end and runs
 * the terminal on a background thread, then connects the driver to the host end. Every opened port
 * and driver goes into Open, and Dispose closes them before killing socat and deleting the
 * temporary directory.
 */
using System.Diagnostics;
using System.IO.Ports;
using System.Text;
using Elwig.Helpers;
using Elwig.Helpers.Weighing;
using Elwig.Stubs.Scale;

namespace Elwig.Tests;

/// <summary>
/// Runs the serial driver through Scale.FromConfig against the stand-in terminal (stubs/scale) on
/// a pty pair made by socat.
/// </summary>
public sealed class ScaleTest : IDisposable {

    /// <summary>
    /// Holds the two symlinks socat creates for the ends of the line.
    /// </summary>
    private readonly DirectoryInfo Dir = Directory.CreateTempSubdirectory("elwig-scale-");
    private readonly Process Socat;
    private readonly string HostPort, DevicePort;
    private readonly List<IDisposable> Open = [];

    public ScaleTest() {
        HostPort = Path.Combine(Dir.FullName, "host");
        DevicePort = Path.Combine(Dir.FullName, "device");
        // raw,echo=0 passes bytes through unchanged and without echo in both directions, so each
        // side reads only what the other wrote.
        Socat = Process.Start("socat", $"pty,raw,echo=0,link={HostPort} pty,raw,echo=0,link={DevicePort}");
        // Waits at most 100 × 50 ms = 5 s for both links; if they never appear the constructor
        // still returns and the test then fails when it opens a port.
        for (int i = 0; i < 100 && !(File.Exists(HostPort) && File.Exists(DevicePort)); i++) Thread.Sleep(50);
    }

    /// <summary>
    /// Drivers are closed first, then the ports, then socat, because the temporary directory
    /// holding the links can only be deleted afterwards.
    /// </summary>
    public void Dispose() {
        foreach (var d in Open) d.Dispose();
        Socat.Kill();
        Socat.WaitForExit();
        Dir.Delete(true);
    }

    /// <summary>
    /// Builds a config for terminal "A" on the host end at 9600 baud, 8 data bits, no parity and 1
    /// stop bit; events selects the event-driven driver, and timeout is passed through as given.
    /// </summary>
    private ScaleConfig Config(bool events = false, int timeout = 2000) =>
        new("A", $"serial://{HostPort}:9600,8,N,1", events, false, false, null, null, timeout);

    private Stream DeviceLine() {
        var port = new SerialPort(DevicePort, 9600);
        port.Open();
        Open.Add(port);
        return port.BaseStream;
    }

    private ScaleDevice StartDevice(int weight) {
        var device = new ScaleDevice(DeviceLine()) { Weight = weight };
        new Thread(device.Run) { IsBackground = true }.Start();
        return device;
    }

    private IScale Connect(ScaleConfig cfg) {
        var scale = Scale.FromConfig(cfg);
        // Inserted at the front so Dispose closes the driver before the serial ports it talks
        // through.
        Open.Insert(0, scale);
        return scale;
    }

    [Fact]
    public async Task WeighCurrentWeightDateAndTimeEmpty() {
        var device = StartDevice(4321);
        // Without events, FromConfig returns a command-only driver that must not also be an
        // IEventScale.
        var scale = Assert.IsAssignableFrom<ICommandScale>(Connect(Config()));
        Assert.IsNotAssignableFrom<IEventScale>(scale);
        Assert.Equal("Stand-in", scale.Manufacturer);
        Assert.Equal("A", scale.ScaleTerminalId);

        var cur = await scale.GetCurrentWeight();
        Assert.Equal(4321, cur.Weight);
        // A current-weight query is not a registered weighing, so it carries no weighing id.
        Assert.Null(cur.WeighingId);

        await scale.SetDateAndTime(new DateTime(2020, 1, 2, 3, 4, 5));
        var res = await scale.Weigh();
        Assert.Equal(4321, res.Weight);
        // The terminal numbers weighings from 1, the date comes from the clock just set, and
        // ToJson joins terminal, date and number into the id "A/2020-01-02/1".
        Assert.Equal("1", res.WeighingId);
        Assert.Equal(new DateOnly(2020, 1, 2), res.Date);
        Assert.Contains("\"id\":\"A/2020-01-02/1\"", res.ToJson());
        Assert.Equal("2", (await scale.Weigh(1)).WeighingId);

        await Assert.ThrowsAsync<IOException>(() => scale.Weigh(2));

        await scale.GrantFillingClearance();
        // Both the driver's flag and the terminal's own state must show the clearance.
        Assert.True(scale.HasFillingClearance && device.FillingClearance);
        await scale.Empty();
        Assert.Equal(0, (await scale.GetCurrentWeight()).Weight);
    }

    [Fact]
    public async Task WeighingAtTerminalRaisesEvent() {
        var device = StartDevice(1500);
        var scale = Assert.IsAssignableFrom<IEventScale>(Connect(Config(events: true)));
        var got = new TaskCompletionSource<WeighingResult>();
        // TrySetResult keeps the first event and ignores any later ones.
        scale.WeighingEvent += (_, e) => got.TrySetResult(e.Result);
        device.WeighAtTerminal();
        // The five-second limit makes a missing event fail the test instead of hanging it.
        var res = await got.Task.WaitAsync(TimeSpan.FromSeconds(5));
        Assert.Equal(1500, res.Weight);
        Assert.Equal("1", res.WeighingId);
        // Replies to commands still reach the caller while events may come.
        Assert.Equal(1500, (await ((ICommandScale)scale).GetCurrentWeight()).Weight);
    }

    [Fact]
    public void UnreachableScaleThrows() {
        // A path that does not exist fails at once, and with timeout 300 the existing host end
        // fails too, since no terminal was started to answer.
        Assert.ThrowsAny<Exception>(() => Connect(Config() with { Connection = $"serial://{Dir.FullName}/missing:9600" }));
        // The line exists, but no terminal answers.
        Assert.ThrowsAny<Exception>(() => Connect(Config(timeout: 300)));
    }

    [Fact]
    public async Task MalformedReplyIsAnError() {
        var line = DeviceLine();
        // Scripted replies, one for each line received, consumed in order by the connect and the
        // three calls below; "12a4" is not a number, and each bad reply must surface as
        // FormatException.
        var replies = new Queue<string>(["INFO X;Y", "WEIGHT 1 12a4 7 2024-01-01 10:00:00", "WEIGHT 1 1200", "OK 1200"]);
        new Thread(() => {
            var reader = new StreamReader(line, Encoding.ASCII);
            try {
                while (reader.ReadLine() != null && replies.TryDequeue(out var r)) line.Write(Encoding.ASCII.GetBytes(r + "\r\n"));
            } catch (Exception e) when (e is IOException or ObjectDisposedException) { }
        }) { IsBackground = true }.Start();
        var scale = (ICommandScale)Connect(Config());
        await Assert.ThrowsAsync<FormatException>(() => scale.Weigh());
        await Assert.ThrowsAsync<FormatException>(() => scale.GetCurrentWeight());
        await Assert.ThrowsAsync<FormatException>(() => scale.GetCurrentWeight());
    }
}
