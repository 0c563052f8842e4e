/*
 * Pairs a short code with a culture name for the language list.
 */
namespace DLLErrorSetup.ViewModel
{
    public class ArchiveLanguage
    {
        public string Code { get; set; }
        public string Language { get; set; }

    }
}
