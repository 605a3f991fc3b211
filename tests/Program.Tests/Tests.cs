/*
 * Integration tests for the Program web app. An xUnit class fixture starts the Upstream stub once
 * as a separate dotnet process on a free loopback port, and all ProgramTests share its address and
 * attachments folder. Each test builds a fresh in-memory host through WebApplicationFactory, with
 * in-memory settings layered on top, so SsoAddress points at the stub unless a test overrides it.
 * Helper methods post JSON, send CORS preflights and parse JSON replies. The assertions check what
 * the stub reports back (path, body and cookie) along with status codes, content types and
 * headers.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.Configuration;
using Xunit;

// 상위 서버 대용(stubs/Upstream)을 127.0.0.1의 빈 포트로 한 번 띄움
public class UpstreamFixture : IDisposable
{
    public readonly string Address;
    /// <summary>
    /// The folder is handed to the stub on its command line, and tests drop files here to be served
    /// under /temp_attachment.
    /// </summary>
    public readonly string AttachmentsPath = Directory.CreateTempSubdirectory().FullName;
    private readonly Process process;

    public UpstreamFixture()
    {
        var dll = Path.Combine(AppContext.BaseDirectory, "Upstream.dll");
        // Port 0 lets the OS pick a free port, and the real address is read from the stub's
        // console output below.
        process = Process.Start(new ProcessStartInfo("dotnet", $"\"{dll}\" --urls http://127.0.0.1:0 --AttachmentsPath \"{AttachmentsPath}\"")
        {
            RedirectStandardOutput = true
        });
        string line;
        while ((line = process.StandardOutput.ReadLine()) != null && !line.Contains("Now listening on: ")) { }
        Address = line.Substring(line.IndexOf("http://"));
        // Drains the rest of stdout in the background, unawaited, so later logging from the stub
        // cannot fill the pipe and stall it.
        process.StandardOutput.ReadToEndAsync();
    }

    public void Dispose()
    {
        // Kills the whole process tree before the folder it serves from is deleted.
        process.Kill(true);
        Directory.Delete(AttachmentsPath, true);
    }
}

public class ProgramTests : IClassFixture<UpstreamFixture>
{
    private readonly UpstreamFixture upstream;

    public ProgramTests(UpstreamFixture upstream)
    {
        this.upstream = upstream;
    }

    // 모든 실행은 SsoAddress를 대용 서버로 지정 (기본 주소로는 나가지 않음)
    private WebApplicationFactory<Program> Factory(params (string Key, string Value)[] settings)
    {
        // The default goes in first so a caller's pair with the same key replaces it, as
        // ("SsoAddress", "") does in the BaseUrl test.
        var values = new Dictionary<string, string> { ["SsoAddress"] = upstream.Address };
        foreach (var (key, value) in settings) values[key] = value;
        // Each call builds a new host, so settings never leak between tests.
        return new WebApplicationFactory<Program>().WithWebHostBuilder(builder =>
            builder.ConfigureAppConfiguration(config => config.AddInMemoryCollection(values)));
    }

    private HttpClient Client(params (string Key, string Value)[] settings)
    {
        return Factory(settings).CreateDefaultClient();
    }

    private static Task<HttpResponseMessage> Post(HttpClient client, string path, string body, string cookie = null)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, path) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        request.Headers.Add("Accept-Encoding", "gzip, deflate, br"); // 브라우저처럼 압축 응답을 허용
        if (cookie != null) request.Headers.Add("Cookie", cookie);
        return client.SendAsync(request);
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        // Reads the whole body as text; a non-JSON body makes Parse throw, so this is only used
        // where the app answers JSON.
        return JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
    }

    private static Task<HttpResponseMessage> Preflight(HttpClient client, string origin)
    {
        // Every preflight targets /api/v1/data and asks for POST, so only the origin varies
        // between tests.
        var request = new HttpRequestMessage(HttpMethod.Options, "/api/v1/data");
        request.Headers.Add("Origin", origin);
        request.Headers.Add("Access-Control-Request-Method", "POST");
        return client.SendAsync(request);
    }

    [Fact]
    public async Task LoginAnswersDecodedInfo()
    {
        // The Base64 payload includes Hangul, so the plain-text reply only matches if the app
        // decodes the bytes as UTF-8.
        var info = Convert.ToBase64String(Encoding.UTF8.GetBytes("사용자 user"));
        var response = await Post(Client(), "/api/v1/app/login", $"{{\"Info\":\"{info}\"}}");
        Assert.Equal("사용자 user", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PostIsRelayedWithOnlyTheBrowsersCookie()
    {
        var client = Client();
        // An empty request body must reach the stub as "{}".
        var first = await Post(client, "/api/v1/first", "");
        Assert.Equal("{}", (await Json(first)).GetProperty("Body").GetString());

        // The cookie is passed explicitly, and the stub must see exactly "Browser=1". Nothing from
        // the first call may be added, and the single Set-Cookie must be the stub's own
        // UpstreamSession passed through.
        var response = await Post(client, "/api/v1/data", "{\"Id\":7}", "Browser=1");
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("application/json", response.Content.Headers.ContentType.MediaType);
        Assert.StartsWith("UpstreamSession=", response.Headers.GetValues("Set-Cookie").Single());
        var echo = await Json(response);
        Assert.Equal("/api/v1/data", echo.GetProperty("Path").GetString());
        Assert.Equal("{\"Id\":7}", echo.GetProperty("Body").GetString());
        Assert.Equal("Browser=1", echo.GetProperty("Cookie").GetString());
    }

    [Fact]
    public async Task AttachmentIsStreamedAsPdf()
    {
        // The bytes include 0x00 and 0xFF, so any text decoding on the way would change them and
        // fail the comparison.
        var bytes = new byte[] { 0x25, 0x50, 0x44, 0x46, 0x00, 0xFF };
        File.WriteAllBytes(Path.Combine(upstream.AttachmentsPath, "doc.pdf"), bytes);
        // The query string must not stop the attachment route from matching.
        var response = await Client().GetAsync("/temp_attachment/doc.pdf?v=1");
        Assert.Equal("application/pdf", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(bytes, await response.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task UpstreamErrorsPassThrough()
    {
        var client = Client();
        // The stub's 400 status and its JSON error body must reach the client unchanged.
        var post = await Post(client, "/api/v1/data", "not json");
        Assert.Equal(HttpStatusCode.BadRequest, post.StatusCode);
        Assert.Equal("Body is not JSON", (await Json(post)).GetProperty("Error").GetString());

        var attachment = await client.GetAsync("/temp_attachment/missing.pdf");
        Assert.Equal(HttpStatusCode.NotFound, attachment.StatusCode);
        Assert.Equal("Attachment not found", (await Json(attachment)).GetProperty("Error").GetString());
    }

    [Fact]
    public async Task BaseUrlLessTrailingSlashIsUsedWithoutSsoAddress()
    {
        // With SsoAddress blanked, BaseUrl is used. The echoed path must still be exactly
        // "/api/v1/data", so the trailing slash may not produce a doubled slash.
        var response = await Post(Client(("SsoAddress", ""), ("BaseUrl", upstream.Address + "/")), "/api/v1/data", "{}");
        Assert.Equal("/api/v1/data", (await Json(response)).GetProperty("Path").GetString());
    }

    [Fact]
    public async Task AppSettingsAnswersTheFourSettings()
    {
        var client = Client(("SsoClientId", "client"), ("LauncherAddress", "http://launcher"), ("BaseUrl", "http://base"));
        var settings = await Json(await client.GetAsync("/appsettings.json"));
        Assert.Equal("client", settings.GetProperty("SsoClientId").GetString());
        // This value comes from the default that Factory injects, not from the arguments above.
        Assert.Equal(upstream.Address, settings.GetProperty("SsoAddress").GetString());
        Assert.Equal("http://launcher", settings.GetProperty("LauncherAddress").GetString());
        Assert.Equal("http://base", settings.GetProperty("BaseUrl").GetString());
    }

    [Fact]
    public async Task UnknownGetAnswersIndexHtml()
    {
        var factory = Factory();
        // The expected page is read from the host's actual web root, so the test follows whatever
        // index.html is deployed.
        var index = File.ReadAllText(Path.Combine(((IWebHostEnvironment)factory.Services.GetService(typeof(IWebHostEnvironment))).WebRootPath, "index.html"));
        var response = await factory.CreateDefaultClient().GetAsync("/some/spa/route");
        Assert.Equal("text/html", response.Content.Headers.ContentType.MediaType);
        Assert.Equal(index, await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task PreflightFromLocalhostIsAllowed()
    {
        // An arbitrary localhost port is allowed with no AllowedOrigins setting, and credentials
        // are allowed too.
        var response = await Preflight(Client(), "http://localhost:65423");
        Assert.Equal("http://localhost:65423", response.Headers.GetValues("Access-Control-Allow-Origin").Single());
        Assert.Equal("true", response.Headers.GetValues("Access-Control-Allow-Credentials").Single());
    }

    [Fact]
    public async Task AllowedOriginsAreAddedAndOthersRefused()
    {
        // The setting is a comma-separated list.
        var client = Client(("AllowedOrigins", "http://one.test,http://two.test"));
        var allowed = await Preflight(client, "http://two.test");
        Assert.Equal("http://two.test", allowed.Headers.GetValues("Access-Control-Allow-Origin").Single());
        var refused = await Preflight(client, "http://other.test");
        // A refused origin gets no Allow-Origin header at all, rather than a different value.
        Assert.False(refused.Headers.Contains("Access-Control-Allow-Origin"));
    }
}
