namespace UnityFriend.Models;

/// <summary>
/// Legacy config (config + CSV) that ships beside the exe; JSON keys are the property names in
/// lower camel case.
/// </summary>
public class InstallConfig
{
    public string Game { get; set; } = "";
    public string? Version { get; set; }
    public string? Author { get; set; }
    public string? Steam { get; set; }
    public string? Gog { get; set; }
    public string Exe { get; set; } = "Game.exe";
    public string Data { get; set; } = "Game_Data";
    public string? Target { get; set; }
    public string Format { get; set; } = "";
    public string? Csv { get; set; }
    public string? TextAsset { get; set; }
    public bool Backup { get; set; } = true;
}
