/*
 * Reads and writes the app's JSON settings file and a token file, both kept beside the executable,
 * and works out the license API base URL from the settings. Reads swallow missing files and parse
 * errors and return null, so callers treat null as absent. Writes have no guard and can throw.
 */
using System.Text.Json;

namespace RenreRio;

/// <summary>Shared config manager — read/write config.json</summary>
public static class ConfigManager
{
    private static readonly string RootDir = AppDomain.CurrentDomain.BaseDirectory;
    private static readonly string ConfigPath = Path.Combine(RootDir, "config.json");
    private static readonly string DataDir = Path.Combine(RootDir, "data");
    private static readonly string LicensePath = Path.Combine(DataDir, "license.json");

    /// <summary>
    /// Returns null both when the file is missing and when it fails to parse, so callers cannot
    /// tell the two cases apart.
    /// </summary>
    public static JsonElement? LoadConfig()
    {
        if (!File.Exists(ConfigPath)) return null;
        try
        {
            var json = File.ReadAllText(ConfigPath, System.Text.Encoding.UTF8);
            return JsonSerializer.Deserialize<JsonElement>(json);
        }
        catch
        {
            return null;
        }
    }

    public static void SaveConfig(JsonElement config)
    {
        var json = JsonSerializer.Serialize(config, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(ConfigPath, json, System.Text.Encoding.UTF8);
    }

    /// <summary>
    /// Stores the token as Base64 of its UTF-8 bytes, with a Unix-seconds timestamp; GetCachedToken
    /// reverses this. The data folder is created first because WriteAllText does not create
    /// folders.
    /// </summary>
    public static void SaveToken(string token)
    {
        Directory.CreateDirectory(DataDir);
        var data = new
        {
            token_obf = Convert.ToBase64String(System.Text.Encoding.UTF8.GetBytes(token)),
            sign_time = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
            v = true,
        };
        var json = JsonSerializer.Serialize(data, new JsonSerializerOptions { WriteIndented = true });
        File.WriteAllText(LicensePath, json, System.Text.Encoding.UTF8);
    }

    public static string? GetCachedToken()
    {
        if (!File.Exists(LicensePath)) return null;
        try
        {
            using var doc = JsonDocument.Parse(File.ReadAllText(LicensePath, System.Text.Encoding.UTF8));
            // A token_obf entry wins over the older token field, and an empty or null value falls
            // through to it. Invalid Base64 or JSON throws inside the try and ends as null.
            if (doc.RootElement.TryGetProperty("token_obf", out var obf))
            {
                var obfStr = obf.GetString();
                if (!string.IsNullOrEmpty(obfStr))
                {
                    return System.Text.Encoding.UTF8.GetString(Convert.FromBase64String(obfStr));
                }
            }
            if (doc.RootElement.TryGetProperty("token", out var old))
            {
                return old.GetString(); // legacy plain token
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Tries license.api_url first, then cloud.url, then the built-in default.
    /// </summary>
    public static string GetApiBaseUrl()
    {
        var config = LoadConfig();
        if (config?.TryGetProperty("license", out var lic) == true && lic.TryGetProperty("api_url", out var apiUrl))
        {
            return apiUrl.GetString()!;
        }
        if (config?.TryGetProperty("cloud", out var cloud) == true && cloud.TryGetProperty("url", out var url))
        {
            return url.GetString()!;
        }
        return "http://203.0.113.10:3456";
    }
}
