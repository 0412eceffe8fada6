using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace NetBarTV.Server.Services;

/// <summary>What the boxes of an MP4 file say; Inspect also sets IsValid and Error.</summary>
internal sealed class Mp4Inspection
{
    public bool IsValid { get; set; }

    public string? Error { get; set; }

    /// <summary>mvhd duration over its timescale: 0 without mvhd, not finite with a zero timescale.</summary>
    public double DurationSeconds { get; set; }

    /// <summary>Short name of the first video track's codec, such as h264; null without one.</summary>
    public string? Codec { get; set; }

    public bool IsH264 { get; set; }

    public bool StartsWithFtyp { get; set; }

    public bool HasMoov { get; set; }

    public bool HasMdat { get; set; }
}

/// <summary>
/// Reads an MP4 file's boxes. The console compiles this file to show what Read finds; the upload
/// rules are in Mp4Inspector.Rules.cs.
/// </summary>
internal static partial class Mp4Inspector
{
    // moov holds only the sample tables, so a larger one is not read into memory.
    private const long MaxMoovBytes = 64L * 1024 * 1024;

    /// <summary>Walks the top-level boxes; a box that runs past the file ends the walk.</summary>
    public static Mp4Inspection Read(string path)
    {
        var result = new Mp4Inspection();
        using var stream = File.OpenRead(path);
        var header = new byte[16];
        long position = 0;
        while (stream.Length - position >= 8)
        {
            var remaining = stream.Length - position;
            stream.Position = position;
            ReadExactly(stream, header, (int)Math.Min(header.Length, remaining));
            if (!TryHeader(header, 0, remaining, out var type, out var headerSize, out var size))
            {
                break;
            }
            if (position == 0)
            {
                result.StartsWithFtyp = type == "ftyp";
                if (!result.StartsWithFtyp)
                {
                    break;
                }
            }
            if (type == "mdat")
            {
                result.HasMdat = true;
            }
            else if (type == "moov" && !result.HasMoov && size - headerSize <= MaxMoovBytes)
            {
                var moov = new byte[size - headerSize];
                stream.Position = position + headerSize;
                ReadExactly(stream, moov, moov.Length);
                result.HasMoov = true;
                ReadMoov(moov, result);
            }
            position += size;
        }
        return result;
    }

    private static void ReadMoov(byte[] moov, Mp4Inspection result)
    {
        foreach (var (type, start, end) in Children(moov, 0, moov.Length))
        {
            if (type == "mvhd")
            {
                // Version 1 has 64-bit times and duration; after version, flags and the two times
                // come the timescale and the duration.
                var wide = moov[start] == 1;
                var at = start + (wide ? 20 : 12);
                if (at + (wide ? 12 : 8) <= end)
                {
                    result.DurationSeconds = (double)BigEndian(moov, at + 4, wide ? 8 : 4) / BigEndian(moov, at, 4);
                }
            }
            else if (type == "trak" && result.Codec == null)
            {
                // hdlr: version and flags, pre_defined, then the handler type.
                var handler = Find(moov, start, end, "mdia", "hdlr");
                if (handler is not { } h || h.End - h.Start < 12 || Encoding.ASCII.GetString(moov, h.Start + 8, 4) != "vide")
                {
                    continue;
                }
                // stsd: version and flags, entry count, then the first sample entry's size and type.
                var sampleTable = Find(moov, start, end, "mdia", "minf", "stbl", "stsd");
                if (sampleTable is { } s && s.End - s.Start >= 16)
                {
                    result.Codec = CodecName(Encoding.ASCII.GetString(moov, s.Start + 12, 4));
                    result.IsH264 = result.Codec == "h264";
                }
            }
        }
    }

    private static string CodecName(string sampleEntry) => sampleEntry switch
    {
        "avc1" or "avc3" => "h264",
        "hvc1" or "hev1" => "hevc",
        "mp4v" => "mpeg4",
        _ => sampleEntry.Trim()
    };

    /// <summary>The body of the box reached by following path down from data[start..end).</summary>
    private static (int Start, int End)? Find(byte[] data, int start, int end, params string[] path)
    {
        foreach (var name in path)
        {
            var child = Children(data, start, end).FirstOrDefault(c => c.Type == name);
            if (child.Type == null)
            {
                return null;
            }
            (start, end) = (child.Start, child.End);
        }
        return (start, end);
    }

    private static IEnumerable<(string Type, int Start, int End)> Children(byte[] data, int start, int end)
    {
        var position = start;
        while (end - position >= 8 && TryHeader(data, position, end - position, out var type, out var headerSize, out var size))
        {
            yield return (type, position + headerSize, position + (int)size);
            position += (int)size;
        }
    }

    /// <summary>
    /// A box opens with a 32-bit size and its type. Size 1 means a 64-bit size follows; size 0 means
    /// the box runs to the end of what holds it. False when the size does not fit in remaining.
    /// </summary>
    private static bool TryHeader(byte[] data, int at, long remaining, out string type, out int headerSize, out long size)
    {
        type = Encoding.ASCII.GetString(data, at + 4, 4);
        size = BigEndian(data, at, 4);
        headerSize = 8;
        if (size == 1 && remaining >= 16)
        {
            size = BigEndian(data, at + 8, 8);
            headerSize = 16;
        }
        else if (size == 0)
        {
            size = remaining;
        }
        return size >= headerSize && size <= remaining;
    }

    private static long BigEndian(byte[] data, int at, int count)
    {
        long value = 0;
        for (var i = 0; i < count; i++)
        {
            value = (value << 8) | data[at + i];
        }
        return value;
    }

    private static void ReadExactly(Stream stream, byte[] buffer, int count)
    {
        for (var done = 0; done < count;)
        {
            var read = stream.Read(buffer, done, count - done);
            if (read == 0)
            {
                throw new EndOfStreamException();
            }
            done += read;
        }
    }
}
