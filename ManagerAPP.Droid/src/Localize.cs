/*
 * Holds and applies the culture that the app uses for localization. The static cultureInfo starts
 * from the device's default locale and is replaced by SetLocale, which also makes it the default
 * and current culture for threads. GetCurrentCultureInfo returns whatever was last stored.
 * GetPreferredLanguages reports the device locales in hyphenated form, and BetaVersion passes on a
 * flag from MainActivity.
 */
using System;
using System.Globalization;

namespace ManagerAPP.Droid
{
    public class Localize : ILocalize
    {       
        /// <summary>
        /// Because this is static, every instance shares one culture, set up when the class is
        /// first used.
        /// </summary>
        private static CultureInfo cultureInfo = GetCultureInfo();

        /// <summary>
        /// Sets the defaults for threads that have no culture set, and also sets the calling
        /// thread's own culture. Other running threads keep whatever culture they already have.
        /// </summary>
        public CultureInfo SetLocale(string locale)
        {
            cultureInfo = GetCultureInfo(locale);

            CultureInfo.DefaultThreadCurrentCulture = cultureInfo;
            CultureInfo.DefaultThreadCurrentUICulture = cultureInfo;

            System.Threading.Thread.CurrentThread.CurrentCulture = cultureInfo;
            System.Threading.Thread.CurrentThread.CurrentUICulture = cultureInfo;

            Console.WriteLine("SetLocale: " + cultureInfo.Name);

            return cultureInfo;
        }

        public System.Globalization.CultureInfo GetCurrentCultureInfo()
        {
            return cultureInfo;
        }

        public string[] GetPreferredLanguages()
        {
            if ((int)(Android.OS.Build.VERSION.SdkInt) < 24)
            {
                // API < 24: ex. "es_PE"
                var localeString = Java.Util.Locale.Default.ToString().Replace("_", "-");
                return new string[] { localeString };
            }
            else
            {
                // API 24 allows more than one language in user's preference list
                // ex: ["es_PE", "en_US"]
                var locales = Android.Content.Res.Resources.System.Configuration.Locales;
                var localeList = new string[locales.Size()];
                for (int i = 0; i < locales.Size(); ++i)
                {
                    localeList[i] = locales.Get(i).ToString().Replace("_", "-");
                }
                return localeList;
            }
        }

        public bool BetaVersion()
        {
            return MainActivity.IsBetaVersion;
        }

        private static string GetDefaultLocale()
        {
            return Java.Util.Locale.Default.ToString().Replace("_", "-");
        }

        /// <summary>
        /// A null locale means the device default. If CultureInfo rejects the full tag, only its
        /// first two characters are tried, so a rejected "xx-YY" becomes "xx".
        /// </summary>
        private static CultureInfo GetCultureInfo(string locale = null)
        {
            if (locale == null)
            {
                locale = GetDefaultLocale();
            }

            CultureInfo ci = null;

            try
            {
                ci = new System.Globalization.CultureInfo(locale);
            }
            catch
            {
                // If the two-letter tag is also rejected, or the string is shorter than two
                // characters, this throws to the caller.
                ci = new System.Globalization.CultureInfo(locale.Substring(0, 2));
            }

            return ci;
        }
    }
}
