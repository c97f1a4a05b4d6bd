/*
 * Guesses which localization format a Unity game uses by probing well-known files under its data
 * folder. DetectFormat checks candidates in a fixed priority order: the Unity Localization
 * catalog, TSV then CSV files in StreamingAssets/Languages, the I2 assembly, then I2 marker
 * strings in resources.assets and sharedassets files. It returns the first match with a confidence
 * score and a readable reason. Result paths are relative to the game folder and start at the base
 * data folder, which FindBaseDataFolder can supply. HasI2Signatures and ContainsBytes scan raw
 * asset bytes for ASCII markers.
 */
using System.IO;

namespace UnityFriend.Services;

/// <summary>
/// Detekuje formát lokalizace ve hře.
/// </summary>
public class FormatDetector
{
    /// <summary>
    /// TargetFile is a bare file name, DataPath is relative to the game folder, and ExtraPath is a
    /// further folder name or null; confidence runs from 0.65 to 0.95 depending on how direct the
    /// evidence is.
    /// </summary>
    public record FormatResult(
        string Format,
        string TargetFile,
        string DataPath,
        string? ExtraPath,
        float Confidence,
        string Reason);

    /// <summary>
    /// Lower-case format ids for IsFormatSupported; the input is lowercased first, so "CSV" also
    /// matches.
    /// </summary>
    private static readonly string[] SupportedFormats = { "i2", "csv", "json", "tsv", "unity_bundle", "dialog_bundle", "dialogue_system" };

    public static bool IsFormatSupported(string format)
        => SupportedFormats.Contains(format.ToLowerInvariant());

    /// <summary>
    /// Returns null when the data folder is missing or nothing matches. Order matters: a game
    /// shipping both a Unity Localization catalog and I2 is reported as the former.
    /// </summary>
    public FormatResult? DetectFormat(string gamePath, string baseDataFolder)
    {
        var dataPath = Path.Combine(gamePath, baseDataFolder);
        if (!Directory.Exists(dataPath))
            return null;

        var managedPath = Path.Combine(dataPath, "Managed");
        var streamingAssetsPath = Path.Combine(dataPath, "StreamingAssets");
        var aaPath = Path.Combine(streamingAssetsPath, "aa");
        var languagesPath = Path.Combine(streamingAssetsPath, "Languages");

        // 1. Unity Localization v6: Unity.Localization.dll + StreamingAssets/aa/catalog.json
        var hasUnityLocalization = File.Exists(Path.Combine(managedPath, "Unity.Localization.dll"));
        // The assembly and the aa folder must both be present; without either, the Unity checks
        // are skipped and detection moves on to Languages.
        var hasAa = Directory.Exists(aaPath);

        if (hasUnityLocalization && hasAa)
        {
            var catalogJson = Path.Combine(aaPath, "catalog.json");
            if (File.Exists(catalogJson))
            {
                return new FormatResult(
                    Format: "unity_bundle",
                    TargetFile: "catalog.json",
                    DataPath: Path.Combine(baseDataFolder, "StreamingAssets", "aa"),
                    ExtraPath: "StandaloneWindows64",
                    Confidence: 0.95f,
                    Reason: "Unity.Localization.dll + StreamingAssets/aa/catalog.json"
                );
            }

            // When both catalogs exist the JSON one wins, with slightly higher confidence.
            var catalogBin = Path.Combine(aaPath, "catalog.bin");
            if (File.Exists(catalogBin))
            {
                return new FormatResult(
                    Format: "unity_v6",
                    TargetFile: "catalog.bin",
                    DataPath: Path.Combine(baseDataFolder, "StreamingAssets", "aa"),
                    ExtraPath: "StandaloneWindows64",
                    Confidence: 0.90f,
                    Reason: "Unity.Localization.dll + StreamingAssets/aa/catalog.bin"
                );
            }
        }

        // 2. TSV/CSV soubory v StreamingAssets/Languages
        if (Directory.Exists(languagesPath))
        {
            // TSV is preferred over CSV in the same folder. Within a format, the file whose name
            // starts with English (any case) is chosen, else the first one GetFiles returns.
            var tsvFiles = Directory.GetFiles(languagesPath, "*.tsv");
            if (tsvFiles.Length > 0)
            {
                var targetFile = tsvFiles
                    .FirstOrDefault(f => Path.GetFileName(f).StartsWith("English", StringComparison.OrdinalIgnoreCase))
                    ?? tsvFiles[0];

                return new FormatResult(
                    Format: "tsv",
                    TargetFile: Path.GetFileName(targetFile),
                    DataPath: Path.Combine(baseDataFolder, "StreamingAssets"),
                    ExtraPath: "Languages",
                    Confidence: 0.9f,
                    Reason: $"TSV soubory v Languages/ ({Path.GetFileName(targetFile)})"
                );
            }

            var csvFiles = Directory.GetFiles(languagesPath, "*.csv");
            if (csvFiles.Length > 0)
            {
                var targetFile = csvFiles
                    .FirstOrDefault(f => Path.GetFileName(f).StartsWith("English", StringComparison.OrdinalIgnoreCase))
                    ?? csvFiles[0];

                return new FormatResult(
                    Format: "csv",
                    TargetFile: Path.GetFileName(targetFile),
                    DataPath: Path.Combine(baseDataFolder, "StreamingAssets"),
                    ExtraPath: "Languages",
                    Confidence: 0.85f,
                    Reason: $"CSV soubory v Languages/ ({Path.GetFileName(targetFile)})"
                );
            }
        }

        // 3. I2 Localization
        var i2Dll = Path.Combine(managedPath, "I2.Loc.dll");
        // Finding the I2 assembly is enough; resources.assets is named as the target without being
        // opened.
        if (File.Exists(i2Dll))
        {
            return new FormatResult(
                Format: "i2",
                TargetFile: "resources.assets",
                DataPath: baseDataFolder,
                ExtraPath: null,
                Confidence: 0.85f,
                Reason: "I2.Loc.dll nalezena v Managed/"
            );
        }

        var resourcesPath = Path.Combine(dataPath, "resources.assets");
        // The byte scan only runs when the assembly is absent, and gets lower confidence because
        // the markers are plain strings that could occur by chance.
        if (File.Exists(resourcesPath) && HasI2Signatures(resourcesPath))
        {
            return new FormatResult(
                Format: "i2",
                TargetFile: "resources.assets",
                DataPath: baseDataFolder,
                ExtraPath: null,
                Confidence: 0.7f,
                Reason: "I2 signatury nalezeny v resources.assets"
            );
        }

        // Errors while listing sharedassets files are swallowed, so detection ends with null
        // instead of throwing; the first file with a marker wins.
        try
        {
            var assetsFiles = Directory.GetFiles(dataPath, "sharedassets*.assets");
            foreach (var assetsFile in assetsFiles)
            {
                if (HasI2Signatures(assetsFile))
                {
                    return new FormatResult(
                        Format: "i2",
                        TargetFile: Path.GetFileName(assetsFile),
                        DataPath: baseDataFolder,
                        ExtraPath: null,
                        Confidence: 0.65f,
                        Reason: $"I2 signatury nalezeny v {Path.GetFileName(assetsFile)}"
                    );
                }
            }
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Returns the name, not the full path, of the first *_Data folder in the game directory.
    /// Returns null if there is none or the directory cannot be listed; with several matches the
    /// pick follows GetDirectories order.
    /// </summary>
    public static string? FindBaseDataFolder(string gamePath)
    {
        try
        {
            var dirs = Directory.GetDirectories(gamePath, "*_Data");
            if (dirs.Length > 0)
                return Path.GetFileName(dirs[0]);
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Reads at most the first 5 MB and returns true if any of the three markers occurs there;
    /// markers beyond that point are not seen, and any I/O error yields false.
    /// </summary>
    private bool HasI2Signatures(string assetsPath)
    {
        try
        {
            using var fs = File.OpenRead(assetsPath);
            var buffer = new byte[Math.Min(fs.Length, 5 * 1024 * 1024)]; // Max 5MB
            fs.Read(buffer, 0, buffer.Length);

            string[] signatures = { "I2Languages", "LanguageSource", "mTerms" };
            foreach (var sig in signatures)
            {
                var sigBytes = System.Text.Encoding.ASCII.GetBytes(sig);
                if (ContainsBytes(buffer, sigBytes))
                    return true;
            }
        }
        catch { }

        return false;
    }

    /// <summary>
    /// Compares the pattern at every offset; e.g. data of length 10 and a pattern of length 3 try
    /// offsets 0 to 7. A pattern longer than the data skips the loop and returns false.
    /// </summary>
    private static bool ContainsBytes(byte[] data, byte[] pattern)
    {
        for (int i = 0; i <= data.Length - pattern.Length; i++)
        {
            bool match = true;
            for (int j = 0; j < pattern.Length; j++)
            {
                if (data[i + j] != pattern[j])
                {
                    match = false;
                    break;
                }
            }
            if (match) return true;
        }
        return false;
    }
}
