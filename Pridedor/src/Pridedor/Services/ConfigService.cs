/*
 * Keeps one AppConfig in memory, taken from the IOptions value at construction. Every assignment
 * to Config rewrites a JSON file under the local application data folder, replacing only its
 * AppConfig key and keeping the file's other top-level keys.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Options;
using Pridedor.Models;

namespace Pridedor.Services;

/// <summary>
/// Holds the application settings read from section AppConfig of
/// %LOCALAPPDATA%/Pridedor/appsettings.json and writes them back on every set.
/// </summary>
public class ConfigService
{
    public const string APP_VERSION = "1.4.0";

    /// <summary>
    /// Enums are written by name rather than number, and both the section and the whole file come
    /// out indented.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        WriteIndented = true,
        Converters = { new JsonStringEnumConverter() },
    };

    private readonly string _path = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Pridedor", "appsettings.json");
    private AppConfig _config;

    public ConfigService(IOptions<AppConfig> options)
    {
        _config = options.Value;
    }

    public AppConfig Config
    {
        get => _config;
        set
        {
            _config = value;
            Directory.CreateDirectory(Path.GetDirectoryName(_path)!);
            // A root that parses to anything other than a JSON object is replaced by an empty
            // object.
            var root = File.Exists(_path) ? JsonNode.Parse(File.ReadAllText(_path)) as JsonObject ?? new() : new JsonObject();
            root["AppConfig"] = JsonSerializer.SerializeToNode(value, JsonOptions);
            File.WriteAllText(_path, root.ToJsonString(JsonOptions));
        }
    }
}
