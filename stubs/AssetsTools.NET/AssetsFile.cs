// Stand-in for the AssetsTools.NET package, which this machine's NuGet does not serve; on Windows the
// real package and its classdata.tpk take its place. Its serialized file is a plain format of its own:
// a JSON document {"unityVersion": "...", "objects": [{"pathId": 1, "classId": 114, "fields": {...}}]},
// optionally followed by raw bytes, the data of objects that carry no "fields" (a stripped type tree).
using System.Text;
using System.Text.Json;
using AssetsTools.NET.Extra;

namespace AssetsTools.NET;

public class AssetsFileMetadata
{
    public string UnityVersion { get; internal init; } = "";
}

public class AssetsFile
{
    private readonly List<AssetFileInfo> _infos = new();
    private readonly byte[] _rawData;

    public AssetsFileMetadata Metadata { get; }

    /// <summary>Reads a whole serialized file; throws when the bytes are not such a document.</summary>
    internal AssetsFile(byte[] bytes)
    {
        var reader = new Utf8JsonReader(bytes);
        using var document = JsonDocument.ParseValue(ref reader);
        var root = document.RootElement;
        Metadata = new AssetsFileMetadata { UnityVersion = root.GetProperty("unityVersion").GetString()! };
        foreach (var obj in root.GetProperty("objects").EnumerateArray())
        {
            _infos.Add(new AssetFileInfo
            {
                PathId = obj.GetProperty("pathId").GetInt64(),
                ClassId = obj.GetProperty("classId").GetInt32(),
                Fields = obj.TryGetProperty("fields", out var fields) ? fields.Clone() : null
            });
        }
        _rawData = bytes[(int)reader.BytesConsumed..];
    }

    public List<AssetFileInfo> GetAssetsOfType(AssetClassID type)
        => _infos.Where(i => i.ClassId == (int)type).ToList();

    /// <summary>Writes the file with each SetNewData tree in place of its object's fields.</summary>
    public void Write(AssetsFileWriter writer)
    {
        using (var json = new Utf8JsonWriter(writer.BaseStream))
        {
            json.WriteStartObject();
            json.WriteString("unityVersion", Metadata.UnityVersion);
            json.WriteStartArray("objects");
            foreach (var info in _infos)
            {
                json.WriteStartObject();
                json.WriteNumber("pathId", info.PathId);
                json.WriteNumber("classId", info.ClassId);
                if (info.NewData != null)
                {
                    json.WritePropertyName("fields");
                    info.NewData.WriteTo(json);
                }
                else if (info.Fields is { } fields)
                {
                    json.WritePropertyName("fields");
                    fields.WriteTo(json);
                }
                json.WriteEndObject();
            }
            json.WriteEndArray();
            json.WriteEndObject();
        }
        writer.Write(_rawData);
    }
}

public class AssetFileInfo
{
    public long PathId { get; internal init; }
    internal int ClassId { get; init; }
    internal JsonElement? Fields { get; init; }
    internal AssetTypeValueField? NewData { get; private set; }

    public void SetNewData(AssetTypeValueField field) => NewData = field;
}

/// <summary>
/// A field tree built from "fields": an object's properties are its named children, an array's items
/// its children in order, a string its AsString and an integer its AsLong.
/// </summary>
public class AssetTypeValueField
{
    private string? _name;
    private bool _isArray;
    private object? _value;

    public List<AssetTypeValueField> Children { get; } = new();
    public bool IsDummy { get; private init; }

    public AssetTypeValueField this[string name]
        => Children.FirstOrDefault(c => c._name == name) ?? new AssetTypeValueField { IsDummy = true };

    public string? AsString
    {
        get => _value as string;
        set => _value = value;
    }

    public long AsLong => _value is long number ? number : 0;

    public byte[] AsByteArray
    {
        get => Encoding.UTF8.GetBytes(AsString ?? "");
        set => _value = Encoding.UTF8.GetString(value);
    }

    internal static AssetTypeValueField FromJson(string? name, JsonElement element)
    {
        var field = new AssetTypeValueField { _name = name, _isArray = element.ValueKind == JsonValueKind.Array };
        if (element.ValueKind == JsonValueKind.Object)
            field.Children.AddRange(element.EnumerateObject().Select(p => FromJson(p.Name, p.Value)));
        else if (field._isArray)
            field.Children.AddRange(element.EnumerateArray().Select(item => FromJson(null, item)));
        else if (element.ValueKind == JsonValueKind.String)
            field._value = element.GetString();
        else if (element.ValueKind == JsonValueKind.Number)
            field._value = element.GetInt64();
        return field;
    }

    internal void WriteTo(Utf8JsonWriter json)
    {
        if (_value is string text)
            json.WriteStringValue(text);
        else if (_value is long number)
            json.WriteNumberValue(number);
        else if (_isArray)
        {
            json.WriteStartArray();
            Children.ForEach(c => c.WriteTo(json));
            json.WriteEndArray();
        }
        else
        {
            json.WriteStartObject();
            foreach (var child in Children)
            {
                json.WritePropertyName(child._name!);
                child.WriteTo(json);
            }
            json.WriteEndObject();
        }
    }
}

public class AssetsFileWriter : BinaryWriter
{
    public AssetsFileWriter(string path) : base(File.Create(path)) { }
    public AssetsFileWriter(Stream stream) : base(stream) { }
}
