/*
 * Runs the built server as a child process for tests. The constructor copies the server build and
 * its wwwroot into a fresh temp folder, starts it under mono with fixed agent and admin tokens,
 * and blocks until the log shows it is listening. Tests then call Get, Report, Upload or Send,
 * which share one HttpClient and parse a body starting with "{" as JSON. Start collects stdout and
 * stderr into a StringBuilder that is locked on every write and read, so Text gives a consistent
 * snapshot while the process still writes. Dispose kills the process, waits for it and deletes the
 * folder.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace NetBarTV.Tests;

/// <summary>The built NetBarTV.Server.exe, run under mono from its own copy in a temp folder.</summary>
internal sealed class TestServer : IDisposable
{
    /// <summary>
    /// These are passed to the server as NETBARTV_AGENT_TOKEN and NETBARTV_ADMIN_TOKEN and are the
    /// default tokens of Report and Upload.
    /// </summary>
    public const string AgentToken = "agent-token";
    public const string AdminToken = "admin-token";
    /// <summary>
    /// Maps a codec-plus-length key to a clip path, shared by all tests in the process so each clip
    /// is encoded once; the files are not deleted here.
    /// </summary>
    private static readonly ConcurrentDictionary<string, string> Clips = new();
    private readonly Process process;
    private readonly StringBuilder output = new();

    /// <summary>"{url}" in the arguments and the NAME=value environment stands for BaseUrl, "{port}" for Port.</summary>
    public TestServer(string arguments = "--urls {url}", int port = 0, params string[] environment)
    {
        // Port 0 means pick a free loopback port; any other value is used as given.
        Port = port == 0 ? FreePort() : port;
        BaseUrl = "http://127.0.0.1:" + Port;
        // A GUID in the name keeps servers running side by side from sharing files.
        Folder = Path.Combine(Path.GetTempPath(), "netbartv-" + Guid.NewGuid().ToString("N"));
        // The program and its wwwroot pages; uploads from earlier runs in the build output stay there.
        var build = BuildOutput("NetBarTV.Server");
        // Missing folders are skipped, and GetFiles is not recursive, so only the top-level files
        // of the build folder and of wwwroot are copied.
        foreach (var folder in new[] { "", "wwwroot" }.Where(f => Directory.Exists(Path.Combine(build, f))))
        {
            Directory.CreateDirectory(Path.Combine(Folder, folder));
            foreach (var file in Directory.GetFiles(Path.Combine(build, folder)))
            {
                File.Copy(file, Path.Combine(Folder, folder, Path.GetFileName(file)));
            }
        }
        // The extra entries follow the tokens, and Start assigns them in order, so passing
        // NETBARTV_AGENT_TOKEN again overrides the default.
        process = Start(Path.Combine(Folder, "NetBarTV.Server.exe"), Fill(arguments), output,
            new[] { "NETBARTV_AGENT_TOKEN=" + AgentToken, "NETBARTV_ADMIN_TOKEN=" + AdminToken }.Concat(environment.Select(Fill)).ToArray());
        WaitUntilListening(process, output);
    }

    public int Port { get; }

    public string BaseUrl { get; }

    public string Folder { get; }

    public string Highlights => Path.Combine(Folder, "wwwroot", "assets", "highlights");

    public string Output => Text(output);

    public static HttpClient Http { get; } = new();

    public static string Root { get; } = FindRoot();

    /// <summary>
    /// Takes the name of the folder above the test build folder, such as the configuration, so the
    /// server is looked up in the same configuration under Root.
    /// </summary>
    public static string BuildOutput(string part) =>
        Path.Combine(Root, part, "bin", new DirectoryInfo(AppDomain.CurrentDomain.BaseDirectory).Parent!.Name, "net48");

    public Task<(HttpStatusCode Status, JsonElement Json)> Get(string path, params string[] headers) =>
        Send(HttpMethod.Get, path, null, headers);

    public async Task<(HttpStatusCode Status, JsonElement Json)> Send(HttpMethod method, string path, HttpContent? content, params string[] headers)
    {
        using var request = new HttpRequestMessage(method, BaseUrl + path) { Content = content };
        foreach (var header in headers)
        {
            // Each header is "Name: value", split at the first ": " only, so the value may itself
            // contain ": ".
            var pair = header.Split(new[] { ": " }, 2, StringSplitOptions.None);
            request.Headers.TryAddWithoutValidation(pair[0], pair[1]);
        }
        using var response = await Http.SendAsync(request);
        var body = await response.Content.ReadAsStringAsync();
        // A body not starting with "{", such as an empty one, gives a default JsonElement whose
        // ValueKind is Undefined.
        return (response.StatusCode, body.StartsWith("{") ? JsonDocument.Parse(body).RootElement : default);
    }

    public Task<(HttpStatusCode Status, JsonElement Json)> Report(string json, string token = AgentToken) =>
        Send(HttpMethod.Post, "/api/v1/report", new StringContent(json, Encoding.UTF8, "application/json"), "X-NetBarTV-Agent-Token: " + token);

    public Task<(HttpStatusCode Status, JsonElement Json)> Upload(string path, string fileName, string token = AdminToken)
    {
        // The form field is "file", and fileName is sent as the upload's name whatever the path on
        // disk.
        var form = new MultipartFormDataContent { { new ByteArrayContent(File.ReadAllBytes(path)), "file", fileName } };
        return Send(HttpMethod.Post, "/api/v1/admin/videos", form, "X-NetBarTV-Admin-Token: " + token);
    }

    /// <summary>An MP4 from ffmpeg's test pattern, made once per codec and length.</summary>
    public static string Clip(string codec, int seconds) => Clips.GetOrAdd(codec + seconds, key =>
    {
        var path = Path.Combine(Path.GetTempPath(), "netbartv-" + Guid.NewGuid().ToString("N") + ".mp4");
        // The clip is 160x120 at 10 frames per second, so seconds = 3 gives 30 frames.
        var (code, text) = Run("ffmpeg", $"-v error -y -f lavfi -i testsrc=duration={seconds}:size=160x120:rate=10 -c:v {codec} -pix_fmt yuv420p \"{path}\"");
        Assert.True(code == 0, text);
        return path;
    });

    /// <summary>Runs a program (an .exe under mono) to its end and gives its exit code and output.</summary>
    public static (int Code, string Output) Run(string program, string arguments, params string[] environment)
    {
        var text = new StringBuilder();
        using var run = Start(program, arguments, text, environment);
        // This fails the test after 60 s; the untimed wait that follows lets the redirected output
        // finish, so Text holds every line.
        Assert.True(run.WaitForExit(60000), program + " did not exit");
        run.WaitForExit();
        return (run.ExitCode, Text(text));
    }

    private string Fill(string text) => text.Replace("{url}", BaseUrl).Replace("{port}", Port.ToString());

    public void Dispose()
    {
        try
        {
            // Kill throws InvalidOperationException when the process has already exited, for
            // example after a failed start.
            process.Kill();
        }
        catch (InvalidOperationException)
        {
        }
        process.WaitForExit();
        process.Dispose();
        // Runs after the process has exited, so it no longer holds the copied files.
        Directory.Delete(Folder, true);
    }

    /// <summary>The server logs its address once the listener has bound it; a taken port ends the process.</summary>
    public static void WaitUntilListening(Process server, StringBuilder output)
    {
        // Polls every 200 ms and fails on the 102nd check, after about 20 s, or as soon as the
        // process exits.
        for (var tries = 0; !Text(output).Contains("实际监听地址"); tries++)
        {
            Assert.False(server.HasExited || tries > 100, "server did not start: " + Text(output));
            Thread.Sleep(200);
        }
    }

    public static string Text(StringBuilder output)
    {
        lock (output) return output.ToString();
    }

    /// <summary>Starts a program (an .exe under mono) with its output collected in text; input opens its standard input.</summary>
    public static Process Start(string program, string arguments, StringBuilder text, string[] environment, bool input = false)
    {
        // An .exe runs as mono with its quoted path as the first argument.
        var info = new ProcessStartInfo(program.EndsWith(".exe") ? "mono" : program, program.EndsWith(".exe") ? $"\"{program}\" {arguments}" : arguments)
        {
            UseShellExecute = false,
            RedirectStandardInput = input,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        };
        foreach (var pair in environment.Select(e => e.Split(new[] { '=' }, 2)))
        {
            // A later entry with the same name overwrites an earlier one.
            info.EnvironmentVariables[pair[0]] = pair[1];
        }
        var started = Process.Start(info)!;
        DataReceivedEventHandler append = (_, e) =>
        {
            lock (text) text.AppendLine(e.Data);
        };
        started.OutputDataReceived += append;
        started.ErrorDataReceived += append;
        // Reading starts only after both handlers are attached, so no line is lost.
        started.BeginOutputReadLine();
        started.BeginErrorReadLine();
        return started;
    }

    public static int FreePort()
    {
        // Port 0 lets the system choose; the listener is stopped so the server can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    private static string FindRoot()
    {
        var folder = AppDomain.CurrentDomain.BaseDirectory;
        // Walks up from the test build folder until a folder holds the solution file.
        while (!File.Exists(Path.Combine(folder, "NetBarTV.sln")))
        {
            folder = Path.GetDirectoryName(folder.TrimEnd(Path.DirectorySeparatorChar))!;
        }
        return folder;
    }
}
