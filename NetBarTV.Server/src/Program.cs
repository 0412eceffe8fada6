/*
 * Hosts an HTTP service that takes status reports from agents, serves a board of machine states
 * plus static files, and accepts admin video uploads into a playlist. Main reads listen addresses,
 * the offline threshold and two tokens from configuration or environment, and registers one
 * MachineRegistry. It then adds a CORS/OPTIONS middleware, static files and the API routes. Report
 * and admin routes check their token on each request through IsTokenValid, and the two board
 * routes share BuildBoardPayload. An upload streams to a temp file and passes an MP4 check; then,
 * under a single-slot gate, it is checked against count and size limits, moved to a unique name
 * and appended to playlist.txt, with rollback if the playlist write fails.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using NetBarTV.Server.Compatibility;
using NetBarTV.Server.Models;
using NetBarTV.Server.Services;

namespace NetBarTV.Server;

internal static class Program
{
    /// <summary>
    /// Used only when neither the configuration "urls" key nor NETBARTV_URLS gives a non-blank
    /// value; it binds every IPv4 interface on port 5080.
    /// </summary>
    private const string DefaultListenUrl = "http://0.0.0.0:5080";
    /// <summary>
    /// Passed to MachineRegistry unless NetBarTV:OfflineSeconds holds a positive integer.
    /// </summary>
    private const int DefaultOfflineSeconds = 30;
    /// <summary>
    /// Both header names are also listed in the CORS allow-headers text, so browsers on allowed
    /// origins may send them.
    /// </summary>
    private const string AgentTokenHeader = "X-NetBarTV-Agent-Token";
    private const string AdminTokenHeader = "X-NetBarTV-Admin-Token";

    // 上传上限常量：单文件 ≤ 100 MB、数量 ≤ 20、总容量 ≤ 500 MB。
    private const long MaxUploadBytes = 100L * 1024 * 1024;
    /// <summary>
    /// Together with the total cap, this counts only upload_*.mp4 files in the highlights folder;
    /// the total cap is 524,288,000 bytes.
    /// </summary>
    private const int MaxUploadCount = 20;
    private const long MaxUploadTotalBytes = 500L * 1024 * 1024;

    // 上传串行化：同一时刻只允许一个上传在落盘 / 改播放列表，后来的请求等待。
    private static readonly SemaphoreSlim UploadGate = new(1, 1);

    /// <summary>
    /// Returns 2 when the listen addresses are invalid, before the host is built, and 0 once
    /// RunAsync finishes.
    /// </summary>
    private static async Task<int> Main(string[] args)
    {
        // Runs before any output so the Chinese log and error text prints correctly; a failure is
        // ignored.
        TrySetUtf8Output();

        var builder = WebApplication.CreateBuilder(args);

        // 提高请求体上限到比单文件上限稍大的值，再由文件大小精确限制。
        builder.WebHost.ConfigureKestrel(options =>
        {
            // 104,857,600 + 2,097,152 = 106,954,752 bytes host-wide; the upload handler narrows
            // its own request to 1 MB over the file cap.
            options.Limits.MaxRequestBodySize = MaxUploadBytes + (2L * 1024 * 1024);
        });

        // Replaces the default providers with one single-line console logger that prefixes each
        // line with a time stamp.
        builder.Logging.ClearProviders();
        builder.Logging.AddSimpleConsole(options =>
        {
            options.SingleLine = true;
            options.TimestampFormat = "HH:mm:ss ";
        });
        builder.Logging.SetMinimumLevel(LogLevel.Information);

        // Precedence is the "urls" key (appsettings, ASPNETCORE_URLS or --urls), then
        // NETBARTV_URLS, then the default.
        var listenUrls = builder.Configuration["urls"];
        if (string.IsNullOrWhiteSpace(listenUrls))
        {
            listenUrls = Environment.GetEnvironmentVariable("NETBARTV_URLS");
        }
        if (string.IsNullOrWhiteSpace(listenUrls))
        {
            listenUrls = DefaultListenUrl;
        }

        // On failure the reason and an example go to stderr, and the process exits without
        // starting the host.
        if (!TryParseListenUrls(listenUrls, out var parsedUrls, out var urlError))
        {
            Console.Error.WriteLine("启动失败：监听地址无效。");
            Console.Error.WriteLine("  原因：" + urlError);
            Console.Error.WriteLine("  示例：NetBarTV.Server.exe --urls http://0.0.0.0:5096");
            Console.Error.WriteLine("  要求：必须显式写端口（1-65535），主机只接受 IP、localhost、* 或 +。");
            return 2;
        }
        // The host gets the validated strings with trailing slashes removed, still holding * or +
        // where they were written.
        builder.WebHost.UseUrls(parsedUrls);

        var offlineSeconds = ReadPositiveInt(builder.Configuration["NetBarTV:OfflineSeconds"], DefaultOfflineSeconds);
        // A null token disables the report routes (for the agent token) or the admin routes (for
        // the admin token); each handler checks this on every request.
        var agentToken = ReadToken(builder.Configuration, "NetBarTV:AgentToken", "NETBARTV_AGENT_TOKEN");
        var adminToken = ReadToken(builder.Configuration, "NetBarTV:AdminToken", "NETBARTV_ADMIN_TOKEN");
        builder.Services.AddSingleton(new MachineRegistry(TimeSpan.FromSeconds(offlineSeconds)));
        builder.Services.ConfigureHttpJsonOptions(options =>
        {
            options.SerializerOptions.PropertyNamingPolicy = JsonNamingPolicy.CamelCase;
            options.SerializerOptions.Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping;
        });

        var app = builder.Build();

        // 额外允许的来源写在 appsettings 的 NetBarTV:AllowedOrigins（逗号或分号分隔）。
        var extraOrigins = (builder.Configuration["NetBarTV:AllowedOrigins"] ?? string.Empty)
            .Split(new[] { ',', ';' }, StringSplitOptions.RemoveEmptyEntries)
            .Select(o => o.Trim().TrimEnd('/'))
            .Where(o => o.Length > 0)
            .ToArray();

        app.Use(async (context, next) =>
        {
            // CORS：只放行回环来源与配置里额外允许的来源，并回显该来源。
            var origin = (context.Request.Headers["Origin"] ?? string.Empty).Trim().TrimEnd('/');
            if (origin.Length > 0 && IsAllowedOrigin(origin, extraOrigins))
            {
                context.Response.Headers["Access-Control-Allow-Origin"] = origin;
                context.Response.Headers["Vary"] = "Origin";
                context.Response.Headers["Access-Control-Allow-Headers"] = "Content-Type, X-NetBarTV-Agent-Token, X-NetBarTV-Admin-Token";
                context.Response.Headers["Access-Control-Allow-Methods"] = "GET,POST,OPTIONS";
            }

            // Every OPTIONS request, on any path and whether or not the origin was allowed, ends
            // here with 204 and never reaches static files or the API.
            if (HttpMethods.IsOptions(context.Request.Method))
            {
                context.Response.StatusCode = 204;
                return;
            }

            await next();
        });

        // Must precede UseStaticFiles so a folder request such as "/" is rewritten to its default
        // document before the file is served.
        app.UseDefaultFiles();
        app.UseStaticFiles();

        MapApi(app, agentToken, adminToken);

        var registry = app.Services.GetRequiredService<MachineRegistry>();
        var boundUrls = string.Join(", ", parsedUrls);
        app.Logger.LogInformation(
            "NetBarTV 服务端正在启动，监听 {Urls}，离线判定阈值 {Seconds} 秒。",
            boundUrls,
            registry.OfflineAfter.TotalSeconds);
        // app.Urls holds the bound addresses only after startup, so they are logged from this
        // callback.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            app.Logger.LogInformation("实际监听地址：{Urls}", string.Join(", ", app.Urls));
        });
        // Tells the operator at startup which of the two token-protected route groups is switched
        // off.
        app.Logger.LogInformation(
            "Agent 鉴权：{State}；管理员鉴权：{AdminState}",
            string.IsNullOrEmpty(agentToken) ? "未配置（上报接口将拒绝所有请求）" : "已启用",
            string.IsNullOrEmpty(adminToken) ? "未配置（管理接口不可用）" : "已启用");

        await app.RunAsync();
        return 0;
    }

    private static bool IsAllowedOrigin(string origin, string[] extraOrigins)
    {
        foreach (var allowed in extraOrigins)
        {
            if (string.Equals(origin, allowed, StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }
        if (!Uri.TryCreate(origin, UriKind.Absolute, out var uri))
        {
            return false;
        }
        if (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps)
        {
            return false;
        }
        var host = uri.Host;
        return host == "127.0.0.1"
               || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase)
               || host == "::1"
               || host == "[::1]";
    }

    /// <summary>
    /// The tokens are captured by the handlers below, and each handler checks for a missing token
    /// before validating the header.
    /// </summary>
    private static void MapApi(WebApplication app, string agentToken, string adminToken)
    {
        // No token is needed; the counts come from a fresh snapshot and the registry's running
        // counters.
        app.MapGet("/api/v1/health", (MachineRegistry registry) => Results.Ok(new
        {
            status = "ok",
            serverTime = DateTimeOffset.UtcNow,
            machineCount = registry.Snapshot().Count,
            offlineAfterSeconds = registry.OfflineAfter.TotalSeconds,
            reportsAccepted = registry.ReportsAccepted,
            reportsRejected = registry.ReportsRejected
        }));

        // Checks run in this order: token configured, header matches, body parses, body is
        // non-null, registry accepts. The first failure decides the response.
        app.MapPost("/api/v1/report", async (HttpContext context, MachineRegistry registry) =>
        {
            if (string.IsNullOrEmpty(agentToken))
            {
                return Results.Json(
                    new { error = "服务端未配置 Agent Token，上报接口已禁用" },
                    401);
            }
            if (!IsTokenValid(context, AgentTokenHeader, agentToken))
            {
                return Results.Json(
                    new { error = "未授权：Agent Token 缺失或错误" },
                    401);
            }

            AgentReport? report;
            try
            {
                // A literal JSON null body parses without error and yields a null report, which is
                // handled below.
                report = await context.Request.ReadFromJsonAsync<AgentReport>(context.RequestAborted);
            }
            catch (JsonException ex)
            {
                return Results.BadRequest(new { error = "JSON 解析失败", detail = ex.Message });
            }
            catch (BadHttpRequestException ex)
            {
                return Results.BadRequest(new { error = "请求体读取失败", detail = ex.Message });
            }

            if (report is null)
            {
                return Results.BadRequest(new { error = "请求体为空或不是合法的 JSON 对象" });
            }

            // The registry returns null when the report lacks a machineId, and that case becomes a
            // 400.
            var snapshot = registry.Apply(report);
            if (snapshot is null)
            {
                return Results.BadRequest(new { error = "缺少 machineId（机器编号）" });
            }

            return Results.Ok(new
            {
                accepted = true,
                serverTime = DateTimeOffset.UtcNow,
                machineId = snapshot.MachineId,
                offlineAfterSeconds = registry.OfflineAfter.TotalSeconds
            });
        });

        app.MapGet("/api/v1/machines", (MachineRegistry registry) =>
        {
            // 与 /api/v1/summary 使用同一份载荷。
            return Results.Ok(BuildBoardPayload(registry));
        });

        // Scans the whole snapshot and matches ignoring case, so /api/v1/machines/pc-01 finds
        // "PC-01".
        app.MapGet("/api/v1/machines/{machineId}", (string machineId, MachineRegistry registry) =>
        {
            var snapshot = registry.Snapshot()
                .FirstOrDefault(s => string.Equals(s.MachineId, machineId, StringComparison.OrdinalIgnoreCase));
            return snapshot is null
                ? Results.NotFound(new { error = "未找到该机器", machineId })
                : Results.Ok(snapshot);
        });

        // 只读大厅摘要：与 /api/v1/machines 是同一份载荷。
        app.MapGet("/api/v1/summary", (MachineRegistry registry) =>
        {
            return Results.Ok(BuildBoardPayload(registry));
        });

        // 管理自检接口：需要管理员 Token，返回运行状态与计数，不返回 Token 明文。
        app.MapGet("/api/v1/admin/status", (HttpContext context, MachineRegistry registry) =>
        {
            // Returns the same counts as BuildBoardPayload, but without the machine list or game
            // statistics.
            if (string.IsNullOrEmpty(adminToken))
            {
                return Results.Json(
                    new { error = "服务端未配置管理员 Token，管理接口已禁用" },
                    401);
            }
            if (!IsTokenValid(context, AdminTokenHeader, adminToken))
            {
                return Results.Json(
                    new { error = "未授权：管理员 Token 缺失或错误" },
                    401);
            }

            // All counts come from one snapshot, so onlineCount + offlineCount equals machineCount
            // and idleCount + inUseCount equals onlineCount.
            var machines = registry.Snapshot();
            var onlineCount = 0;
            var idleCount = 0;
            var inUseCount = 0;
            foreach (var machine in machines)
            {
                if (!machine.AgentOnline)
                {
                    continue;
                }
                onlineCount++;
                if (string.Equals(machine.SessionState, "InUse", StringComparison.OrdinalIgnoreCase))
                {
                    inUseCount++;
                }
                else
                {
                    idleCount++;
                }
            }

            return Results.Ok(new
            {
                status = "ok",
                serverTime = DateTimeOffset.UtcNow,
                product = "NetBarTV",
                version = "1.0.1-rc.2",
                offlineAfterSeconds = registry.OfflineAfter.TotalSeconds,
                machineCount = machines.Count,
                onlineCount,
                offlineCount = machines.Count - onlineCount,
                idleCount,
                inUseCount,
                reportsAccepted = registry.ReportsAccepted,
                reportsRejected = registry.ReportsRejected
            });
        });

        // 视频上传：接收 multipart/form-data，将视频写入服务端 assets 并加入播放列表。
        app.MapPost("/api/v1/admin/videos", async (HttpContext context) =>
        {
            // Both token checks happen before any of the request body is read.
            if (string.IsNullOrEmpty(adminToken))
            {
                return Results.Json(
                    new { error = "服务端未配置管理员 Token，上传接口已禁用" },
                    401);
            }
            if (!IsTokenValid(context, AdminTokenHeader, adminToken))
            {
                return Results.Json(
                    new { error = "未授权：管理员 Token 缺失或错误" },
                    401);
            }

            return await HandleVideoUploadAsync(context);
        });
    }

    /// <summary>
    /// 处理视频上传。
    ///
    ///  - 文件大小按 Content-Length 预检，超过上限直接 413；
    ///  - 先流式写入隔离的临时文件并校验 MP4；
    ///  - 数量与总容量上限在落盘前校验；
    ///  - 落盘后更新 playlist.txt，更新失败时回滚；
    ///  - 返回 JSON 结构（fileName / durationSeconds / sizeBytes ...），失败返回非 2xx。
    /// </summary>
    private static async Task<IResult> HandleVideoUploadAsync(HttpContext context)
    {
        // The temp folder is a subfolder with .upload file names, so the top-level upload_*.mp4
        // search below does not count unfinished uploads.
        var highlights = GetHighlightsDirectory();
        var tempDirectory = Path.Combine(highlights, ".upload_tmp");
        // These three paths record what cleanup has to remove; tempPath is set back to null after
        // the move so the finally block does not delete the moved file.
        string? tempPath = null;
        string? finalPath = null;
        string? finalPoster = null;

        try
        {
            // 1) 预检：Content-Length 超限直接拒绝，不进入任何 IO。
            if (context.Request.ContentLength is { } declared && declared > MaxUploadBytes + 1L * 1024 * 1024)
            {
                // The threshold is 105,906,176 bytes. Without a Content-Length, for example on a
                // chunked body, this check is skipped and the body limit and file.Length apply.
                return Results.Json(
                    new { error = $"文件过大：单个视频不能超过 {MaxUploadBytes / (1024 * 1024)} MB" },
                    413);
            }

            // 把请求体限制收紧到单文件上限附近（保留少量给表单边界与文件名的余量）。
            var limitFeature = context.Features.Get<IHttpMaxRequestBodySizeFeature>();
            // The feature is read-only once the body has started being read, in which case the
            // host-wide limit stays in force.
            if (limitFeature is { IsReadOnly: false })
            {
                // Reading past this limit throws BadHttpRequestException, which is answered below
                // as an interrupted upload.
                limitFeature.MaxRequestBodySize = MaxUploadBytes + (1L * 1024 * 1024);
            }

            if (!context.Request.HasFormContentType)
            {
                return Results.BadRequest(new { error = "请求必须是 multipart/form-data" });
            }

            // A malformed multipart body surfaces as InvalidDataException, and a cancelled read as
            // OperationCanceledException; both are caught at the end.
            var form = await context.Request.ReadFormAsync(context.RequestAborted);
            // Exactly one file part is required; plain form fields are ignored.
            if (form.Files.Count != 1)
            {
                return Results.BadRequest(new { error = "必须且只能上传一个视频文件" });
            }
            var file = form.Files[0];
            if (file.Length <= 0)
            {
                return Results.BadRequest(new { error = "上传的文件为空" });
            }
            // A file of exactly 104,857,600 bytes passes; one byte more is rejected with 413.
            if (file.Length > MaxUploadBytes)
            {
                return Results.Json(
                    new { error = $"文件过大：单个视频不能超过 {MaxUploadBytes / (1024 * 1024)} MB" },
                    413);
            }

            // 2) 文件名校验。
            var originalName = Path.GetFileName(file.FileName);
            // GetFileName drops any client-supplied folders. The client's name is used only for
            // the extension check and the display title, never for the path on disk.
            if (string.IsNullOrWhiteSpace(originalName))
            {
                originalName = "video.mp4";
            }
            // Only the extension is checked here; the content is checked by Mp4Inspector after the
            // bytes are on disk.
            if (!originalName.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase))
            {
                return Results.BadRequest(new { error = "只允许上传 .mp4 文件" });
            }

            // 3) 先流式写入隔离目录的临时文件并校验 MP4。这里不持锁：最终落盘时才串行。
            Directory.CreateDirectory(tempDirectory);
            // A GUID name with CreateNew means two concurrent uploads never share a temp file.
            tempPath = Path.Combine(tempDirectory, Guid.NewGuid().ToString("N") + ".upload");
            using (var target = new FileStream(tempPath, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, useAsync: true))
            {
                // If the client aborts, the copy throws OperationCanceledException and the finally
                // block deletes the partial file.
                await file.CopyToAsync(target, context.RequestAborted);
            }

            // On an invalid result the 400 carries the inspector's message, and the finally block
            // removes the temp file.
            var inspection = Mp4Inspector.Inspect(tempPath);
            if (!inspection.IsValid)
            {
                return Results.BadRequest(new { error = inspection.Error });
            }

            // The wait starts only after the slow transfer and inspection, so only the short
            // limit, move and playlist steps are serialised. A cancelled wait throws before the
            // try block, so no Release is owed.
            await UploadGate.WaitAsync(context.RequestAborted);
            try
            {
                // 4) 数量与总容量上限。只计算 upload_* 视频，不把默认播放列表或其它资源算进去。
                Directory.CreateDirectory(highlights);
                var uploadedVideos = Directory.GetFiles(highlights, "upload_*.mp4", SearchOption.TopDirectoryOnly);
                // With 19 uploads present a new one is accepted; with 20 it is rejected.
                if (uploadedVideos.Length >= MaxUploadCount)
                {
                    return Results.BadRequest(new { error = $"上传数量已达上限（{MaxUploadCount} 个），请先清理旧视频" });
                }
                // A file that throws IOException while its size is read, for example one removed
                // meanwhile, adds nothing to the total.
                long existingTotal = 0;
                foreach (var uploadedVideo in uploadedVideos)
                {
                    try
                    {
                        existingTotal += new FileInfo(uploadedVideo).Length;
                    }
                    catch (IOException)
                    {
                    }
                }
                // For example, 450 MB present plus a 60 MB file is 510 MB and is rejected, while a
                // total of exactly 500 MB is allowed.
                if (existingTotal + file.Length > MaxUploadTotalBytes)
                {
                    return Results.BadRequest(new { error = "上传视频总容量已达上限（500 MB），请先清理旧视频" });
                }

                // 5) 落盘名独立唯一，保证旧文件和播放列表不被覆盖。
                var baseName = "upload_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + "_" + Guid.NewGuid().ToString("N").Substring(0, 8);
                // The name follows upload_<local time>_<8 hex characters>, matching the count
                // pattern above; the poster shares that base name.
                finalPath = Path.Combine(highlights, baseName + ".mp4");
                finalPoster = Path.Combine(highlights, baseName + "_poster.jpg");
                // If Move throws IOException, tempPath is still set, so the catch skips final-file
                // cleanup and the finally block deletes the temp file.
                File.Move(tempPath, finalPath);
                // From here on an IOException deletes the moved video and its poster instead of a
                // temp file.
                tempPath = null;

                var defaultPoster = Path.Combine(highlights, "upload_default_poster.jpg");
                // The poster is optional; without the default image, no poster file is created.
                // The copy does not overwrite.
                if (File.Exists(defaultPoster))
                {
                    File.Copy(defaultPoster, finalPoster, false);
                }

                // 6) 永不原地改写：旧 playlist 保留为 .bak。
                var playlistPath = Path.Combine(highlights, "playlist.txt");
                // The old bytes are kept in memory both for rollback and as the exact input to
                // AppendToPlaylist.
                var oldPlaylist = File.Exists(playlistPath) ? File.ReadAllBytes(playlistPath) : null;
                if (oldPlaylist != null)
                {
                    // The .bak file is overwritten on every upload, so it holds the list as it was
                    // before the latest upload.
                    File.WriteAllBytes(playlistPath + ".bak", oldPlaylist);
                }

                try
                {
                    // Passing the same bytes that were backed up means the new list is built from
                    // exactly what the rollback would restore.
                    AppendToPlaylist(playlistPath, highlights, baseName + ".mp4", oldPlaylist);
                }
                catch (Exception playlistEx)
                {
                    // 播放列表更新失败时回滚刚落下的文件，老播放列表保持原样。
                    if (oldPlaylist != null)
                    {
                        // A failed restore is ignored so the 500 response is still returned.
                        try { File.WriteAllBytes(playlistPath, oldPlaylist); } catch (Exception) { }
                    }
                    else
                    {
                        // With no list before this upload, the new list is removed, returning the
                        // folder to having none.
                        TryDelete(playlistPath);
                    }
                    TryDelete(finalPath);
                    TryDelete(finalPoster);
                    return Results.Json(
                        new { error = "播放列表更新失败，已回滚：" + playlistEx.Message },
                        500);
                }

                // The title appears only in the response, capped at 80 characters, and falls back
                // to a fixed label.
                var displayTitle = Path.GetFileNameWithoutExtension(originalName);
                if (string.IsNullOrWhiteSpace(displayTitle))
                {
                    displayTitle = "上传视频";
                }
                if (displayTitle.Length > 80)
                {
                    displayTitle = displayTitle.Substring(0, 80);
                }

                // playlistCount re-reads the file just written, so it reflects the list after this
                // upload.
                return Results.Ok(new
                {
                    success = true,
                    title = displayTitle,
                    fileName = Path.GetFileName(finalPath),
                    durationSeconds = Math.Round(inspection.DurationSeconds, 2),
                    sizeBytes = file.Length,
                    playlistCount = CountPlaylistEntries(playlistPath),
                    message = "视频已加入播放列表"
                });
            }
            finally
            {
                // Sits in a finally block, so every return after the wait, including the rollback
                // path, frees the gate.
                UploadGate.Release();
            }
        }
        catch (BadHttpRequestException)
        {
            // This covers a body over the request limit or a client that disconnects mid-read.
            return Results.BadRequest(new { error = "上传中断或请求体不完整，旧播放列表未改动" });
        }
        catch (InvalidDataException)
        {
            return Results.BadRequest(new { error = "上传内容不是合法的 multipart 表单" });
        }
        catch (OperationCanceledException)
        {
            // This also catches cancellation while waiting at the gate.
            return Results.BadRequest(new { error = "上传已取消，旧播放列表未改动" });
        }
        catch (IOException ioEx)
        {
            // A null tempPath means the move is done, so the moved video and its poster are removed;
            // before the temp file is named, finalPath is still null and nothing is deleted.
            if (tempPath == null)
            {
                TryDelete(finalPath);
                TryDelete(finalPoster);
            }
            // Exception types other than these five propagate out of the handler.
            return Results.Json(new { error = "文件写入失败：" + ioEx.Message }, 500);
        }
        finally
        {
            // On every exit where the temp file was not moved, it is removed here.
            TryDelete(tempPath);
        }
    }

    /// <summary>
    /// Every upload, temp, poster and playlist path is derived from this folder under wwwroot
    /// beneath the application base directory.
    /// </summary>
    private static string GetHighlightsDirectory() =>
        Path.Combine(AppContext.BaseDirectory, "wwwroot", "assets", "highlights");

    /// <summary>
    /// 向播放列表追加一条文件名（幂等：已存在则不重复写）。
    /// 没有旧播放列表时，先放入实际存在的默认 30s 视频，再追加新文件；
    /// 内容写入临时文件后替换 playlist.txt（Replace/Move）。
    /// </summary>
    private static void AppendToPlaylist(string playlistPath, string highlights, string fileName, byte[]? backup)
    {
        var names = new List<string>();
        if (backup != null)
        {
            // A leading BOM is stripped so the first name stays clean. Lines are trimmed and blank
            // lines dropped, while repeated old entries are kept as they are.
            var oldText = System.Text.Encoding.UTF8.GetString(backup).TrimStart('\uFEFF');
            foreach (var raw in oldText.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                var t = raw.Trim();
                if (t.Length > 0)
                {
                    names.Add(t);
                }
            }
        }
        else
        {
            // 只保留实际存在的默认视频，避免留下指向不存在文件的条目。
            var legacyDefaults = new[] { "lol_30s.mp4", "naraka_30s.mp4", "pubg_30s.mp4" };
            // Used only when no playlist existed; a default is listed only if its file is present
            // in the folder.
            foreach (var legacy in legacyDefaults)
            {
                if (File.Exists(Path.Combine(highlights, legacy)))
                {
                    names.Add(legacy);
                }
            }
        }

        // The comparison ignores case, so "UPLOAD_A.MP4" counts as already present for
        // "upload_a.mp4".
        var already = false;
        foreach (var n in names)
        {
            if (string.Equals(n, fileName, StringComparison.OrdinalIgnoreCase))
            {
                already = true;
                break;
            }
        }
        if (!already)
        {
            names.Add(fileName);
        }

        // Names [a.mp4, b.mp4] become "a.mp4\r\nb.mp4\r\n", written as UTF-8 without a BOM.
        var content = string.Join("\r\n", names) + "\r\n";
        var tempPath = playlistPath + ".tmp";
        // The full list is written to a side file first, so playlist.txt is swapped in whole
        // rather than rewritten in place.
        File.WriteAllText(tempPath, content, new System.Text.UTF8Encoding(false));
        if (File.Exists(playlistPath))
        {
            // No backup name is given because the caller has already written playlist.txt.bak.
            File.Replace(tempPath, playlistPath, null);
        }
        else
        {
            File.Move(tempPath, playlistPath);
        }
    }

    /// <summary>
    /// 有效视频条数（去空行；不要求文件存在，按列表文本统计）。
    /// </summary>
    private static int CountPlaylistEntries(string playlistPath)
    {
        // Any failure counts as 0 so the success response is not turned into an error.
        try
        {
            if (!File.Exists(playlistPath))
            {
                return 0;
            }
            // Uses the same BOM and line rules as AppendToPlaylist, so the count matches the lines
            // written.
            var text = File.ReadAllText(playlistPath, System.Text.Encoding.UTF8).TrimStart('\uFEFF');
            var count = 0;
            foreach (var raw in text.Split(new[] { "\r\n", "\n", "\r" }, StringSplitOptions.None))
            {
                if (raw.Trim().Length > 0)
                {
                    count++;
                }
            }
            return count;
        }
        catch (Exception)
        {
            return 0;
        }
    }

    /// <summary>尽量删除临时文件；任何异常都吞掉，不影响上传流程本身。</summary>
    private static void TryDelete(string? path)
    {
        // A path nulled after the move, or never set, makes this a no-op.
        if (string.IsNullOrEmpty(path))
        {
            return;
        }
        try
        {
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 由机器快照构造大厅数据。
    /// 除原 Snapshot 外，挂上服务端可计算出的派生计数与游戏统计：
    ///   totalCount = 全部机器；onlineCount = AgentOnline；
    ///   idleCount = 在线且 SessionState 不是 InUse；inUseCount = 在线且 SessionState == InUse。
    ///   gameStats = 在线 InUse 机器按 GameName 聚合；缺省/空白 GameName 不计入。
    /// </summary>
    private static object BuildBoardPayload(MachineRegistry registry)
    {
        // The counts, gameStats and machine list all come from one snapshot so they agree with
        // each other.
        var machines = registry.Snapshot();
        int onlineCount = 0;
        int idleCount = 0;
        int inUseCount = 0;
        foreach (var machine in machines)
        {
            if (!machine.AgentOnline)
            {
                continue;
            }
            onlineCount++;
            // Any other SessionState, null included, counts an online machine as idle.
            if (string.Equals(machine.SessionState, "InUse", StringComparison.OrdinalIgnoreCase))
            {
                inUseCount++;
            }
            else
            {
                idleCount++;
            }
        }

        var gameStats = BuildGameStats(machines);
        return new
        {
            serverTime = DateTimeOffset.UtcNow,
            offlineAfterSeconds = registry.OfflineAfter.TotalSeconds,
            totalCount = machines.Count,
            onlineCount,
            offlineCount = machines.Count - onlineCount,
            idleCount,
            inUseCount,
            reportsAccepted = registry.ReportsAccepted,
            reportsRejected = registry.ReportsRejected,
            gameStats,
            machines
        };
    }

    /// <summary>
    /// Counts only online, in-use machines with a non-blank game name. Names are trimmed but
    /// compared with case, so "Dota" and "dota" stay separate. For example, in-use names "A", "A"
    /// and " B" give [A:2, B:1].
    /// </summary>
    private static List<GameStatItem> BuildGameStats(IReadOnlyList<MachineSnapshot> machines)
    {
        var dict = new Dictionary<string, int>(StringComparer.Ordinal);
        foreach (var machine in machines)
        {
            if (!machine.AgentOnline)
            {
                continue;
            }
            if (!string.Equals(machine.SessionState, "InUse", StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var name = machine.GameName;
            if (string.IsNullOrWhiteSpace(name))
            {
                continue;
            }
            // trim 后对比：" WeGame" 和 "WeGame" 视为同款。
            var key = name.Trim();
            if (key.Length == 0)
            {
                continue;
            }
            // A missing key leaves prev at 0, so a first sighting stores 1.
            dict.TryGetValue(key, out var prev);
            dict[key] = prev + 1;
        }

        var list = new List<GameStatItem>(dict.Count);
        foreach (var pair in dict)
        {
            list.Add(new GameStatItem
            {
                GameName = pair.Key,
                PlayerCount = pair.Value
            });
        }

        // 人数降序；人数相同时按游戏名升序。
        list.Sort((a, b) =>
        {
            // Sorts by count descending, then by ordinal name: {B:2, A:2, C:5} sorts as C, A, B.
            var diff = b.PlayerCount.CompareTo(a.PlayerCount);
            if (diff != 0)
            {
                return diff;
            }
            return string.CompareOrdinal(a.GameName, b.GameName);
        });
        return list;
    }

    /// <summary>解析并校验监听地址列表；明确拒绝非法 IP / 缺端口。</summary>
    private static bool TryParseListenUrls(string raw, out string[] urls, out string error)
    {
        // Both outputs are set first, so a false return leaves an empty array and a message.
        urls = Array.Empty<string>();
        error = string.Empty;

        // Only ';' separates addresses, and empty segments are dropped; if none remain, parsing
        // fails.
        var parts = raw.Split(new[] { ';' }, StringSplitOptions.RemoveEmptyEntries);
        if (parts.Length == 0)
        {
            error = "监听地址为空。";
            return false;
        }

        var normalized = new List<string>(parts.Length);
        foreach (var part in parts)
        {
            // value keeps the original text, including * or +, and is what the host receives after
            // the trailing '/' is trimmed.
            var value = part.Trim();
            // Uri cannot parse the wildcard hosts * and +, so they are checked as 0.0.0.0, which is
            // also how the host binds them.
            if (!Uri.TryCreate(value.Replace("://*:", "://0.0.0.0:").Replace("://+:", "://0.0.0.0:"), UriKind.Absolute, out var uri))
            {
                error = "无法解析的地址：" + value;
                return false;
            }
            if (!string.Equals(uri.Scheme, Uri.UriSchemeHttp, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
            {
                error = "只支持 http/https：" + value;
                return false;
            }
            // IsDefaultPort is also true for an explicit :80 or :443, so the written text decides.
            if ((uri.IsDefaultPort && !value.TrimEnd('/').EndsWith(":" + uri.Port)) || uri.Port < 1 || uri.Port > 65535)
            {
                error = "端口必须显式指定且在 1-65535 之间：" + value;
                return false;
            }
            if (!IsValidListenHost(uri.Host))
            {
                error = "IP 地址无效：" + uri.Host + "。只接受 IPv4/IPv6、localhost、* 或 +。";
                return false;
            }
            if (uri.AbsolutePath.Length > 1)
            {
                error = "监听地址不能包含路径：" + value;
                return false;
            }

            normalized.Add(value.TrimEnd('/'));
        }

        urls = normalized.ToArray();
        return true;
    }

    /// <summary>主机可以是 *、+、localhost、IPv4、IPv6；字符串不是合法 IP 时返回 false。</summary>
    private static bool IsValidListenHost(string host)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return false;
        }
        if (host == "*" || host == "+" || string.Equals(host, "localhost", StringComparison.OrdinalIgnoreCase))
        {
            return true;
        }
        // Brackets are trimmed so "[::1]" parses as IPv6; any host name other than localhost, such
        // as "myhost", fails.
        return IPAddress.TryParse(host.Trim('[', ']'), out _);
    }

    private static int ReadPositiveInt(string? value, int fallback)
    {
        // Null, "abc", "0" and "-5" all give the fallback.
        return int.TryParse(value, out var parsed) && parsed > 0 ? parsed : fallback;
    }

    /// <summary>环境变量优先于配置文件，避免把秘钥提交进仓库。</summary>
    private static string? ReadToken(IConfiguration configuration, string configKey, string envName)
    {
        // The environment variable wins. Both sources are trimmed, and a whitespace-only value
        // counts as absent and yields null.
        var fromEnv = Environment.GetEnvironmentVariable(envName);
        if (!string.IsNullOrWhiteSpace(fromEnv))
        {
            return fromEnv.Trim();
        }
        var fromConfig = configuration[configKey];
        return string.IsNullOrWhiteSpace(fromConfig) ? null : fromConfig.Trim();
    }

    private static bool IsTokenValid(
        HttpContext context,
        string headerName,
        string expectedToken)
    {
        string? provided = context.Request.Headers[headerName];
        // A missing or empty header fails before any comparison.
        if (string.IsNullOrEmpty(provided))
        {
            return false;
        }

        // 恒定时间比较，避免通过响应耗时侧信道逐字符探测 token。
        var providedBytes = System.Text.Encoding.UTF8.GetBytes(provided);
        var expectedBytes = System.Text.Encoding.UTF8.GetBytes(expectedToken);
        if (providedBytes.Length != expectedBytes.Length)
        {
            return false;
        }
        // After the length check, FixedTimeEquals compares every byte of two equal-length arrays.
        return CryptographicOperations.FixedTimeEquals(providedBytes, expectedBytes);
    }

    /// <summary>
    /// Setting the encoding can throw when no console is attached; the process continues with the
    /// default.
    /// </summary>
    private static void TrySetUtf8Output()
    {
        try
        {
            Console.OutputEncoding = System.Text.Encoding.UTF8;
        }
        catch (Exception)
        {
        }
    }
}

/// <summary>
/// Each gameStats element serialises with explicit gameName and playerCount keys.
/// </summary>
internal sealed class GameStatItem
{
    [JsonPropertyName("gameName")] public string GameName { get; set; } = string.Empty;
    [JsonPropertyName("playerCount")] public int PlayerCount { get; set; }
}
