// Stand-in scale terminal on a serial port: dotnet run --project stubs/scale -- PORT [BAUD] [WEIGHT]
// Lines typed on stdin: a number sets the weight on the scale; "e" weighs at the terminal (EVENT).
using System.IO.Ports;
using Elwig.Stubs.Scale;

if (args.Length < 1) {
    Console.Error.WriteLine("usage: ScaleStandIn PORT [BAUD] [WEIGHT]");
    return 2;
}
using var port = new SerialPort(args[0], args.Length > 1 ? int.Parse(args[1]) : 9600);
port.Open();
var device = new ScaleDevice(port.BaseStream) { Weight = args.Length > 2 ? int.Parse(args[2]) : 0 };
new Thread(device.Run) { IsBackground = true }.Start();
Console.WriteLine($"Waage auf {args[0]}, Gewicht {device.Weight} kg");
while (Console.ReadLine() is string cmd) {
    if (int.TryParse(cmd.Trim(), out var w)) device.Weight = w;
    else if (cmd.Trim() == "e") device.WeighAtTerminal();
    Console.WriteLine($"Gewicht {device.Weight} kg");
}
return 0;
