/*
 * Checks the demo account's dashboard tiles, hour chart, flip view and forecast page against
 * figures recomputed from the server's data through the session's helpers. The Demo fixture
 * connects once and serves every test of the class. Each test's constructor therefore first backs
 * out to the favourite page. Business days start at 04:00: an invoice's hour is shifted back four
 * hours to find its slot and forward again, modulo 24, to print it.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using Xunit;
using static ManagerAPP.Tests.AppSession;

namespace ManagerAPP.Tests
{
    // Issue 9: the dashboard and the forecast of the demo account (day break 04:00, sites D1-D3), figures from the data files.
    public class DashboardJobTests : IClassFixture<DashboardJobTests.Demo>
    {
        /// <summary>
        /// xUnit builds this fixture before the class's first test and disposes it after the last,
        /// so all tests share one connected session and whatever screen the previous test left.
        /// </summary>
        public sealed class Demo : IDisposable
        {
            public readonly AppSession Session = new AppSession();
            // the flip button comes once yesterday and 8 days ago are loaded, after last week's day and the projections
            public Demo() { Session.ConnectDemo(); Session.WaitFor("icon_page_flip.png", 90); }
            public void Dispose() => Session.Dispose();
        }

        static readonly string[] Sites = { "D1", "D2", "D3" };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        readonly AppSession s;

        public DashboardJobTests(Demo demo)
        {
            s = demo.Session;
            // Each pass runs show first, so the loop stops as soon as the favourite page is on
            // top; after five presses it stops without failing.
            for (int i = 0; i < 5 && !s.Run("show").StartsWith("== FavoritePage"); i++)
                s.Run("back"); // the back key closes what the test before opened, also while it is still loading
        }

        /// <summary>
        /// Takes the HH:mm after "Update ", so "Update 14:05" gives 14:05:00; with no match the
        /// group is empty and TimeSpan.Parse throws.
        /// </summary>
        static TimeSpan Sync(string screen) => TimeSpan.Parse(Regex.Match(screen, "Update (\\d\\d:\\d\\d)").Groups[1].Value);
        /// <summary>
        /// Below 10 in magnitude one decimal, else a whole number: 4.26 gives "4.3%" and -12.6
        /// gives "-13%"; Math.Round on decimal rounds halves to even.
        /// </summary>
        static string Percent(decimal p) => Math.Abs(p) < 10 ? Math.Round(p, 1).ToString("F1", Inv) + "%" : Math.Round(p).ToString("F0", Inv) + "%";
        /// <summary>
        /// Forecast grid amounts: 999.5 gives "999.50 €" and 1234.56 gives "1235 €".
        /// </summary>
        static string Grid(decimal v) => (v < 1000 ? v.ToString("0.00", Inv) : Math.Round(v).ToString("0", Inv)) + " €";

        /// <summary>The forecast's last row: the last business hour with sales on the day or on the compared day.</summary>
        string Last(int days, int compare) =>
            $"{(s.Invoices(Sites, days, 4).Concat(s.Invoices(Sites, compare, 4)).Max(i => i.Time.AddHours(-4).Hour) + 4) % 24:D2}:00";

        /// <summary>The hour chart's two column series: the day's (today - days) sales per business hour and the compared day's.</summary>
        string Columns(int days, int compare) =>
            "ColumnSeries: " + string.Join("\n    ColumnSeries: ", HourColumns(4, s.Invoices(Sites, days, 4), s.Invoices(Sites, compare, 4))) + "\n";

        [Fact]
        public void TheDashboardShowsTodaysFiguresOfTheServersData()
        {
            var today = s.Invoices(Sites, 0, 4);
            decimal sales = today.Sum(i => i.Sales), open = s.OpenChecks(Sites).Sum(f => decimal.Parse(f[3], Inv));
            // Per site this is the largest count of distinct operators in any one clock hour, with
            // 0 for a site without invoices through DefaultIfEmpty. Three operators at 12h and two
            // at 13h give 3, and the sites' figures are added.
            int staff = Sites.Sum(site => today.Where(i => i.Site == site).GroupBy(i => i.Time.Hour).Select(g => g.Select(i => i.Operator).Distinct().Count()).DefaultIfEmpty().Max());
            var screen = s.Run("show");
            var sync = Sync(screen);
            // Projections are asked for at the screen's sync time, not the current clock.
            var projections = Sites.Select(site => s.Projection(site, sync, 4)).ToArray();
            // The prediction tile shows only what the projection adds beyond the open checks,
            // floored at zero: projection 800 with 950 open gives 0.
            decimal projection = projections.Sum(p => p.Projection), rest = Math.Max(0, projection - open);

            // The shown sync time may lead the clock by up to three minutes or lag by one: sync
            // 14:05 with clock 14:03:30 gives 1.5.
            Assert.InRange((sync - s.Now.TimeOfDay).TotalMinutes, -1, 3);
            // The trend label shows only when a site's projection carries a trend. It compares
            // sales plus projection with the sales 7 days ago, so 1100 against 1000 shows "10%".
            if (projections.Any(p => p.Trend != null))
                Assert.Contains($"Label \"{Percent(((sales + projection) / s.Sales(Sites, 7, 4) - 1) * 100)}\"", screen);
            else
                Assert.DoesNotContain("icon_mb_trend", screen);
            // The nested WithSum calls hand the lambda values for the total (sales plus open plus
            // rest) and for rest, and it builds the tile's whole label block in screen order.
            Assert.Contains(WithSum(screen, sales + open + rest, total => WithSum(screen, rest, prediction =>
                $"Label \"Total\"\n  Label \"{total}\"\n  Label \"Today\"\n  Label \"{Euro(sales)}\"\n" +
                $"  Label \"Open sales\"\n  Label \"{Euro(open)}\"\n  Label \"Daily prediction\"\n  Label \"{prediction}\"\n" +
                $"  Label \"7 days ago\"\n  Label \"{Euro(s.Sales(Sites, 7, 4))}\"\n  Label \"Invoices\"\n  Label \"{today.Length}\"\n" +
                $"  Label \"Staff\"\n  Label \"{staff}\"\n  Label \"Average invoice volume\"\n  Label \"{Euro(today.Length == 0 ? 0 : sales / today.Length)}\"\n" +
                $"  Label \"Average sales\"\n  Label \"{Euro(staff == 0 ? 0 : sales / staff)}\"")), screen);
        }

        [Fact]
        public void TheFlipButtonTurnsBothTilesToYesterdayAgainstEightDaysAgoAndBack()
        {
            var yesterday = s.Invoices(Sites, 1, 4);
            s.Run("tap icon_page_flip.png");
            // Waiting for the yesterday-against-8-days-ago columns holds the label check until the
            // flipped data has loaded.
            Assert.Contains($"Label \"Yesterday\"\n  Label \"{Euro(yesterday.Sum(i => i.Sales))}\"\n  Label \"8 days ago\"\n" +
                $"  Label \"{Euro(s.Sales(Sites, 8, 4))}\"\n  Label \"Invoices\"\n  Label \"{yesterday.Length}\"", s.WaitFor(Columns(1, 8)));

            s.Run("tap icon_page_flip.png");
            Assert.Contains($"Label \"Today\"\n  Label \"{Euro(s.Sales(Sites, 0, 4))}\"", s.WaitFor(Columns(0, 7)));
        }

        [Fact]
        public void TheHourChartComparesTodayWithLastWeekAndOpensTodaysSales()
        {
            var today = s.Invoices(Sites, 0, 4);
            // Groups by business hour and sorts by sales descending, so the peak hour comes first
            // for the bubble check; ties keep the earlier group.
            var hours = today.GroupBy(i => i.Time.AddHours(-4).Hour).Select(g => (Hour: g.Key, Sales: g.Sum(i => i.Sales))).OrderByDescending(g => g.Sales).ToArray();
            var screen = s.Run("show");
            Assert.Contains(Columns(0, 7), screen);
            // the maximum of today's hours is marked; the average line comes with a second hour
            if (hours.Length > 0)
                Assert.Contains($"BubbleSeries: {(hours[0].Hour + 4) % 24:D2}:00={hours[0].Sales.ToString("0.##", Inv)}\n", screen + "\n");
            // The average line is on screen exactly when more than one hour has sales.
            Assert.Equal(hours.Length > 1, screen.Contains("    LineSeries: "));

            screen = s.Run("tap SfChart");
            Assert.StartsWith("== SecondLevelControlPage (modal) > SalesPeriodPage", screen);
            Assert.Contains("Label \"Company\"", screen);
            Assert.Contains("Label \"Sales today\"\n  Label \"Today\"", screen);
        }

        [Fact]
        public void TheForecastShowsTodaysHoursAndRecomputesForAnotherDate()
        {
            var sync = Sync(s.Run("show"));
            var day = s.Now.AddHours(-4).Date;
            // the sales column counts the business hours finished at the last sync
            var done = s.Invoices(Sites, 0, 4).Where(i => i.Time < s.Now.Date.AddHours(sync.Hours)).Sum(i => i.Sales);
            var screen = s.Run("tap Daily prediction");
            Assert.StartsWith("== PrognosesPage", screen);
            // The last row's hour comes from Last: a latest sale at 21:10 falls into slot 17 and
            // prints as 21:00. Its sales column is the sum counted up to the sync hour.
            screen = s.WaitFor($"- {Last(0, 7)} | {Grid(done)} | ");
            Assert.Contains($"SfDataGrid: {day:dd-MM} | Sales | Forecast | Total | Trend\n", screen);

            var other = day.AddDays(-2);
            // A past date is compared with the same weekday one week earlier, nine days back.
            decimal sales = s.Sales(Sites, 2, 4), trend = (sales / s.Sales(Sites, 9, 4) - 1) * 100;
            // A finished day has no forecast left, so its total equals its sales.
            var row = $"- {Last(2, 9)} | {Grid(sales)} | 0.00 € | {Grid(sales)} | {Percent(trend)}";
            Assert.Contains($"[date] (up to {day:yyyy-MM-dd})", s.Run("tap Toggle this week data"));
            s.Run("choose " + other.ToString("yyyy-MM-dd"));
            screen = s.WaitFor(row);
            Assert.Contains($"SfDataGrid: {other:dd-MM} | Sales", screen);

            s.Run("tap Refresh");
            // Refresh reloads the chosen date, not today.
            screen = s.WaitFor(row);
            Assert.Contains($"SfDataGrid: {other:dd-MM} | Sales", screen);
        }
    }
}
