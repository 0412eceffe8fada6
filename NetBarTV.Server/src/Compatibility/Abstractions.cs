/*
 * Small interfaces the server code is written against. They cover a read-only key lookup for
 * settings, an endpoint result that writes itself to the HttpContext with given JSON options,
 * uploaded form files with name, length and copy, a request body size limit that may be read-only,
 * and one log level.
 */
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace NetBarTV.Server.Compatibility;

/// <summary>Read-only settings lookup; a missing key gives null.</summary>
internal interface IConfiguration
{
    string? this[string key] { get; }
}

/// <summary>An endpoint's answer, written once the handler returns.</summary>
internal interface IResult
{
    Task Write(HttpContext context, JsonSerializerOptions options);
}

internal interface IFormCollection
{
    IReadOnlyList<IFormFile> Files { get; }
}

internal interface IFormFile
{
    string FileName { get; }

    long Length { get; }

    Task CopyToAsync(Stream destination, CancellationToken token);
}

internal interface IHttpMaxRequestBodySizeFeature
{
    long? MaxRequestBodySize { get; set; }

    bool IsReadOnly { get; }
}

internal enum LogLevel
{
    Information
}
