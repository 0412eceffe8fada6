/*
 * Drives the console's client classes end to end: status and upload calls against a TestServer,
 * settings saved to and loaded from a temporary config folder, and MP4 probing and ffmpeg
 * transcoding on generated clips. Each test checks the success path and also the message given
 * when the call is refused or fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using NetBarTV.ConsoleUI;
using Xunit;

namespace NetBarTV.Tests;

/// <summary>The console's classes as MainForm calls them, against the real server.</summary>
public class ConsoleTests
{
    [Fact]
    public async Task StatusGivesCountsOrSaysWhyNot()
    {
        using var server = new TestServer();
        using var client = new ServerClient();
        await server.Report("{\"machineId\":\"A01\",\"sessionState\":\"InUse\"}");
        // A report with no session state counts as idle, which gives the 2 online, 1 idle, 1 in
        // use and 2 accepted checked below.
        await server.Report("{\"machineId\":\"A02\"}");

        var ok = await client.GetStatusAsync("127.0.0.1", server.Port, TestServer.AdminToken);
        Assert.True(ok.Success);
        Assert.Equal("2 1 1 2 1.0.1-rc.2", $"{ok.Status!.OnlineCount} {ok.Status.IdleCount} {ok.Status.InUseCount} {ok.Status.ReportsAccepted} {ok.Status.Version}");
        Assert.True(ok.Status.ServerTime > DateTimeOffset.UtcNow.AddMinutes(-1));

        var refused = await client.GetStatusAsync("127.0.0.1", server.Port, "wrong");
        Assert.True(refused.Unauthorized && !refused.Success);
        Assert.Equal("未授权：管理员 Token 缺失或错误", refused.Message);

        // Nothing listens on a free port, so the connection is refused and the message is the
        // cannot-connect one rather than the timeout one.
        var unreachable = await client.GetStatusAsync("127.0.0.1", TestServer.FreePort(), TestServer.AdminToken);
        Assert.False(unreachable.Success || unreachable.Unauthorized);
        Assert.StartsWith("无法连接服务端 127.0.0.1:", unreachable.Message);
    }

    [Fact]
    public async Task UploadReportsProgressAndTheServersAnswer()
    {
        using var server = new TestServer();
        using var client = new ServerClient();
        // The file name has a space and non-ASCII characters; the server's title is that name
        // without .mp4.
        var clip = Path.Combine(server.Folder, "集锦 1.mp4");
        File.Copy(TestServer.Clip("libx264", 3), clip);
        var sent = new List<int>();

        var result = await client.UploadVideoAsync("127.0.0.1", server.Port, TestServer.AdminToken, clip, new Sent(sent), CancellationToken.None);
        Assert.True(result.Success, result.Message);
        Assert.Equal("集锦 1 3.0 1", $"{result.Title} {result.DurationSeconds:0.0} {result.PlaylistCount}");
        Assert.Equal(new FileInfo(clip).Length, result.SizeBytes);
        // Sent records reports synchronously, so the last entry is the final chunk's 100.
        Assert.Equal(100, sent[sent.Count - 1]);
        Assert.Single(File.ReadAllLines(Path.Combine(server.Highlights, "playlist.txt")));

        // A null progress is allowed, and the wrong token comes back as a result rather than an
        // exception.
        var refused = await client.UploadVideoAsync("127.0.0.1", server.Port, "wrong", clip, null, CancellationToken.None);
        Assert.False(refused.Success);
        Assert.Equal("未授权：管理员 Token 缺失或错误", refused.Message);
    }

    [Fact]
    public void SettingsKeepTheTokenEncryptedAndSurviveADamagedFile()
    {
        var home = Path.Combine(Path.GetTempPath(), "netbartv-" + Guid.NewGuid().ToString("N"));
        var before = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
        // On Unix the ApplicationData folder follows XDG_CONFIG_HOME, so SettingsPath points into
        // this fresh temp folder; the old value is restored in finally.
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", home);
        try
        {
            Assert.StartsWith(home, ConsoleSettings.SettingsPath);
            var defaults = ConsoleSettings.Load(out var none);
            // With no file, Host is empty, hence the two spaces, and the warning is null.
            Assert.Equal("5080  True", $"{defaults.Port} {defaults.Host} {none == null}");

            new ConsoleSettings { Host = "192.168.1.20", Port = 5096, AdminToken = "bar-secret" }.Save();
            // The saved JSON holds only the DPAPI ciphertext, never the plain token.
            Assert.DoesNotContain("bar-secret", File.ReadAllText(ConsoleSettings.SettingsPath));
            var loaded = ConsoleSettings.Load(out var warning);
            Assert.Equal("192.168.1.20 5096 bar-secret True", $"{loaded.Host} {loaded.Port} {loaded.AdminToken} {warning == null}");

            // A base64 value that DPAPI can't unprotect: the host survives, the token is null and
            // a warning is given.
            File.WriteAllText(ConsoleSettings.SettingsPath, "{\"Host\":\"10.0.0.2\",\"ProtectedAdminToken\":\"AAAA\"}");
            var undecryptable = ConsoleSettings.Load(out warning);
            Assert.Equal("10.0.0.2 True", $"{undecryptable.Host} {undecryptable.AdminToken == null}");
            Assert.Contains("无法解密", warning);

            // Unparsable JSON gives all defaults, including port 5080.
            File.WriteAllText(ConsoleSettings.SettingsPath, "{ damaged");
            Assert.Equal(5080, ConsoleSettings.Load(out warning).Port);
            Assert.Contains("设置文件无法读取", warning);
        }
        finally
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", before);
            Directory.Delete(home, true);
        }
    }

    [Fact]
    public void ProbeReadsCodecAndDuration()
    {
        var h264 = Mp4Probe.Probe(TestServer.Clip("libx264", 3));
        Assert.Equal("h264 True 3.0", $"{h264.Codec} {h264.IsH264} {h264.DurationSeconds:0.0}");
        var mpeg4 = Mp4Probe.Probe(TestServer.Clip("mpeg4", 3));
        Assert.Equal("mpeg4 False 3.0", $"{mpeg4.Codec} {mpeg4.IsH264} {mpeg4.DurationSeconds:0.0}");
    }

    [Fact]
    public async Task TranscodeMakesH264AndLeavesTheSource()
    {
        var source = TestServer.Clip("mpeg4", 3);
        // Kept to prove the transcoder only reads its source.
        var original = File.ReadAllBytes(source);
        var output = Path.Combine(Path.GetTempPath(), "netbartv-" + Guid.NewGuid().ToString("N") + ".mp4");
        var result = await FfmpegTranscoder.TranscodeAsync(source, output, CancellationToken.None);
        Assert.True(result.Success, result.Error);
        Assert.True(Mp4Probe.Probe(result.OutputPath!).IsH264);
        Assert.Equal(original, File.ReadAllBytes(source));
        File.Delete(output);

        // The output was just deleted, so ffmpeg fails to open the input and its last error line
        // becomes the result's Error.
        var failed = await FfmpegTranscoder.TranscodeAsync(output, output + ".mp4", CancellationToken.None);
        Assert.False(failed.Success);
        Assert.Contains("No such file", failed.Error);
    }

    /// <summary>
    /// Records each percent in order on the reporting thread, unlike Progress&lt;T&gt;, which posts
    /// reports to a context later.
    /// </summary>
    private sealed class Sent : IProgress<int>
    {
        private readonly List<int> values;

        public Sent(List<int> values) => this.values = values;

        public void Report(int value) => values.Add(value);
    }
}
