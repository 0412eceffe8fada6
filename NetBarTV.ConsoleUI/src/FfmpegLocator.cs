/*
 * Finds an ffmpeg executable, using the .exe name on Windows. It tries the program's folder before
 * each PATH entry. Entries are trimmed of spaces and quotes, and empty ones are dropped so a bare
 * name never resolves against the current directory.
 */
using System;
using System.IO;
using System.Linq;

namespace NetBarTV.ConsoleUI
{
    internal static class FfmpegLocator
    {
        /// <summary>ffmpeg beside the program first, then on PATH; null when neither has it.</summary>
        public static string? Find()
        {
            var name = Environment.OSVersion.Platform == PlatformID.Win32NT ? "ffmpeg.exe" : "ffmpeg";
            var folders = new[] { AppDomain.CurrentDomain.BaseDirectory }
                .Concat((Environment.GetEnvironmentVariable("PATH") ?? string.Empty).Split(Path.PathSeparator))
                .Select(folder => folder.Trim().Trim('"'))
                .Where(folder => folder.Length > 0);
            return folders.Select(folder => Path.GetFullPath(Path.Combine(folder, name))).FirstOrDefault(File.Exists);
        }
    }
}
