/*
 * Runs ffmpeg as a child process to turn a video into an H.264 MP4 and reports success or the last
 * few error lines in a TranscodeResult. The ffmpeg path comes from FfmpegLocator. Standard error
 * is read line by line on another thread into a bounded queue, and cancelling kills the process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace NetBarTV.ConsoleUI
{
    internal sealed class TranscodeResult
    {
        public bool Success { get; set; }

        public string? Error { get; set; }

        public string? OutputPath { get; set; }
    }

    internal static class FfmpegTranscoder
    {
        // ffmpeg 的最后几行错误输出已足够说明失败原因。
        private const int ErrorLinesKept = 3;

        /// <summary>
        /// 转为 H.264 / yuv420p / faststart 的 MP4；只读取源文件。取消时结束 ffmpeg 并抛出
        /// OperationCanceledException。
        /// </summary>
        public static async Task<TranscodeResult> TranscodeAsync(string inputPath, string outputPath, CancellationToken cancellationToken)
        {
            var ffmpeg = FfmpegLocator.Find();
            if (ffmpeg == null)
            {
                return new TranscodeResult { Error = "未找到 ffmpeg" };
            }

            var errors = new Queue<string>();
            // -nostdin keeps ffmpeg from waiting on console input, and -loglevel error limits
            // stderr to errors, so the queue holds only failure text; -y overwrites an existing
            // output.
            using var process = new Process
            {
                StartInfo = new ProcessStartInfo(ffmpeg,
                    $"-hide_banner -nostdin -loglevel error -y -i \"{inputPath}\" -c:v libx264 -pix_fmt yuv420p -movflags +faststart -c:a aac \"{outputPath}\"")
                {
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardError = true
                }
            };
            process.ErrorDataReceived += (_, e) =>
            {
                if (string.IsNullOrWhiteSpace(e.Data)) return;
                lock (errors)
                {
                    errors.Enqueue(e.Data.Trim());
                    // Only the newest lines are kept: after five lines A to E the queue holds C, D
                    // and E, joined by spaces in the error.
                    if (errors.Count > ErrorLinesKept) errors.Dequeue();
                }
            };
            process.Start();
            process.BeginErrorReadLine();
            using (cancellationToken.Register(() =>
                   {
                       try
                       {
                           process.Kill();
                       }
                       catch (Exception)
                       {
                           // ffmpeg 已经退出
                       }
                   }))
            {
                // The parameterless WaitForExit also waits for the redirected error stream to end,
                // so the queue is complete before it is read below.
                await Task.Run(() => process.WaitForExit());
            }
            // A cancelled run throws here rather than returning the error of a killed process.
            cancellationToken.ThrowIfCancellationRequested();

            if (process.ExitCode == 0 && File.Exists(outputPath))
            {
                return new TranscodeResult { Success = true, OutputPath = outputPath };
            }
            lock (errors)
            {
                return new TranscodeResult
                {
                    Error = errors.Count > 0 ? string.Join(" ", errors) : "ffmpeg 退出码 " + process.ExitCode
                };
            }
        }
    }
}
