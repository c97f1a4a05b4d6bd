/*
 * Locates a game's install folder on Windows and reports which source found it. DetectGame tries
 * sources in order: Steam through the registry, library list and app manifest; GOG through the
 * registry; configured paths with environment variables expanded; then guessed folders on each
 * fixed drive. It stops at the first folder that VerifyGamePath accepts, meaning the folder exists
 * and holds the configured executable. Registry and file-reading errors are swallowed and treated
 * as not found, so a failing source lets the next one run.
 */
using System.IO;
using Microsoft.Win32;

namespace UnityFriend.Services;

/// <summary>
/// Input for DetectGame; an empty or null Steam or GOG id skips that source, and ExeName without
/// its extension also names the folders guessed in common locations.
/// </summary>
public class GameDetectionConfig
{
    public string? SteamAppId { get; set; }
    public string? GogGameId { get; set; }
    public string ExeName { get; set; } = "Game.exe";
    public string DataFolder { get; set; } = "Game_Data";
    public List<string> ManualPaths { get; set; } = new();
}

/// <summary>
/// Detekuje herní cestu na Steam/GOG platformách.
/// </summary>
public class GameDetector
{
    /// <summary>
    /// Found is false only together with a null Path and Source "Not found"; otherwise Source names
    /// the step that matched.
    /// </summary>
    public record DetectionResult(
        bool Found,
        string? Path,
        string Source);

    public DetectionResult DetectGame(GameDetectionConfig config)
    {
        // 1. Steam
        if (!string.IsNullOrEmpty(config.SteamAppId))
        {
            var steamPath = FindSteamGame(config.SteamAppId, config.ExeName);
            if (steamPath != null)
                return new DetectionResult(true, steamPath, "Steam");
        }

        // 2. GOG
        if (!string.IsNullOrEmpty(config.GogGameId))
        {
            var gogPath = FindGogGame(config.GogGameId, config.ExeName);
            if (gogPath != null)
                return new DetectionResult(true, gogPath, "GOG Galaxy");
        }

        // 3. Ručně zadané cesty
        foreach (var manualPath in config.ManualPaths)
        {
            // e.g. %USERPROFILE%\Games\X expands to the user's profile folder; unknown variables
            // are left as written.
            var expandedPath = Environment.ExpandEnvironmentVariables(manualPath);
            if (VerifyGamePath(expandedPath, config.ExeName))
                return new DetectionResult(true, expandedPath, "Config");
        }

        // 4. Common paths
        foreach (var commonPath in GetCommonGamePaths(config.ExeName))
        {
            if (VerifyGamePath(commonPath, config.ExeName))
                return new DetectionResult(true, commonPath, "Common location");
        }

        return new DetectionResult(false, null, "Not found");
    }

    /// <summary>
    /// An empty path or a missing folder returns false before the executable is looked up.
    /// </summary>
    public bool VerifyGamePath(string path, string exeName)
    {
        if (string.IsNullOrEmpty(path) || !Directory.Exists(path))
            return false;

        return File.Exists(Path.Combine(path, exeName));
    }

    /// <summary>
    /// Returns the full data folder path, or null when that folder does not exist.
    /// </summary>
    public string? GetDataFolderPath(string gamePath, string dataFolder)
    {
        var fullPath = Path.Combine(gamePath, dataFolder);
        return Directory.Exists(fullPath) ? fullPath : null;
    }

    /// <summary>
    /// Reads Steam's install folder from the WOW6432Node key first, then the plain key, and returns
    /// null if neither is set. It then looks in each library for appmanifest_&lt;appId&gt;.acf,
    /// reads installdir, and returns steamapps/common/&lt;installdir&gt; if that folder holds the
    /// executable.
    /// </summary>
    private string? FindSteamGame(string appId, string exeName)
    {
        try
        {
            // Steam instalační cesta z registru
            var steamPath = Registry.GetValue(
                @"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\Valve\Steam",
                "InstallPath", null) as string;

            if (string.IsNullOrEmpty(steamPath))
            {
                steamPath = Registry.GetValue(
                    @"HKEY_LOCAL_MACHINE\SOFTWARE\Valve\Steam",
                    "InstallPath", null) as string;
            }

            if (string.IsNullOrEmpty(steamPath))
                return null;

            // Najít libraryfolders.vdf pro všechny Steam knihovny
            var libraries = GetSteamLibraryFolders(steamPath);

            foreach (var library in libraries)
            {
                var manifestPath = Path.Combine(library, "steamapps", $"appmanifest_{appId}.acf");
                if (File.Exists(manifestPath))
                {
                    var installDir = ParseAcfInstallDir(manifestPath);
                    if (!string.IsNullOrEmpty(installDir))
                    {
                        var gamePath = Path.Combine(library, "steamapps", "common", installDir);
                        if (VerifyGamePath(gamePath, exeName))
                            return gamePath;
                    }
                }
            }
        }
        catch { }

        return null;
    }

    private List<string> GetSteamLibraryFolders(string steamPath)
    {
        // The Steam folder itself is always the first library, even when libraryfolders.vdf is
        // missing or unreadable.
        var folders = new List<string> { steamPath };

        try
        {
            var vdfPath = Path.Combine(steamPath, "steamapps", "libraryfolders.vdf");
            if (File.Exists(vdfPath))
            {
                var content = File.ReadAllText(vdfPath);
                foreach (var line in content.Split('\n'))
                {
                    // Line-based parsing: a line such as "path" "D:\\SteamLibrary" splits on
                    // quotes into 5 parts, with the value at index 3, and its doubled backslashes
                    // are then unescaped. Folders that don't exist or are already listed are
                    // skipped.
                    if (line.Contains("\"path\""))
                    {
                        var parts = line.Split('"');
                        if (parts.Length >= 4)
                        {
                            var path = parts[3].Replace(@"\\", @"\");
                            if (Directory.Exists(path) && !folders.Contains(path))
                                folders.Add(path);
                        }
                    }
                }
            }
        }
        catch { }

        return folders;
    }

    /// <summary>
    /// Uses the same quote split as the library parser and returns the value on the first
    /// installdir line, or null if there is none or the file can't be read.
    /// </summary>
    private string? ParseAcfInstallDir(string acfPath)
    {
        try
        {
            var content = File.ReadAllText(acfPath);
            foreach (var line in content.Split('\n'))
            {
                if (line.Contains("\"installdir\""))
                {
                    var parts = line.Split('"');
                    if (parts.Length >= 4)
                        return parts[3];
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Checks the machine-wide key first, then the current-user key; a path is returned only if it
    /// holds the executable.
    /// </summary>
    private string? FindGogGame(string gogGameId, string exeName)
    {
        try
        {
            var gogPath = Registry.GetValue(
                $@"HKEY_LOCAL_MACHINE\SOFTWARE\WOW6432Node\GOG.com\Games\{gogGameId}",
                "path", null) as string;

            if (!string.IsNullOrEmpty(gogPath) && VerifyGamePath(gogPath, exeName))
                return gogPath;

            gogPath = Registry.GetValue(
                $@"HKEY_CURRENT_USER\SOFTWARE\GOG.com\Games\{gogGameId}",
                "path", null) as string;

            if (!string.IsNullOrEmpty(gogPath) && VerifyGamePath(gogPath, exeName))
                return gogPath;
        }
        catch { }

        return null;
    }

    /// <summary>
    /// Lazily yields candidate folders named after the executable without its extension (Game.exe
    /// gives Game) under typical Steam, GOG, Epic and Games folders on every ready fixed drive.
    /// Because it is lazy, DetectGame stops enumerating at the first match.
    /// </summary>
    private IEnumerable<string> GetCommonGamePaths(string exeName)
    {
        var gameName = Path.GetFileNameWithoutExtension(exeName);
        var drives = DriveInfo.GetDrives()
            .Where(d => d.DriveType == DriveType.Fixed && d.IsReady)
            .Select(d => d.RootDirectory.FullName);

        foreach (var drive in drives)
        {
            yield return Path.Combine(drive, "Steam", "steamapps", "common", gameName);
            yield return Path.Combine(drive, "SteamLibrary", "steamapps", "common", gameName);
            yield return Path.Combine(drive, "Program Files (x86)", "Steam", "steamapps", "common", gameName);
            yield return Path.Combine(drive, "Program Files", "Steam", "steamapps", "common", gameName);
            yield return Path.Combine(drive, "GOG Games", gameName);
            yield return Path.Combine(drive, "Program Files (x86)", "GOG Galaxy", "Games", gameName);
            yield return Path.Combine(drive, "Epic Games", gameName);
            yield return Path.Combine(drive, "Program Files", "Epic Games", gameName);
            yield return Path.Combine(drive, "Games", gameName);
        }
    }
}
