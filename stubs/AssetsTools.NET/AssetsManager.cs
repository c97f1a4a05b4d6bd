// Stand-in for the AssetsTools.NET package, which this machine's NuGet does not serve; on Windows the
// real package and its classdata.tpk take its place. Its files carry their own fields, so it needs no
// class database; files are read whole when loaded and none is held open.
using AssetsTools.NET;

namespace AssetsTools.NET.Extra;

public enum AssetClassID
{
    TextAsset = 49,
    MonoBehaviour = 114
}

public class AssetsFileInstance
{
    public readonly AssetsFile file;

    internal AssetsFileInstance(AssetsFile file) => this.file = file;
}

public class BundleFileInstance
{
    public readonly AssetBundleFile file;

    internal BundleFileInstance(AssetBundleFile file) => this.file = file;
}

public static class BundleHelper
{
    public static AssetBundleDirectoryInfo GetDirInfo(AssetBundleFile bundle, int index)
        => bundle.BlockAndDirInfo.DirectoryInfos[index];
}

public class AssetsManager
{
    /// <summary>Only reads the package, so a missing file still fails here.</summary>
    public void LoadClassPackage(string path) => File.ReadAllBytes(path);

    public void LoadClassDatabaseFromPackage(string unityVersion) { }

    public AssetsFileInstance LoadAssetsFile(string path, bool loadDeps)
        => new(new AssetsFile(File.ReadAllBytes(path)));

    public BundleFileInstance LoadBundleFile(string path, bool unpackIfPacked)
        => new(new AssetBundleFile(File.ReadAllBytes(path)));

    public AssetsFileInstance LoadAssetsFileFromBundle(BundleFileInstance bundle, int index, bool loadDeps)
        => new(new AssetsFile(bundle.file.BlockAndDirInfo.DirectoryInfos[index].Data));

    public AssetTypeValueField GetBaseField(AssetsFileInstance inst, AssetFileInfo info)
        => info.Fields is { } fields ? AssetTypeValueField.FromJson(null, fields) : new AssetTypeValueField();

    public void UnloadAll() { }
}
