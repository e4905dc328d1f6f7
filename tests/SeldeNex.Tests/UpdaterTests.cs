using System.Net;
using System.Text;
using MauiAppUpdater;

namespace SeldeNex.Tests;

/// <summary>The test's own network: answers each request through a function.</summary>
internal sealed class StubHandler(Func<HttpRequestMessage, HttpResponseMessage> answer) : HttpMessageHandler
{
    protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        => Task.FromResult(answer(request));

    public static HttpResponseMessage Json(string json)
        => new(HttpStatusCode.OK) { Content = new StringContent(json, Encoding.UTF8, "application/json") };
}

public class UpdaterTests
{
    [Fact]
    public async Task Client_ReadsCheckResponseFromServerJson()
    {
        Uri? asked = null;
        var client = new AppUpdaterClient(new HttpClient(new StubHandler(request =>
        {
            asked = request.RequestUri;
            return StubHandler.Json("""{"appId":"com.seldenex.cyclone","hasUpdate":true,"latestVersionCode":31,"isMandatory":true,"releaseNotes":"Исправления","apkUrl":"http://127.0.0.1:1/a.apk","apkSha256":"AB12"}""");
        })) { BaseAddress = new Uri("http://127.0.0.1:1/") });

        var response = await client.CheckForUpdateAsync(new UpdateCheckRequest { AppId = "com.seldenex.cyclone", CurrentVersionCode = 29, Platform = "android" });

        Assert.Equal("/api/mobile-update/check?appId=com.seldenex.cyclone&currentVersionCode=29&platform=android", asked!.PathAndQuery);
        Assert.Equal(("com.seldenex.cyclone", true, 31, true, "Исправления", "http://127.0.0.1:1/a.apk", "AB12"),
            (response.AppId, response.HasUpdate, response.LatestVersionCode, response.IsMandatory, response.ReleaseNotes, response.ApkUrl, response.ApkSha256));
    }
}
