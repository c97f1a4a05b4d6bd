/*
 * Writes translated text into Unity game data in place, using the strategy that matches the
 * configured format: I2 Localization MonoBehaviours, a CSV or JSON TextAsset, a plain
 * tab-separated file, an Addressables string-table bundle, or JSON dialog TextAssets. Each Unity
 * path loads the file through an AssetsManager fed by the class package found at construction. It
 * edits field trees, serializes the result to a sibling ".new" file and then swaps that file over
 * the original. The I2 path falls back to a raw byte-level term scanner when no readable
 * LanguageSource is found. The bundle path resolves text keys through a shared key table and
 * clears CRC values in a nearby catalog.json. Progress and messages leave only through the OnLog
 * and OnProgress events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using AssetsTools.NET;
using AssetsTools.NET.Extra;
using UnityFriend.Models;

namespace UnityFriend.Services
{
    /// <summary>
    /// Patcher pro Unity assets soubory a bundles
    /// Umožňuje modifikaci TextAsset a MonoBehaviour dat
    /// </summary>
    public class AssetsPatcher
    {
        /// <summary>
        /// Path of the class type package loaded into every AssetsManager. It is resolved once in
        /// the constructor and is null when no candidate file exists; PatchAssets rejects that case
        /// before any format runs.
        /// </summary>
        private string _classdataPath;
        /// <summary>
        /// First directory searched for the class package. It is also compared with the application
        /// base directory so the same folder is not probed twice.
        /// </summary>
        private string _exeDirectory;

        /// <summary>
        /// Receives every status line that Log produces, including diagnostics such as PathIDs,
        /// byte offsets and candidate term counts.
        /// </summary>
        public event Action<string>? OnLog;
        /// <summary>
        /// Reports rough percentages. Format methods map their loop position into 0–90 (0–80 for
        /// the bundle paths), then emit fixed steps such as 85, 90, 95 and 100 around saving.
        /// </summary>
        public event Action<int>? OnProgress;

        public AssetsPatcher(string exeDirectory)
        {
            _exeDirectory = exeDirectory;
            // The order matters: FindClassdata reads _exeDirectory, which must already be assigned
            // on the line above.
            _classdataPath = FindClassdata();
        }

        /// <summary>
        /// Entry point; it returns true only after a file has been rewritten. Most failures are
        /// logged and return false. An unknown format throws NotSupportedException, and exceptions
        /// escaping the I2, CSV and JSON paths reach the caller. The format string is lowercased
        /// before matching, so "I2" and "i2" select the same path.
        /// </summary>
        public bool PatchAssets(string assetsPath, List<CsvReader.TranslationEntry> translations, InstallConfig config)
        {
            if (_classdataPath == null)
            {
                Log("ERROR: classdata.tpk not found!");
                Log("Umísti classdata.tpk vedle UnityFriend.exe");
                return false;
            }

            // For both TextAsset formats, config.TextAsset defaults to "Localization". The TSV
            // path never uses the class package, yet it still has to pass the classdata check
            // above.
            return config.Format.ToLowerInvariant() switch
            {
                "i2_localization" or "i2" => PatchI2Localization(assetsPath, translations),
                "csv_textasset" or "csv" => PatchCsvTextAsset(assetsPath, translations, config.TextAsset ?? "Localization"),
                "json_textasset" or "json" => PatchJsonTextAsset(assetsPath, translations, config.TextAsset ?? "Localization"),
                "tsv" => PatchTsvFile(assetsPath, translations),
                "unity_bundle" or "unity_addressables" => PatchUnityBundle(assetsPath, translations),
                "dialogue_system" or "dialog_bundle" => PatchDialogTextAssets(assetsPath, translations),
                _ => throw new NotSupportedException($"Neznámý formát: {config.Format}")
            };
        }

        #region I2 Localization

        /// <summary>
        /// Scans every MonoBehaviour in an assets file for an object with both mTerms and
        /// mLanguages fields. For each term whose Term name is a translation key, it overwrites the
        /// English column. Objects that cannot be deserialized are counted and skipped. If no
        /// LanguageSource turns up, the manager is released and the raw binary scanner takes over.
        /// If one is found but nothing matched, the method returns false without writing.
        /// </summary>
        private bool PatchI2Localization(string assetsPath, List<CsvReader.TranslationEntry> translations)
        {
            Log("Formát: I2 Localization");
            Log($"Soubor: {Path.GetFileName(assetsPath)}");
            Log($"Překladů: {translations.Count}");

            var manager = new AssetsManager();
            manager.LoadClassPackage(_classdataPath);

            // The true argument asks AssetsManager to load the file's dependencies as well. The
            // file is read through the manager until UnloadAll, which is why UnloadAll always
            // precedes deleting the original.
            var assetsInst = manager.LoadAssetsFile(assetsPath, true);
            var assetsFile = assetsInst.file;

            Log($"Unity verze: {assetsFile.Metadata.UnityVersion}");
            // The class database must match the file's Unity version. GetBaseField uses it to
            // build field trees for the objects read below.
            manager.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);

            // Build translation lookup
            var transMap = new Dictionary<string, string>();
            foreach (var t in translations)
            {
                // Assigning through the indexer instead of calling Add means a key repeated in the
                // CSV keeps its last translation instead of throwing.
                transMap[t.Key] = t.Translated;
            }
            Log($"Unikátních klíčů: {transMap.Count}");

            // Find I2 LanguageSource MonoBehaviours
            int patchedCount = 0;
            // foundI2 decides between saving and the raw fallback. patchedCount accumulates across
            // all LanguageSource objects, so a second source adds to the first one's total in the
            // log.
            bool foundI2 = false;
            int totalMonoBehaviours = 0;
            int loadedCount = 0;
            // failedCount only limits how many deserialization errors reach the log; it does not
            // affect the result.
            int failedCount = 0;

            // MonoBehaviours are listed by class ID only, and the script each one belongs to is
            // never checked. The field test below is what identifies a LanguageSource.
            foreach (var info in assetsFile.GetAssetsOfType(AssetClassID.MonoBehaviour))
            {
                totalMonoBehaviours++;

                try
                {
                    // Throws when the field tree cannot be built. The catch at the end of the loop
                    // turns that into a skipped object, and the scan continues with the next
                    // MonoBehaviour.
                    var baseField = manager.GetBaseField(assetsInst, info);
                    loadedCount++;

                    // Log first few for debugging
                    if (loadedCount <= 5)
                    {
                        // Only the first five objects that load are named, which keeps the log
                        // short on files with many scripts.
                        string debugName = baseField["m_Name"]?.AsString ?? "(no name)";
                        Log($"  MonoBehaviour #{loadedCount}: {debugName} (PathID: {info.PathId})");
                    }

                    // Check if this is an I2 LanguageSource
                    var mTerms = baseField["mTerms"];
                    // A missing field comes back as a dummy field, hence the IsDummy test. Both
                    // mTerms and mLanguages must be present for the object to count as a
                    // LanguageSource.
                    if (mTerms == null || mTerms.IsDummy)
                        continue;

                    var mLanguages = baseField["mLanguages"];
                    if (mLanguages == null || mLanguages.IsDummy)
                        continue;

                    foundI2 = true;
                    Log($"Nalezen I2 LanguageSource (PathID: {info.PathId})");

                    // Find English language index
                    int englishIndex = FindLanguageIndex(mLanguages, "English", "en");
                    // When no language is named English or coded en, column 0 is used, so
                    // translations land in whichever language is stored first.
                    if (englishIndex < 0)
                    {
                        Log("Warning: English jazyk nenalezen, používám index 0");
                        englishIndex = 0;
                    }
                    else
                    {
                        Log($"English nalezen na indexu: {englishIndex}");
                    }

                    // Patch terms
                    var terms = GetArrayChildren(mTerms);
                    Log($"Počet termínů: {terms.Count}");

                    // Each term holds a Languages array parallel to mLanguages. Only the slot at
                    // englishIndex is overwritten, and all other language columns of the term stay
                    // as they were.
                    for (int i = 0; i < terms.Count; i++)
                    {
                        var term = terms[i];
                        var termName = term["Term"]?.AsString;
                        if (string.IsNullOrEmpty(termName))
                            continue;

                        // Term names are matched exactly and case-sensitively against the CSV
                        // keys.
                        if (transMap.TryGetValue(termName, out var translation))
                        {
                            var languages = term["Languages"];
                            var languageTexts = languages == null ? null : GetArrayChildren(languages);
                            // The bounds check stops a term with fewer language entries from
                            // throwing. Such a term stays untranslated and is not counted.
                            if (languageTexts != null && englishIndex < languageTexts.Count)
                            {
                                languageTexts[englishIndex].AsString = translation;
                                patchedCount++;
                            }
                        }

                        // Progress update
                        if (i % 500 == 0)
                        {
                            // Progress is scaled to 0–90 within each LanguageSource: with 12 000
                            // terms, i = 6 000 reports 45. Reports fire at i = 0, 500, 1 000 and
                            // so on.
                            OnProgress?.Invoke((int)((float)i / terms.Count * 90));
                        }
                    }

                    // Save the modified asset
                    info.SetNewData(baseField);
                    // SetNewData on the line above stores the edited tree as this object's
                    // replacement. Nothing reaches disk until assetsFile.Write runs after the
                    // loop.
                    Log($"Přepsáno {patchedCount} textů");
                }
                catch (Exception ex)
                {
                    // Only the first ten failures are logged.
                    if (++failedCount <= 10)
                    {
                        // totalMonoBehaviours identifies the failing object by its position in the
                        // scan, not by its PathID.
                        Log($"  MonoBehaviour #{totalMonoBehaviours} skip: {ex.Message}");
                    }
                }
            }

            Log($"Prohledáno MonoBehaviourů: {totalMonoBehaviours} (úspěšně načteno: {loadedCount})");

            // No readable LanguageSource was found. The manager releases the file before the raw
            // path rereads it and rewrites it with plain File calls.
            if (!foundI2)
            {
                Log("ERROR: I2 Localization data nenalezena v souboru!");
                Log("");
                Log("Možné příčiny:");
                Log("1. Hra používá IL2CPP build bez TypeTree (stripped)");
                Log("2. I2 data jsou v jiném souboru (sharedassets0.assets?)");
                Log("3. Hra nepoužívá I2 Localization plugin");
                Log("");
                Log("Zkusím MINIMAL PATCH jako fallback...");

                // Zavři manager pro minimální patcher
                manager.UnloadAll();

                // Zkus minimální patch
                return PatchI2LocalizationRaw(assetsPath, translations);
            }

            // A LanguageSource existed but no key matched. Nothing is written, so the file on disk
            // remains exactly as it was.
            if (patchedCount == 0)
            {
                Log("WARNING: Žádné překlady nebyly aplikovány!");
                Log("Zkontroluj, že klíče v CSV odpovídají klíčům ve hře.");
                manager.UnloadAll();
                return false;
            }

            OnProgress?.Invoke(95);
            Log("Ukládám změny...");

            // Write modified file
            var modifiedPath = assetsPath + ".new";
            // The output goes to a sibling ".new" file because Write still reads unchanged objects
            // from the original file. The replacements set with SetNewData are merged in during
            // this write.
            using (var writer = new AssetsFileWriter(modifiedPath))
            {
                assetsFile.Write(writer);
            }

            // Releasing the manager closes the original file so it can be deleted below.
            manager.UnloadAll();

            // Replace original
            File.Delete(assetsPath);
            // The original is deleted first because File.Move without an overwrite flag fails when
            // the target already exists. The edited copy then takes the original name.
            File.Move(modifiedPath, assetsPath);

            OnProgress?.Invoke(100);
            Log($"HOTOVO: {patchedCount} textů přeloženo do češtiny");

            return true;
        }

        /// <summary>
        /// Find language index by name or code
        /// </summary>
        private int FindLanguageIndex(AssetTypeValueField mLanguages, params string[] names)
        {
            // Matches either the Name or the Code field, case-insensitively. The first language in
            // array order that matches any search name wins, and -1 means nothing matched. For
            // example, with [Czech/cs, English/en] the result is 1.
            var languages = GetArrayChildren(mLanguages);
            for (int i = 0; i < languages.Count; i++)
            {
                var lang = languages[i];
                // A language without a Name or Code field yields null here. Null never equals a
                // search name, so that field just fails to match.
                var name = lang["Name"]?.AsString?.ToLowerInvariant();
                var code = lang["Code"]?.AsString?.ToLowerInvariant();

                foreach (var searchName in names)
                {
                    if (name == searchName.ToLowerInvariant() || code == searchName.ToLowerInvariant())
                        return i;
                }
            }
            return -1;
        }

        #endregion

        #region CSV TextAsset

        /// <summary>
        /// Finds the first TextAsset whose m_Name equals textAssetName exactly and reads its bytes
        /// as UTF-8 CSV, with the key in column 0 and the English text in column 1. Column 1 is
        /// replaced for keys that have a translation, and the first line is kept as a header.
        /// Unlike the I2 path, the file is rewritten whenever the asset is found, even if no key
        /// matched.
        /// </summary>
        private bool PatchCsvTextAsset(string assetsPath, List<CsvReader.TranslationEntry> translations, string textAssetName)
        {
            Log($"Formát: CSV TextAsset");
            Log($"TextAsset: {textAssetName}");

            var manager = new AssetsManager();
            manager.LoadClassPackage(_classdataPath);

            var assetsInst = manager.LoadAssetsFile(assetsPath, true);
            var assetsFile = assetsInst.file;

            Log($"Unity verze: {assetsFile.Metadata.UnityVersion}");
            manager.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);

            // Create translation dictionary
            var transMap = new Dictionary<string, string>();
            foreach (var t in translations)
            {
                transMap[t.Key] = t.Translated;
            }

            bool found = false;
            int patchedCount = 0;

            // Every TextAsset is deserialized to read its name until the requested one turns up.
            foreach (var info in assetsFile.GetAssetsOfType(AssetClassID.TextAsset))
            {
                // An asset whose tree cannot be built throws out of the method, which ends the
                // whole call instead of skipping that asset.
                var baseField = manager.GetBaseField(assetsInst, info);
                var name = baseField["m_Name"].AsString;

                if (name != textAssetName)
                    continue;

                Log($"Nalezen: {name} (PathID: {info.PathId})");
                found = true;

                // Get script content
                var script = baseField["m_Script"].AsByteArray;
                // A leading byte order mark, if present, survives decoding as a U+FEFF character
                // at the start of the header line. Since the header is passed through unchanged,
                // it is written back.
                var content = Encoding.UTF8.GetString(script);

                // Parse CSV
                var lines = content.Split('\n');
                var newLines = new List<string>();

                // Splitting on \n and trimming \r accepts both line-ending styles. The output is
                // rejoined with \r\n, so a file that used bare \n comes back with \r\n throughout.
                for (int i = 0; i < lines.Length; i++)
                {
                    var line = lines[i].TrimEnd('\r');

                    // Keep header/empty lines unchanged
                    if (i == 0 || string.IsNullOrWhiteSpace(line))
                    {
                        // Header and blank lines pass through verbatim, so the row count and row
                        // positions stay the same.
                        newLines.Add(line);
                        continue;
                    }

                    // The shared CsvReader parser removes quoting, so parts holds field values
                    // rather than raw text. EscapeCsvField quotes them again on output.
                    var parts = ParseCsvLine(line);

                    // Find translation and replace
                    if (parts.Count > 1 && transMap.TryGetValue(parts[0], out var translation))
                    {
                        // Only column 1 is replaced, and any further columns are kept. A key that
                        // appears on several rows gets the same translation on each row, and each
                        // row is counted.
                        parts[1] = translation;
                        patchedCount++;
                    }

                    // Every field is escaped again, so untouched fields come out as the CSV they were.
                    newLines.Add(string.Join(",", parts.Select(EscapeCsvField)));

                    // Progress
                    if (i % 100 == 0)
                    {
                        // i counts every line, including the header, but blank lines skip this
                        // report because of the continue above. With 1 001 lines, i = 500 reports
                        // 44 (500/1001 × 90, truncated).
                        OnProgress?.Invoke((int)((float)i / lines.Length * 90));
                    }
                }

                // Set new content
                var newContent = string.Join("\r\n", newLines);
                // The whole script is replaced in one piece. Its byte length may differ from the
                // old one because the asset is reserialized, not patched in place.
                baseField["m_Script"].AsByteArray = Encoding.UTF8.GetBytes(newContent);
                info.SetNewData(baseField);

                Log($"Přepsáno {patchedCount} textů");
                // Only the first asset with a matching name is edited; later TextAssets with the
                // same name are left alone.
                break;
            }

            // A missing asset is a failure and nothing is written. The manager is released so the
            // file is not held open.
            if (!found)
            {
                Log($"ERROR: TextAsset '{textAssetName}' nenalezen!");
                manager.UnloadAll();
                return false;
            }

            OnProgress?.Invoke(95);
            Log("Ukládám změny...");

            // Write modified file
            var modifiedPath = assetsPath + ".new";
            using (var writer = new AssetsFileWriter(modifiedPath))
            {
                assetsFile.Write(writer);
            }

            manager.UnloadAll();

            File.Delete(assetsPath);
            File.Move(modifiedPath, assetsPath);

            OnProgress?.Invoke(100);
            Log($"HOTOVO: {patchedCount} textů přeloženo");

            return true;
        }

        #endregion

        #region JSON TextAsset

        /// <summary>
        /// Edits a named JSON TextAsset that has one of two shapes. In the first, an English,
        /// english or en child object holds the keys as properties. In the second, the keys are the
        /// top-level properties. A matching property value is replaced by the translated string
        /// whatever its previous type. The document is reindented on output, so its formatting can
        /// differ from the source even where no value changed.
        /// </summary>
        private bool PatchJsonTextAsset(string assetsPath, List<CsvReader.TranslationEntry> translations, string textAssetName)
        {
            Log($"Formát: JSON TextAsset");
            Log($"TextAsset: {textAssetName}");

            var manager = new AssetsManager();
            manager.LoadClassPackage(_classdataPath);

            var assetsInst = manager.LoadAssetsFile(assetsPath, true);
            var assetsFile = assetsInst.file;

            Log($"Unity verze: {assetsFile.Metadata.UnityVersion}");
            manager.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);

            // With duplicate keys, the last translation wins, as in the other formats.
            var transMap = translations.GroupBy(t => t.Key).ToDictionary(g => g.Key, g => g.Last().Translated);

            bool found = false;
            int patchedCount = 0;

            foreach (var info in assetsFile.GetAssetsOfType(AssetClassID.TextAsset))
            {
                var baseField = manager.GetBaseField(assetsInst, info);
                var name = baseField["m_Name"].AsString;

                if (name != textAssetName)
                    continue;

                Log($"Nalezen: {name} (PathID: {info.PathId})");
                found = true;

                var script = baseField["m_Script"].AsByteArray;
                var content = Encoding.UTF8.GetString(script);

                // Parse JSON; invalid JSON releases the file before the error goes on
                JObject json;
                // JObject.Parse requires an object at the root. An array or invalid text throws
                // JsonException, which is rethrown to the caller after the manager lets go of the
                // file.
                try { json = JObject.Parse(content); }
                catch (JsonException) { manager.UnloadAll(); throw; }

                // Look for English language
                var english = json["English"] as JObject
                           ?? json["english"] as JObject
                           ?? json["en"] as JObject;

                // A language key whose value is not an object is treated as absent. When none of
                // the three keys holds an object, the whole root is treated as the flat shape.
                if (english == null)
                {
                    // Try direct key replacement
                    Log("Struktura: přímá (bez language keys)");
                    // ToList takes a snapshot, so the enumeration does not depend on the
                    // assignments made inside the loop.
                    foreach (var prop in json.Properties().ToList())
                    {
                        if (transMap.TryGetValue(prop.Name, out var translation))
                        {
                            // Only top-level names are matched. Nested objects are neither
                            // searched nor changed in the flat shape.
                            json[prop.Name] = translation;
                            patchedCount++;
                        }
                    }
                }
                else
                {
                    Log("Struktura: s language keys (English)");
                    // Only the properties of the English object are matched; other language
                    // objects at the root stay unchanged.
                    foreach (var prop in english.Properties().ToList())
                    {
                        if (transMap.TryGetValue(prop.Name, out var translation))
                        {
                            english[prop.Name] = translation;
                            patchedCount++;
                        }
                    }
                }

                // Convert back to JSON (Indented) and preserve \r\n
                var newJson = json.ToString(Formatting.Indented);
                // Normalizing to \n and then expanding to \r\n gives CRLF line breaks whatever
                // newline the indented writer used, and it never doubles an existing \r.
                newJson = newJson.Replace("\r\n", "\n").Replace("\n", "\r\n"); // Ensure consistent \r\n

                baseField["m_Script"].AsByteArray = Encoding.UTF8.GetBytes(newJson);
                info.SetNewData(baseField);

                Log($"Přepsáno {patchedCount} textů");
                // As in the CSV path, only the first asset with the requested name is edited.
                break;
            }

            if (!found)
            {
                Log($"ERROR: TextAsset '{textAssetName}' nenalezen!");
                manager.UnloadAll();
                return false;
            }

            OnProgress?.Invoke(95);
            Log("Ukládám změny...");

            var modifiedPath = assetsPath + ".new";
            using (var writer = new AssetsFileWriter(modifiedPath))
            {
                assetsFile.Write(writer);
            }

            manager.UnloadAll();

            File.Delete(assetsPath);
            File.Move(modifiedPath, assetsPath);

            OnProgress?.Invoke(100);
            Log($"HOTOVO: {patchedCount} textů přeloženo");

            return true;
        }

        #endregion

        #region TSV File

        /// <summary>
        /// Works on a loose text file, not on Unity data. Each line is split on tabs, and when
        /// column 0 is a known key, column 1 is replaced and the other columns are kept. The file
        /// is rewritten in place only if at least one line changed, and any I/O error is logged and
        /// turned into false.
        /// </summary>
        private bool PatchTsvFile(string tsvPath, List<CsvReader.TranslationEntry> translations)
        {
            Log($"Formát: TSV (plain text)");
            Log($"Soubor: {Path.GetFileName(tsvPath)}");
            Log($"Překladů: {translations.Count}");

            // Build translation lookup
            var transMap = new Dictionary<string, string>();
            foreach (var t in translations)
            {
                transMap[t.Key] = t.Translated;
            }

            try
            {
                // Read file with BOM detection
                var encoding = new UTF8Encoding(encoderShouldEmitUTF8Identifier: true);
                // ReadAllLines still detects a byte order mark by itself. WriteAllLines with this
                // encoding writes a UTF-8 BOM, so the output starts with one even when the input
                // had none.
                var lines = File.ReadAllLines(tsvPath, encoding);
                Log($"Řádků v souboru: {lines.Length}");

                var newLines = new List<string>();
                int patchedCount = 0;

                for (int lineNum = 0; lineNum < lines.Length; lineNum++)
                {
                    var line = lines[lineNum];
                    // Tabs are plain separators with no quoting rule, and each column is taken
                    // exactly as it appears between tabs.
                    var parts = line.Split('\t');

                    // Lines without a tab are copied unchanged. A translated line keeps every
                    // column from index 2 onward.
                    if (parts.Length >= 2)
                    {
                        var key = parts[0];

                        if (transMap.TryGetValue(key, out var translation))
                        {
                            parts[1] = translation;
                            // Only lines that change are rejoined; all other lines are kept
                            // exactly as read.
                            line = string.Join("\t", parts);
                            patchedCount++;
                        }
                    }

                    newLines.Add(line);

                    // Progress
                    if (lineNum % 500 == 0)
                    {
                        OnProgress?.Invoke((int)((float)lineNum / lines.Length * 90));
                    }
                }

                // When nothing matched, the file is not rewritten at all.
                if (patchedCount == 0)
                {
                    Log("WARNING: Žádné překlady nebyly aplikovány!");
                    Log("Zkontroluj, že klíče odpovídají.");
                    return false;
                }

                OnProgress?.Invoke(95);
                Log("Ukládám změny...");

                // WriteAllLines ends every line, including the last, with Environment.NewLine, so
                // line endings follow the running platform rather than the source file.
                File.WriteAllLines(tsvPath, newLines, encoding);

                OnProgress?.Invoke(100);
                Log($"HOTOVO: {patchedCount} textů přeloženo");

                return true;
            }
            catch (Exception ex)
            {
                Log($"ERROR: {ex.Message}");
                return false;
            }
        }

        #endregion

        #region Unity Bundle (SharedTableData V2)

        /// <summary>
        /// Patch Unity Addressables SharedTableData bundle.
        /// Hra používá lokalizační stringy jako numerická ID (hash klíčů).
        /// CSV obsahuje překlad mapovaný na: key → hash(key) → český text.
        /// Catalog.json CRC fields jsou nastaveny na 0 pro bypass validace.
        /// </summary>
        private bool PatchUnityBundle(string bundlePath, List<CsvReader.TranslationEntry> translations)
        {
            // Works in three stages. It builds a map from numeric string ID to translation,
            // rewrites m_Localized in matching entries of every MonoBehaviour that has m_TableData
            // inside entry 0 of the bundle, and then repacks the bundle and adjusts catalog.json.
            // The shared bundle is looked up before the key type is checked, so it must exist even
            // when all CSV keys are numeric.
            Log("Formát: Unity Addressables Bundle");
            Log($"Bundle: {Path.GetFileName(bundlePath)}");
            Log($"Překladů: {translations.Count}");

            if (!File.Exists(bundlePath))
            {
                Log($"ERROR: Bundle soubor nenalezen: {bundlePath}");
                return false;
            }

            // Najdi shared bundle (SharedTableData)
            var bundleDir = Path.GetDirectoryName(bundlePath)!;
            // The search covers the bundle's own folder and, for one pattern, its parent folder;
            // FindSharedBundle lists the order.
            var sharedBundlePath = FindSharedBundle(bundleDir);
            if (sharedBundlePath == null)
            {
                Log("ERROR: Shared bundle (SharedTableData) nenalezen!");
                Log($"Hledám v: {bundleDir}");
                Log("Očekávám soubor obsahující 'shared' v názvu (*.bundle)");
                return false;
            }

            // Mapování klíč → překlad
            // Priorita: 1) numerické klíče přímo (stringId), 2) text klíče přes SharedTableData hash
            var stringIdToTranslation = new Dictionary<long, string>();

            // Zkus nejdřív numerické klíče (pokud jsou v CSV jako čísla)
            bool hasNumericKeys = translations.Count > 0 && translations.All(t => long.TryParse(t.Key, out _));

            // Numeric mode requires every key to parse as a long, so a single text key sends the
            // whole list through the shared table. An empty list is never numeric; it ends with no
            // mapping and fails below.
            if (hasNumericKeys)
            {
                // Klíče jsou přímo stringIdy
                Log("Klíče jsou numerická ID - přímé mapování na StringTable");
                foreach (var t in translations)
                {
                    if (long.TryParse(t.Key, out var id))
                    {
                        // A repeated ID keeps its last translation.
                        stringIdToTranslation[id] = t.Translated;
                    }
                }
                Log($"Mapováno {stringIdToTranslation.Count} překladů");
            }
            else
            {
                // Klíče jsou textové - musíme najít hashe přes SharedTableData
                Log($"Shared bundle: {Path.GetFileName(sharedBundlePath)}");

                Dictionary<string, long> keyToHash;
                try
                {
                    // The shared table is read by a separate manager that is released before this
                    // method creates its own, so only one bundle is open at a time.
                    keyToHash = LoadSharedTableData(sharedBundlePath);
                }
                catch (Exception ex)
                {
                    Log($"ERROR: Nepodařilo se načíst SharedTableData: {ex.Message}");
                    return false;
                }

                // An empty key table is fatal, because no text key could then be resolved.
                if (keyToHash.Count == 0)
                {
                    Log("ERROR: SharedTableData neobsahuje žádné klíče!");
                    return false;
                }

                Log($"Načteno {keyToHash.Count} klíčů ze SharedTableData");

                int notFound = 0;
                foreach (var t in translations)
                {
                    // Keys are matched exactly and case-sensitively against m_Key. Two keys with
                    // the same ID write the same slot, and the later one wins.
                    if (keyToHash.TryGetValue(t.Key, out var hash))
                    {
                        stringIdToTranslation[hash] = t.Translated;
                    }
                    else
                    {
                        notFound++;
                        // Only the first five misses are named. The summary line below reports the
                        // rest; for example, 12 misses print 5 names and then a count of 7.
                        if (notFound <= 5)
                        {
                            Log($"  Klíč nenalezen: \"{t.Key}\"");
                        }
                    }
                }

                if (notFound > 5)
                {
                    Log($"  ... a dalších {notFound - 5} nenalezených klíčů");
                }

                Log($"Mapováno {stringIdToTranslation.Count} překladů na ID");
            }

            // This happens when every text key missed the shared table, or when the numeric list
            // mapped nothing.
            if (stringIdToTranslation.Count == 0)
            {
                Log("ERROR: Žádný překlad nebyl namapován!");
                return false;
            }

            // Načti localization bundle a patchni
            var manager = new AssetsManager();
            manager.LoadClassPackage(_classdataPath);

            try
            {
                // Entry 0 of the bundle must be the serialized file that holds the tables.
                // loadDeps: false keeps the bundles it refers to from being opened.
                var bundleInst = manager.LoadBundleFile(bundlePath, true);
                var assetsInst = manager.LoadAssetsFileFromBundle(bundleInst, 0, loadDeps: false);
                var assetsFile = assetsInst.file;

                Log($"Unity verze: {assetsFile.Metadata.UnityVersion}");
                manager.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);

                int patchedCount = 0;
                bool foundTable = false;

                // Every MonoBehaviour with a real m_TableData counts as a string table. Several
                // tables in one bundle are all patched from the same ID map.
                foreach (var info in assetsFile.GetAssetsOfType(AssetClassID.MonoBehaviour))
                {
                    try
                    {
                        var baseField = manager.GetBaseField(assetsInst, info);

                        // Hledej m_TableData (SharedTableData V2 struktura)
                        var tableData = baseField["m_TableData"];
                        if (tableData == null || tableData.IsDummy)
                            continue;

                        foundTable = true;
                        var tableName = baseField["m_Name"]?.AsString ?? "(unknown)";
                        Log($"StringTable: {tableName} (PathID: {info.PathId})");

                        // Iteruj přes záznamy
                        var entries = GetArrayChildren(tableData);
                        Log($"  Záznamů v tabulce: {entries.Count}");

                        int tablePatched = 0;
                        for (int i = 0; i < entries.Count; i++)
                        {
                            var entry = entries[i];
                            // m_Id is read as a 64-bit value and looked up in the map. An entry
                            // whose ID has no translation is left unchanged.
                            long id = entry["m_Id"].AsLong;

                            if (stringIdToTranslation.TryGetValue(id, out var translation))
                            {
                                entry["m_Localized"].AsString = translation;
                                tablePatched++;
                                patchedCount++;
                            }

                            // Unlike the other paths, progress follows applied translations rather
                            // than loop position: 300 of 1 200 mapped translations reports 20. It
                            // is checked every 200 entries, starting at entry 0.
                            if (i % 200 == 0)
                                OnProgress?.Invoke((int)((float)patchedCount / stringIdToTranslation.Count * 80));
                        }

                        // The tree is stored back even when tablePatched is zero, so tables
                        // without a match are reserialized as well.
                        info.SetNewData(baseField);
                        Log($"  Přepsáno: {tablePatched} textů");
                    }
                    catch (Exception ex)
                    {
                        // A table that fails here is skipped without stopping the others.
                        // foundTable stays set if the failure came after the m_TableData check.
                        Log($"  MonoBehaviour skip: {ex.Message}");
                    }
                }

                // When no MonoBehaviour has m_TableData, the bundle on disk is left as it was.
                if (!foundTable)
                {
                    Log("ERROR: StringTable nenalezena v bundle!");
                    Log("Bundle možná neobsahuje lokalizační data.");
                    manager.UnloadAll();
                    return false;
                }

                // Tables exist but no ID matched, so the bundle is not replaced.
                if (patchedCount == 0)
                {
                    Log("WARNING: Žádné překlady nebyly aplikovány!");
                    Log("Zkontroluj, že klíče odpovídají.");
                    manager.UnloadAll();
                    return false;
                }

                OnProgress?.Invoke(85);
                Log("Sestavuji modifikovaný bundle...");

                // Serializuj modifikovaný assets do paměti
                byte[] modifiedBytes;
                // The modified serialized file is built in memory first, because the bundle writer
                // needs the replacement bytes while it is still reading the original bundle.
                using (var ms = new MemoryStream())
                {
                    using (var writer = new AssetsFileWriter(ms))
                    {
                        assetsFile.Write(writer);
                    }
                    modifiedBytes = ms.ToArray();
                }

                // Nastav replacer na bundle entry 0 (SerializedFile)
                var dirInfo = BundleHelper.GetDirInfo(bundleInst.file, 0);
                // The replacer makes the bundle writer take entry 0 from this buffer instead of
                // the original data when the bundle is saved.
                dirInfo.Replacer = new ContentReplacerFromBuffer(modifiedBytes);

                OnProgress?.Invoke(90);
                Log("Ukládám bundle...");

                var modifiedBundlePath = bundlePath + ".new";
                // The bundle is written to a sibling file while bundleInst still reads from the
                // original. UnloadAll afterwards releases the original so it can be deleted.
                using (var writer = new AssetsFileWriter(modifiedBundlePath))
                {
                    bundleInst.file.Write(writer);
                }

                manager.UnloadAll();

                // Nahraď originál modifikovaným
                File.Delete(bundlePath);
                File.Move(modifiedBundlePath, bundlePath);

                OnProgress?.Invoke(95);
                // The catalog is adjusted only after the bundle has been replaced. Its failures
                // only log a warning, so the method still reports success.
                PatchCatalogJson(bundleDir);

                OnProgress?.Invoke(100);
                Log($"HOTOVO: {patchedCount} textů přeloženo v bundle");

                return true;
            }
            catch (Exception ex)
            {
                Log($"ERROR: {ex.Message}");
                // Cleanup errors are swallowed so that the original failure message is the one
                // reported.
                try { manager.UnloadAll(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Načte SharedTableData bundle a vrací Dictionary klíč→hash.
        /// Hledá MonoBehaviour s strukturou: m_Entries = [{m_Key: string, m_Id: long}, ...]
        /// </summary>
        private Dictionary<string, long> LoadSharedTableData(string sharedBundlePath)
        {
            // Collects pairs of m_Key and m_Id from every MonoBehaviour with an m_Entries field in
            // entry 0 of the shared bundle. Entries with an empty key are dropped, and a key found
            // in more than one table keeps the ID from the last one read. Errors loading the
            // bundle itself reach the caller, while an unreadable object is logged and skipped.
            var keyToHash = new Dictionary<string, long>();

            var tempManager = new AssetsManager();
            tempManager.LoadClassPackage(_classdataPath);

            try
            {
                var bundleInst = tempManager.LoadBundleFile(sharedBundlePath, true);
                var assetsInst = tempManager.LoadAssetsFileFromBundle(bundleInst, 0, loadDeps: false);
                var assetsFile = assetsInst.file;

                tempManager.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);

                foreach (var info in assetsFile.GetAssetsOfType(AssetClassID.MonoBehaviour))
                {
                    try
                    {
                        var baseField = tempManager.GetBaseField(assetsInst, info);
                        var entries = baseField["m_Entries"];
                        // Objects without m_Entries are ignored.
                        if (entries == null || entries.IsDummy)
                            continue;

                        var name = baseField["m_Name"]?.AsString ?? "(unknown)";
                        var entryList = GetArrayChildren(entries);
                        Log($"  SharedTableData: {name} ({entryList.Count} klíčů)");

                        foreach (var entry in entryList)
                        {
                            // m_Id is read before the key is checked, so an entry whose fields
                            // cannot be read throws and skips the rest of that table.
                            long id = entry["m_Id"].AsLong;
                            string key = entry["m_Key"].AsString;
                            if (!string.IsNullOrEmpty(key))
                            {
                                keyToHash[key] = id;
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        Log($"  SharedTableData skip: {ex.Message}");
                    }
                }
            }
            finally
            {
                // The finally block makes the temporary manager release the shared bundle even
                // when loading throws.
                tempManager.UnloadAll();
            }

            return keyToHash;
        }

        /// <summary>
        /// Získá seznam prvků z pole v AssetTypeValueField.
        /// Unity serializuje pole jako: Array { size: int, data: [items] }
        /// </summary>
        private List<AssetTypeValueField> GetArrayChildren(AssetTypeValueField field)
        {
            // A serialized array usually appears as a field with a single wrapper child whose
            // children are the elements. When the field has exactly one child and that child has
            // children, those children are returned. Otherwise the field's own children are
            // returned.
            if (field.Children.Count == 1)
            {
                var first = field.Children[0];
                if (first.Children.Count > 0)
                    return first.Children;
            }
            // Fallback: přímé děti
            return field.Children;
        }

        /// <summary>
        /// Najde shared bundle v adresáři (SharedTableData).
        /// </summary>
        private string? FindSharedBundle(string directory)
        {
            // Search order: localization*shared*.bundle in this folder, then any *shared*.bundle
            // here, then localization*shared*.bundle in the parent folder. Within one pattern, the
            // first name that Directory.GetFiles returns wins, and that order is not guaranteed to
            // be sorted.
            if (!Directory.Exists(directory)) return null;

            // Priorita: localization*shared*.bundle
            var shared = Directory.GetFiles(directory, "localization*shared*.bundle");
            if (shared.Length > 0) return shared[0];

            // Fallback: jakýkoli bundle s "shared" v názvu
            shared = Directory.GetFiles(directory, "*shared*.bundle");
            if (shared.Length > 0) return shared[0];

            // Zkus nadřazený adresář
            var parentDir = Path.GetDirectoryName(directory);
            if (parentDir != null)
            {
                shared = Directory.GetFiles(parentDir, "localization*shared*.bundle");
                if (shared.Length > 0) return shared[0];
            }

            return null;
        }

        /// <summary>
        /// Patchne catalog.json pro bypass CRC validace Addressables.
        /// Odstraní m_BuildResultHash a nastaví CRC v záznamech m_ExtraDataString na 0.
        /// </summary>
        private void PatchCatalogJson(string bundleDir)
        {
            // Catalog se hledá v nadřazeném adresáři, v adresáři bundlu a o úroveň výš
            string? catalogPath = null;

            // dataDir is one level above the bundle folder. It is reused for the third candidate,
            // which is two levels above the bundle folder.
            var dataDir = Path.GetDirectoryName(bundleDir);
            if (dataDir != null)
            {
                var candidate = Path.Combine(dataDir, "catalog.json");
                if (File.Exists(candidate)) catalogPath = candidate;
            }

            if (catalogPath == null)
            {
                var candidate = Path.Combine(bundleDir, "catalog.json");
                if (File.Exists(candidate)) catalogPath = candidate;
            }

            if (catalogPath == null && dataDir != null)
            {
                var gameRoot = Path.GetDirectoryName(dataDir);
                if (gameRoot != null)
                {
                    var rootCatalog = Path.Combine(gameRoot, "catalog.json");
                    if (File.Exists(rootCatalog)) catalogPath = rootCatalog;
                }
            }

            if (catalogPath == null)
            {
                Log("Catalog.json nenalezen - přeskakuji CRC patch");
                Log("(Hra možná nepoužívá Addressables catalog)");
                return;
            }

            Log($"Catalog: {catalogPath}");

            try
            {
                var catalogJson = File.ReadAllText(catalogPath, Encoding.UTF8);
                // The catalog must have a JSON object at its root. A parse failure ends in the
                // warning below and leaves the file untouched.
                var root = JObject.Parse(catalogJson);
                bool modified = false;

                // 1. Odstraň m_BuildResultHash (Addressables 1.20+)
                if (root.ContainsKey("m_BuildResultHash"))
                {
                    // Removing the build hash does not depend on the CRCs, and on its own it marks
                    // the catalog as modified.
                    Log("Odstraňuji m_BuildResultHash");
                    root.Remove("m_BuildResultHash");
                    modified = true;
                }

                // 2. Patch CRC v m_ExtraDataString
                var extraDataToken = root["m_ExtraDataString"];
                // Only a string token is handled; a missing or non-string value skips the CRC
                // step.
                if (extraDataToken != null && extraDataToken.Type == JTokenType.String)
                {
                    // Invalid base64 throws FormatException, which also ends in the warning
                    // without writing anything.
                    string extraBase64 = extraDataToken.Value<string>()!;
                    var extraRaw = Convert.FromBase64String(extraBase64);

                    // Returns null when no CRC was nonzero, so a catalog whose CRCs are already
                    // zero counts as unchanged here.
                    var patchedBase64 = PatchExtraDataCrc(extraRaw);
                    if (patchedBase64 != null)
                    {
                        root["m_ExtraDataString"] = patchedBase64;
                        modified = true;
                    }
                }

                // A second run finds neither a build hash nor a nonzero CRC, so the file is not
                // rewritten.
                if (!modified)
                {
                    Log("Catalog.json nevyžaduje CRC patch - ponechávám beze změny");
                    return;
                }

                // Záloha catalog.json
                var backupPath = catalogPath + ".backup";
                // The backup is taken only once, so it keeps the catalog as it was before the
                // first patch across later runs.
                if (!File.Exists(backupPath))
                {
                    File.Copy(catalogPath, backupPath);
                    Log("Záloha katalogu vytvořena");
                }

                // Ulož bez BOM (Unity is fussy)
                var outputJson = root.ToString(Formatting.None);
                // UTF8Encoding(false) writes no byte order mark, and the JSON is written on a
                // single line without indentation.
                File.WriteAllText(catalogPath, outputJson, new UTF8Encoding(false));
                Log("Catalog.json patchnut (CRC bypass)");
            }
            catch (Exception ex)
            {
                Log($"WARNING: Catalog patch selhal: {ex.Message}");
                Log("Hra může odmítat modifikovaný bundle");
            }
        }

        /// <summary>
        /// Projde m_ExtraDataString JSON záznamy a nastaví CRC na 0.
        /// Struktura: [4-byte-len][JSON UTF16LE v0][4-byte-len][JSON UTF16LE v1]...
        /// Pokud JSON je kratší, doplní mezerami (stejná délka).
        /// </summary>
        private string? PatchExtraDataCrc(byte[] extraRaw)
        {
            // Walks the buffer as a sequence of length-prefixed UTF-16LE JSON blocks. Each block
            // is found by searching for the encoded "{" and reading the four bytes before it as
            // the block's byte length. Bytes between blocks are copied through. Each parsed block
            // is written out again with m_Crc set to 0 and a recomputed prefix. The result is
            // returned only when at least one CRC changed.
            var result = new List<byte[]>();
            int searchStart = 0;
            int patchedCount = 0;

            // Najdi všechny JSON bloky: hledáme "{" v UTF16LE (7b 00) s délkovým prefixem před ním
            var jsonStart = Encoding.Unicode.GetBytes("{");

            // searchStart only moves forward, to the end of the last handled block. The loop ends
            // when the buffer is exhausted or when a break has copied the remainder.
            while (searchStart < extraRaw.Length)
            {
                int jsonPos = FindBytesFrom(extraRaw, jsonStart, searchStart);
                // A brace within the first four bytes has no room for a length prefix before it,
                // so from there on the remaining bytes are copied as they are.
                if (jsonPos == -1 || jsonPos < 4)
                {
                    // Zbytek bez JSON bloku zkopíruj beze změny
                    var rest = new byte[extraRaw.Length - searchStart];
                    Array.Copy(extraRaw, searchStart, rest, 0, rest.Length);
                    result.Add(rest);
                    break;
                }

                // Example: a brace at offset 40 with searchStart 30 gives lenPos 36. Bytes 30–35
                // are copied as padding, and the uint at 36 is read as the block length.
                int lenPos = jsonPos - 4;
                if (lenPos > searchStart)
                {
                    // Bajty před délkovým prefixem = padding, zkopíruj
                    var padding = new byte[lenPos - searchStart];
                    Array.Copy(extraRaw, searchStart, padding, 0, padding.Length);
                    result.Add(padding);
                }

                // The prefix is a byte count, not a character count: 60 bytes means 30 UTF-16
                // characters, so jsonEnd is jsonPos + 60.
                uint jsonUtf16Len = BitConverter.ToUInt32(extraRaw, lenPos);
                int jsonEnd = jsonPos + (int)jsonUtf16Len;

                // A block that runs past the end of the buffer is copied from its prefix onward
                // unchanged, and the scan stops.
                if (jsonEnd > extraRaw.Length)
                {
                    // Neúplný blok zkopíruj beze změny
                    var tail = new byte[extraRaw.Length - lenPos];
                    Array.Copy(extraRaw, lenPos, tail, 0, tail.Length);
                    result.Add(tail);
                    break;
                }

                var jsonBytes = new byte[jsonEnd - jsonPos];
                Array.Copy(extraRaw, jsonPos, jsonBytes, 0, jsonBytes.Length);

                try
                {
                    var jsonStr = Encoding.Unicode.GetString(jsonBytes);
                    // originalCharLen counts UTF-16 code units, which is the unit the padding
                    // below compares.
                    int originalCharLen = jsonStr.Length;

                    var entry = JObject.Parse(jsonStr);

                    // Nastav m_Crc na 0 pokud je nenulové
                    if (entry.ContainsKey("m_Crc") && entry["m_Crc"]!.Value<long>() != 0)
                    {
                        entry["m_Crc"] = 0;
                        patchedCount++;
                    }

                    // Compact output can be shorter than the source when the source had
                    // whitespace. Setting a CRC such as 1234567890 to 0 also shortens the text by
                    // nine characters.
                    var patched = entry.ToString(Formatting.None);

                    // Doplň na stejnou délku
                    int charDiff = originalCharLen - patched.Length;
                    // Padding keeps the length equal to the original. A 200-character block that
                    // reserializes to 191 characters gets nine spaces before its final brace, so
                    // 400 bytes go back in, and spaces before } are valid JSON. When the new text
                    // is longer, no padding is added and the prefix grows to match.
                    if (charDiff > 0)
                    {
                        // Doplň mezerami před poslední '}'
                        patched = patched.Substring(0, patched.Length - 1) + new string(' ', charDiff) + "}";
                    }

                    var patchedBytes = Encoding.Unicode.GetBytes(patched);

                    // Prefix + patched JSON
                    var prefixBytes = BitConverter.GetBytes((uint)patchedBytes.Length);
                    // The prefix is rebuilt from the actual byte count, so it is correct whether
                    // or not padding made the lengths equal.
                    result.Add(prefixBytes);
                    result.Add(patchedBytes);
                }
                catch
                {
                    // Pokud nelze parsovat, zkopíruj beze změny
                    var origBytes = new byte[jsonEnd - lenPos];
                    // A block that does not parse as JSON is kept with its original prefix and
                    // bytes, so unrecognised data passes through untouched.
                    Array.Copy(extraRaw, lenPos, origBytes, 0, origBytes.Length);
                    result.Add(origBytes);
                }

                searchStart = jsonEnd;
            }

            // Returning null when no CRC was nonzero tells the caller to leave m_ExtraDataString
            // alone, even if some blocks were reformatted in the result list.
            if (patchedCount > 0)
            {
                // Sestav výsledný byte array
                var totalSize = result.Sum(b => b.Length);
                // Chunks are concatenated in the order they were read, which keeps the blocks and
                // the bytes between them in place.
                var finalBytes = new byte[totalSize];
                int offset = 0;
                foreach (var chunk in result)
                {
                    Array.Copy(chunk, 0, finalBytes, offset, chunk.Length);
                    offset += chunk.Length;
                }

                Log($"  CRC nastaveno na 0 v {patchedCount} záznamech");
                return Convert.ToBase64String(finalBytes);
            }

            return null;
        }

        #endregion

        #region Helper Methods

        // A doubled "" inside quotes reads as one quote, as in the legacy CSV.
        private List<string> ParseCsvLine(string line) => CsvReader.ParseCsvLine(line, ',');

        /// <summary>
        /// Quotes a field only when it contains a comma, a quote or a line feed, and doubles any
        /// inner quotes, so a"b becomes "a""b". A field containing only a carriage return is
        /// written unquoted.
        /// </summary>
        private string EscapeCsvField(string field)
        {
            if (field.Contains(',') || field.Contains('"') || field.Contains('\n'))
            {
                return $"\"{field.Replace("\"", "\"\"")}\"";
            }
            return field;
        }

        /// <summary>
        /// Returns the first class package that exists among the executable directory, the
        /// application base directory and two fixed tool paths. Returns null when none exists,
        /// which PatchAssets then reports.
        /// </summary>
        private string? FindClassdata()
        {
            // Check exe directory first
            var path = Path.Combine(_exeDirectory, "classdata.tpk");
            if (File.Exists(path))
                return path;

            // Check AppDomain base directory (where .dll is)
            var baseDir = AppDomain.CurrentDomain.BaseDirectory;
            // Skips the second probe when both directories are the same string.
            if (baseDir != _exeDirectory)
            {
                path = Path.Combine(baseDir, "classdata.tpk");
                if (File.Exists(path))
                    return path;
            }

            // Development paths
            var devPaths = new[]
            {
                @"D:\Tools\UABEA\classdata.tpk",
                @"C:\Tools\UABEA\classdata.tpk",
            };

            foreach (var p in devPaths)
            {
                if (File.Exists(p))
                    return p;
            }

            return null;
        }

        /// <summary>
        /// Single route for all messages. With no subscriber attached, messages are dropped.
        /// </summary>
        private void Log(string message)
        {
            OnLog?.Invoke(message);
        }

        #endregion

        #region Dialog TextAssets (VinylShop etc.)

        /// <summary>
        /// Patch dialog TextAssets ve Unity .data souboru (např. V_release_0.data).
        /// Tyto soubory obsahují JSON dialogy v formátu:
        /// [{ "speaker": "Customer", "text": "..." }, { ..., "children": [...] }]
        /// nebo slovníky s PriceRejected, TimeRejected, Accepted atd.
        /// </summary>
        private bool PatchDialogTextAssets(string dataPath, List<CsvReader.TranslationEntry> translations)
        {
            // Translates by original text instead of by key. Every TextAsset whose content parses
            // as JSON in a recognised dialog shape has its matching text strings replaced. The
            // input may be a bundle, in which case entry 0 is edited and the bundle repacked, or a
            // plain serialized file; the choice depends on whether bundle loading throws. Nothing
            // is written when no string matched, and any later failure is logged and returns
            // false.
            Log($"Formát: Dialog TextAssets (Unity Data Bundle)");
            Log($"Soubor: {Path.GetFileName(dataPath)}");
            Log($"Překladů: {translations.Count}");

            if (!File.Exists(dataPath))
            {
                Log($"ERROR: Soubor nenalezen: {dataPath}");
                return false;
            }

            // Build translation dictionary: original text → translated text
            // Použij column original jako klíč (text ve hře je anglicky)
            var transMap = new Dictionary<string, string>();
            foreach (var t in translations)
            {
                // Rows without either the original or the translated text are dropped. The same
                // original appearing twice keeps the last translation, so one English line always
                // maps to a single target line.
                if (!string.IsNullOrEmpty(t.Original) && !string.IsNullOrEmpty(t.Translated))
                {
                    transMap[t.Original] = t.Translated;
                }
            }
            Log($"Unikátních originálů k překladu: {transMap.Count}");

            // This path cannot work from keys, so input with no original text fails here before
            // any Unity file is opened.
            if (transMap.Count == 0)
            {
                Log("ERROR: Žádné překlady s originálním textem!");
                Log("CSV musí mít 3 sloupce: key, original, translated");
                return false;
            }

            var manager = new AssetsManager();
            manager.LoadClassPackage(_classdataPath);

            try
            {
                // Zkus nejdřív jako bundle, pak jako assets
                BundleFileInstance? bundleInst = null;
                AssetsFileInstance assetsInst;

                try
                {
                    // A file that is not a bundle makes LoadBundleFile throw, which is the signal
                    // to retry it as an assets file.
                    bundleInst = manager.LoadBundleFile(dataPath, true);
                    int blockCount = bundleInst.file.BlockAndDirInfo.DirectoryInfos.Count;
                    Log($"Bundle načten: {blockCount} entry/entries");
                    // Only entry 0 is searched, even when the bundle has more entries; the count
                    // above is only logged.
                    assetsInst = manager.LoadAssetsFileFromBundle(bundleInst, 0, loadDeps: false);
                }
                catch (Exception bundleEx)
                {
                    Log($"Není bundle ({bundleEx.Message}), zkouším jako assets soubor...");
                    bundleInst = null;
                    // bundleInst stays null on this path, which later selects the direct assets
                    // save branch.
                    assetsInst = manager.LoadAssetsFile(dataPath, true);
                }

                var assetsFile = assetsInst.file;
                Log($"Unity verze: {assetsFile.Metadata.UnityVersion}");
                manager.LoadClassDatabaseFromPackage(assetsFile.Metadata.UnityVersion);

                int totalPatched = 0;
                int modifiedAssets = 0;
                int totalTextAssets = 0;

                // Projdi všechny TextAsset objekty
                foreach (var info in assetsFile.GetAssetsOfType(AssetClassID.TextAsset))
                {
                    totalTextAssets++;

                    try
                    {
                        // A read failure for one asset is caught below, so the scan continues past
                        // it.
                        var baseField = manager.GetBaseField(assetsInst, info);
                        var name = baseField["m_Name"].AsString;

                        var script = baseField["m_Script"].AsByteArray;
                        // Content shorter than 20 characters is skipped before parsing, as too
                        // short to be a dialog.
                        var content = Encoding.UTF8.GetString(script);

                        // Rychlý check: je to JSON dialog?
                        if (string.IsNullOrWhiteSpace(content) || content.Length < 20)
                            continue;

                        // Zkus parsovat jako JSON
                        JToken parsed;
                        try
                        {
                            // A leading byte order mark, decoded as U+FEFF, is removed for parsing
                            // only and restored on output below.
                            parsed = JToken.Parse(content.TrimStart('\uFEFF'));
                        }
                        catch (JsonException)
                        {
                            // Není validní JSON - přeskoč
                            continue;
                        }

                        // Kontrola, zda obsahuje dialogové klíče
                        if (!IsDialogStructure(parsed))
                            continue;

                        // Patch
                        int assetPatched = PatchDialogJson(parsed, transMap);

                        // Assets without a match keep their original bytes, since SetNewData is
                        // called only when something changed.
                        if (assetPatched > 0)
                        {
                            // Serializuj zpět (zachovej BOM pokud byl)
                            string newContent = (content.StartsWith('\uFEFF') ? "\uFEFF" : "")
                                + parsed.ToString(Formatting.Indented);

                            // The document is reindented, so the whitespace of a changed asset
                            // differs from the source.
                            var newBytes = Encoding.UTF8.GetBytes(newContent);
                            baseField["m_Script"].AsByteArray = newBytes;
                            info.SetNewData(baseField);

                            totalPatched += assetPatched;
                            modifiedAssets++;
                            Log($"  [{name}] PathID:{info.PathId} - {assetPatched} textů přeloženo");
                        }
                    }
                    catch (Exception ex)
                    {
                        // Only failures among the first ten TextAssets scanned are logged, which
                        // is not the same as the first ten failures.
                        if (totalTextAssets <= 10)
                            Log($"  TextAsset #{totalTextAssets} skip: {ex.Message}");
                    }

                    // Progress assumes about 400 TextAssets: 200 scanned reports 40, and Math.Min
                    // caps the value at 80 from 400 onward.
                    if (totalTextAssets % 20 == 0)
                        OnProgress?.Invoke(Math.Min(80, (int)((float)totalTextAssets / 400 * 80)));
                }

                Log($"");
                Log($"TextAssety celkem: {totalTextAssets}");
                Log($"Modifikováno: {modifiedAssets} assetů");
                Log($"Přeloženo: {totalPatched} textů");

                if (totalPatched == 0)
                {
                    Log("WARNING: Žádné překlady nebyly aplikovány!");
                    Log("Zkontroluj, že original v CSV odpovídá anglickým textům ve hře.");
                    manager.UnloadAll();
                    return false;
                }

                OnProgress?.Invoke(85);
                Log("Ukládám změny (velký soubor, může trvat)...");

                // Bundle mode goes through a temporary file instead of memory, and the replacer
                // reads from a stream open on that file while the bundle is written.
                if (bundleInst != null)
                {
                    // Bundle mód: použij BundleHelper.GetDirInfo (jako Unity bundle patcher)
                    // Uložit modifikovaný assets do dočasného souboru
                    var tempAssetsPath = dataPath + ".assets_temp";
                    using (var writer = new AssetsFileWriter(tempAssetsPath))
                    {
                        assetsFile.Write(writer);
                    }

                    // Nastav replacer na první entry v bundle
                    var dirInfo = BundleHelper.GetDirInfo(bundleInst.file, 0);
                    // The stream must stay open until bundleInst.file.Write has finished, because
                    // the replacer reads entry 0 from it during that write.
                    using var tempStream = File.OpenRead(tempAssetsPath);
                    dirInfo.Replacer = new ContentReplacerFromStream(tempStream, 0, -1, false);

                    OnProgress?.Invoke(90);
                    Log("Zapisuji bundle...");

                    // Zapiš bundle do temp souboru (stejný pattern jako Unity bundle patcher)
                    var modifiedBundlePath = dataPath + ".new";
                    using (var writer = new AssetsFileWriter(modifiedBundlePath))
                    {
                        bundleInst.file.Write(writer);
                    }

                    manager.UnloadAll();

                    // Úklid temp souboru; the stream is closed first so the delete can succeed
                    tempStream.Dispose();
                    // A failure to delete the temporary file is ignored; it does not affect the
                    // patched result.
                    try { File.Delete(tempAssetsPath); } catch { }

                    // Nahraď originální soubor
                    File.Delete(dataPath);
                    File.Move(modifiedBundlePath, dataPath);
                }
                else
                {
                    // Assets mód: ulož přímo
                    var modifiedPath = dataPath + ".new";
                    using (var writer = new AssetsFileWriter(modifiedPath))
                    {
                        assetsFile.Write(writer);
                    }

                    manager.UnloadAll();
                    File.Delete(dataPath);
                    File.Move(modifiedPath, dataPath);
                }

                OnProgress?.Invoke(100);
                Log($"HOTOVO: {totalPatched} dialogových textů přeloženo do češtiny");
                return true;
            }
            catch (Exception ex)
            {
                Log($"ERROR: {ex.Message}");
                if (ex.InnerException != null)
                    Log($"  Detail: {ex.InnerException.Message}");
                try { manager.UnloadAll(); } catch { }
                return false;
            }
        }

        /// <summary>
        /// Ověří, zda JSON obsahuje dialogovou strukturu.
        /// Podporuje: [{speaker, text}], {dialogues: [...]}, {PriceRejected: [...], ...}
        /// </summary>
        private bool IsDialogStructure(JToken token)
        {
            // Accepts either a non-empty array whose first element is an object with speaker or
            // text, or an object with one of five known keys. Only the first array element is
            // inspected, and the object test checks that a key is present, not what type its value
            // has.
            if (token is JArray arr && arr.Count > 0 && arr[0] is JObject firstItem)
            {
                return firstItem.ContainsKey("speaker") || firstItem.ContainsKey("text");
            }

            if (token is JObject obj)
            {
                return obj.ContainsKey("dialogues") ||
                       obj.ContainsKey("PriceRejected") ||
                       obj.ContainsKey("TimeRejected") ||
                       obj.ContainsKey("BothRejected") ||
                       obj.ContainsKey("Accepted");
            }

            return false;
        }

        /// <summary>
        /// Rekurzivně projde dialogový JSON a přeloží texty.
        /// Vrací počet přeložených textů.
        /// </summary>
        private int PatchDialogJson(JToken token, Dictionary<string, string> transMap)
        {
            // Returns the number of replacements in the subtree and changes the subtree in place.
            // For an object, its text string is looked up verbatim; then the method recurses into
            // children, dialogues, the eight reaction-list keys, and any other property whose
            // value is an object. For an array, it recurses into every element. Arrays under other
            // property names are not entered.
            int count = 0;

            if (token is JObject obj)
            {
                // Item s "text" property: {speaker: "...", text: "..."}
                if (obj.TryGetValue("text", out var textToken) && textToken.Type == JTokenType.String)
                {
                    // Matching is exact, including whitespace and case: "Hello " does not match
                    // "Hello".
                    var original = textToken.Value<string>()!;
                    if (transMap.TryGetValue(original, out var translated))
                    {
                        obj["text"] = translated;
                        count++;
                    }
                }

                // Rekurzivně projdi "children"
                if (obj.TryGetValue("children", out var childrenToken) && childrenToken is JArray children)
                {
                    foreach (var child in children)
                        count += PatchDialogJson(child, transMap);
                }

                // Rekurzivně projdi "dialogues" array
                if (obj.TryGetValue("dialogues", out var dialoguesToken) && dialoguesToken is JArray dialogues)
                {
                    foreach (var dialogue in dialogues)
                        count += PatchDialogJson(dialogue, transMap);
                }

                // Slovníky s dialog-array hodnotami: {PriceRejected: [{text:...}], ...}
                string[] dialogDictKeys = { "PriceRejected", "TimeRejected", "GoodPriceAccepted",
                    "BadPriceAccepted", "GoodTimeAccepted", "BadTimeAccepted", "BothRejected", "Accepted" };

                // Each of the eight list keys is checked on its own, so one object can carry
                // several reaction lists, and all of them are translated.
                foreach (var dictKey in dialogDictKeys)
                {
                    if (obj.TryGetValue(dictKey, out var dictToken) && dictToken is JArray dictArr)
                    {
                        for (int i = 0; i < dictArr.Count; i++)
                        {
                            // A string element is replaced by its index in the array, since it has
                            // no text property to assign.
                            if (dictArr[i].Type == JTokenType.String)
                            {
                                // Přímý string v array
                                var strVal = dictArr[i].Value<string>()!;
                                if (transMap.TryGetValue(strVal, out var translated))
                                {
                                    dictArr[i] = translated;
                                    count++;
                                }
                            }
                            else
                            {
                                // Objekt v array: {text: "..."}
                                count += PatchDialogJson(dictArr[i], transMap);
                            }
                        }
                    }
                }

                // Obecný fallback: projdi ostatní vnořené objekty
                string[] handledKeys = { "text", "children", "dialogues" };
                // Names handled above are excluded here. A reaction key whose value is an object
                // rather than an array is therefore not entered at all.
                foreach (var prop in obj.Properties().ToList())
                {
                    if (prop.Value is JObject nested
                        && !handledKeys.Contains(prop.Name)
                        && !dialogDictKeys.Contains(prop.Name))
                    {
                        count += PatchDialogJson(nested, transMap);
                    }
                }
            }
            else if (token is JArray arr)
            {
                // Arrays are walked element by element. A string sitting directly in such an array
                // returns 0 from the recursive call, so only objects inside it are translated.
                foreach (var item in arr)
                    count += PatchDialogJson(item, transMap);
            }

            return count;
        }

        #endregion

        #region Raw Binary Parser for I2 Localization

        /// <summary>
        /// FALLBACK MÓD: Patchuje I2 Localization bez použití Unity API.
        /// Používá když standardní UABEA metoda nefunguje kvůli stripped TypeTree.
        /// 
        /// Struktura I2 LanguageSource v Unity serialized file:
        /// - int32 termCount
        /// - For each term:
        ///   - string Term (length-prefixed UTF-8, aligned to 4 bytes)
        ///   - int32 TermType (3 = Text)
        ///   - int32 numLanguages
        ///   - For each language:
        ///     - string languageText (length-prefixed UTF-8, aligned to 4 bytes)
        ///   - int32 byteArrayLength + bytes (features, aligned to 4 bytes)
        ///   - int32 flag (0/1)
        /// </summary>
        private bool PatchI2LocalizationRaw(string assetsPath, List<CsvReader.TranslationEntry> translations)
        {
            // Works without type information by treating the whole file as bytes. It finds the
            // start of the term array, walks the terms in the layout described above, and
            // overwrites the first language string in place whenever the translation fits in the
            // old padded space. The file size and every other offset stay unchanged, which is why
            // a longer translation is skipped instead of written. A one-time backup is made before
            // the buffer replaces the file.
            Log("");
            Log("=== RAW BINARY PARSING ===");

            byte[] data;
            try
            {
                data = File.ReadAllBytes(assetsPath);
                // Integer division: a 3.9 MB file logs 3, and anything under 1 MB logs 0.
                Log($"Načteno {data.Length / 1024 / 1024} MB dat");
            }
            catch (Exception ex)
            {
                Log($"ERROR: Nelze načíst soubor: {ex.Message}");
                return false;
            }

            // Hledej I2 signatury
            var signatures = CheckI2Signatures(data);
            // Any one of the six ASCII names is enough to continue. The names only gate the
            // search; they do not locate anything.
            if (signatures.Count == 0)
            {
                Log("ERROR: Žádné I2 signatury nenalezeny!");
                Log("Tento soubor pravděpodobně neobsahuje I2 Localization data.");
                return false;
            }

            Log($"Nalezené signatury: {string.Join(", ", signatures)}");

            // Najdi první klíč z CSV (např. "UI/Logo") a hledej jeho pozici v datech
            var firstKey = translations.FirstOrDefault()?.Key ?? "";
            Log($"Hledám první klíč z CSV: \"{firstKey}\"");

            // The key search works only when the first CSV key is also the first term in the
            // array, because FindTermStartByKey expects the term count directly before that key's
            // length prefix or a short distance before it.
            int termsStartOffset = FindTermStartByKey(data, firstKey);

            // A negative result from the key search sends the method to the scan based on the
            // language string.
            if (termsStartOffset < 0)
            {
                // Fallback: heuristika hledání I2 MonoBehaviour
                int i2Found = FindI2MonoBehaviourOffset(data);
                // The heuristic offset is only a starting point: FindTermStartOffset scans up to 2
                // 000 000 bytes forward from it.
                if (i2Found < 0)
                {
                    Log("ERROR: Nelze najít I2 MonoBehaviour v datech!");
                    return false;
                }
                Log($"I2 data nalezena na offsetu: {i2Found}");
                termsStartOffset = FindTermStartOffset(data, i2Found);
            }
            // Still negative here only when the heuristic scan also failed.
            if (termsStartOffset < 0)
            {
                Log("ERROR: Nelze najít začátek termů!");
                return false;
            }
            Log($"Termy začínají na offsetu: {termsStartOffset}");

            // Převeď překlady na dictionary
            var transMap = new Dictionary<string, string>();
            foreach (var t in translations)
            {
                transMap[t.Key] = t.Translated;
            }

            // Parsuj a patchuj termy
            int patchedCount = 0;
            int totalTerms = 0;

            // PatchTermsRaw changes the in-memory buffer. When it throws, the method returns
            // before saving, so the file on disk stays untouched.
            try
            {
                (patchedCount, totalTerms) = PatchTermsRaw(data, termsStartOffset, transMap);
            }
            catch (Exception ex)
            {
                Log($"ERROR při patchování: {ex.Message}");
                return false;
            }

            // When nothing was patched, nothing is written and no backup is made, even if terms
            // were parsed.
            if (patchedCount == 0)
            {
                Log("WARNING: Žádné překlady nebyly aplikovány!");
                Log($"Nalezeno termů: {totalTerms}");
                Log("Zkontroluj, že klíče v CSV odpovídají klíčům ve hře.");
                return false;
            }

            OnProgress?.Invoke(95);
            Log("Ukládám změny...");

            // Ulož modifikovaný soubor
            try
            {
                // Ulož zálohu
                var backupPath = assetsPath + ".backup";
                // The backup is created once and never overwritten, so it keeps the file as it was
                // before the first raw patch.
                if (!File.Exists(backupPath))
                {
                    File.Copy(assetsPath, backupPath);
                    Log($"Záloha: {Path.GetFileName(backupPath)}");
                }

                // The whole buffer is written back at its original length, since every edit kept
                // each string's padded size.
                File.WriteAllBytes(assetsPath, data);
            }
            catch (Exception ex)
            {
                Log($"ERROR při ukládání: {ex.Message}");
                return false;
            }

            OnProgress?.Invoke(100);
            Log($"HOTOVO: {patchedCount}/{totalTerms} textů přeloženo do češtiny");
            return true;
        }

        /// <summary>
        /// Reports which of six ASCII names occur anywhere in the data. Each name is a full linear
        /// scan, so this costs six passes over the file.
        /// </summary>
        private List<string> CheckI2Signatures(byte[] data)
        {
            var found = new List<string>();

            // Hledej známé I2 signatury
            var signatures = new Dictionary<string, byte[]>
            {
                { "I2.Loc", Encoding.ASCII.GetBytes("I2.Loc") },
                { "I2Languages", Encoding.ASCII.GetBytes("I2Languages") },
                { "LanguageSource", Encoding.ASCII.GetBytes("LanguageSource") },
                { "mTerms", Encoding.ASCII.GetBytes("mTerms") },
                { "mLanguages", Encoding.ASCII.GetBytes("mLanguages") },
                { "English", Encoding.ASCII.GetBytes("English") },
            };

            foreach (var sig in signatures)
            {
                if (FindBytes(data, sig.Value) >= 0)
                {
                    found.Add(sig.Key);
                }
            }

            return found;
        }

        private int FindBytes(byte[] data, byte[] pattern)
        {
            // Naive search that returns the offset of the first match, or -1. The worst case is
            // the data length times the pattern length in comparisons. An empty pattern matches at
            // 0.
            for (int i = 0; i <= data.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length && match; j++)
                {
                    if (data[i + j] != pattern[j])
                        match = false;
                }
                if (match)
                    return i;
            }
            return -1;
        }

        private int FindI2MonoBehaviourOffset(byte[] data)
        {
            // Hledáme serializovaný string "English" (první jazyk v languages)
            byte[] serializedEnglish = { 7, 0, 0, 0, 69, 110, 103, 108, 105, 115, 104 }; // len=7 "English"
            // Only the first occurrence is used, and a match at offset 0 is treated as not found.
            int offset = FindBytes(data, serializedEnglish);

            // Math.Max keeps the start at 0 when the match lies less than 200 000 bytes into the
            // file.
            if (offset > 0)
            {
                // Začátek hledání termů posuneme o 200000 bajtů před nalezený string
                return Math.Max(0, offset - 200000);
            }

            return -1;
        }

        private int FindTermStartOffset(byte[] data, int searchStart)
        {
            // Metoda: hledej první term count (500-30000)
            // Term count je INT32 následovaný první term string délkou

            Log($"  Hledám termy od offsetu {searchStart}...");

            // Candidates are tested only at multiples of 4 from searchStart, for up to 2 000 000
            // bytes. The scan stops 100 bytes before the end so the fixed-size reads below stay in
            // range.
            for (int off = searchStart; off < Math.Min(searchStart + 2000000, data.Length - 100); off += 4)
            {
                int termCount = BitConverter.ToInt32(data, off);

                // Term count typicky 500-20000 (tutorial data ~2000, celá hra ~15000+)
                // Rozsah 500-30000 pokryje menší i velká data
                if (termCount >= 500 && termCount <= 30000)
                {
                    // Zkus přečíst první term string
                    int strOff = off + 4;

                    try
                    {
                        // A candidate is accepted only when it is followed by a plausible first
                        // term string, a term type of 0–20, a language count of 1–40, and a
                        // readable first language string. A read past the end of the buffer
                        // throws, and the empty catch moves on to the next candidate.
                        var (firstTerm, next1) = ReadStringAligned(data, strOff);

                        if (string.IsNullOrEmpty(firstTerm) || firstTerm.Length < 2 || firstTerm.Length > 300)
                            continue;

                        // Zkontroluj TermType a langCount
                        int termType = BitConverter.ToInt32(data, next1);
                        int langCount = BitConverter.ToInt32(data, next1 + 4);

                        // termType bývá 0-3, langCount 1-30
                        if (termType < 0 || termType > 20) continue;
                        if (langCount < 1 || langCount > 40) continue;

                        // Zkus přečíst první language string
                        var (firstLang, _) = ReadStringAligned(data, next1 + 8);
                        if (firstLang == null) continue;

                        // Term by měl obsahovat alespoň jedno ASCII písmeno nebo "/" nebo "_"
                        bool isAscii = IsAsciiString(firstTerm);
                        Log($"  Kandidát na offsetu {off}: count={termCount}, key=\"{firstTerm.Substring(0, Math.Min(40, firstTerm.Length))}\", ASCII={isAscii}, termType={termType}, langCount={langCount}");

                        // A term name of 2 or more characters qualifies if all its characters are
                        // ASCII or it contains / or _. Example: a count of 2 400 followed by
                        // "Menu/Start" is accepted at once.
                        if (firstTerm.Length >= 2 && (isAscii || firstTerm.Contains('/') || firstTerm.Contains('_')))
                        {
                            Log($"  ✓ Přijato!");
                            return off;
                        }
                    }
                    catch { }
                }
            }

            // Záložní metoda: hledej známé vzory klíčů pro určení pozice
            Log($"  Metoda 1 nenašla termy, zkouším metodu 2 (hledání známých klíčů)...");

            // Hledej první string který obsahuje známý vzor termu
            var knownPatterns = new[] { "Showroom/", "Menu/", "UI/", "Gameplay/", "Tutorial/", "Settings/" };
            // Runs when no candidate passed. The first occurrence of a known path prefix after
            // searchStart is taken to lie inside a term name. The code then steps back in 4-byte
            // strides to find its length prefix, with a term count directly before that.
            foreach (var patStr in knownPatterns)
            {
                var pat = Encoding.ASCII.GetBytes(patStr);
                int patPos = FindBytesFrom(data, pat, searchStart);
                // patPos must be above zero, so a match at the very start of the data is ignored.
                if (patPos > 0)
                {
                    Log($"  Nalezen pattern '{patStr}' na pozici {patPos}");
                    // Zkus se odsunout o několik bajtů nazpět najít začátek term array
                    // Typicky: [4 byty délka stringu] [string] [4 byty TermType] [4 byty langCount]
                    // patPos je začátek stringu
                    for (int backtrack = 4; backtrack <= 200; backtrack += 4)
                    {
                        int candidate = patPos - backtrack;
                        // The step back stops before offset 4, since a count must still fit before
                        // the length prefix.
                        if (candidate < 4) break;

                        int len = BitConverter.ToInt32(data, candidate);
                        // A length outside 1–499 cannot be this string's prefix.
                        if (len <= 0 || len >= 500) continue;

                        // Zkus přečíst string tady
                        var (str, _) = ReadStringAligned(data, candidate);
                        if (str != null && str.Contains(patStr.TrimEnd('/')))
                        {
                            Log($"  Nalezen klíč: \"{str}\" na offsetu {candidate}");
                            // Teď najdi term array start - hledej term count před tímto klíčem
                            int keyStart = candidate - 4; // count je před délkou stringu
                            // The count must sit right before the key's length prefix, so this
                            // succeeds only when the found key is the first term of the array.
                            int countCand = BitConverter.ToInt32(data, keyStart);
                            if (countCand >= 500 && countCand <= 30000)
                            {
                                Log($"  term_count={countCand} na offsetu {keyStart}");
                                return keyStart;
                            }
                        }
                    }
                }
            }

            return -1;
        }

        /// <summary>
        /// SPOLEHLIVÁ metoda: hledá termy podle konkrétního známého klíče z CSV.
        /// Najde první string s tímto klíčem a pak najde start termů před ním.
        /// </summary>
        private int FindTermStartByKey(byte[] data, string firstKey)
        {
            // Expects the layout [count][length][key bytes] with the key as the first term, and
            // returns the offset of the count. The first occurrence of the key bytes anywhere in
            // the file is used.
            if (string.IsNullOrEmpty(firstKey)) return -1;

            byte[] keyBytes = System.Text.Encoding.UTF8.GetBytes(firstKey);
            int keyPos = FindBytes(data, keyBytes);
            if (keyPos < 0)
            {
                Log($"  Klíč \"{firstKey}\" nenalezen v souboru");
                return -1;
            }
            Log($"  Klíč nalezen na pozici: {keyPos}");

            // klíč = [4B délka][UTF8 bajty][zarovnání]
            // Struktura termu: [4B count][4B strLen][string]...
            // Takže: keyPos - 4 = délka, keyPos - 8 = count termů
            int strLen = keyBytes.Length;
            int lenPos = keyPos - 4;
            if (lenPos < 0) return -1;

            int storedLen = BitConverter.ToInt32(data, lenPos);
            Log($"  Délka na offsetu {lenPos}: {storedLen} (očekáváno: {strLen})");

            // If the four bytes before the key do not hold its length, this looks up to 20 bytes
            // earlier for a stored value equal to the key's byte count and moves lenPos there if
            // one is found.
            if (storedLen != strLen)
            {
                // Může být jiné zarovnání, zkus hledat přesněji
                for (int adj = -20; adj <= 0; adj += 4)
                {
                    int cand = keyPos + adj;
                    if (cand >= 4 && BitConverter.ToInt32(data, cand - 4) == strLen)
                    {
                        lenPos = cand - 4;
                        Log($"  Nalezena správná délka na offsetu {lenPos}");
                        break;
                    }
                }
            }

            int termCountPos = lenPos - 4;
            int termCount = BitConverter.ToInt32(data, termCountPos);
            Log($"  Možný term_count na {termCountPos}: {termCount}");

            // The accepted range for a count directly before the key is 100–50 000, wider than the
            // 500–30 000 used by the heuristic scan. Example: key bytes at 1 000 with the length
            // stored at 996 put the count at 992.
            if (termCount >= 100 && termCount <= 50000)
            {
                Log($"  ✓ Nalezeno {termCount} termů!");
                return termCountPos;
            }

            // Zkus pozice dál zpět (možný padding)
            for (int adj = 8; adj < 200; adj += 4)
            {
                // Further back, each possible count is confirmed by reading the string right after
                // it and requiring it to equal the key exactly.
                int tcPos = lenPos - adj;
                if (tcPos < 0) break;
                int tc = BitConverter.ToInt32(data, tcPos);
                if (tc >= 100 && tc <= 50000)
                {
                    // Zkus číst první string
                    var (str, _) = ReadStringAligned(data, tcPos + 4);
                    if (str == firstKey)
                    {
                        Log($"  ✓ term_count={tc} na offsetu {tcPos}");
                        return tcPos;
                    }
                }
            }

            return -1;
        }

        private int FindBytesFrom(byte[] data, byte[] pattern, int startFrom)
        {
            // Same search as FindBytes but starting at startFrom. A start beyond the last possible
            // match returns -1 without reading.
            for (int i = startFrom; i <= data.Length - pattern.Length; i++)
            {
                bool match = true;
                for (int j = 0; j < pattern.Length && match; j++)
                {
                    if (data[i + j] != pattern[j])
                        match = false;
                }
                if (match)
                    return i;
            }
            return -1;
        }

        private bool IsAsciiString(string s)
        {
            // Returns true for an empty string; any UTF-16 code unit above 127 makes it false.
            foreach (var c in s)
            {
                if (c > 127) return false;
            }
            return true;
        }

        private (int patched, int total) PatchTermsRaw(byte[] data, int startOffset, Dictionary<string, string> translations)
        {
            // Reads the term count at startOffset and walks the terms one after another. Every
            // offset depends on the lengths read before it, so an implausible language count or an
            // unreadable key ends the walk instead of skipping one term. The returned total counts
            // the terms walked, not the stored count.
            int offset = startOffset;

            int termCount = BitConverter.ToInt32(data, offset);
            offset += 4;
            Log($"Parsování {termCount} termů...");
            // The hex dump of the first bytes helps diagnose a wrong start offset.
            Log($"  První bajty na offsetu {offset}: {BitConverter.ToString(data, offset, Math.Min(32, data.Length - offset))}");

            int patched = 0;
            int totalProcessed = 0;

            // Parsuj každý term
            for (int t = 0; t < termCount; t++)
            {
                try
                {
                    var (termKey, next) = ReadStringAligned(data, offset);
                    if (termKey == null)
                    {
                        Log($"  Term {t}: key je null na offsetu {offset}");
                        break;
                    }

                    if (t < 5) Log($"  Term {t}: key=\"{termKey.Substring(0, Math.Min(50, termKey.Length))}\" offset={offset}");
                    offset = next;

                    // TermType
                    int termType = BitConverter.ToInt32(data, offset);
                    offset += 4;

                    // numLanguages
                    int numLangs = BitConverter.ToInt32(data, offset);
                    offset += 4;

                    if (t < 5) Log($"    termType={termType}, langCount={numLangs}");

                    // A count outside 0–50 means the walk is no longer on term boundaries. The
                    // loop stops and keeps what was patched so far.
                    if (numLangs > 50 || numLangs < 0)
                    {
                        Log($"  Term {t}: neplatný langCount={numLangs}");
                        break;
                    }

                    // Čteme všechny jazyky, ale chceme English (obvykle index 0)
                    int englishStart = offset;
                    string? englishText = null;

                    // Column 0 is taken as English without consulting mLanguages, unlike the typed
                    // path.
                    for (int lang = 0; lang < numLangs; lang++)
                    {
                        if (lang == 0)
                            englishStart = offset; // Zapamatuj si začátek

                        // Each language string moves offset past its length prefix, its bytes and
                        // its padding to the next multiple of 4.
                        var (text, nextOffset) = ReadStringAligned(data, offset);

                        if (lang == 0)
                            englishText = text; // První je English

                        offset = nextOffset;
                    }

                    // Debug první termy
                    if (t < 3) Log($"    English text: \"{englishText?.Substring(0, Math.Min(40, englishText?.Length ?? 0))}...\"");

                    // Flags array
                    offset = ReadByteArrayAligned(data, offset).nextOffset;
                    // The flags byte array and the int after it are skipped to reach the next
                    // term.
                    offset += 4; // Skip flag int

                    totalProcessed++;

                    // Zkontroluj překlad
                    bool hasTranslation = translations.TryGetValue(termKey, out var translation);
                    if (t < 5) Log($"    Má překlad: {hasTranslation}");

                    if (hasTranslation)
                    {
                        // Patchuj English (první jazyk) - zapiš na offset začátku prvního jazyka
                        var (currentEnglish, _) = ReadStringAligned(data, englishStart);
                        // The first language string is read again from its saved start to get its
                        // current byte length.
                        if (currentEnglish != null)
                        {
                            // Zapiš překlad
                            var newBytes = Encoding.UTF8.GetBytes(translation!);
                            // Sizes are compared in UTF-8 bytes, not characters. A Czech letter
                            // such as č takes two bytes, so a translation with the same number of
                            // characters can still be too long.
                            var oldBytes = Encoding.UTF8.GetBytes(currentEnglish);

                            // Padding aby string byl 4-byte aligned
                            int newLen = newBytes.Length;
                            int oldLen = oldBytes.Length;
                            // Padded sizes decide whether the new text fits. An old 13-byte string
                            // pads to 16, so a new string of up to 16 bytes is written in place;
                            // 17 bytes pads to 20, and the term is skipped.
                            int newPaddedLen = newLen + (4 - (newLen % 4)) % 4;
                            int oldPaddedLen = oldLen + (4 - (oldLen % 4)) % 4;

                            // The length prefix, the text and the trailing zero padding all stay
                            // within the old slot, so the next term starts at the same offset and
                            // the offsets already computed remain valid.
                            if (newPaddedLen <= oldPaddedLen)
                            {
                                // Přepiš délku
                                Array.Copy(BitConverter.GetBytes(newBytes.Length), 0, data, englishStart, 4);

                                // Přepiš byty
                                Array.Copy(newBytes, 0, data, englishStart + 4, newBytes.Length);

                                // Vyplň zbytek nulami
                                for (int i = newBytes.Length; i < oldPaddedLen; i++)
                                {
                                    data[englishStart + 4 + i] = 0;
                                }

                                patched++;
                            }
                        }
                    }

                    // Progress
                    if (t % 1000 == 0)
                    {
                        // Progress uses the stored term count and fires at t = 0, 1 000, 2 000 and
                        // so on: 4 000 of 16 000 reports 22.
                        OnProgress?.Invoke((int)((float)t / termCount * 90));
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the walk. Patches already applied to the buffer remain,
                    // and they are saved if at least one succeeded.
                    Log($"  Warning: Chyba na termu {t}: {ex.Message}");
                    break;
                }
            }

            Log($"Zpracováno: {totalProcessed} termů, patchnuto: {patched}");
            return (patched, totalProcessed);
        }

        private (string? text, int nextOffset) ReadStringAligned(byte[] data, int offset)
        {
            // Returns null with the original offset when the prefix cannot be read, is negative or
            // above 100 000, or runs past the buffer. Otherwise the offset moves past the prefix,
            // the bytes and the padding to the next multiple of 4: a 5-byte string at 100 ends at
            // 112 (4 + 5 + 3 padding).
            if (offset + 4 > data.Length) return (null, offset);

            int length = BitConverter.ToInt32(data, offset);
            offset += 4;

            if (length > 100000 || length < 0) return (null, offset - 4);
            if (offset + length > data.Length) return (null, offset - 4);

            // Čti string
            string text;
            try
            {
                // Encoding.UTF8 substitutes U+FFFD for invalid byte sequences, so malformed text
                // comes back altered rather than as an error.
                text = Encoding.UTF8.GetString(data, offset, length);
            }
            catch
            {
                text = "";
            }
            offset += length;

            // Align to 4 bytes
            int padding = (4 - (length % 4)) % 4;
            offset += padding;

            return (text, offset);
        }

        private (byte[]? data, int nextOffset) ReadByteArrayAligned(byte[] data, int offset)
        {
            // Same framing and limits as ReadStringAligned, but returns a copy of the raw bytes.
            // The padding rule is the same, so a 6-byte array at offset 0 ends at 12.
            if (offset + 4 > data.Length) return (null, offset);

            int length = BitConverter.ToInt32(data, offset);
            offset += 4;

            if (length > 100000 || length < 0) return (null, offset - 4);
            if (offset + length > data.Length) return (null, offset - 4);

            var arr = new byte[length];
            Array.Copy(data, offset, arr, 0, length);
            offset += length;

            // Align to 4 bytes
            int padding = (4 - (length % 4)) % 4;
            offset += padding;

            return (arr, offset);
        }

        #endregion
    }
}
