/*
 * Recomputes each row of the sites list, the open-sales view and the open-check pages from the
 * sales server's data files and `AppSession`'s sales helpers, then finds those rows in the screen
 * text. `Sites` is read once from sites.csv and keeps only the demo account's lines, as token,
 * name and address. `Percent`, `Check` and `Euro` format values the way the rows print them, and
 * `InOrder` checks the order of the rows. The first test also restarts the phone on the same data
 * directory to check which choices persist.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using AndroidHost;
using SQLite;
using Xunit;
using static ManagerAPP.Tests.AppSession;

namespace ManagerAPP.Tests
{
    // Issue 12: the sites list and the open checks of the demo account (day break 04:00, sites D1-D3).
    public class SitesJobTests
    {
        /// <summary>
        /// Parsing and formatting with the invariant culture keeps the decimal point a dot on any
        /// machine.
        /// </summary>
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        // token, name, address line as the list shows it
        static readonly string[][] Sites = File.ReadLines(Path.Combine(SalesServer.Server.DefaultDataDir, "sites.csv")).Select(l => l.Split(','))
            .Where(f => f[0] == "mynortavelapp").Select(f => new[] { f[1], f[2], $"{f[6]}, {f[3]} {f[4]}" }).ToArray();

        /// <summary>
        /// Below 10 in size the percent keeps one decimal, otherwise it is rounded to a whole
        /// number: 4.56 gives "4.6%" and -12.4 gives "-12%". `Math.Round` on a decimal rounds
        /// halves to even, so 12.5 gives "12%".
        /// </summary>
        static string Percent(decimal p) => Math.Abs(p) < 10 ? Math.Round(p, 1).ToString("F1", Inv) + "%" : (int)Math.Round(p) + "%";

        /// <summary>An open check's row: name, number, amount.</summary>
        static string Check(string[] check) => $"- {check[2]} | {check[1]} | {decimal.Parse(check[3], Inv).ToString("0.00", Inv)} €\n";

        /// <summary>
        /// `Zip` pairs each name with the next one; each pair's row must start earlier in the
        /// screen. For A, B, C the pairs are (A,B) and (B,C). The screen is passed as the failure
        /// message.
        /// </summary>
        static void InOrder(string screen, params string[] names) =>
            Assert.True(names.Zip(names.Skip(1)).All(n => screen.IndexOf("- " + n.First + " |") < screen.IndexOf("- " + n.Second + " |")), screen);

        [Fact]
        public void TheSitesListComparesSalesAndOpenSalesSortedAsChosenAcrossStarts()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                s.WaitFor("icon_page_flip.png", 90);
                s.Run("swipe left");
                // The list fills its rows in the background, so the test waits for the first
                // site's row before reading the screen.
                var screen = s.WaitFor($"- {Sites[0][1]} | "); // the list fills its rows at once, in the background
                // The sync time is taken from the "Update HH:MM" label and passed to the
                // projection, so the expected projection uses the same moment as the app.
                var sync = TimeSpan.Parse(Regex.Match(screen, "Update (\\d\\d:\\d\\d)").Groups[1].Value);
                foreach (var site in Sites)
                {
                    // Invoices of the current day, with the demo account's day break at 4.
                    var today = s.Invoices(new[] { site[0] }, 0, 4);
                    decimal sales = today.Sum(i => i.Sales);
                    // `Projection` gives an amount added to the sales for the last column and a
                    // trend that may be null. A null trend means the row has no percent field.
                    var (projection, trend) = s.Projection(site[0], sync, 4);
                    // Staff is the largest number of distinct operators within any one hour.
                    // `DefaultIfEmpty` makes it 0 for a site without invoices.
                    int staff = today.GroupBy(i => i.Time.Hour).Select(g => g.Select(i => i.Operator).Distinct().Count()).DefaultIfEmpty().Max();
                    Assert.Contains(WithSum(screen, sales + projection, total => $"- {site[1]} | {Euro(sales)} | {(trend == null ? "" : Percent(trend.Value) + " | ")}" +
                        $"{site[2]} | {today.Length} invoices and {staff} personnel | {total}\n"), screen);
                }
                // By default the rows are sorted by site name, ascending.
                InOrder(screen, Sites.Select(x => x[1]).OrderBy(n => n).ToArray());

                screen = s.Run("tap Open sales");
                foreach (var site in Sites)
                {
                    var open = s.OpenChecks(new[] { site[0] });
                    // Field 3 of each open check is its amount; `Sales` gives the site's sales for
                    // the day.
                    decimal amount = open.Sum(f => decimal.Parse(f[3], Inv)), sales = s.Sales(new[] { site[0] }, 0, 4);
                    // The percent appears only for an amount above zero and under ten times the
                    // sales. Open 30 against sales 400 gives 30/400*100 = 7.5, printed as "7.5%".
                    Assert.Contains($"- {site[1]} | {Euro(amount)} | {(amount > 0 && amount < 10 * sales ? Percent(amount / sales * 100) + " | " : "")}{site[2]} | {open.Length} open invoices | {Euro(sales)}\n", screen);
                }
                s.Run("tap Sort sites");
                // The tap is sent straight to the phone: while the sort sheet is open it is
                // refused, so the list cannot be opened behind the sheet.
                Assert.StartsWith("! a dialog is open", s.Phone.Execute("tap " + Sites[1][1])); // the sheet covers the list
                screen = s.Run("choose Open sales - Decreasing");
                // The expected order is the sites sorted by their summed open amounts, largest
                // first.
                var byOpen = Sites.OrderByDescending(x => s.OpenChecks(new[] { x[0] }).Sum(f => decimal.Parse(f[3], Inv))).Select(x => x[1]).ToArray();
                InOrder(screen, byOpen);

                // the loop stores new open sales; Refresh reads them into the list
                using (var db = new SQLiteConnection(Path.Combine(s.DataDir, "Documents", "MyManagerAPP.db3")) { BusyTimeout = TimeSpan.FromSeconds(20) })
                    db.Execute("update opensale set sales = 1 where siteid = ?", Sites[0][0]);
                s.Run("tap Refresh");
                // Refresh rereads the database, so the first site's row shows exactly the 1.00
                // written above.
                Assert.Contains($"- {Sites[0][1]} | € 1.00 |", s.WaitFor("€ 1.00"));
                Assert.StartsWith("== OpenInvoicesPage", s.Run("tap " + Sites[1][1]));
                s.Run("back");

                // Disposing the phone ends the app. A new `Phone` on the same data directory then
                // starts it from the stored state.
                s.Phone.Dispose();
                using (var phone = new Phone(s.DataDir))
                {
                    phone.Start();
                    Assert.True(phone.WaitFor("(page 2 of 3)", TimeSpan.FromSeconds(30)), phone.Screen);
                    screen = phone.Execute("swipe left");
                    Assert.Contains("TintedIcon action_sort_sales_des ", screen);
                    // The chosen sort icon and the selected "Open sales" tab come back after the
                    // restart.
                    Assert.Contains("Image is_selected_notifier.png\n    Label \"Open sales\"", screen);
                    // The stored site is the second one, opened last before the restart.
                    Assert.True(s.Stored("__vma_selectedsite__", Sites[1][0])); // the site last opened, for the next start
                }
            }
        }

        [Fact]
        public void ALicensedSiteRowOpensItsSalesTodayOrItsOpenChecks()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                s.Run("swipe left");
                // Tapping a licensed site opens a modal sales page for that site.
                Assert.StartsWith("== SecondLevelControlPage (modal) > SalesPeriodPage", s.Run("tap " + Sites[1][1]));
                var site = new[] { Sites[1][0] };
                // The expected hour columns come from `HourColumns` with day start 4, built from
                // the site's invoices of today and those fetched with 7 as second argument. They
                // are joined in the layout the screen uses.
                var screen = s.WaitFor("ColumnSeries: " + string.Join("\n    ColumnSeries: ", HourColumns(4, s.Invoices(site, 0, 4), s.Invoices(site, 7, 4))) + "\n");
                Assert.Contains($"Label \"{Sites[1][1]}\"", screen);
                Assert.Contains("Label \"Sales today\"\n  Label \"Today\"", screen);

                // Start closes the modal, then the open-sales tab leads from the first site's row
                // to its open checks.
                Assert.StartsWith("== OpenInvoicesPage", s.Run("tap Start", "tap Open sales", "tap " + Sites[0][1]));
                var checks = s.OpenChecks(new[] { Sites[0][0] });
                // After the first check's row appears, every other check of the site must be on
                // the same screen.
                screen = s.WaitFor(Check(checks[0]));
                Assert.Contains($"Label \"{Sites[0][1]}\"", screen);
                Assert.All(checks, c => Assert.Contains(Check(c), screen));
            }
        }

        [Fact]
        public void TheOpenSalesTileListsTheSitesOpenChecks()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                // The tile's value is the sum of the open checks across all sites.
                s.WaitFor($"Label \"Open sales\"\n  Label \"{Euro(s.OpenChecks(Sites.Select(x => x[0]).ToArray()).Sum(f => decimal.Parse(f[3], Inv)))}\"");
                Assert.StartsWith("== CompanyOpenInvoicesPage", s.Run("tap Open sales"));
                // Each site is paired with its open checks and sorted by their summed amount,
                // largest first. The rows expected below follow that order.
                var sites = Sites.Select(x => (Name: x[1], Open: s.OpenChecks(new[] { x[0] }))).OrderByDescending(x => x.Open.Sum(f => decimal.Parse(f[3], Inv))).ToArray();
                var rows = sites.Select(x => $"- {x.Name} | {x.Open.Sum(f => decimal.Parse(f[3], Inv)).ToString("0.00", Inv)} € | {x.Open.Length}\n").ToArray();
                var screen = s.WaitFor(rows[0]);
                Assert.Contains("Label \"Start\"", screen);
                Assert.All(rows, r => Assert.Contains(r, screen));
                InOrder(screen, sites.Select(x => x.Name).ToArray());
                // "Invoices" sorts by count: the pattern takes the number at the end of each
                // indented row, and the counts must rise.
                var counts = Regex.Matches(s.Run("tap Invoices"), @"(?m)^    - .* \| (\d+)$").Select(m => int.Parse(m.Groups[1].Value)).ToArray();
                Assert.Equal(sites.Select(x => x.Open.Length).OrderBy(n => n), counts);
                s.Run("tap Refresh");
                // After Refresh the rows return to the amount order.
                InOrder(s.WaitFor(rows[0]), sites.Select(x => x.Name).ToArray());
                // The tinted refresh icon shows the page can refresh again.
                Assert.Contains("TintedIcon action_refresh.png tint", s.Phone.Screen); // ready for the next refresh

                Assert.StartsWith("== OpenInvoicesPage", s.Run("tap " + Sites[1][1]));
                var checks = s.OpenChecks(new[] { Sites[1][0] });
                screen = s.WaitFor(Check(checks[0]));
                Assert.All(checks, c => Assert.Contains(Check(c), screen));
                // "Open sales" returns from one site's checks to the page for all sites.
                Assert.StartsWith("== CompanyOpenInvoicesPage", s.Run("tap Open sales"));
            }
        }
    }
}
