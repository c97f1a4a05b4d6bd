/*
 * Shared base for the config and patcher tests: it gives each test object its own temporary folder
 * and builds the JSON serialized files and bundles that AssetsManager, AssetsFile and
 * AssetBundleFile read. It also reads patched results back and runs AssetsPatcher with a minimal
 * config. xUnit creates a new instance for each test and disposes it afterwards, so each test gets
 * a fresh Dir that is deleted when it ends.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityFriend.Models;
using UnityFriend.Services;

namespace UnityFriend.Tests;

/// <summary>
/// A temporary folder per test, and the stand-in's file formats: a serialized file is a JSON
/// document of objects, optionally followed by raw bytes; a bundle holds serialized files by entry.
/// </summary>
public abstract class TestFiles : IDisposable
{
    /// <summary>
    /// Created on construction under the system temp folder, with a random name prefixed
    /// unityfriend-.
    /// </summary>
    protected readonly string Dir = Directory.CreateTempSubdirectory("unityfriend-").FullName;

    /// <summary>
    /// The recursive delete removes everything a test wrote, including nested folders.
    /// </summary>
    public void Dispose() => Directory.Delete(Dir, true);

    protected string Write(string relativePath, string text)
        => Write(relativePath, Encoding.UTF8.GetBytes(text));

    protected string Write(string relativePath, byte[] bytes)
    {
        var path = Path.Combine(Dir, relativePath);
        // Parent folders are created first so that nested paths such as Hra/Hra_Data/Managed work.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllBytes(path, bytes);
        return path;
    }

    /// <summary>
    /// Every file reports the same Unity version, and each object passed in becomes one element of
    /// objects; an object given without fields becomes a stripped entry.
    /// </summary>
    protected static byte[] SerializedFile(params object[] objects)
        => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { unityVersion = "2021.3.16f1", objects }));

    /// <summary>
    /// A single entry named CAB-0, which is why BundleEntry always reads entry 0.
    /// </summary>
    protected static byte[] Bundle(byte[] serializedFile)
        => Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new
        {
            entries = new[] { new { name = "CAB-0", data = Convert.ToBase64String(serializedFile) } }
        }));

    /// <summary>
    /// classId 49 and 114 match AssetClassID.TextAsset and MonoBehaviour.
    /// </summary>
    protected static object TextAsset(long pathId, string name, string script)
        => new { pathId, classId = 49, fields = new { m_Name = name, m_Script = script } };

    protected static object MonoBehaviour(long pathId, object fields)
        => new { pathId, classId = 114, fields };

    /// <summary>The fields of object <paramref name="index"/> in a serialized file's bytes.</summary>
    protected static JToken Fields(byte[] serializedFile, int index = 0)
        => JObject.Parse(Encoding.UTF8.GetString(serializedFile))["objects"]![index]!["fields"]!;

    protected static byte[] BundleEntry(string bundlePath)
        => Convert.FromBase64String((string)JObject.Parse(File.ReadAllText(bundlePath))["entries"]![0]!["data"]!);

    /// <summary>
    /// Uses the test output folder as the patcher's base directory.
    /// </summary>
    protected static bool Patch(string path, string format, params CsvReader.TranslationEntry[] translations)
        => new AssetsPatcher(AppContext.BaseDirectory)
            .PatchAssets(path, translations.ToList(), new InstallConfig { Format = format });

    /// <summary>
    /// original defaults to empty because the other formats match by key; the dialogue test passes
    /// it.
    /// </summary>
    protected static CsvReader.TranslationEntry Entry(string key, string translated, string original = "")
        => new(key, original, translated);
}
