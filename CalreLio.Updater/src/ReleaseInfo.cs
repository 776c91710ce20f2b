/*
 * Holds one release's metadata and picks its notes: English only for exactly "en", otherwise
 * Hebrew, falling back to whichever language is non-blank.
 */
namespace CalreLio.Updater
{
    public sealed class ReleaseInfo
    {
        public string Version = "";
        public long Size;
        public string Url = "";
        public string Sha256 = "";
        public string NotesHe = "";
        public string NotesEn = "";
        public string NotesFor(string lang)
        {
            var n = lang == "en" ? NotesEn : NotesHe;
            return string.IsNullOrWhiteSpace(n) ? (string.IsNullOrWhiteSpace(NotesEn) ? NotesHe : NotesEn) : n;
        }
    }
}
