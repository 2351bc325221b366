/*
 * Checks that AppConfig survives a save and load through config.json in the program's base
 * directory, and that Load falls back to defaults on unusable input. Every test writes that same
 * file, so each one runs inside KeepingConfigFile, which puts the earlier text back afterwards or
 * deletes the file if there was none.
 */
using System.Text.Json;
using CustomerServiceAgent.Models;
using Xunit;

namespace CustomerServiceAgent.Tests;

/// <summary>AppConfig keeps the settings in config.json beside the program.</summary>
public class AppConfigTests
{
    static readonly string ConfigFile = Path.Combine(AppContext.BaseDirectory, "config.json");

    /// <summary>Runs body, then leaves config.json as it was found.</summary>
    static void KeepingConfigFile(Action body)
    {
        // A null here means no file existed, so the finally block deletes whatever the test wrote
        // instead of restoring it.
        string found = File.Exists(ConfigFile) ? File.ReadAllText(ConfigFile) : null;
        try { body(); }
        finally
        {
            if (found != null) File.WriteAllText(ConfigFile, found);
            else File.Delete(ConfigFile);
        }
    }

    [Fact]
    public void SaveThenLoadGivesBackEveryValue() => KeepingConfigFile(() =>
    {
        var cfg = new AppConfig
        {
            BaseUrl = "http://127.0.0.1:5000", WsUrl = "ws://127.0.0.1:5000/ws", AdminEntry = "agent.php",
            AdminId = 7, Token = "tok", Nickname = "客服", Avatar = "/a.png", CheckUpdateUrl = "http://127.0.0.1/u",
            TitleTheme = "dark", Remember = true, SavedUser = "alice", SavedPwd = "c2VjcmV0",
            HiddenGuids = new Dictionary<string, long> { ["g1"] = 1700000000, ["g2"] = 1700000100 },
        };
        cfg.Save();
        var back = AppConfig.Load();
        // Comparing the serialized JSON checks every property at once.
        Assert.Equal(JsonSerializer.Serialize(cfg), JsonSerializer.Serialize(back));
        // Reads one entry directly so the dictionary's values are confirmed along with its keys.
        Assert.Equal(1700000100, back.HiddenGuids["g2"]);
    });

    [Theory]
    [InlineData("null")]
    [InlineData("{ not json")]
    public void LoadFallsBackToDefaults(string text) => KeepingConfigFile(() =>
    {
        // A JSON null literal and malformed text must both yield a fresh default AppConfig rather
        // than null or an exception.
        File.WriteAllText(ConfigFile, text);
        var cfg = AppConfig.Load();
        Assert.Equal(JsonSerializer.Serialize(new AppConfig()), JsonSerializer.Serialize(cfg));
    });

    [Theory]
    [InlineData("{\"Token\":\"tok\"}")]
    [InlineData("{\"Token\":\"tok\",\"HiddenGuids\":null}")]
    public void LoadGivesEmptyHiddenGuidsWhenTheFileHasNone(string text) => KeepingConfigFile(() =>
    {
        // A missing HiddenGuids key and an explicit null must both load as an empty, non-null
        // dictionary, while the other values still load.
        File.WriteAllText(ConfigFile, text);
        var cfg = AppConfig.Load();
        Assert.Equal("tok", cfg.Token);
        Assert.Empty(cfg.HiddenGuids);
    });
}
