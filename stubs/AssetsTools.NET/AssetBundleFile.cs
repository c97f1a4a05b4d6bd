// Stand-in for the AssetsTools.NET package, which this machine's NuGet does not serve; on Windows the
// real package takes its place. Its bundle is a plain format of its own: a JSON document
// {"entries": [{"name": "...", "data": "<base64>"}]}, each entry holding the exact bytes of one
// serialized file (see AssetsFile.cs).
using System.Text.Json;

namespace AssetsTools.NET;

public class AssetBundleFile
{
    public AssetBundleBlockAndDirInfo BlockAndDirInfo { get; } = new();

    /// <summary>Reads a whole bundle; throws when the bytes are not a bundle.</summary>
    internal AssetBundleFile(byte[] bytes)
    {
        using var document = JsonDocument.Parse(bytes);
        foreach (var entry in document.RootElement.GetProperty("entries").EnumerateArray())
        {
            BlockAndDirInfo.DirectoryInfos.Add(new AssetBundleDirectoryInfo
            {
                Name = entry.GetProperty("name").GetString()!,
                Data = entry.GetProperty("data").GetBytesFromBase64()
            });
        }
    }

    /// <summary>Writes the bundle with each entry's Replacer content in place of its bytes.</summary>
    public void Write(AssetsFileWriter writer)
    {
        using var json = new Utf8JsonWriter(writer.BaseStream);
        json.WriteStartObject();
        json.WriteStartArray("entries");
        foreach (var dirInfo in BlockAndDirInfo.DirectoryInfos)
        {
            json.WriteStartObject();
            json.WriteString("name", dirInfo.Name);
            json.WriteBase64String("data", dirInfo.Replacer?.ReadContent() ?? dirInfo.Data);
            json.WriteEndObject();
        }
        json.WriteEndArray();
        json.WriteEndObject();
    }
}

public class AssetBundleBlockAndDirInfo
{
    public List<AssetBundleDirectoryInfo> DirectoryInfos { get; } = new();
}

public class AssetBundleDirectoryInfo
{
    public string Name { get; internal init; } = "";
    internal byte[] Data { get; init; } = Array.Empty<byte>();
    public IContentReplacer? Replacer { get; set; }
}

public interface IContentReplacer
{
    byte[] ReadContent();
}

public class ContentReplacerFromBuffer : IContentReplacer
{
    private readonly byte[] _buffer;

    public ContentReplacerFromBuffer(byte[] buffer) => _buffer = buffer;

    public byte[] ReadContent() => _buffer;
}

public class ContentReplacerFromStream : IContentReplacer
{
    private readonly Stream _stream;
    private readonly long _offset;
    private readonly int _length;
    private readonly bool _closeStream;

    /// <summary>A length of -1 takes the stream from offset to its end.</summary>
    public ContentReplacerFromStream(Stream stream, long offset, int length, bool closeStream)
    {
        _stream = stream;
        _offset = offset;
        _length = length;
        _closeStream = closeStream;
    }

    public byte[] ReadContent()
    {
        _stream.Position = _offset;
        var content = new byte[_length < 0 ? _stream.Length - _offset : _length];
        _stream.ReadExactly(content);
        if (_closeStream)
            _stream.Dispose();
        return content;
    }
}
