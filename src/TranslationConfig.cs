/*
 * Settings for reading a translation CSV: by default a header row, then key, original and
 * translated text in columns 0 to 2.
 */
namespace UnityFriend
{
    public class TranslationConfig
    {
        public bool HasHeader { get; set; } = true;
        public int KeyColumn { get; set; } = 0;
        public int OriginalColumn { get; set; } = 1;
        public int TranslatedColumn { get; set; } = 2;
        public string Delimiter { get; set; } = ",";
        public string Encoding { get; set; } = "utf-8";
    }
}
