/*
 * Abstracts culture handling: getting and setting the current culture, listing preferred
 * languages, and reporting a beta-version flag.
 */
using System.Globalization;

namespace ManagerAPP
{
    public interface ILocalize
    {
        CultureInfo GetCurrentCultureInfo();
        CultureInfo SetLocale(string locale);
        string[] GetPreferredLanguages();
        bool BetaVersion();
    }

}
