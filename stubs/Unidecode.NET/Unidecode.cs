// Stand-in for the Unidecode.NET package, which NuGet does not serve here: the same namespace and
// string extension, handing the transliteration on to the served Diacritics package.
using Diacritics.Extensions;

namespace Unidecode.NET
{
    public static class Unidecoder
    {
        /// <summary>
        /// Replaces accented letters with their plain ASCII forms, e.g. "Fehlerbericht_é" gives
        /// "Fehlerbericht_e".
        /// </summary>
        public static string Unidecode(this string text)
        {
            return text.RemoveDiacritics();
        }
    }
}
