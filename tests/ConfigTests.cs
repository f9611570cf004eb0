/*
 * Checks ConfigManager against real files in the test output folder. Saved config is read back,
 * and the API address comes from license.api_url, then cloud.url, then a built-in default.
 * Unreadable JSON loads as null, and cached tokens are read in two stored forms.
 */
using System.Text.Json;

namespace RenreRio.Tests;

public class ConfigTests
{
    private static readonly string ConfigPath = Path.Combine(Ui.Dir, "config.json");

    private static void Save(string json) => ConfigManager.SaveConfig(JsonSerializer.Deserialize<JsonElement>(json));

    [Fact]
    public void SavedConfigIsReadBackApiUrlFollowsLicenseThenCloudThenDefaultAndBrokenConfigIsNull()
    {
        Save("""{"license": {"api_url": "http://127.0.0.1:1"}, "cloud": {"url": "http://127.0.0.1:2"}}""");
        Assert.Equal("http://127.0.0.1:1", ConfigManager.LoadConfig()!.Value.GetProperty("license").GetProperty("api_url").GetString());
        Assert.Equal("http://127.0.0.1:1", ConfigManager.GetApiBaseUrl());

        Save("""{"cloud": {"url": "http://127.0.0.1:2"}}""");
        Assert.Equal("http://127.0.0.1:2", ConfigManager.GetApiBaseUrl());

        Save("{}");
        Assert.Equal("http://203.0.113.10:3456", ConfigManager.GetApiBaseUrl());

        // Written directly, bypassing SaveConfig, so the file holds text that is not JSON.
        File.WriteAllText(ConfigPath, "{ broken");
        Assert.Null(ConfigManager.LoadConfig());
    }

    [Fact]
    public void SavedTokenAndLegacyPlainTokenAreRead()
    {
        ConfigManager.SaveToken("token-1");
        Assert.Equal("token-1", ConfigManager.GetCachedToken());

        // A plain object with a token field in data/license.json is also read back.
        File.WriteAllText(Path.Combine(Ui.Dir, "data", "license.json"), """{"token": "legacy-token"}""");
        Assert.Equal("legacy-token", ConfigManager.GetCachedToken());
    }
}
