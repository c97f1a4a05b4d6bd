/*
 * Runs AssetsPatcher on small files built with TestFiles and checks the bytes it writes back for
 * each format. The formats covered are I2 language sources with a field tree or with raw data
 * only, CSV and JSON TextAssets, TSV files, Unity localization bundles with their catalog, and
 * dialogue TextAssets matched by original text. Most tests go through Patch, which passes an
 * InstallConfig that carries only the format, then read the result back with Fields or
 * BundleEntry. An unknown format is expected to throw rather than return false.
 */
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityFriend.Services;
using Xunit;

namespace UnityFriend.Tests;

public class PatcherTests : TestFiles
{
    /// <summary>
    /// The cases find the English column by its name, then by its code in a different letter case,
    /// and then with every array wrapped in an Array child.
    /// </summary>
    [Theory]
    [InlineData("English", "xx", false)]
    [InlineData("Anglicky", "EN", false)]
    [InlineData("English", "en", true)]
    public void I2WithAFieldTreeReplacesTheEnglishColumn(string englishName, string englishCode, bool wrapped)
    {
        // A wrapped array is a field whose single "Array" child holds the elements.
        object Array(object items) => wrapped ? new { Array = items } : items;
        // Items undoes the wrapping when the result is read, so one assertion serves both shapes.
        JToken Items(JToken field) => wrapped ? field["Array"]! : field;
        // Object 1 is an unrelated MonoBehaviour; only the one named I2Languages holds terms, with
        // French in the first column and English in the second.
        var path = Write("resources.assets", SerializedFile(
            MonoBehaviour(1, new { m_Name = "Other" }),
            MonoBehaviour(2, new
            {
                m_Name = "I2Languages",
                mLanguages = Array(new[] { new { Name = "French", Code = "fr" }, new { Name = englishName, Code = englishCode } }),
                mTerms = Array(new[]
                {
                    new { Term = "UI/Start", Languages = Array(new[] { "Commencer", "Start" }) },
                    new { Term = "UI/Quit", Languages = Array(new[] { "Quitter", "Quit" }) },
                })
            })));

        Assert.True(Patch(path, "i2", Entry("UI/Start", "Začít")));

        // Only the English cell of UI/Start should change; UI/Quit has no entry and French stays.
        // Index 1 picks the second object.
        Assert.Equal("""[["Commencer","Začít"],["Quitter","Quit"]]""",
            new JArray(Items(Fields(File.ReadAllBytes(path), 1)["mTerms"]!).Select(t => Items(t["Languages"]!))).ToString(Formatting.None));
    }

    [Fact]
    public void I2WithAStrippedTypeTreeFallsBackToTheRawPatcher()
    {
        // The raw data of a LanguageSource: a term count, then per term its key, type, languages
        // (English first), a flags byte array and a flag.
        var raw = new MemoryStream();
        var writer = new BinaryWriter(raw);
        // A leading aligned string comes first, then the term count of 120.
        WriteAligned(writer, "mTerms");
        writer.Write(120);
        for (int i = 0; i < 120; i++)
        {
            WriteAligned(writer, $"Term/{i:D3}");
            // The term type 0, then a language count of 2 for the two texts that follow.
            writer.Write(0);
            writer.Write(2);
            WriteAligned(writer, $"English text {i:D3}");
            WriteAligned(writer, $"Texte {i:D3}");
            // Two flag bytes, which WriteAligned pads to four.
            WriteAligned(writer, "\u0001\u0001");
            writer.Write(0);
        }
        // This MonoBehaviour has no fields, so its data exists only as the raw bytes appended
        // after the JSON.
        var original = SerializedFile(new { pathId = 1, classId = 114 }).Concat(raw.ToArray()).ToArray();
        var path = Write("resources.assets", original);

        // Term/119's translation is 30 UTF-8 bytes against the 16 of its English text, and the
        // expected output leaves that term untouched while the call still reports success.
        Assert.True(Patch(path, "i2", Entry("Term/000", "Český text"), Entry("Term/119", "Příliš dlouhý český text")));

        // "English text 000" is 16 bytes, so its length prefix is 16. "Český text" is 12 bytes,
        // because Č and ý take two bytes each, and it is written with prefix 12 and four zero
        // bytes. The 20-byte slot and every later offset therefore stay the same.
        var expected = Encoding.UTF8.GetString(original)
            .Replace("\u0010\0\0\0English text 000", "\u000c\0\0\0Český text\0\0\0\0");
        Assert.Equal(expected, Encoding.UTF8.GetString(File.ReadAllBytes(path)));
    }

    /// <summary>
    /// Writes the layout the raw data uses: an int byte length, the UTF-8 bytes, then zero padding
    /// to a multiple of four; for example, the 6 bytes of mTerms get 2 padding bytes.
    /// </summary>
    private static void WriteAligned(BinaryWriter writer, string text)
    {
        var bytes = Encoding.UTF8.GetBytes(text);
        writer.Write(bytes.Length);
        writer.Write(bytes);
        // The outer % 4 yields 0 padding bytes rather than 4 when the length is already a multiple
        // of four, as with the 16-byte English texts.
        writer.Write(new byte[(4 - bytes.Length % 4) % 4]);
    }

    [Fact]
    public void CsvTextAssetReplacesTheEnglishFieldAndKeepsTheRestAsCsv()
    {
        // The config names no TextAsset here, and the test expects only the one named Localization
        // to change.
        var path = Write("resources.assets", SerializedFile(
            TextAsset(1, "Other", "key,en\nmenu.start,Start"),
            TextAsset(2, "Localization",
                "key,en,fr\nmenu.start,Start,Commencer\nmenu.quit,\"Quit, really?\",\"Quitter, vraiment ?\"\n" +
                "menu.hi,\"He said \"\"hi\"\"\",Salut\n")));

        Assert.True(Patch(path, "csv", Entry("menu.start", "Začít, hned")));

        var patched = File.ReadAllBytes(path);
        // Other keeps its exact text, including its \n line ending.
        Assert.Equal("key,en\nmenu.start,Start", (string)Fields(patched, 0)["m_Script"]!);
        // The rewritten CSV ends every row with \r\n, quotes the new value because it holds a
        // comma, and keeps the other quoted fields with their doubled quotes.
        Assert.Equal("key,en,fr\r\nmenu.start,\"Začít, hned\",Commencer\r\nmenu.quit,\"Quit, really?\",\"Quitter, vraiment ?\"\r\n" +
            "menu.hi,\"He said \"\"hi\"\"\",Salut\r\n", (string)Fields(patched, 1)["m_Script"]!);
    }

    /// <summary>
    /// In one case English is nested under a language key and in the other the script is flat; in
    /// both, only a should change, under English or at the top level.
    /// </summary>
    [Theory]
    [InlineData("""{"English": {"a": "A", "b": "B"}, "French": {"a": "A fr"}}""",
        """{"English": {"a": "Á", "b": "B"}, "French": {"a": "A fr"}}""")]
    [InlineData("""{"a": "A", "b": "B"}""", """{"a": "Á", "b": "B"}""")]
    public void JsonTextAssetReplacesByKeyAndTheLastRepeatedKeyWins(string script, string expected)
    {
        var path = Write("resources.assets", SerializedFile(TextAsset(1, "Texts", script)));

        // The JSON format needs the TextAsset name, so this call builds its own InstallConfig. The
        // two entries share key a, and the later one, Á, is expected in the output.
        Assert.True(new AssetsPatcher(AppContext.BaseDirectory).PatchAssets(path,
            new() { Entry("a", "První"), Entry("a", "Á") },
            new Models.InstallConfig { Format = "json_textasset", TextAsset = "Texts" }));

        // Both sides are reparsed and printed compactly, so the comparison covers content and not
        // formatting.
        Assert.Equal(JObject.Parse(expected).ToString(Formatting.None),
            JObject.Parse((string)Fields(File.ReadAllBytes(path))["m_Script"]!).ToString(Formatting.None));
    }

    [Fact]
    public void TsvReplacesTheSecondColumnOfMatchingKeys()
    {
        // The second row has no third column, and only the text column of menu.start should
        // change.
        var path = Write("English.tsv", "key\ttext\tnote\nmenu.start\tStart\tx\nmenu.quit\tQuit\n");

        Assert.True(Patch(path, "tsv", Entry("menu.start", "Začít")));

        // ReadAllLines hides line endings, so this checks content only.
        Assert.Equal(new[] { "key\ttext\tnote", "menu.start\tZačít\tx", "menu.quit\tQuit" }, File.ReadAllLines(path));
    }

    [Fact]
    public void TsvWithNoMatchingKeyFailsAndLeavesTheFile()
    {
        var path = Write("English.tsv", "menu.start\tStart\n");

        // When no key matches, the patch returns false, and comparing the whole text shows that
        // the file was not rewritten.
        Assert.False(Patch(path, "tsv", Entry("menu.other", "Jiné")));

        Assert.Equal("menu.start\tStart\n", File.ReadAllText(path));
    }

    /// <summary>
    /// The entry is given once by numeric id and once by the key that the shared data maps to id
    /// 1001, and both should update the same string.
    /// </summary>
    [Theory]
    [InlineData("1001")]
    [InlineData("menu.start")]
    public void UnityBundleReplacesTheStringTableEntryAndZeroesTheCatalogCrc(string key)
    {
        // The string table is the only entry of its bundle under aa/StandaloneWindows64, next to
        // the shared data bundle, with catalog.json one folder up in aa.
        var bundle = Write("aa/StandaloneWindows64/localization-string-tables-english_assets_all.bundle", Bundle(SerializedFile(
            MonoBehaviour(1, new
            {
                m_Name = "Strings_en",
                m_TableData = new[] { new { m_Id = 1001, m_Localized = "Start" }, new { m_Id = 1002, m_Localized = "Quit" } }
            }))));
        Write("aa/StandaloneWindows64/localization-assets-shared_assets_all.bundle", Bundle(SerializedFile(
            MonoBehaviour(1, new
            {
                m_Name = "Strings Shared Data",
                m_Entries = new[] { new { m_Key = "menu.start", m_Id = 1001 }, new { m_Key = "menu.quit", m_Id = 1002 } }
            }))));
        // The catalog's extra data is two bytes, a four-byte length in the machine's byte order,
        // then UTF-16 JSON holding m_Crc.
        var extraJson = Encoding.Unicode.GetBytes("""{"m_Crc":305419896,"m_Hash":"abc"}""");
        var extra = new byte[] { 9, 9 }.Concat(BitConverter.GetBytes(extraJson.Length)).Concat(extraJson).ToArray();
        var catalog = Write("aa/catalog.json", JsonConvert.SerializeObject(new
        {
            m_BuildResultHash = "hash", m_ExtraDataString = Convert.ToBase64String(extra)
        }));

        Assert.True(Patch(bundle, "unity_bundle", Entry(key, "Začít")));

        Assert.Equal(new[] { "Začít", "Quit" }, Fields(BundleEntry(bundle))["m_TableData"]!.Select(e => (string)e["m_Localized"]!));
        var patchedCatalog = JObject.Parse(File.ReadAllText(catalog));
        var patchedExtra = Convert.FromBase64String((string)patchedCatalog["m_ExtraDataString"]!);
        // The patch is expected to drop m_BuildResultHash and to keep the extra data at its byte
        // length.
        Assert.False(patchedCatalog.ContainsKey("m_BuildResultHash"));
        Assert.Equal(extra.Length, patchedExtra.Length);
        // Offset 6 skips the two bytes and the length. Spaces are removed before comparing, so any
        // space padding that keeps the length passes, while m_Crc must read 0.
        Assert.Equal("""{"m_Crc":0,"m_Hash":"abc"}""", Encoding.Unicode.GetString(patchedExtra, 6, extraJson.Length).Replace(" ", ""));
        // A backup of the catalog is expected beside it.
        Assert.True(File.Exists(catalog + ".backup"));
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void DialogueSystemReplacesDialogueTextsByTheirOriginal(bool inBundle)
    {
        // readme contains Hello there inside a longer sentence that is not JSON, so it must stay.
        // customer nests texts under children, and reactions mixes bare strings with objects that
        // have a text field.
        var assets = SerializedFile(
            TextAsset(1, "readme", "Hello there, not a dialogue"),
            TextAsset(2, "customer", """[{"speaker": "Customer", "text": "Hello there", "children": [{"text": "Bye now"}]}]"""),
            TextAsset(3, "reactions", """{"PriceRejected": ["Bye now", {"text": "Hello there"}]}"""));
        var path = Write("V_release_0.data", inBundle ? Bundle(assets) : assets);

        // Keys k1 and k2 match nothing in the files, so the entries can only be matched by their
        // original text.
        Assert.True(Patch(path, "dialogue_system", Entry("k1", "Ahoj", "Hello there"), Entry("k2", "Nashle", "Bye now")));

        var patched = inBundle ? BundleEntry(path) : File.ReadAllBytes(path);
        var dialogue = JArray.Parse((string)Fields(patched, 1)["m_Script"]!);
        Assert.Equal(new[] { "Ahoj", "Nashle" }, new[] { dialogue[0]["text"], dialogue[0]["children"]![0]!["text"] }.Select(t => (string)t!));
        Assert.Equal("Hello there, not a dialogue", (string)Fields(patched, 0)["m_Script"]!);
        // In reactions, both the bare string and the text field should be replaced.
        Assert.Equal("""{"PriceRejected":["Nashle",{"text":"Ahoj"}]}""", JObject.Parse((string)Fields(patched, 2)["m_Script"]!).ToString(Formatting.None));
    }

    [Fact]
    public void UnknownFormatThrows()
    {
        // The file has no objects, so the exception can come only from the format name.
        var path = Write("resources.assets", SerializedFile());

        Assert.Throws<NotSupportedException>(() => Patch(path, "xml", Entry("a", "b")));
    }
}
