/*
 * Talks to the server's admin HTTP API over plain http and sends the admin token in a custom
 * header on every request. GetStatusAsync fetches counts with a short timeout and turns every
 * expected failure into a ServerQueryResult message. UploadVideoAsync streams a file as multipart
 * form data through ProgressContent, reports the percent sent, and lets failures propagate as
 * exceptions. Both share one HttpClient owned by the instance, which Dispose ends, and both pass
 * refusal bodies through ErrorText.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetBarTV.ConsoleUI
{
    /// <summary>
    /// Counts and server facts from the admin status JSON; property names match case-insensitively
    /// through JsonOptions.
    /// </summary>
    internal sealed class ServerStatus
    {
        public int OnlineCount { get; set; }

        public int MachineCount { get; set; }

        public int OfflineCount { get; set; }

        public int IdleCount { get; set; }

        public int InUseCount { get; set; }

        public long ReportsAccepted { get; set; }

        public long ReportsRejected { get; set; }

        public string? Version { get; set; }

        public DateTimeOffset? ServerTime { get; set; }
    }

    internal sealed class ServerQueryResult
    {
        public bool Success { get; set; }

        public ServerStatus? Status { get; set; }

        /// <summary>The server refused the admin token (HTTP 401).</summary>
        public bool Unauthorized { get; set; }

        public string Message { get; set; } = string.Empty;
    }

    /// <summary>
    /// Filled from the server's JSON on success, where the body's own field sets Success; on a
    /// refusal only Message is set.
    /// </summary>
    internal sealed class VideoUploadResult
    {
        public bool Success { get; set; }

        public string? Title { get; set; }

        public double DurationSeconds { get; set; }

        public long SizeBytes { get; set; }

        public int PlaylistCount { get; set; }

        public string? Message { get; set; }
    }

    /// <summary>服务端管理接口的客户端：状态查询与视频上传。</summary>
    internal sealed class ServerClient : IDisposable
    {
        private const string AdminTokenHeader = "X-NetBarTV-Admin-Token";

        // 窗口每 5 秒刷新一次，单次状态查询不拖过下一次刷新。
        private static readonly TimeSpan StatusTimeout = TimeSpan.FromSeconds(4);

        private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };

        private readonly HttpClient _http = new();

        /// <summary>Never throws: failures come back as a result with a message for the window.</summary>
        public async Task<ServerQueryResult> GetStatusAsync(string host, int port, string token)
        {
            try
            {
                using var timeout = new CancellationTokenSource(StatusTimeout);
                using var request = NewRequest(HttpMethod.Get, host, port, "/api/v1/admin/status", token);
                // The timeout token covers the whole exchange, because SendAsync buffers the
                // response body by default. When it fires, HttpClient throws an
                // OperationCanceledException, which is caught below as a timeout.
                using var response = await _http.SendAsync(request, timeout.Token);
                var body = await response.Content.ReadAsStringAsync();
                if (response.IsSuccessStatusCode)
                {
                    return new ServerQueryResult { Success = true, Status = JsonSerializer.Deserialize<ServerStatus>(body, JsonOptions) };
                }
                // A 401 sets Unauthorized so the caller can tell a refused token from other
                // failures.
                return new ServerQueryResult
                {
                    Unauthorized = response.StatusCode == HttpStatusCode.Unauthorized,
                    Message = ErrorText(body, response.StatusCode)
                };
            }
            catch (OperationCanceledException)
            {
                return new ServerQueryResult { Message = $"连接超时：服务端 {StatusTimeout.TotalSeconds:0} 秒内没有响应（{host}:{port}）" };
            }
            catch (Exception ex) when (ex is HttpRequestException || ex is UriFormatException || ex is JsonException)
            {
                // A refused connection, a host that cannot form a URI and a success body that
                // isn't JSON all land here; other exception types still propagate.
                return new ServerQueryResult { Message = $"无法连接服务端 {host}:{port}：{ex.GetBaseException().Message}" };
            }
        }

        /// <summary>
        /// Sends the file as the one part of a multipart form, read from disk as it goes, and
        /// reports the percent sent.
        /// </summary>
        public async Task<VideoUploadResult> UploadVideoAsync(string host, int port, string token, string path,
            IProgress<int>? progress, CancellationToken cancellationToken)
        {
            using var file = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
            using var request = NewRequest(HttpMethod.Post, host, port, "/api/v1/admin/videos", token);
            // The file is the form's only part, named file, and carries the local file name as its
            // filename.
            request.Content = new MultipartFormDataContent
            {
                { new ProgressContent(file, progress, cancellationToken), "file", Path.GetFileName(path) }
            };
            using var response = await _http.SendAsync(request, cancellationToken);
            var body = await response.Content.ReadAsStringAsync();
            // A non-success answer becomes a result carrying the server's error text; a success
            // body that is not valid JSON throws.
            return response.IsSuccessStatusCode
                ? JsonSerializer.Deserialize<VideoUploadResult>(body, JsonOptions)!
                : new VideoUploadResult { Message = ErrorText(body, response.StatusCode) };
        }

        public void Dispose() => _http.Dispose();

        private static HttpRequestMessage NewRequest(HttpMethod method, string host, int port, string path, string token)
        {
            // A host that cannot form a URI throws UriFormatException here.
            var request = new HttpRequestMessage(method, new UriBuilder(Uri.UriSchemeHttp, host, port, path).Uri);
            // Added without validation, so the token goes out exactly as given.
            request.Headers.TryAddWithoutValidation(AdminTokenHeader, token);
            return request;
        }

        /// <summary>The server's "error" text, else the HTTP status.</summary>
        private static string ErrorText(string body, HttpStatusCode status)
        {
            try
            {
                using var json = JsonDocument.Parse(body);
                if (json.RootElement.ValueKind == JsonValueKind.Object
                    && json.RootElement.TryGetProperty("error", out var error)
                    && error.ValueKind == JsonValueKind.String)
                {
                    return error.GetString()!;
                }
            }
            catch (JsonException)
            {
            }
            // An empty or non-JSON body throws JsonException. Like JSON without a string error, it
            // falls back to the status, for example HTTP 404 NotFound.
            return $"服务端返回 HTTP {(int)status} {status}";
        }

        /// <summary>
        /// Streams the file into the request in 80 KB chunks and honours the upload's cancellation
        /// token on every read and write. It does not dispose the stream, which UploadVideoAsync
        /// owns.
        /// </summary>
        private sealed class ProgressContent : HttpContent
        {
            private readonly Stream _source;
            private readonly IProgress<int>? _progress;
            private readonly CancellationToken _cancellationToken;

            public ProgressContent(Stream source, IProgress<int>? progress, CancellationToken cancellationToken)
            {
                _source = source;
                _progress = progress;
                _cancellationToken = cancellationToken;
                Headers.ContentType = new MediaTypeHeaderValue("video/mp4");
            }

            protected override async Task SerializeToStreamAsync(Stream stream, TransportContext context)
            {
                var buffer = new byte[81920];
                long sent = 0;
                int read;
                while ((read = await _source.ReadAsync(buffer, 0, buffer.Length, _cancellationToken)) > 0)
                {
                    await stream.WriteAsync(buffer, 0, read, _cancellationToken);
                    sent += read;
                    // Percent of the whole file, computed in long so large files don't overflow:
                    // 81,920 of 163,840 bytes reports 50, and the last chunk reports 100.
                    _progress?.Report((int)(sent * 100 / _source.Length));
                }
            }

            protected override bool TryComputeLength(out long length)
            {
                // A known length lets the multipart body carry a Content-Length instead of being
                // sent chunked.
                length = _source.Length;
                return true;
            }
        }
    }
}
