/*
 * Tests the server as a separate process through TestServer. The tests cover how it picks its
 * listen address, how it validates and counts agent reports, the board summary, the admin status
 * and video upload endpoints with their limits, static file ranges, CORS preflight and the root
 * page. Most refusals are checked through Refused, which expects both a status code and a JSON
 * error text.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetBarTV.Tests;

public class ServerTests
{
    /// <summary>
    /// The admin header in the name-and-value form the request helpers take.
    /// </summary>
    private const string Admin = "X-NetBarTV-Admin-Token: " + TestServer.AdminToken;

    [Fact]
    public async Task StartsOnEveryAddressSource()
    {
        // Default address, with no admin token configured: the admin API refuses everything.
        using (var server = new TestServer("", 5080, "NETBARTV_ADMIN_TOKEN="))
        {
            // With the admin token configured empty, even a request carrying the right header is
            // refused with a not-configured message.
            await Refused(server.Get("/api/v1/admin/status", Admin), HttpStatusCode.Unauthorized, "未配置管理员 Token");
        }
        // Each source is used only when the one before it is missing.
        using (var wildcard = new TestServer("--urls=http://*:{port}", 0, "ASPNETCORE_URLS=nonsense"))
        using (var aspnet = new TestServer("", 0, "ASPNETCORE_URLS={url}", "NETBARTV_URLS=nonsense"))
        using (var netbartv = new TestServer("", 0, "NETBARTV_URLS=http://+:{port}"))
        {
            foreach (var server in new[] { wildcard, aspnet, netbartv })
            {
                Assert.Equal(HttpStatusCode.OK, (await server.Get("/api/v1/health")).Status);
            }
        }
    }

    [Fact]
    public void BadListenAddressExitsWithCode2()
    {
        var exe = Path.Combine(TestServer.BuildOutput("NetBarTV.Server"), "NetBarTV.Server.exe");
        // An address needs an explicit port, an http or https scheme, an IP rather than a host
        // name, and no path. The last case shows that every address in a semicolon list is checked
        // and the bad one is named.
        foreach (var (address, reason) in new[]
                 {
                     ("http://127.0.0.1", "端口必须显式指定"), ("ftp://127.0.0.1:21", "只支持 http/https"),
                     ("http://example.com:5080", "IP 地址无效"), ("http://127.0.0.1:5080/board", "不能包含路径"),
                     ("not-a-url", "无法解析的地址"), ("http://127.0.0.1:5080;http://10.0.0.300:81", "IP 地址无效：10.0.0.300")
                 })
        {
            var (code, output) = TestServer.Run(exe, "--urls " + address);
            Assert.Equal(2, code);
            Assert.Contains("启动失败：监听地址无效。", output);
            Assert.Contains(reason, output);
        }
    }

    [Fact]
    public void CtrlCOnATerminalStopsWithCode0()
    {
        // Mono raises Ctrl+C only for a program on a terminal of a known type, so script gives the server one;
        // exec leaves the server alone to take the Ctrl+C, whichever shell script runs the command with.
        var exe = Path.Combine(TestServer.BuildOutput("NetBarTV.Server"), "NetBarTV.Server.exe");
        var output = new StringBuilder();
        // script -e exits with the server's own code, -q and -f keep it quiet and flushing, and
        // the typescript goes to /dev/null; TERM gives the terminal a known type.
        using var script = TestServer.Start("script", $"-qefc \"exec mono '{exe}' --urls http://127.0.0.1:{TestServer.FreePort()}\" /dev/null", output, new[] { "TERM=xterm" }, input: true);
        TestServer.WaitUntilListening(script, output);

        // The Ctrl+C byte, which the terminal turns into an interrupt for the server.
        script.StandardInput.Write('\u0003');
        script.StandardInput.Flush();
        // Ten seconds to stop; a zero exit code and no Exception text show it stopped through its
        // normal path.
        Assert.True(script.WaitForExit(10000), "server did not stop: " + TestServer.Text(output));
        Assert.Equal(0, script.ExitCode);
        Assert.DoesNotContain("Exception", TestServer.Text(output));
    }

    [Fact]
    public async Task ReportNeedsAgentTokenAndMachineId()
    {
        using var server = new TestServer();
        // An empty or a wrong agent token gives 401 even though the body itself is valid.
        await Refused(server.Report("{\"machineId\":\"A01\"}", ""), HttpStatusCode.Unauthorized, "Agent Token 缺失或错误");
        await Refused(server.Report("{\"machineId\":\"A01\"}", "wrong"), HttpStatusCode.Unauthorized, "Agent Token 缺失或错误");
        await Refused(server.Report("{"), HttpStatusCode.BadRequest, "JSON 解析失败");
        await Refused(server.Report("null"), HttpStatusCode.BadRequest, "请求体为空");
        await Refused(server.Report("{}"), HttpStatusCode.BadRequest, "缺少 machineId");
        // A machineId of only whitespace counts as missing.
        await Refused(server.Report("{\"machineId\":\" \"}"), HttpStatusCode.BadRequest, "缺少 machineId");

        // Property names match regardless of case, as the capitalized MachineId shows.
        var accepted = await server.Report("{\"MachineId\":\"A01\",\"sessionState\":\"InUse\"}");
        Assert.Equal(HttpStatusCode.OK, accepted.Status);
        Assert.Equal("A01", accepted.Json.GetProperty("machineId").GetString());
        // Only reports that reach the registry are counted; broken JSON is not.
        var health = (await server.Get("/api/v1/health")).Json;
        Assert.Equal(1, health.GetProperty("reportsAccepted").GetInt32());
        Assert.Equal(2, health.GetProperty("reportsRejected").GetInt32());
    }

    [Fact]
    public async Task BoardCountsMachinesGamesAndOffline()
    {
        // Machines unreported for 2 seconds count as offline, so sleeping 2.5 s turns gone offline
        // before the others report.
        using var server = new TestServer("--urls {url} --NetBarTV:OfflineSeconds 2");
        await server.Report("{\"machineId\":\"gone\",\"sessionState\":\"InUse\",\"gameName\":\"Old\"}");
        Thread.Sleep(2500);
        foreach (var (id, game) in new[] { ("A1", "WeGame"), ("A2", " WeGame"), ("A3", "wegame"), ("A4", "Apex"), ("A5", " ") })
        {
            // inuse in lower case is still read as the in-use state. The game names test trimming
            // (' WeGame'), case (wegame) and a blank name.
            await server.Report($"{{\"machineId\":\"{id}\",\"sessionState\":\"inuse\",\"gameName\":\"{game}\"}}");
        }
        // Ids differ by case, so these are two machines.
        await server.Report("{\"machineId\":\"idle\",\"sessionState\":\"Idle\",\"gameName\":\"Apex\"}");
        // The idle machine playing Apex leaves Apex at 1 below, so only in-use machines count
        // toward games. Apex comes before wegame because 'A' is below 'w' in ordinal order.
        await server.Report("{\"machineId\":\"IDLE\"}");

        // Eight machines: gone is offline, A1 to A5 are in use, and idle and IDLE are idle, giving
        // total 8, online 7, offline 1, idle 2 and in use 5.
        var summary = (await server.Get("/api/v1/summary")).Json;
        Assert.Equal("[8,7,1,2,5]", $"[{string.Join(",", new[] { "totalCount", "onlineCount", "offlineCount", "idleCount", "inUseCount" }.Select(n => summary.GetProperty(n).GetInt32()))}]");
        // Most players first, then by name, ordinal; blank names and offline machines don't count.
        Assert.Equal("WeGame:2 Apex:1 wegame:1", string.Join(" ", summary.GetProperty("gameStats").EnumerateArray()
            .Select(g => g.GetProperty("gameName").GetString() + ":" + g.GetProperty("playerCount").GetInt32())));
        // The summary's machine list is the same as the one /api/v1/machines returns.
        Assert.Equal(summary.GetProperty("machines").ToString(), (await server.Get("/api/v1/machines")).Json.GetProperty("machines").ToString());

        // Asking for GONE finds the machine reported as gone, so this single-machine lookup
        // ignores case even though stored ids do not.
        var gone = await server.Get("/api/v1/machines/GONE");
        Assert.Equal(HttpStatusCode.OK, gone.Status);
        Assert.False(gone.Json.GetProperty("agentOnline").GetBoolean());
        Assert.Equal(HttpStatusCode.NotFound, (await server.Get("/api/v1/machines/B9")).Status);
        // The health count includes the offline machine.
        Assert.Equal(8, (await server.Get("/api/v1/health")).Json.GetProperty("machineCount").GetInt32());
    }

    [Fact]
    public async Task AdminStatusNeedsAdminToken()
    {
        using var server = new TestServer();
        await server.Report("{\"machineId\":\"A01\",\"sessionState\":\"InUse\"}");
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Get("/api/v1/admin/status")).Status);
        // The agent token sent in the admin header is still refused, because the two tokens are
        // separate.
        Assert.Equal(HttpStatusCode.Unauthorized, (await server.Get("/api/v1/admin/status", "X-NetBarTV-Admin-Token: " + TestServer.AgentToken)).Status);
        var status = await server.Get("/api/v1/admin/status", Admin);
        Assert.Equal(HttpStatusCode.OK, status.Status);
        Assert.Equal(1, status.Json.GetProperty("inUseCount").GetInt32());
        Assert.Equal("1.0.1-rc.2", status.Json.GetProperty("version").GetString());
    }

    [Fact]
    public async Task UploadStoresClipInPlaylist()
    {
        using var server = new TestServer();
        // With no playlist yet, the default clips that exist go first.
        Directory.CreateDirectory(server.Highlights);
        // An empty file with this default clip name already exists, so the new playlist starts
        // with it and the first upload makes the count 2.
        File.WriteAllText(Path.Combine(server.Highlights, "pubg_30s.mp4"), "");

        var first = await server.Upload(TestServer.Clip("libx264", 3), "精彩集锦.mp4");
        Assert.Equal(HttpStatusCode.OK, first.Status);
        Assert.Equal("精彩集锦", first.Json.GetProperty("title").GetString());
        Assert.Equal(3.0, first.Json.GetProperty("durationSeconds").GetDouble(), 1);
        Assert.Equal(2, first.Json.GetProperty("playlistCount").GetInt32());
        var stored = first.Json.GetProperty("fileName").GetString()!;
        // The clip is stored under a server-made name starting with upload_, not under the
        // client's file name.
        Assert.StartsWith("upload_", stored);
        Assert.True(File.Exists(Path.Combine(server.Highlights, stored)));

        var second = await server.Upload(TestServer.Clip("libx264", 3), "b.mp4");
        var playlist = Path.Combine(server.Highlights, "playlist.txt");
        // Lines end in CRLF and each upload appends one; the .bak file holds the playlist as it
        // was before the latest write.
        Assert.Equal("pubg_30s.mp4\r\n" + stored + "\r\n" + second.Json.GetProperty("fileName").GetString() + "\r\n", File.ReadAllText(playlist));
        Assert.Equal("pubg_30s.mp4\r\n" + stored + "\r\n", File.ReadAllText(playlist + ".bak"));
        // The temporary upload folder is left empty after successful uploads.
        Assert.Empty(Directory.GetFiles(Path.Combine(server.Highlights, ".upload_tmp")));
    }

    [Fact]
    public async Task UploadRefusesWhatBreaksTheRules()
    {
        using var server = new TestServer();
        var clip = TestServer.Clip("libx264", 3);
        await Refused(server.Upload(clip, "a.mp4", "wrong"), HttpStatusCode.Unauthorized, "Token 缺失或错误");
        await Refused(server.Upload(clip, "a.mov"), HttpStatusCode.BadRequest, "只允许上传 .mp4");
        // A JSON file named .mp4 fails the content check, so passing the extension check is not
        // enough.
        await Refused(server.Upload(Path.Combine(server.Folder, "appsettings.json"), "a.mp4"), HttpStatusCode.BadRequest, "不是有效的 MP4");
        // ffmpeg writes moov last, so a cut-off upload has none.
        var cut = Path.Combine(server.Folder, "cut.mp4");
        File.WriteAllBytes(cut, File.ReadAllBytes(clip).Take(4000).ToArray());
        await Refused(server.Upload(cut, "a.mp4"), HttpStatusCode.BadRequest, "缺少 moov");
        // A valid MP4 in the mpeg4 codec is refused, and the message names the codec.
        await Refused(server.Upload(TestServer.Clip("mpeg4", 3), "a.mp4"), HttpStatusCode.BadRequest, "必须是 H.264，当前为 MPEG4");
        // A 32-second clip is refused as too long, with its duration in the message.
        await Refused(server.Upload(TestServer.Clip("libx264", 32), "a.mp4"), HttpStatusCode.BadRequest, "视频过长：约 32.0 秒");

        // Two file parts, none, a body that does not open on the boundary, and no multipart at all.
        var two = new MultipartFormDataContent("b") { { new ByteArrayContent(new byte[] { 1 }), "f", "a.mp4" }, { new ByteArrayContent(new byte[] { 1 }), "g", "b.mp4" } };
        var none = new MultipartFormDataContent("b") { { new StringContent("x"), "note" } };
        var shifted = new StringContent("\r\n--b\r\n\r\n\r\n--b--");
        shifted.Headers.ContentType = MediaTypeHeaderValue.Parse("multipart/form-data; boundary=b");
        // Both the two-part form and the form with no file get the same one-file error.
        foreach (var (content, error) in new (HttpContent, string)[] { (two, "只能上传一个"), (none, "只能上传一个"), (shifted, "不是合法的 multipart"), (new StringContent("x"), "必须是 multipart") })
        {
            await Refused(server.Send(HttpMethod.Post, "/api/v1/admin/videos", content, Admin), HttpStatusCode.BadRequest, error);
        }
        // None of the refusals created a playlist.
        Assert.False(File.Exists(Path.Combine(server.Highlights, "playlist.txt")));
    }

    [Fact]
    public async Task UploadStopsAtCountAndTotalSize()
    {
        using var server = new TestServer();
        var clip = TestServer.Clip("libx264", 3);
        Directory.CreateDirectory(server.Highlights);
        using (var big = File.Create(Path.Combine(server.Highlights, "upload_big.mp4")))
        {
            // SetLength makes a file just under 500 MiB without writing data. Because it is named
            // upload_, it counts toward the total, and adding the clip goes past the limit.
            big.SetLength(500L * 1024 * 1024 - 100);
        }
        await Refused(server.Upload(clip, "a.mp4"), HttpStatusCode.BadRequest, "总容量已达上限");

        File.Delete(Path.Combine(server.Highlights, "upload_big.mp4"));
        // 19 empty upload_ files plus one real upload reach 20, so the next upload is refused;
        // empty files count toward the number.
        for (var i = 0; i < 19; i++)
        {
            File.WriteAllText(Path.Combine(server.Highlights, $"upload_{i}.mp4"), "");
        }
        Assert.Equal(HttpStatusCode.OK, (await server.Upload(clip, "a.mp4")).Status);
        await Refused(server.Upload(clip, "a.mp4"), HttpStatusCode.BadRequest, "上传数量已达上限（20 个）");
    }

    [Fact]
    public async Task StaticFilesAnswerRangesAndCors()
    {
        using var server = new TestServer("--urls {url} --NetBarTV:AllowedOrigins http://board.lan:8080/");
        Directory.CreateDirectory(server.Highlights);
        // Byte i holds i mod 256, so a body's first byte shows which offset it started from.
        File.WriteAllBytes(Path.Combine(server.Highlights, "clip.mp4"), Enumerable.Range(0, 1000).Select(i => (byte)i).ToArray());
        File.WriteAllText(Path.Combine(server.Highlights, "tool.exe"), "x");
        foreach (var (range, expected) in new[]
                 {
                     ("", "200 1000 "), ("bytes=-200", "206 200 bytes 800-999/1000"), ("bytes=100-", "206 900 bytes 100-999/1000"),
                     ("bytes=990-5000", "206 10 bytes 990-999/1000"), ("bytes=1000-", "416 0 bytes */1000"),
                     ("bytes=5-2", "416 0 bytes */1000"), ("bytes=0-1,4-5", "416 0 bytes */1000"), ("bytes=-", "416 0 bytes */1000")
                 })
        {
            using var request = new HttpRequestMessage(HttpMethod.Get, server.BaseUrl + "/assets/highlights/clip.mp4");
            if (range.Length > 0)
            {
                request.Headers.TryAddWithoutValidation("Range", range);
            }
            using var response = await TestServer.Http.SendAsync(request);
            var body = await response.Content.ReadAsByteArrayAsync();
            Assert.Equal(expected, $"{(int)response.StatusCode} {body.Length} {response.Content.Headers.ContentRange}");
            if (range == "bytes=-200")
            {
                // The suffix starts at 1000 - 200 = 800, so its first byte is 800 mod 256 = 32.
                Assert.Equal(800 % 256, body[0]);
            }
        }
        // An existing .exe is answered with 404, just like a missing file.
        Assert.Equal(HttpStatusCode.NotFound, (await server.Get("/assets/highlights/tool.exe")).Status);
        Assert.Equal(HttpStatusCode.NotFound, (await server.Get("/assets/highlights/none.mp4")).Status);

        // The configured origin matches despite a different host case and its trailing slash. A
        // refused origin still gets 204, only without the allow header.
        foreach (var (origin, allowed) in new[] { ("http://localhost:3000", true), ("http://BOARD.lan:8080", true), ("http://evil.example", false) })
        {
            using var request = new HttpRequestMessage(new HttpMethod("OPTIONS"), server.BaseUrl + "/api/v1/summary");
            request.Headers.Add("Origin", origin);
            using var response = await TestServer.Http.SendAsync(request);
            Assert.Equal(HttpStatusCode.NoContent, response.StatusCode);
            Assert.Equal(allowed ? origin : null, response.Headers.TryGetValues("Access-Control-Allow-Origin", out var values) ? values.Single() : null);
        }
    }

    [Fact]
    public async Task RootServesTheBoardPage()
    {
        using var server = new TestServer();
        using var response = await TestServer.Http.GetAsync(server.BaseUrl + "/");
        Assert.Equal("text/html; charset=utf-8", response.Content.Headers.ContentType.ToString());
        // The page is served byte for byte from the source wwwroot, with an HTML UTF-8 content
        // type.
        Assert.Equal(File.ReadAllText(Path.Combine(TestServer.Root, "NetBarTV.Server", "wwwroot", "index.html")), await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// Awaits the call, then checks the status and that the JSON error property contains the given
    /// text; every refusal answer carries an error property.
    /// </summary>
    private static async Task Refused(Task<(HttpStatusCode Status, JsonElement Json)> call, HttpStatusCode status, string error)
    {
        var (actual, json) = await call;
        Assert.Equal(status, actual);
        Assert.Contains(error, json.GetProperty("error").GetString());
    }
}
