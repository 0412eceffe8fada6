using NetBarTV.Server.Compatibility;

namespace NetBarTV.Server.Services;

internal static partial class Mp4Inspector
{
    // The console warns with the same margin that the server will refuse a longer clip.
    private const double MaxDurationSeconds = 30.5;

    /// <summary>Read, then the upload rules in order; Error names the first one that fails.</summary>
    public static Mp4Inspection Inspect(string path)
    {
        var result = Read(path);
        result.Error =
            !result.StartsWithFtyp ? "不是有效的 MP4 文件（缺少 ftyp 文件头）" :
            !result.HasMoov ? "MP4 文件不完整：缺少 moov 索引" :
            !result.HasMdat ? "MP4 文件不完整：缺少 mdat 媒体数据" :
            result.Codec == null ? "MP4 中没有视频轨道" :
            !result.IsH264 ? "视频编码必须是 H.264，当前为 " + result.Codec.ToUpperInvariant() :
            !Win7Numbers.IsFinite(result.DurationSeconds) || result.DurationSeconds <= 0 ? "无法读取视频时长" :
            result.DurationSeconds > MaxDurationSeconds ? $"视频过长：约 {result.DurationSeconds:0.0} 秒，最长 30 秒" :
            null;
        result.IsValid = result.Error == null;
        return result;
    }
}
