/*
 * Builds a flat, case-insensitive key/value configuration in three steps, each overwriting earlier
 * keys: appsettings.json beside the executable, then the ASPNETCORE_URLS variable stored as
 * "urls", then "--" command-line arguments. Nested JSON objects become colon-joined keys. The
 * indexer returns null for an absent key, and JsonOptions holds camel-case serializer settings.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace NetBarTV.Server.Compatibility;

internal sealed class Configuration : IConfiguration
{
    private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

    public Configuration(string[] args)
    {
        var settings = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
        if (File.Exists(settings))
        {
            using var root = JsonDocument.Parse(File.ReadAllText(settings));
            Flatten(root.RootElement, "");
        }

        var environment = System.Environment.GetEnvironmentVariable("ASPNETCORE_URLS");
        if (environment != null)
        {
            values["urls"] = environment;
        }

        for (var i = 0; i < args.Length; i++)
        {
            if (!args[i].StartsWith("--", StringComparison.Ordinal))
            {
                continue;
            }

            // Splits at the first '=' only, so "--a=b=c" sets a to "b=c". "--key value" consumes
            // the next argument, and a trailing "--key" with nothing after it is ignored.
            var pair = args[i].Substring(2).Split(new[] { '=' }, 2);
            if (pair.Length == 2)
            {
                values[pair[0]] = pair[1];
            }
            else if (i + 1 < args.Length)
            {
                values[pair[0]] = args[++i];
            }
        }
    }

    private void Flatten(JsonElement value, string prefix)
    {
        if (value.ValueKind == JsonValueKind.Object)
        {
            foreach (var property in value.EnumerateObject())
            {
                Flatten(property.Value, prefix.Length == 0 ? property.Name : prefix + ":" + property.Name);
            }
            return;
        }

        // Arrays and scalars are stored through ToString, so arrays keep their JSON text. For
        // example, {"NetBarTV":{"OfflineSeconds":30}} yields "NetBarTV:OfflineSeconds" = "30".
        values[prefix] = value.ToString();
    }

    public string? this[string key] => values.TryGetValue(key, out var value) ? value : null;
}

internal sealed class JsonOptions
{
    public JsonSerializerOptions SerializerOptions { get; } = new()
    {
        PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
        PropertyNameCaseInsensitive = true
    };
}
