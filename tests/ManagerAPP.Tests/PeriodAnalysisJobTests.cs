/*
 * Drives the period analysis pages, a site's staff and product views and a site without licence,
 * each test with its own demo session that is disposed at the end. Chart series and grid rows are
 * compared with sums built from the invoice files. The static helpers read the session's text dump
 * of the screen. In it, a series line holds comma-separated label=value pairs and a grid row
 * starts with "    - " and has columns split by " | ". By regroups invoice rows under any key;
 * their sixth field lists product:quantity:sales entries separated by semicolons.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;

namespace ManagerAPP.Tests
{
    // Period analysis, staff and site products (demo account, day break 04:00), figures against the data files.
    public class PeriodAnalysisJobTests
    {
        static readonly string[] Demo = { "D1", "D2", "D3" };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>The values of the n-th chart series on the screen.</summary>
        internal static double[] Series(string screen, int n = 0) =>
            Regex.Matches(screen, @"^\s+(?:Column|Bar)Series: (.*)$", RegexOptions.Multiline)[n].Groups[1].Value.Split(", ")
                .Select(p => double.Parse(p.Substring(p.LastIndexOf('=') + 1), Inv)).ToArray();

        /// <summary>The chart series as label=value pairs.</summary>
        internal static Dictionary<string, double> Points(string screen, int n = 0) =>
            Regex.Matches(screen, @"^\s+(?:Column|Bar)Series: (.*)$", RegexOptions.Multiline)[n].Groups[1].Value.Split(", ")
                .ToDictionary(p => p.Substring(0, p.LastIndexOf('=')), p => double.Parse(p.Substring(p.LastIndexOf('=') + 1), Inv));

        /// <summary>The screen once the page shows the caption and its loading overlay is gone.</summary>
        internal static string Loaded(AppSession s, string caption)
        {
            // Waiting for the caption first makes the overlay check run on the new page.
            s.WaitFor(caption);
            // Polls up to 60 times at half a second, about 30 seconds, and returns whatever shows
            // if the overlay is still there.
            for (int i = 0; i < 60 && (s.Phone.Screen.Contains(" busy") || s.Phone.Screen.Contains("Please wait")); i++) s.Run("wait 0.5");
            // Takes the phone's current screen, not WaitFor's, so the result reflects the state
            // after the overlay is gone.
            return s.Phone.Screen;
        }

        /// <summary>
        /// Takes the rows after the first grid's header for as long as they keep the "    - "
        /// prefix, which is cut: "    - Anna | 12.50 € | 3" gives "Anna | 12.50 € | 3". Without a
        /// grid, Substring throws.
        /// </summary>
        internal static string[] GridRows(string screen) =>
            screen.Substring(screen.IndexOf("SfDataGrid:")).Split('\n').Skip(1).TakeWhile(l => l.StartsWith("    - ")).Select(l => l.Substring(6)).ToArray();

        /// <summary>Sales and invoices per key (operator, product, ...) of the invoice lines on the days.</summary>
        internal static Dictionary<string, (double sales, double count)> By(IEnumerable<string[]> invoices, Func<string[], string[], string> key, bool quantity = false) =>
            invoices.SelectMany(f => f[5].Split(';').Select(l => (f, l: l.Split(':')))).GroupBy(x => key(x.f, x.l))
                .ToDictionary(g => g.Key, g => ((double)g.Sum(x => decimal.Parse(x.l[2], Inv)),
                    quantity ? (double)g.Sum(x => decimal.Parse(x.l[1], Inv)) : g.Select(x => x.f).Distinct().Count()));

        /// <summary>
        /// Compares in order and at two decimals, so the lengths must match too.
        /// </summary>
        static void Same(IEnumerable<double> expected, double[] actual) =>
            Assert.Equal(expected.Select(v => Math.Round(v, 2)), actual.Select(v => Math.Round(v, 2)));

        [Fact]
        public void ATileOpensThePeriodAnalysisWithTheServersFiguresForEveryPeriod()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                var today = s.Now.AddHours(-4).Date;
                double Day(DateTime d) => (double)s.Sales(Demo, d, 4);
                IEnumerable<double> Days(DateTime from, int n) => Enumerable.Range(0, n).Select(i => Day(from.AddDays(i)));
                // (DayOfWeek + 6) % 7 counts days since Monday (Monday 0, Sunday 6), so each week
                // starts on the Monday of the week holding the first day. A month starting on a
                // Wednesday begins two days back, in the previous month.
                IEnumerable<double> Weeks(DateTime first, int n) => Enumerable.Range(0, n)
                    .Select(w => Days(first.AddDays(-(((int)first.DayOfWeek + 6) % 7) + 7 * w), 7).Sum());
                IEnumerable<double> Months(int y) => Enumerable.Range(1, 12).Select(m => Days(new DateTime(y, m, 1), DateTime.DaysInMonth(y, m)).Sum());

                s.Run("tap Today");
                var screen = Loaded(s, "Time of day");
                // The Today tile opens page 1 of 4: series 0 is today by hour and series 1 the
                // same weekday a week ago.
                Assert.Contains("SalesPeriodPage (page 1 of 4)", screen);
                Assert.Equal(Day(today), Series(screen).Sum(), 2);
                Assert.Equal(Day(today.AddDays(-7)), Series(screen, 1).Sum(), 2);
                screen = s.Run("swipe left");
                Assert.Contains("InvoicesPeriodPage (page 2 of 4)", screen);
                // Page 2 charts invoice counts, so its sum is the number of today's invoices.
                Assert.Equal(s.Invoices(Demo, today, 4).Count(), Series(screen).Sum());
                Assert.Contains("AvgSalesOperatorPeriodPage (page 3 of 4)", s.Run("swipe left"));
                Assert.Contains("AvgSalesInvoicePeriodPage (page 4 of 4)", s.Run("swipe left"));
                // Run takes several commands, and three swipes right return to page 1 before the
                // period buttons are used.
                s.Run("swipe right", "swipe right", "swipe right");

                s.Run("tap week");
                Same(Days(today.AddDays(-(((int)today.DayOfWeek + 6) % 7)), 7), Series(Loaded(s, "Weekly sales")));
                s.Run("tap Month");
                screen = Loaded(s, "Sales monthly data");
                // The month chart's bar count decides how many Monday-based weeks are expected.
                Same(Weeks(new DateTime(today.Year, today.Month, 1), Series(screen).Length), Series(screen));
                s.Run("tap Year");
                Same(Months(today.Year), Series(Loaded(s, "Annual sales")));

                // Each picker is reached through the toggle; this one goes ten days back.
                s.Run("tap Toggle this week data", "tap Day", "choose " + today.AddDays(-10).ToString("yyyy-MM-dd"));
                Assert.Equal(Day(today.AddDays(-10)), Series(Loaded(s, "Sales for the day")).Sum(), 2);
                s.Run("tap Toggle this week data", "tap btnweek", "tap January");
                // ISO week 1 starts on its Monday, which may fall in the previous December.
                Same(Days(ISOWeek.ToDateTime(today.Year, 1, DayOfWeek.Monday), 7), Series(Loaded(s, "Weekly sales")));
                s.Run("tap Toggle this week data", "tap btnmonth", "tap Jan", "tap Confirm");
                screen = Loaded(s, "Sales monthly data");
                Same(Weeks(new DateTime(today.Year, 1, 1), Series(screen).Length), Series(screen));
                // For a picked year, series 0 is that year and series 1 the year before.
                s.Run("tap Toggle this week data", "tap btnyear", "choose " + (today.Year - 1));
                screen = Loaded(s, "Annual sales");
                Same(Months(today.Year - 1), Series(screen));
                Same(Months(today.Year - 2), Series(screen, 1));

                s.Run("tap Refresh");
                screen = Loaded(s, "Annual sales");
                Same(Months(today.Year - 1), Series(screen));
                screen = s.Run("tap " + (today.Year - 1));
                // Min on (value, index) tuples compares values first and indexes on ties, so the
                // earliest weakest month wins. Adding 1 gives the month number whose invariant
                // name must head the grid.
                var least = Series(screen).Select((v, i) => (v, i)).Min().i + 1;
                Assert.StartsWith(CultureInfo.InvariantCulture.DateTimeFormat.GetMonthName(least) + " | ", GridRows(screen)[0]);
                // a row opens its month
                s.Run("tap " + GridRows(screen)[0]);
                screen = Loaded(s, "Sales monthly data");
                Same(Weeks(new DateTime(today.Year - 1, least, 1), Series(screen).Length), Series(screen));
            }
        }
        static readonly string[] Bistro = { "D1" };

        /// <summary>Demo account, sites list, "Demo Bistro": its analysis of today, loaded.</summary>
        static void OpenBistro(AppSession s)
        {
            s.ConnectDemo();
            // The sites list is one swipe left of the dashboard, and the tinted products icon
            // marks the site's analysis as loaded.
            s.Run("swipe left", "tap Demo Bistro");
            s.WaitFor("action_products.png tint");
        }

        /// <summary>
        /// Gives the business days from today back to Monday: three for a Wednesday, seven for a
        /// Sunday.
        /// </summary>
        static DateTime[] WeekSoFar(DateTime today) =>
            Enumerable.Range(0, ((int)today.DayOfWeek + 6) % 7 + 1).Select(i => today.AddDays(-i)).ToArray();

        static void SameStaff(Dictionary<string, (double sales, double count)> expected, string screen)
        {
            // Chart points must match name by name, with expected sales rounded to two decimals.
            Assert.Equal(string.Join(",", expected.OrderBy(e => e.Key).Select(e => e.Key + "=" + Math.Round(e.Value.sales, 2).ToString(Inv))),
                string.Join(",", Points(screen).OrderBy(e => e.Key).Select(e => e.Key + "=" + e.Value.ToString(Inv))));
            // Grid rows follow expected sales descending, and their third column holds each
            // person's invoice count.
            Assert.Equal(expected.OrderByDescending(e => e.Value.sales).Select(e => e.Key + ":" + e.Value.count),
                GridRows(screen).Select(r => r.Split(" | ")).Select(c => c[0] + ":" + c[2]));
        }

        [Fact]
        public void TheStaffOfASiteAreRankedBySalesWithTheirInvoices()
        {
            using (var s = new AppSession())
            {
                OpenBistro(s);
                var today = s.Now.AddHours(-4).Date;
                // Keys on the invoice's operator field, and the count is distinct invoices.
                Dictionary<string, (double, double)> Staff(params DateTime[] days) => By(days.SelectMany(d => s.Invoices(Bistro, d, 4)), (f, l) => f[3]);

                s.Run("tap Staff");
                SameStaff(Staff(today), Loaded(s, "Daily staff sales"));
                s.Run("tap week");
                SameStaff(Staff(WeekSoFar(today)), Loaded(s, "Sales this week"));
                s.Run("tap Day", "choose " + today.DayOfWeek);
                SameStaff(Staff(today), Loaded(s, "Sales today"));
                // Tapping the Invoices header orders rows by invoice count ascending.
                var counts = GridRows(s.Run("tap Invoices")).Select(r => int.Parse(r.Split(" | ")[2])).ToList();
                Assert.Equal(counts.OrderBy(c => c), counts);
                // the popup's month and year columns have no width: a phone shows only days and weeks
                Assert.DoesNotContain("Month", s.Run("tap Toggle this week data"));
                // Sent through Phone.Execute; the reply starts with "! nothing on the screen
                // shows" because the popup offers no Last Month entry.
                Assert.StartsWith("! nothing on the screen shows \"Last Month\"", s.Phone.Execute("tap Last Month"));
                s.Run("tap Yesterday");
                var screen = Loaded(s, "Sales yesterday");
                SameStaff(Staff(today.AddDays(-1)), screen);
                Assert.Contains("== OperatorPage", s.Run("tap " + GridRows(screen)[0]));
            }
        }

        [Fact]
        public void AStaffMembersSalesShowPerHourAndPerDayAndThePickerSwitchesPerson()
        {
            using (var s = new AppSession())
            {
                OpenBistro(s);
                var today = s.Now.AddHours(-4).Date;
                // Ranks today's operators by sales; the test needs at least two of them for
                // staff[1].
                var staff = By(s.Invoices(Bistro, today, 4), (f, l) => f[3]).OrderByDescending(e => e.Value.sales).Select(e => e.Key).ToList();
                // Hour keys are the first two characters of the invoice's time text, a clock hour:
                // "13:45" gives "13:00".
                Dictionary<string, (double sales, double count)> Hours(string op) =>
                    By(s.Invoices(Bistro, today, 4).Where(f => f[3] == op), (f, l) => f[2].Substring(0, 2) + ":00");
                // Zero points are dropped from the chart side, since hours without sales have no
                // expected entry.
                void SameHours(string op, string screen) => Assert.Equal(
                    string.Join(",", Hours(op).OrderBy(e => e.Key).Select(e => e.Key + "=" + Math.Round(e.Value.sales, 2).ToString(Inv))),
                    string.Join(",", Points(screen).Where(p => p.Value != 0).OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value.ToString(Inv))));

                s.Run("tap Staff");
                s.Run("tap " + GridRows(Loaded(s, "Daily staff sales"))[0]);
                SameHours(staff[0], Loaded(s, "Daily sales " + staff[0]));
                s.Run("tap action_select_operator.png", "choose " + staff[1]);
                SameHours(staff[1], Loaded(s, "Daily sales " + staff[1]));
                s.Run("tap week");
                var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                var screen = Loaded(s, "Weekly sales " + staff[1]);
                // The constant key "" puts a day's lines in one group, and a day without invoices
                // gives an empty dictionary and a sum of 0.
                Same(Enumerable.Range(0, 7).Select(i => By(s.Invoices(Bistro, monday.AddDays(i), 4).Where(f => f[3] == staff[1]), (f, l) => "")
                    .Sum(e => e.Value.sales)), Series(screen));
                s.Run("tap " + GridRows(screen)[(today - monday).Days]); // today's row opens its hours
                SameHours(staff[1], Loaded(s, "Daily sales " + staff[1]));
            }
        }

        [Fact]
        public void TheProductsOfASiteShowWithSalesAndQuantity()
        {
            using (var s = new AppSession())
            {
                OpenBistro(s);
                var today = s.Now.AddHours(-4).Date;
                void SameProducts(DateTime[] days, string screen)
                {
                    var rows = GridRows(screen);
                    // Keys on product name through Names with quantity on, so the count is summed
                    // quantities. Both sides are sorted, so only content is compared here.
                    Assert.Equal(By(days.SelectMany(d => s.Invoices(Bistro, d, 4)), (f, l) => Names[l[0]], true)
                        .Select(e => e.Key + " | " + e.Value.sales.ToString("0.00", Inv) + " € | " + e.Value.count).OrderBy(r => r), rows.OrderBy(r => r));
                    var sales = rows.Select(r => double.Parse(r.Split(" | ")[1].TrimEnd(' ', '€'), Inv)).ToList();
                    // The grid itself must list sales descending.
                    Assert.Equal(sales.OrderByDescending(v => v), sales);
                }

                s.Run("tap Products");
                SameProducts(new[] { today }, Loaded(s, "Daily product sales"));
                s.Run("tap week");
                SameProducts(WeekSoFar(today), Loaded(s, "Product sales this week"));
                s.Run("tap Day", "choose " + today.DayOfWeek);
                SameProducts(new[] { today }, Loaded(s, "Product revenue today"));
                // Tapping Quantity sorts rows by quantity ascending.
                var quantities = GridRows(s.Run("tap Quantity")).Select(r => int.Parse(r.Split(" | ")[2])).ToList();
                Assert.Equal(quantities.OrderBy(q => q), quantities);
            }
        }

        [Fact]
        public void ASiteWithoutContractOpensNoAnalysis()
        {
            using (var s = new AppSession())
            {
                s.Connect("anna", "anna");
                // Waits for the sync label before opening the sites list.
                s.WaitFor("Update ");
                var screen = s.Run("swipe left", "tap Anna's Kitchen");
                Assert.Contains("== FavoritePage > CompanyStoresPage", screen);
                Assert.Contains("- Anna's Kitchen | License not available", screen);
            }
        }

        /// <summary>
        /// Maps product number to name from products.csv in the server's data folder, skipping the
        /// header and splitting on commas. It is built once on the class's first use, and a
        /// duplicate number makes ToDictionary throw.
        /// </summary>
        internal static readonly Dictionary<string, string> Names = System.IO.File.ReadLines(
            System.IO.Path.Combine(SalesServer.Server.DefaultDataDir, "products.csv")).Skip(1).Select(l => l.Split(',')).ToDictionary(f => f[0], f => f[1]);
    }
}
