// STAND-IN: a small replacement for the server behind Config.SyncUrl ([Sync] Url) and
// Config.UpdateUrl ([Update] Url), on 127.0.0.1. It answers exactly the requests that SyncService,
// Utils (GetExportMetaData, UploadExportData, GetLatestInstallerUrl) and MainWindow (database
// upload and download) make, and keeps what is uploaded in a folder:
//   GET  /sync/         JSON array of the uploaded files: name, url, size, timestamp (upload, UTC),
//                       modified (file time, UTC), zwstid and meta (device, zwstid, as uploaded)
//   POST /sync/         multipart/form-data: part "file" (the file) and part "meta" (JSON object);
//                       a file of the same name is replaced
//   GET  /sync/{name}   the file
//   GET  /update        {"version", "url", "size"} of the installer with the highest version in
//                       {folder}/installers (version taken from the file name, e.g. Elwig-1.2.3.exe)
//   GET  /installers/{name}  the installer
// With credentials given, the /sync/ requests need them as HTTP basic authentication.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace SyncServer;

public static class SyncServer {

    public static WebApplication Create(string folder, string url, string? credentials = null) {
        var files = Directory.CreateDirectory(Path.Combine(folder, "sync")).FullName;
        var installers = Directory.CreateDirectory(Path.Combine(folder, "installers")).FullName;
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();

        app.Use(async (ctx, next) => {
            if (credentials != null && ctx.Request.Path.StartsWithSegments("/sync")) {
                var auth = ctx.Request.Headers.Authorization.ToString();
                if (auth != "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes(credentials))) {
                    ctx.Response.StatusCode = 401;
                    ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"sync\"";
                    return;
                }
            }
            await next();
        });

        string Base(HttpRequest r) => $"{r.Scheme}://{r.Host}";
        static string Utc(DateTime t) => t.ToUniversalTime().ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);

        app.MapGet("/sync/", (HttpRequest r) => {
            var list = new JsonArray();
            foreach (var f in Directory.GetFiles(files).Where(f => !f.EndsWith(".meta")).Order()) {
                var meta = File.Exists(f + ".meta") ? JsonNode.Parse(File.ReadAllText(f + ".meta"))!.AsObject() : new JsonObject();
                var name = Path.GetFileName(f);
                list.Add(new JsonObject {
                    ["name"] = name,
                    ["url"] = $"{Base(r)}/sync/{Uri.EscapeDataString(name)}",
                    ["size"] = new FileInfo(f).Length,
                    ["timestamp"] = Utc(File.GetLastWriteTimeUtc(File.Exists(f + ".meta") ? f + ".meta" : f)),
                    ["modified"] = Utc(File.GetLastWriteTimeUtc(f)),
                    ["zwstid"] = meta["zwstid"]?.DeepClone(),
                    ["meta"] = meta,
                });
            }
            return Results.Text(list.ToJsonString(), "application/json");
        });

        app.MapPost("/sync/", async (HttpRequest r) => {
            var form = await r.ReadFormAsync();
            if (form.Files.GetFile("file") is not { } file) return Results.BadRequest("part \"file\" missing");
            var name = Path.GetFileName(file.FileName);
            if (name.Length == 0 || name.EndsWith(".meta")) return Results.BadRequest("bad file name");
            var path = Path.Combine(files, name);
            using (var s = File.Create(path))
                await file.CopyToAsync(s);
            var meta = form["meta"].ToString() is { Length: > 0 } m ? JsonNode.Parse(m)!.AsObject() : new JsonObject();
            await File.WriteAllTextAsync(path + ".meta", meta.ToJsonString());
            return Results.Ok();
        });

        app.MapGet("/sync/{name}", (string name) => {
            var path = Path.Combine(files, Path.GetFileName(name));
            return name.EndsWith(".meta") || !File.Exists(path) ? Results.NotFound() : Results.File(path, "application/octet-stream", name);
        });

        app.MapGet("/update", (HttpRequest r) => {
            var latest = Directory.GetFiles(installers)
                .Select(f => (File: f, Version: Regex.Match(Path.GetFileName(f), @"\d+(\.\d+)+")))
                .Where(f => f.Version.Success)
                .OrderByDescending(f => Version.Parse(f.Version.Value))
                .FirstOrDefault();
            if (latest.File == null) return Results.NotFound();
            var name = Path.GetFileName(latest.File);
            return Results.Text(new JsonObject {
                ["version"] = latest.Version.Value,
                ["url"] = $"{Base(r)}/installers/{Uri.EscapeDataString(name)}",
                ["size"] = new FileInfo(latest.File).Length,
            }.ToJsonString(), "application/json");
        });

        app.MapGet("/installers/{name}", (string name) => {
            var path = Path.Combine(installers, Path.GetFileName(name));
            return File.Exists(path) ? Results.File(path, "application/octet-stream", name) : Results.NotFound();
        });

        return app;
    }
}
