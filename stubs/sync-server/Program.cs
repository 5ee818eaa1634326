// STAND-IN sync and update server (see SyncServer.cs).
// Usage: dotnet run --project stubs/sync-server -- <folder> [port (8080)] [user:password]
// Then in config.ini: [Sync] Url = http://127.0.0.1:<port>/sync/   [Update] Url = http://127.0.0.1:<port>/update
var folder = args.Length > 0 ? args[0] : "sync-data";
var port = args.Length > 1 ? int.Parse(args[1]) : 8080;
var app = SyncServer.SyncServer.Create(folder, $"http://127.0.0.1:{port}", args.Length > 2 ? args[2] : null);
Console.WriteLine($"Sync stand-in on http://127.0.0.1:{port}/sync/ and /update, files in {Path.GetFullPath(folder)}");
app.Run();
