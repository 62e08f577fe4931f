/*
 * Holds the app's process-wide localization state in static fields and turns dates, week numbers
 * and money amounts into display text. The static constructor captures the system culture, its
 * number separators and a default currency. InitLocale then picks the UI language, points resource
 * lookups at it and fills the month and weekday name tables and the date separator that the date
 * helpers read, so it must run before those helpers give translated output. InitCurrency chooses
 * the currency and whether its symbol is shown, which formatCurrency applies. The week helpers use
 * the Monday-start, first-four-day-week rule throughout.
 */
using System;
using System.Globalization;
using System.Resources;
using System.Reflection;
using Xamarin.Forms;

namespace ManagerAPP
{
    public class Localize
    {
        /// <summary>
        /// Culture used for every resource lookup and week calculation; it starts as the system
        /// culture and is replaced by InitLocale.
        /// </summary>
        static CultureInfo ci;
        public static CultureInfo CultureInfo => Localize.ci;
        /// <summary>
        /// Captured once in the static constructor and never changed by InitLocale, so
        /// GetSystemCurrency always looks at the device's original language.
        /// </summary>
        public static CultureInfo SystemCulture { get; private set; }

        /// <summary>
        /// InitLocale matches these two-letter codes against the first two characters of each
        /// preferred language.
        /// </summary>
        public static readonly string[] SupportedLanguages = { "en", "de", "nl", "fr", "es", "pt", "cs", "tr", "nb" };

        /// <summary>
        /// Order matters: index 0 (EUR) is the default currency and the fallback GetCurrency
        /// returns for unknown codes.
        /// </summary>
        public static readonly CurrencyInfo[] SupportedCurrencies = { new CurrencyInfo("EUR", "€" ),
            new CurrencyInfo("GBP", "£"),
            new CurrencyInfo("CHF", "Fr."),
            new CurrencyInfo("DKK", "kr."),
            new CurrencyInfo("CZK", "Kč"),
            new CurrencyInfo("TRY", "₺"),
            new CurrencyInfo("USD", "$"),
            new CurrencyInfo("ZAR", "R"),
            new CurrencyInfo("AED", "Dh"),
            new CurrencyInfo("AUD", "A$"),
            new CurrencyInfo("RON", "RON"),
            new CurrencyInfo("NOK", "kr"),
            new CurrencyInfo("CAD", "C$")
        };

        public static CurrencyInfo Currency { get; private set; }
        /// <summary>
        /// When true, formatCurrency omits the symbol and keeps only the sign; InitCurrency sets it
        /// and forces it on when no currency matches.
        /// </summary>
        static bool hideCurrency = false;

        /// <summary>
        /// The name tables are 0-based, with weekdays Monday first, and hold nulls until InitLocale
        /// loads them from resources.
        /// </summary>
        public static string[] longMonthNames = new string[12];
        public static string[] shortMonthNames = new string[12];
        public static string[] longWeekdayNames = new string[7];
        public static string[] shortWeekdayNames = new string[7];

        static string dateSeparator = ".";

        /// <summary>
        /// Overwritten in the static constructor from the system culture and never touched by
        /// InitLocale, so amounts keep the device's separators after the UI language changes.
        /// </summary>
        static string decimalSeparator = ",";
        static string currencyGroupSeparator = ".";

        /// <summary>
        /// Runs before the first use of any Localize member, so DependencyService must already
        /// provide an ILocalize implementation.
        /// </summary>
        static Localize()
        {
            ci = DependencyService.Get<ILocalize>().GetCurrentCultureInfo();
            SystemCulture = ci;

            decimalSeparator = ci.NumberFormat.NumberDecimalSeparator;
            currencyGroupSeparator = ci.NumberFormat.CurrencyGroupSeparator;
            Currency = SupportedCurrencies[0];
        }

        /// <summary>
        /// Returns whether the two-letter language differs from the culture reported before the
        /// switch. Null, empty or auto takes the first preferred device language whose prefix is
        /// supported and keeps its full tag, else en; preferences ja-JP, de-AT give de-AT.
        /// </summary>
        public static bool InitLocale(string local = null)
        {
            if (String.IsNullOrEmpty(local) || local == "auto")
            {
                var locals = DependencyService.Get<ILocalize>().GetPreferredLanguages();
                foreach (var lcl in locals)
                {
                    // Every preferred language entry needs at least two characters, or Substring
                    // throws.
                    var ln = lcl.Substring(0, 2);
                    foreach (var sl in SupportedLanguages)
                    {
                        if (ln == sl)
                        {
                            local = lcl;
                            break;
                        }
                    }
                    // The break above only leaves the inner loop; this check stops the outer loop
                    // once a match is found.
                    if (local != null && local != "auto")
                        break;
                }
                if (local == null || local == "auto")
                    local = "en";
            }

            // Read before SetLocale runs, so it compares against the culture in effect beforehand;
            // an explicit local value also needs at least two characters here.
            var changed = DependencyService.Get<ILocalize>().GetCurrentCultureInfo().TwoLetterISOLanguageName != local.Substring(0, 2);

            ci = DependencyService.Get<ILocalize>().SetLocale(local);

            // Points the generated resource class at the new culture so strings read through it
            // follow the chosen language.
            GlobalizationHandler.Languages.AppResources.Culture = ci;

            // Resource keys are 1-based, so month_1 lands in slot 0; a missing key leaves null in
            // its slot.
            for (int i = 1; i <= 12; i++)
            {
                longMonthNames[i - 1] = GetString("month_" + i);
                shortMonthNames[i - 1] = GetString("month_short_" + i);
            }
            for (int i = 1; i <= 7; i++)
            {
                longWeekdayNames[i - 1] = GetString("weekday_" + i);
                shortWeekdayNames[i - 1] = GetString("weekday_short_" + i);
            }
            dateSeparator = GetString("dateSeparator");

            return changed;
        }

        /// <summary>
        /// appiso wins unless it is null or empty, then iso is used; returns true on a match. When
        /// neither code is supported, the symbol is hidden regardless of suppressCurrency and
        /// Currency keeps its previous value.
        /// </summary>
        public static bool InitCurrency(string iso, string appiso, bool suppressCurrency)
        {
            if (appiso == "")
                appiso = null;

            hideCurrency = suppressCurrency;

            foreach (var cur in SupportedCurrencies)
            {
                if (cur.IsoCode == (appiso ?? iso))
                {
                    // Reference comparison works because every candidate comes from the same
                    // SupportedCurrencies array.
                    if (cur != Currency)
                        Currency = cur;
                    return true;
                }
            }

            // keine unterstützte Währung gefunden!
            hideCurrency = true;
            return false;
        }

        /// <summary>
        /// Versucht aus den Daten die passende Währung herauszufinden.
        /// </summary>
        /// <returns></returns>
        public static CurrencyInfo GetSystemCurrency()
        {
            // The current currency is the fallback when neither the language nor the region picks
            // one.
            var cur = Currency;

            // Einige Sonderfälle
            var lang = SystemCulture.TwoLetterISOLanguageName;
            if (lang == "da") // Dänisch hat zwei Währungen
                cur = GetCurrency("DKK");
            else if (lang == "tr") // Türkisch hat zwei Währungen
                cur = GetCurrency("TRY");
            else if (lang == "cs") // Tschechisch hat zwei Währungen
                cur = GetCurrency("CZK");
            else
            {
                // Länderkennung aus den Spracheinstellungen laden und daraus die Währung bestimmen
                // Beispiel: en-US -> USD
                var countries = DependencyService.Get<ILocalize>().GetPreferredLanguages()[0];
                // en-US gives a dash at 2 and an end of 5; since 5 > 4, US is cut out, giving USD.
                // A region needs two or more characters after the dash, text after a slash is
                // ignored, and the preference list must not be empty.
                var i = countries.IndexOf("-");
                var end = countries.IndexOf("/");
                if (end == -1) end = countries.Length;
                if (i > 0 && end > i + 2)
                {
                    countries = countries.Substring(i + 1, end - i - 1);
                    if (countries == "US")
                        cur = GetCurrency("USD");
                    else if (countries == "GB")
                        cur = GetCurrency("GBP");
                    else if (countries == "CH")
                        cur = GetCurrency("CHF");
                    else if (countries == "ZA")
                        cur = GetCurrency("ZAR");
                }
            }

            return cur;
        }

        /// <summary>
        /// Sucht nach dem Währungsobjekt mit dem gewünschten ISO Code.
        /// </summary>
        /// <param name="iso"></param>
        /// <returns></returns>
        public static CurrencyInfo GetCurrency(string iso)
        {
            // Exact, case-sensitive match; unknown codes return EUR instead of null.
            foreach (var cur in SupportedCurrencies)
            {
                if (cur.IsoCode == iso)
                    return cur;
            }
            return SupportedCurrencies[0];
        }

        public class CurrencyInfo
        {
            public CurrencyInfo(string iso, string symbol)
            {
                IsoCode = iso;
                Symbol = symbol;
            }

            public string IsoCode { get; private set; }
            public string Symbol { get; private set; }

            /// <summary>
            /// Looked up from the current culture on each read; EUR uses the key set_currency_eur.
            /// </summary>
            public string Text => GetString("set_currency_" + IsoCode.ToLower());
        }

        public static int GetWeek(DateTime date)
        {
            // Week 1 is the first Monday-based week with at least four days in the year, so early
            // January days can belong to week 52 or 53 of the previous year.
            return ci.Calendar.GetWeekOfYear(date, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
        }
        /// <summary>
        /// One entry per month, built from the month name, the week number of the month's first day
        /// and the Monday of that week, which can fall in the previous month.
        /// </summary>
        public static ManagerAPP.Model.TimeHandler.DateManager[] GetStartingWeekMonth(int year)
        {
            ManagerAPP.Model.TimeHandler.DateManager[] year_date = new ManagerAPP.Model.TimeHandler.DateManager[12];
            for (int i = 0; i < 12; i++)
            {
                year_date[i] = new ManagerAPP.Model.TimeHandler.DateManager(GetMonthName(new DateTime(year, i + 1, 1))??"", ci.Calendar.GetWeekOfYear(new DateTime(year, i + 1, 1), CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday), GetStartingDateOfWeek(new DateTime(year, i + 1, 1)));
            }
            return year_date;
        }
        public static ManagerAPP.Model.TimeHandler.DateManager[] GetWeekYear(int year)
        {
            DateTime startDate = new DateTime(year,1,1);
            int week = ci.Calendar.GetWeekOfYear(startDate, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
            // When January 1 is a Friday it belongs to the previous year's last week, so the scan
            // starts on the following Friday, which is in week 1.
            if (week != 1)  //1. Januar gehört noch zur letzten Woche des Vorjahres
                startDate = startDate.AddDays(7);

            ManagerAPP.Model.TimeHandler.DateManager[] WeekYear = new ManagerAPP.Model.TimeHandler.DateManager[53];
            int count=0;
            // Stops when the date leaves the year or 53 entries are filled; unused slots stay
            // null.
            while (startDate.Year == year && count != 53)
            {
                var monthName = GetMonthName(startDate)??"";
                week = ci.Calendar.GetWeekOfYear(startDate, CalendarWeekRule.FirstFourDayWeek, DayOfWeek.Monday);
                DateTime containgDate = GetStartingDateOfWeek(startDate);
                WeekYear[count] = new ManagerAPP.Model.TimeHandler.DateManager(monthName, week, containgDate);
                startDate = startDate.AddDays(7);
                count++;
            }
            return WeekYear;
        }
        /// <summary>
        /// A Sunday goes back six days and a Wednesday two, so every date maps to the Monday of its
        /// week.
        /// </summary>
        public static DateTime GetStartingDateOfWeek(DateTime date)
        {
            switch ((int)date.DayOfWeek) // Sonntag = 0; Montag = 1; ... Samstag = 6;
            {
                case 0: return date.AddDays(-6); // Sonntag
                case 1: return date; //Montag
                case 2: return date.AddDays(-1); //Dienstag
                case 3: return date.AddDays(-2); //Mittwoch
                case 4: return date.AddDays(-3); //Donnerstag
                case 5: return date.AddDays(-4); //Freitag
                case 6: return date.AddDays(-5); //Samstag
                default: break;
            }
            return date;
        }

        /// <summary>
        /// Gibt den Namen eines Monats zurück.
        /// </summary>
        public static string GetMonthName(DateTime date, bool full = true)
        {
            return (full ? longMonthNames : shortMonthNames)[date.Month - 1];
        }
        /// <summary>
        /// Gibt die Nummer eines Monats zurück.
        /// </summary>
        public static int GetMonthNumber(string shortmonthname, bool full = true)
        {
            int month=0;
            for (int i = 0; i < 12; i++)
            {
                if (string.Equals(shortmonthname, shortMonthNames[i]))
                {
                    month = i + 1;
                    break;
                }
            }
            return month;
        }

        /// <summary>
        /// Gibt den Namen eines Wochentags zurück.
        /// </summary>
        /// <param name="date">Datum.</param>
        /// <param name="full">Ist der lange Name gewünscht?</param>
        public static string GetWeekdayName(DateTime date, bool full = true)
        {
            // DayOfWeek counts Sunday as 0; adding 6 modulo 7 makes Monday 0 and Sunday 6,
            // matching the tables.
            return (full ? longWeekdayNames : shortWeekdayNames)[((int)date.DayOfWeek + 6) % 7];
        }

        /// <summary>
        /// Gibt einen übersetzten String zurück.
        /// </summary>
        /// <param name="key">Übersetzungsschlüssel.</param>
        /// <param name="comment">Kommentar (unbenutzt).</param>
        public static string GetString(string key, string comment = null)
        {
            // A new ResourceManager is built per call; lookups use ci, so results follow
            // InitLocale, and a missing key gives null.
            var resmgr = new ResourceManager("ManagerAPP.GlobalizationHandler.Languages.AppResources", typeof(Localize).GetTypeInfo().Assembly);
            return resmgr.GetString(key, ci);
        }

        public static string formatApiDate(DateTime date)
        {
            // The year is not padded, while month and day are two digits, matching the pattern
            // parseApiDate expects.
            return String.Format("{0}-{1:D2}-{2:D2}", date.Year, date.Month, date.Day);
        }

        public static DateTime parseApiDate(string date)
        {
            DateTime time;
            // Malformed or null input yields DateTime.MinValue instead of throwing.
            if (!DateTime.TryParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out time))
                return DateTime.MinValue;
            return time;
        }

        public static string formatDate(DateTime date, int format = 2, int monthType = 0, bool withZeros = false)
        {
            return formatDate(date.Day, date.Month, date.Year, format, monthType, withZeros);
        }

        public enum DateFormat { Full, Short, Normal, Day }

        public enum DateClippingOption { ClipYear }

        /// <summary>
        /// For day 5, month 3 and separator '.', Normal gives 5.3.24 for year 2024 because format 1
        /// keeps year % 1000, and Day gives 05.03. Full gives 5. followed by the long month name
        /// without the year, and Short adds the year.
        /// </summary>
        public static string formatDate(DateTime date, DateFormat format, DateClippingOption clipping = DateClippingOption.ClipYear, bool withZeros = false)
        {
            switch (format)
            {
                case DateFormat.Full:
                    return formatDate(date, 0, 2, withZeros);
                case DateFormat.Short:
                    return formatDate(date, 2, 2, withZeros);
                case DateFormat.Normal:
                    return formatDate(date, 1, 0, withZeros);
                default:
                    return formatDate(date, 0, 0, true);
            }
        }

        public static string formatDate(int day, int month, int year = 0, int format = 0, int monthType = 0, bool withZeros = false)
        {
            if (format == 1) // ohne Jahrhundert - nur für Türkischen Büroüberweisungsbeleg
                year %= 1000;

            // Without zeros, day, month and year are joined by the separator; with zeros only day
            // and month are written, padded to two digits when format is 0.
            if (monthType == 0) //numerisch
            {
                string f;
                if (withZeros)
                {
                    f = format == 0 ? "{1:D2}{0}{2:D2}" : "{1}{0}{2}";
                }
                else
                {
                    f = "{1}{0}{2}{0}{3}";
                }
                return string.Format(f, dateSeparator, day, month, year);
            }

            // monthType 2 picks the long names and any other non-zero value the short ones; format
            // 0 leaves out the year.
            string[] names = monthType == 2 ? longMonthNames : shortMonthNames;
            string format2 = format == 0 ? "{0}. {1}" : "{0}. {1} {2}";

            return string.Format(format2, day, names[month - 1], year);
        }

        /// <summary>
        /// Works on the absolute value and adds sign and symbol last. cents 2 always shows cents,
        /// and cents 1 shows them only below 1000 after rounding to cents; any other value drops
        /// the cents and rounds, or truncates when round is false. With ',' and '.', -1234.567,
        /// readable, currency 1 gives -1.235 then a space and the symbol.
        /// </summary>
        public static string formatCurrency(double value, bool readable = false, int currency = 0, int cents = 1, bool round = true)
        {
            var minus = value < 0;
            var str = "";
            var i = 0;
            value = Math.Abs(value);

            if (cents == 2 || (cents == 1 && Math.Round(value, 2) < 1000))
            {
                i = (int)value;
                var c = (int)Math.Round((value - i) * 100);
                // Rounding can carry into the whole part: 12.999 gives 12 and 100 cents, which
                // becomes 13 and 00.
                if (c == 100)
                {
                    i = i + 1;
                    c = 0;
                }
                str = decimalSeparator + c.ToString("D2");
            }
            else if (round)
                i = (int)Math.Round(value);
            else
                i = (int)value;

            if (readable)
            {
                // Peels off groups of three from the right and pads inner groups with zeros, so
                // 1005 becomes 1.005.
                while (i >= 1000)
                {
                    var c = i % 1000;
                    str = String.Format("{0}{1:D3}{2}", currencyGroupSeparator, c, str);
                    i = (i - c) / 1000;
                }
                str = i.ToString() + str;
            }
            else
            {
                str = i.ToString() + str;
            }

            if (!hideCurrency)
            {
                // A negative currency value puts the symbol before the number, a positive one
                // after it, and zero leaves it out; the minus always sits right before the digits.
                if (currency < 0)
                    str = String.Format("{0} {2}{1}", Currency.Symbol, str, minus ? "-" : "");
                else if (currency > 0)
                    str = String.Format("{2}{1} {0}", Currency.Symbol, str, minus ? "-" : "");
                else if (minus)
                    str = "-" + str;
            }
            else if (minus)
                str = "-" + str;

            return str;
        }
    }
}
