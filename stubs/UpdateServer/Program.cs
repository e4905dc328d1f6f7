// Stand-in for the app's update server, on 127.0.0.1: it answers what MauiAppUpdater's client and
// the service update page ask, from the files of one folder:
//   {appId}-{versionCode}.apk   the builds; {appId}-{versionCode}.json beside one gives its
//                               isMandatory and releaseNotes
//   update.json                 the service update page's description (AppUpdateModel)
// Usage: dotnet run --project stubs/UpdateServer -- [folder] [port]   (default: updates/, 5090)
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;

var folder = Path.GetFullPath(args.Length > 0 ? args[0] : Path.Combine(AppContext.BaseDirectory, "updates"));
var port = args.Length > 1 ? int.Parse(args[1]) : 5090;

var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.Listen(IPAddress.Loopback, port));
var app = builder.Build();

app.MapGet("/api/mobile-update/check", (string appId, int currentVersionCode, string platform, HttpRequest request) =>
{
    var latest = Directory.GetFiles(folder, $"{appId}-*.apk")
        .Select(path => (Path: path, Code: int.TryParse(Path.GetFileNameWithoutExtension(path)[(appId.Length + 1)..], out var code) ? code : -1))
        .Where(apk => apk.Code >= 0)
        .MaxBy(apk => apk.Code);
    if (latest.Path == null)
        return Results.Json(new { appId, hasUpdate = false, latestVersionCode = currentVersionCode });

    var notesPath = Path.ChangeExtension(latest.Path, ".json");
    var notes = File.Exists(notesPath) ? JsonDocument.Parse(File.ReadAllText(notesPath)).RootElement : default;
    using var apk = File.OpenRead(latest.Path);
    return Results.Json(new
    {
        appId,
        hasUpdate = latest.Code > currentVersionCode,
        latestVersionCode = latest.Code,
        isMandatory = notes.ValueKind == JsonValueKind.Object && notes.TryGetProperty("isMandatory", out var mandatory) && mandatory.GetBoolean(),
        releaseNotes = notes.ValueKind == JsonValueKind.Object && notes.TryGetProperty("releaseNotes", out var releaseNotes) ? releaseNotes.GetString() : null,
        apkUrl = $"{request.Scheme}://{request.Host}/apk/{Uri.EscapeDataString(Path.GetFileName(latest.Path))}",
        apkSha256 = Convert.ToHexString(SHA256.HashData(apk)),
    });
});

app.MapGet("/apk/{name}", (string name) =>
{
    var path = Path.Combine(folder, Path.GetFileName(name));
    return File.Exists(path) ? Results.File(path, "application/vnd.android.package-archive") : Results.NotFound();
});

app.MapGet("/update.json", () =>
{
    var path = Path.Combine(folder, "update.json");
    return File.Exists(path) ? Results.File(path, "application/json") : Results.NotFound();
});

Console.WriteLine($"Update server at http://127.0.0.1:{port}/ serving {folder}");
app.Run();
