using System;
using System.IO;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace ObvoLio;

/// <summary>
/// The program's settings, kept in settings.json in the ObvoLio folder under ApplicationData.
/// </summary>
public sealed class Settings
{
    static string FilePath =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ObvoLio", "settings.json");

    [JsonInclude, JsonPropertyName("token")] string? _token;

    [JsonPropertyName("pilot_name")] public string? PilotName { get; set; }

    /// <summary>Where positions are pushed; claim and revoke sit beside it.</summary>
    [JsonInclude, JsonPropertyName("server_url")]
    public string ServerUrl { get; private set; } = "https://flightdeck.example/api/simlink/position";

    /// <summary>Defaults when there is no settings file yet.</summary>
    public static Settings Load() =>
        File.Exists(FilePath) ? JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new() : new();

    public void Save()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        File.WriteAllText(FilePath, JsonSerializer.Serialize(this));
    }

    public string? GetToken() => _token;
    public void SetToken(string? token) => _token = token;
}
