/*
 * Reads a delimited translation file into key/original/translated records. ReadTranslations takes
 * the encoding and delimiter from the config and joins physical lines into one record while a
 * quoted field spans line breaks. It skips the header, blank records and rows with an empty
 * translation, and passes each record to ParseCsvLine to split it into columns. Columns are picked
 * by the config's zero-based indexes, and rows too short for the highest index are dropped.
 */
using System.IO;

namespace UnityFriend.Services;

/// <summary>
/// Služba pro čtení CSV souborů s překlady.
/// </summary>
public class CsvReader
{
    /// <summary>
    /// One kept row; entries produced by ReadTranslations never have an empty Translated value.
    /// </summary>
    public record TranslationEntry(
        string Key,
        string Original,
        string Translated);

    public List<TranslationEntry> ReadTranslations(string csvPath, TranslationConfig config)
    {
        var entries = new List<TranslationEntry>();
        var encoding = GetEncoding(config.Encoding);
        // Only the first character of the configured delimiter is used, so ";;" splits on ';'; an
        // empty delimiter falls back to a comma.
        var delimiter = config.Delimiter.Length > 0 ? config.Delimiter[0] : ',';

        using var reader = new StreamReader(csvPath, encoding);
        string? line;
        int lineNumber = 0;

        while ((line = reader.ReadLine()) != null)
        {
            // Counts records rather than physical lines, because the joining loop below consumes
            // continuation lines; the header check relies on the first record being number 1.
            lineNumber++;

            // A quoted field goes on across line breaks: while the quotes are unbalanced, the next
            // line belongs to the same record.
            while (line.Count(c => c == '"') % 2 == 1 && reader.ReadLine() is { } nextLine)
                line += "\n" + nextLine;

            // Přeskočit hlavičku
            if (lineNumber == 1 && config.HasHeader)
                continue;

            if (string.IsNullOrWhiteSpace(line))
                continue;

            var columns = ParseCsvLine(line, delimiter);
            // A row needs more columns than the largest configured index; e.g. indexes 0, 1 and 2
            // need at least 3 columns, otherwise the row is skipped without notice.
            var maxIndex = Math.Max(config.KeyColumn,
                Math.Max(config.OriginalColumn, config.TranslatedColumn));

            if (columns.Count > maxIndex)
            {
                var key = columns[config.KeyColumn];
                var original = columns[config.OriginalColumn];
                var translated = columns[config.TranslatedColumn];

                // Přeskočit prázdné překlady
                if (!string.IsNullOrEmpty(translated))
                {
                    entries.Add(new TranslationEntry(key, original, translated));
                }
            }
        }

        return entries;
    }

    /// <summary>
    /// Splits one record on delimiters outside quotes; quote characters toggle the quoted state and
    /// are not copied. The last field is always added, so an empty line yields one empty field and
    /// "a,b," yields three fields, the last empty.
    /// </summary>
    internal static List<string> ParseCsvLine(string line, char delimiter)
    {
        var result = new List<string>();
        var current = new System.Text.StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                // Inside quotes a doubled quote becomes one literal quote, e.g. "say ""hi""" gives
                // say "hi"; the i++ skips the second quote so it does not toggle the state.
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    // Escaped quote
                    current.Append('"');
                    i++;
                }
                else
                {
                    // Any other quote only toggles the state and is dropped, so a"b in mid-field
                    // comes out as ab.
                    inQuotes = !inQuotes;
                }
            }
            else if (c == delimiter && !inQuotes)
            {
                result.Add(current.ToString());
                current.Clear();
            }
            else
            {
                current.Append(c);
            }
        }

        result.Add(current.ToString());
        return result;
    }

    /// <summary>
    /// Maps a case-insensitive encoding name to an Encoding, with UTF-8 for unknown names; the BOM
    /// variant only affects writing, since StreamReader still detects a BOM when reading.
    /// </summary>
    private System.Text.Encoding GetEncoding(string encodingName)
    {
        return encodingName.ToLowerInvariant() switch
        {
            "utf-8" or "utf8" => System.Text.Encoding.UTF8,
            "utf-8-bom" => new System.Text.UTF8Encoding(true),
            "utf16" or "utf-16" or "unicode" => System.Text.Encoding.Unicode,
            "ascii" => System.Text.Encoding.ASCII,
            "cp1250" or "windows-1250" => System.Text.Encoding.GetEncoding(1250),
            _ => System.Text.Encoding.UTF8
        };
    }
}
