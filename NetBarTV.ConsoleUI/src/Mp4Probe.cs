/*
 * Reads a local video's codec and duration through the server's Mp4Inspector.
 */
using NetBarTV.Server.Services;

namespace NetBarTV.ConsoleUI
{
    /// <summary>所选视频的编码与时长，由服务端同一份 MP4 读取代码得出。</summary>
    internal static class Mp4Probe
    {
        public static Mp4Inspection Probe(string path) => Mp4Inspector.Read(path);
    }
}
