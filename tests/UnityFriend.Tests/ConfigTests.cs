/*
 * Checks how configs and game folders are read: a legacy JSON config with its CSV, unified
 * single-file and multi-file configs turned into install configs and translation entries, game
 * detection through configured paths, and format detection from the files in a data folder. Each
 * test writes the files it needs into its own temporary folder from TestFiles before calling the
 * service it checks.
 */
using Newtonsoft.Json;
using UnityFriend.Models;
using UnityFriend.Services;
using Xunit;

namespace UnityFriend.Tests;

public class ConfigTests : TestFiles
{
    [Fact]
    public void LegacyConfigAndItsCsvReadIntoTranslations()
    {
        // Lower camel case JSON keys bind to the Pascal case properties, and properties left out
        // of the JSON, such as exe, data and backup, keep their defaults, which the first
        // assertion checks.
        var config = JsonConvert.DeserializeObject<InstallConfig>(
            """{"game": "Hra", "version": "1.0", "format": "csv", "target": "resources.assets", "csv": "preklad.csv"}""")!;
        // The rows cover a quoted comma, doubled quotes that should read back as one, an empty
        // translation, and quoted fields holding newlines, including a row where only the
        // translated field spans two lines.
        var csv = Write(config.Csv!,
            "key,original,translated\n" +
            "menu.start,Start,Začít\n" +
            "menu.quit,\"Quit, really?\",\"Opravdu \"\"konec\"\"?\"\n" +
            "menu.empty,Empty,\n" +
            "intro,\"Hello\nworld\",\"Ahoj\nsvěte\"\n" +
            "outro,Bye,\"Na\nshledanou\"\n");

        // With a default TranslationConfig the header row is skipped and columns 0, 1 and 2 are
        // read as key, original and translated.
        var entries = new CsvReader().ReadTranslations(csv, new TranslationConfig());

        Assert.Equal(("Game.exe", "Game_Data", true), (config.Exe, config.Data, config.Backup));
        // menu.empty is left out of the expected list because its translated field is empty; the
        // other rows keep CSV order with their quoting removed.
        Assert.Equal(new[]
        {
            new CsvReader.TranslationEntry("menu.start", "Start", "Začít"),
            new CsvReader.TranslationEntry("menu.quit", "Quit, really?", "Opravdu \"konec\"?"),
            new CsvReader.TranslationEntry("intro", "Hello\nworld", "Ahoj\nsvěte"),
            new CsvReader.TranslationEntry("outro", "Bye", "Na\nshledanou"),
        }, entries);
    }

    [Fact]
    public void UnifiedSingleFileConfigGivesItsInstallConfigAndEntries()
    {
        // There is no files array, so this is a single-file config, and entry b has an empty
        // translation.
        var unified = JsonConvert.DeserializeObject<UnifiedConfig>("""
            {"settings": {"name": "Hra", "steam": "123", "exe": "Hra.exe", "data": "Hra_Data",
                          "target": "resources.assets", "format": "json", "textAsset": "Loc"},
             "translations": [{"key": "a", "original": "A", "translated": "Á"},
                              {"key": "b", "original": "B", "translated": ""}]}
            """)!;

        // The settings are copied into a new InstallConfig and name becomes Game; backup is absent
        // from the JSON, so it stays true.
        var config = unified.ToInstallConfig();

        Assert.False(unified.IsMultiFile);
        Assert.Equal(("Hra", "123", "Hra.exe", "Hra_Data", "resources.assets", "json", "Loc", true),
            (config.Game, config.Steam, config.Exe, config.Data, config.Target, config.Format, config.TextAsset, config.Backup));
        // Only a is expected, because ToEntries drops b for its empty translated text.
        Assert.Equal(new[] { new CsvReader.TranslationEntry("a", "A", "Á") }, unified.ToTranslationEntries());
    }

    [Fact]
    public void UnifiedMultiFileConfigGivesOneInstallConfigPerFileInOrder()
    {
        // The second file gives no dataPath, and backup false is set only in settings, so both
        // values should carry over from settings.
        var unified = JsonConvert.DeserializeObject<UnifiedConfig>("""
            {"settings": {"name": "Hra", "exe": "Hra.exe", "data": "Hra_Data", "backup": false},
             "files": [
               {"label": "Menu", "format": "tsv", "targetFile": "English.tsv", "dataPath": "Hra_Data/StreamingAssets",
                "translations": [{"key": "a", "original": "A", "translated": "Á"}]},
               {"format": "i2", "targetFile": "resources.assets",
                "translations": [{"key": "b", "original": "B", "translated": "B2"},
                                 {"key": "c", "original": "C", "translated": ""}]}]}
            """)!;

        var files = unified.ToFileEntries();

        Assert.True(unified.IsMultiFile);
        // The expected count is 3 because TotalTranslationCount sums the raw lists, which still
        // include c with its empty text.
        Assert.Equal(3, unified.TotalTranslationCount);
        // Files come back in order; the second inherits Hra_Data, every file keeps Hra.exe and
        // backup false from settings, and c is dropped, which leaves only b.
        Assert.Equal(new[]
        {
            ("tsv", "Hra_Data/StreamingAssets", "English.tsv", "Hra.exe", false, "a"),
            ("i2", "Hra_Data", "resources.assets", "Hra.exe", false, "b"),
        }, files.Select(f => (f.Config.Format, f.Config.Data, f.Config.Target!, f.Config.Exe, f.Config.Backup,
            string.Join(",", f.Translations.Select(t => t.Key)))));
    }

    [Fact]
    public void GameIsFoundThroughAConfiguredPath()
    {
        // An empty file is enough here; finding the exe in a listed folder is expected to count as
        // a match and to be reported with the source Config.
        Write("Hra/Hra.exe", "");
        var path = Path.Combine(Dir, "Hra");

        var result = new GameDetector().DetectGame(new GameDetectionConfig { ExeName = "Hra.exe", ManualPaths = { path } });

        Assert.Equal(new GameDetector.DetectionResult(true, path, "Config"), result);
    }

    [Fact]
    public void GameIsNotFoundWhenNoSourceHoldsItsExe()
    {
        // The random exe name keeps any installed game, and any file in Dir, from matching, so the
        // Steam, GOG and manual sources should all come up empty.
        var result = new GameDetector().DetectGame(new GameDetectionConfig
        {
            SteamAppId = "123", GogGameId = "456", ExeName = $"{Guid.NewGuid()}.exe", ManualPaths = { Dir }
        });

        Assert.Equal(new GameDetector.DetectionResult(false, null, "Not found"), result);
    }

    /// <summary>
    /// Each case lists the files to create under Hra/Hra_Data, then the expected format and target,
    /// or nulls. The cases fix these priorities: catalog.json with the localization dll beats a
    /// TSV, catalog.bin gives unity_v6, English.tsv beats French.tsv and English.csv, a CSV beats
    /// the I2 dll, and the dll alone still names resources.assets.
    /// </summary>
    [Theory]
    [InlineData("Managed/Unity.Localization.dll StreamingAssets/aa/catalog.json StreamingAssets/Languages/English.tsv", "unity_bundle", "catalog.json")]
    [InlineData("Managed/Unity.Localization.dll StreamingAssets/aa/catalog.bin", "unity_v6", "catalog.bin")]
    [InlineData("StreamingAssets/Languages/French.tsv StreamingAssets/Languages/English.tsv StreamingAssets/Languages/English.csv", "tsv", "English.tsv")]
    [InlineData("StreamingAssets/Languages/English.csv Managed/I2.Loc.dll", "csv", "English.csv")]
    [InlineData("Managed/I2.Loc.dll", "i2", "resources.assets")]
    [InlineData("resources.assets", "i2", "resources.assets")]
    [InlineData("sharedassets3.assets", "i2", "sharedassets3.assets")]
    [InlineData("level0", null, null)]
    public void FormatIsDetectedFromTheGameFiles(string files, string? format, string? target)
    {
        // Every listed file gets the same body, which holds the I2Languages marker text.
        foreach (var file in files.Split(' '))
            Write($"Hra/Hra_Data/{file}", "..I2Languages..");
        var gamePath = Path.Combine(Dir, "Hra");
        // level0 is always rewritten without the marker, so in the last case no file carries it
        // and nothing should be detected.
        File.WriteAllText(Path.Combine(gamePath, "Hra_Data", "level0"), "no signature");

        // FindBaseDataFolder is expected to find Hra_Data here, and the ! asserts that the result
        // is not null.
        var detected = new FormatDetector().DetectFormat(gamePath, FormatDetector.FindBaseDataFolder(gamePath)!);

        Assert.Equal((format, target), (detected?.Format, detected?.TargetFile));
    }
}
