/*
 * Tests the app updater against a server defined inside the test: StubHandler answers each
 * HttpClient request through a function, and only the startup-page test runs a real HttpListener
 * on loopback. UpdaterTests checks the query string the client builds and how it reads the JSON
 * reply. UpdateFlowTests drive AppUpdaterFlow through check, install permission, download with
 * progress, hash check and installer launch, plus its failure paths. Each download test first runs
 * CheckAsync on the same flow, whose reply carries the APK URL and expected hash.
 */
using System.Net;
using System.Text;
using Bunit;
using MauiAppUpdater;
using Microsoft.Extensions.DependencyInjection;

namespace SeldeNex.Tests;

/// <summary>The test's own network: answers each request through a function.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    /// <summary>
    /// The answer comes back as an already completed task and the token is ignored; an exception
    /// thrown by answer leaves SendAsync directly and reaches the HttpClient caller.
    /// </summary>
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => Task.FromResult(answer(request));

    /// <summary>
    /// Builds a 200 OK reply whose body is UTF-8 JSON.
    /// </summary>
    public static HttpResponseMessage Json(string json)
        => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public class UpdaterTests
{
    [Fact]
    public async Task Client_ReadsCheckResponseFromServerJson()
    {
        // Captures the request URI so the test can check the path and query the client built.
        Uri? asked = null;
        // The handler answers every request, so nothing is sent to the base address's port.
        var client = new AppUpdaterClient(new HttpClient(new StubHandler(request =>
        {
            asked = request.RequestUri;
            return StubHandler.Json("""{"appId":"com.seldenex.cyclone","hasUpdate":true,"latestVersionCode":31,"isMandatory":true,"releaseNotes":"Исправления","apkUrl":"http://127.0.0.1:1/a.apk","apkSha256":"AB12"}""");
        })) { BaseAddress = new Uri("http://127.0.0.1:1/") });

        var response = await client.CheckForUpdateAsync(new UpdateCheckRequest { AppId = "com.seldenex.cyclone", CurrentVersionCode = 29, Platform = "android" });

        // The request's three fields become query parameters, in the order appId,
        // currentVersionCode, platform.
        Assert.Equal("/api/mobile-update/check?appId=com.seldenex.cyclone&currentVersionCode=29&platform=android", asked!.PathAndQuery);
        // Each JSON field lands in the response property of the same name; comparing one tuple
        // shows every value if any differs.
        Assert.Equal(("com.seldenex.cyclone", true, 31, true, "Исправления", "http://127.0.0.1:1/a.apk", "AB12"),
            (response.AppId, response.HasUpdate, response.LatestVersionCode, response.IsMandatory, response.ReleaseNotes, response.ApkUrl, response.ApkSha256));
    }
}

public class UpdateFlowTests
{
    /// <summary>
    /// 200,000 bytes of i*7 cut to a byte (i = 37 gives 259, stored as 3), enough for the test to
    /// see more than two progress reports.
    /// </summary>
    private static readonly byte[] Apk = Enumerable.Range(0, 200_000).Select(i => (byte)(i * 7)).ToArray();

    /// <summary>
    /// Convert.ToHexString yields 64 uppercase hex digits for a SHA-256 digest.
    /// </summary>
    private static string Sha256(byte[] data) => Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(data));

    /// <summary>
    /// Version 29 sits below the 31 every stub server offers.
    /// </summary>
    private static UpdateCheckRequest Request => new() { AppId = "com.seldenex.cyclone", CurrentVersionCode = 29, Platform = "android" };

    /// <summary>A flow whose server offers version 31 with the given hash (or no update) and serves the APK, unless it is unreachable.</summary>
    private static AppUpdaterFlow Flow(bool hasUpdate, string sha256, bool apkUnreachable = false)
        => new(new AppUpdaterClient(new HttpClient(new StubHandler(request => request.RequestUri!.AbsolutePath == "/a.apk"
            ? apkUnreachable ? throw new HttpRequestException("Connection refused") : new HttpResponseMessage(HttpStatusCode.OK) { Content = new ByteArrayContent(Apk) }
            : StubHandler.Json($$"""{"appId":"com.seldenex.cyclone","hasUpdate":{{(hasUpdate ? "true" : "false")}},"latestVersionCode":31,"apkUrl":"http://127.0.0.1:1/a.apk","apkSha256":"{{sha256}}"}""")))
        { BaseAddress = new Uri("http://127.0.0.1:1/") }));

    [Fact]
    public async Task Check_WithoutUpdate_GivesNoUpdate()
    {
        var state = await Flow(false, "").CheckAsync(Request);

        // Without an update the flow stops at NoUpdate, with NoUpdate also given as the error
        // code.
        Assert.Equal((UpdateFlowStage.NoUpdate, UpdateErrorCode.NoUpdate), (state.Stage, state.ErrorCode));
    }

    [Fact]
    public async Task Check_WithUpdate_NeedsInstallPermissionBeforeDownload()
    {
        // Setting this to false makes the flow report that packages cannot be installed; it is
        // process-wide, so the finally clears it.
        Environment.SetEnvironmentVariable("SELDENEX_CAN_INSTALL_PACKAGES", "false");
        try
        {
            var state = await Flow(true, Sha256(Apk)).CheckAsync(Request);
            Assert.Equal((UpdateFlowStage.PermissionRequired, UpdateErrorCode.PermissionMissing), (state.Stage, state.ErrorCode));
            Assert.False(state.PermissionState!.CanInstallPackages);
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELDENEX_CAN_INSTALL_PACKAGES", null);
        }

        // With the variable cleared, the same offer reaches ReadyToDownload, so the permission was
        // what blocked it.
        Assert.Equal(UpdateFlowStage.ReadyToDownload, (await Flow(true, Sha256(Apk)).CheckAsync(Request)).Stage);
    }

    [Fact]
    public async Task DownloadAndInstall_ReportsProgress_ChecksHash_AndLaunchesInstaller()
    {
        // Sha256 gives uppercase hex, so a lowercase expected hash checks that the comparison
        // ignores case.
        var flow = Flow(true, Sha256(Apk).ToLowerInvariant());
        var progress = new List<double>();
        // Progress events may be raised on another thread, hence the lock; only Downloading states
        // are recorded.
        flow.StateChanged += (_, e) => { if (e.State.Stage == UpdateFlowStage.Downloading) lock (progress) progress.Add(e.State.Progress!.Value); };
        await flow.CheckAsync(Request);

        var state = await flow.DownloadAndInstallAsync();

        Assert.Equal(UpdateFlowStage.InstallLaunched, state.Stage);
        Assert.Equal(Apk, File.ReadAllBytes(state.ApkPath!));
        Assert.Equal("com.seldenex.cyclone-31.apk", Path.GetFileName(state.ApkPath));
        // The final report of 1 is waited for, for up to 15 s, rather than assumed to be present
        // already.
        await TestDevice.WaitFor(() => { lock (progress) return progress.Contains(1) ? "" : null; });
        lock (progress)
            Assert.True(progress.Count > 2 && progress.Any(p => p > 0 && p < 1));
        Android.Content.Intent installer;
        // StartedIntents records each intent started; the last one should be the installer.
        lock (Android.Content.Context.StartedIntents)
            installer = Android.Content.Context.StartedIntents.Last();
        Assert.Equal(Android.Content.Intent.ActionView, installer.Action);
        // The installer gets a content URI from the app's file provider for the cached APK, not a
        // plain file path.
        Assert.Equal("content://com.seldenex.cyclone.fileprovider/cache/com.seldenex.cyclone-31.apk", installer.Data!.ToString());
        Assert.Equal("application/vnd.android.package-archive", installer.Type);
    }

    [Fact]
    public async Task Download_WithWrongHash_FailsAndLeavesNoFile()
    {
        // 64 hex digits have the right length for a hash but differ from the APK's real one.
        var flow = Flow(true, new string('0', 64));
        await flow.CheckAsync(Request);

        var state = await flow.DownloadAndInstallAsync();

        Assert.Equal((UpdateFlowStage.Failed, UpdateErrorCode.HashMismatch), (state.Stage, state.ErrorCode));
        // A good download would be stored in the cache under appId-version.apk; on a mismatch no
        // file is left there.
        Assert.False(File.Exists(Path.Combine(Microsoft.Maui.Storage.FileSystem.CacheDirectory, "com.seldenex.cyclone-31.apk")));
    }

    [Fact]
    public async Task Download_NetworkError_Fails()
    {
        // Only the APK request throws HttpRequestException; the check request still gets its JSON
        // reply.
        var flow = Flow(true, Sha256(Apk), apkUnreachable: true);
        await flow.CheckAsync(Request);

        var state = await flow.DownloadAndInstallAsync();

        Assert.Equal((UpdateFlowStage.Failed, UpdateErrorCode.DownloadFailed), (state.Stage, state.ErrorCode));
    }

    [Fact]
    public async Task Check_ServerError_FailsWithNetwork()
    {
        // Every request gets a 500 reply.
        var flow = new AppUpdaterFlow(new AppUpdaterClient(new HttpClient(new StubHandler(_ => new HttpResponseMessage(HttpStatusCode.InternalServerError)))
        { BaseAddress = new Uri("http://127.0.0.1:1/") }));

        var state = await flow.CheckAsync(Request);

        // An HTTP error status on the check is reported as a Network failure with IsError set.
        Assert.Equal((UpdateFlowStage.Failed, UpdateErrorCode.Network), (state.Stage, state.ErrorCode));
        Assert.True(state.IsError);
    }

    [Fact]
    public void StartupUpdatePage_WithoutUpdate_LeavesForMain()
    {
        // Port 0 asks the OS for a free port; stopping the listener releases it so HttpListener
        // can bind it.
        var free = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        free.Start();
        var port = ((IPEndPoint)free.LocalEndpoint).Port;
        free.Stop();
        var listener = new HttpListener();
        listener.Prefixes.Add($"http://127.0.0.1:{port}/");
        listener.Start();
        // Serves exactly one request and then closes the response.
        _ = Task.Run(async () =>
        {
            var context = await listener.GetContextAsync();
            var body = Encoding.UTF8.GetBytes("""{"appId":"com.seldenex.cyclone","hasUpdate":false,"latestVersionCode":29}""");
            context.Response.ContentType = "application/json";
            await context.Response.OutputStream.WriteAsync(body);
            context.Response.Close();
        });
        // Points the page's updater at the local listener; the finally clears it again.
        Environment.SetEnvironmentVariable("SELDENEX_UPDATE_SERVER", $"http://127.0.0.1:{port}/");
        try
        {
            using var context = new BunitContext();
            var navigation = context.Services.GetRequiredService<Microsoft.AspNetCore.Components.NavigationManager>();
            // Starting at the page's own route makes the later navigation away observable.
            navigation.NavigateTo("/startup-update");

            var page = context.Render<SeldeNex.Pages.StartupUpdatePage>();

            // bUnit's navigation manager uses localhost as its base, so this is the app root; the
            // assertion is retried for up to 10 s.
            page.WaitForAssertion(() => Assert.Equal("http://localhost/", navigation.Uri), TimeSpan.FromSeconds(10));
        }
        finally
        {
            Environment.SetEnvironmentVariable("SELDENEX_UPDATE_SERVER", null);
            listener.Stop();
        }
    }
}
