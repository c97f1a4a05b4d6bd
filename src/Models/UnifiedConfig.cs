using UnityFriend.Services;

namespace UnityFriend.Models;

/// <summary>
/// Unified config: {"settings": {...}, "translations": [...]} for one target file, or
/// {"settings": {...}, "files": [...]} for several.
/// </summary>
public class UnifiedConfig
{
    public UnifiedSettings? Settings { get; set; }
    public List<TranslationItem> Translations { get; set; } = new();
    public List<FileEntry>? Files { get; set; }

    public bool IsMultiFile => Files is { Count: > 0 };

    public int TotalTranslationCount
        => IsMultiFile ? Files!.Sum(f => f.Translations?.Count ?? 0) : Translations.Count;

    public InstallConfig ToInstallConfig()
    {
        var config = Settings!.Copy();
        config.Game = Settings.Name;
        return config;
    }

    public List<CsvReader.TranslationEntry> ToTranslationEntries() => ToEntries(Translations);

    /// <summary>
    /// One install config and its translations per file, in the order of Files; a file without its
    /// own DataPath takes the settings' data folder.
    /// </summary>
    public List<(InstallConfig Config, List<CsvReader.TranslationEntry> Translations)> ToFileEntries()
        => (Files ?? new()).Select(file =>
        {
            var config = ToInstallConfig();
            config.Format = file.Format;
            config.Target = file.TargetFile;
            config.Data = file.DataPath ?? config.Data;
            return (config, ToEntries(file.Translations ?? new()));
        }).ToList();

    // Translations with an empty translated text are dropped, as CsvReader drops them.
    private static List<CsvReader.TranslationEntry> ToEntries(List<TranslationItem> items)
        => items.Where(t => !string.IsNullOrEmpty(t.Translated))
            .Select(t => new CsvReader.TranslationEntry(t.Key, t.Original, t.Translated))
            .ToList();
}

public class UnifiedSettings : InstallConfig
{
    public string Name { get; set; } = "";

    public InstallConfig Copy() => (InstallConfig)MemberwiseClone();
}

public class TranslationItem
{
    public string Key { get; set; } = "";
    public string Original { get; set; } = "";
    public string Translated { get; set; } = "";
}

public class FileEntry
{
    public string? Label { get; set; }
    public string Format { get; set; } = "";
    public string TargetFile { get; set; } = "";
    public string? DataPath { get; set; }
    public List<TranslationItem>? Translations { get; set; }
}
