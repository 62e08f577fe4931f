/*
 * Checks the demo account's product pages: the top-ten list with shares, rank changes and sales
 * bands, the watch list edited in the catalogue, and a best seller's drill-down to sites and
 * hours. Expected rows come from the invoice files through By, keyed on product number with
 * quantities summed, and are named through the Names table. Each test builds and disposes its own
 * session.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xunit;
using static ManagerAPP.Tests.PeriodAnalysisJobTests;

namespace ManagerAPP.Tests
{
    // Product overview, watch list and product drill-down (demo account, day break 04:00), against the data files.
    public class ProductOverviewJobTests
    {
        static readonly string[] Demo = { "D1", "D2", "D3" };
        /// <summary>
        /// Maps site codes to the names the app shows, for matching per-site grid rows.
        /// </summary>
        static readonly Dictionary<string, string> SiteNames = new Dictionary<string, string> { ["D1"] = "Demo Bistro", ["D2"] = "Demo Cafe", ["D3"] = "Demo Bar" };
        static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

        /// <summary>
        /// Sites default to all three demo sites.
        /// </summary>
        static Dictionary<string, (double sales, double count)> Products(AppSession s, DateTime day, string[] sites = null) =>
            By(s.Invoices(sites ?? Demo, day, 4), (f, l) => l[0], true);

        /// <summary>Product numbers by sales, as the server ranks them.</summary>
        static List<string> Top(AppSession s, DateTime day) =>
            Products(s, day).OrderByDescending(e => e.Value.sales).ThenBy(e => e.Key, StringComparer.Ordinal).Select(e => e.Key).ToList();

        /// <summary>The rows of the list under a headline.</summary>
        static string[] ListRows(string screen, string headline)
        {
            // The first list view after the headline is taken; a missing headline or list makes
            // Substring throw.
            var rest = screen.Substring(screen.IndexOf(headline));
            return rest.Substring(rest.IndexOf("  ListView")).Split('\n').Skip(1).TakeWhile(l => l.StartsWith("    - ")).Select(l => l.Substring(6)).ToArray();
        }

        /// <summary>
        /// Rounding decides the form: 999.99 gives "999.99", while 999.996 rounds to 1000 and gives
        /// "1000".
        /// </summary>
        static string Amount(double v) => Math.Round(v, 2) < 1000 ? v.ToString("0.00", Inv) : Math.Round(v).ToString(Inv);

        [Fact]
        public void TheProductOverviewShowsTodaysBestSellersWithSharesAndRankChange()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                var today = s.Now.AddHours(-4).Date;
                s.Run("swipe right");
                // Waits for the top list's last rank: with 14 products sold the row "    - 10 | "
                // must show, with 6 the row "    - 6 | ".
                var screen = s.WaitFor($"    - {Math.Min(10, Top(s, today).Count)} | ");
                Assert.Contains("CompanyProductsPage (page 1 of 3)", screen);

                var sales = Products(s, today);
                var top = Top(s, today);
                var before = Top(s, today.AddDays(-7)).Take(10).ToList();
                var total = (double)s.Sales(Demo, today, 4);
                // prev is the product's 1-based rank a week ago, or 0 if it was outside that top
                // ten. At rank 3, prev 0 or 5 goes up, prev 3 stays equal and prev 2 goes down.
                string Change(int rank, string plu) => before.IndexOf(plu) + 1 is int prev && (prev == 0 || prev > rank) ? "icon_pos_up.png" : prev == rank ? "icon_pos_equal.png" : "icon_pos_down.png";
                // The share is the product's sales over the three sites' day total, with one
                // decimal.
                Assert.Equal(top.Take(10).Select((p, i) => $"{i + 1} | {Names[p]} | {sales[p].sales.ToString("0.00", Inv)} € | {sales[p].count} | " +
                    $"{(sales[p].sales / total * 100).ToString("F1", Inv)}% | {Change(i + 1, p)}"), ListRows(screen, "Product sales - Top"));
                // the bands as the app computes them in doubles, over the company's total it summed from the sites
                double first = top.Take(5).Sum(p => sales[p].sales), second = top.Skip(5).Take(5).Sum(p => sales[p].sales), sum = s.CompanySales(today);
                // One decimal, capped at "100%" once rounding reaches 100: 0.99996 gives "100%".
                string Percent(double p) => Math.Round(p * 100, 1) is var r && r >= 100 ? "100%" : r.ToString("F1", Inv) + "%";
                // The bands are ranks 1-5, 6-10 and the rest over the company total. The rest's
                // amount is floored at zero while its percentage is not, and the closing label
                // uses the sites' total.
                Assert.Contains(string.Join("\n", new[] { Percent(first / sum), Amount(first), Percent(second / sum), Amount(second),
                        Percent((sum - first - second) / sum), Amount(Math.Max(0, sum - second - first)), "Daily total", Amount(total) }
                    .Select(t => "  Label \"" + t + "\"")), screen);

                var names = ListRows(s.Run("tap Products"), "Product sales - Top").Select(r => r.Split(" | ")[1]).ToList();
                // Tapping Products sorts the list by name in invariant culture.
                Assert.Equal(top.Take(10).Select(p => Names[p]).OrderBy(n => n, StringComparer.InvariantCulture), names);
                s.WaitFor("icon_page_flip.png");
                screen = s.Run("tap icon_page_flip.png");
                // The flip shows yesterday's top ten by name under the past headline.
                Assert.Equal(Top(s, today.AddDays(-1)).Take(10).Select(p => Names[p]).OrderBy(n => n, StringComparer.InvariantCulture),
                    ListRows(screen, "\"Top\" Past").Select(r => r.Split(" | ")[1]));
            }
        }

        [Fact]
        public void TheWatchListIsEditedInTheCatalogueAndItsProductsShowOnTheOverview()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                var today = s.Now.AddHours(-4).Date;
                s.Run("swipe right");
                s.WaitFor("icon_page_flip.png", 90); // yesterday loaded: the catalogue holds its products besides today's
                s.Run("tap Favorite Products");
                var screen = s.WaitFor("Product list");
                var catalogue = ListRows(screen, "Product list");
                // The search keeps exactly the rows containing the text, in catalogue order.
                Assert.Equal(catalogue.Where(r => r.Contains("wine")), ListRows(s.Run("type Search... wine"), "Product list"));

                s.Run("type Search... ");
                // Ten picks fill the watch list, and the eleventh is refused with a toast while
                // the first ten stay, so the catalogue needs at least eleven rows.
                foreach (var row in catalogue.Take(10)) s.Run("tap " + row);
                screen = s.Run("tap " + catalogue[10]);
                Assert.Equal(catalogue.Take(10), ListRows(screen, "Selected:"));
                Assert.Contains("toast: Product Top/Flop (Quantity)", screen);
                Assert.Equal(catalogue.Skip(1).Take(9), ListRows(s.Run("tap " + catalogue[0]), "Selected:"));
                Assert.Contains("toast: Please Enter product information first", s.Run("tap ic_add_missing_product.png", "tap OK"));
                // The dialog's fields are addressed by their placeholder texts.
                screen = s.Run("type \"{0} Products that cannot be determined\" Daily special",
                    "type \"{0} changes between {1} and {2} could not be determined because the PLU number is missing.\" 2001", "tap OK");
                Assert.Contains("Daily special | 2001", ListRows(screen, "Selected:"));
                Assert.Empty(ListRows(s.Run("tap ic_delete_missing_product.png"), "Selected:"));
                // Cancel leaves without keeping anything: the selection is empty and the back
                // button shows.
                screen = s.Run("tap cancel_menu.png");
                Assert.Empty(ListRows(screen, "Selected:"));
                Assert.Contains("Button icon_mb_back.png", screen);

                var top = Top(s, today).Take(2).ToList();
                var sales = Products(s, today);
                var total = (double)s.Sales(Demo, today, 4);
                // Confirming the two best sellers returns to the overview, whose favourite rows
                // end in a trend icon that is cut off before comparing.
                screen = s.Run("tap " + Names[top[0]], "tap " + Names[top[1]], "tap check_menu.png");
                Assert.Contains("CompanyProductsPage (page 1 of 3)", screen);
                screen = s.WaitFor("| icon_mb_trend_");
                Assert.Equal(top.Select(p => $"{Names[p]} | {sales[p].sales.ToString("0.00", Inv)} € | {sales[p].count} | {(sales[p].sales / total * 100).ToString("F1", Inv)}%"),
                    ListRows(screen, "Favorite Products").Select(r => r.Substring(0, r.LastIndexOf(" | icon_mb_trend_"))));

                s.Run("tap icon_menu.png", "tap Selected:");
                s.WaitFor("Product list");
                // One more pick left with back, without confirming, leaves the favourites
                // unchanged.
                screen = s.Run("tap " + catalogue.First(r => !top.Any(p => r.StartsWith(Names[p] + " |"))), "back");
                Assert.Equal(top.Select(p => Names[p]), ListRows(screen, "Favorite Products").Select(r => r.Split(" | ")[0]));
                s.Run("tap Favorite Products");
                Assert.Equal(top.Select(p => Names[p] + " | " + p).OrderBy(r => r, StringComparer.InvariantCulture), ListRows(s.WaitFor("Product list"), "Selected:"));
                Assert.Contains("CompanyProductsPage (page 1 of 3)", s.Run("tap icon_mb_back.png"));
            }
        }

        [Fact]
        public void ABestSellerOpensItsSalesPerSiteAndASiteRowItsSalesThere()
        {
            using (var s = new AppSession())
            {
                s.ConnectDemo();
                var today = s.Now.AddHours(-4).Date;
                var top = Top(s, today);
                // Builds, for each site that sold the product, one row of its sales and quantity
                // over the days, sorted for comparison.
                string[] PerSite(string plu, params DateTime[] days) => SiteNames
                    .Select(site => (name: site.Value, p: By(days.SelectMany(d => s.Invoices(new[] { site.Key }, d, 4)), (f, l) => l[0], true)))
                    .Where(x => x.p.ContainsKey(plu)).Select(x => $"{x.name} | {x.p[plu].sales.ToString("0.00", Inv)} € | {x.p[plu].count}")
                    .OrderBy(r => r).ToArray();

                s.Run("swipe right", "tap " + Names[top[0]]);
                Assert.Equal(PerSite(top[0], today), GridRows(Loaded(s, "Company | Sales | Quantity")).OrderBy(r => r));
                s.Run("tap week");
                var week = Enumerable.Range(0, ((int)today.DayOfWeek + 6) % 7 + 1).Select(i => today.AddDays(-i)).ToArray();
                Assert.Equal(PerSite(top[0], week), GridRows(Loaded(s, "Product sales this week")).OrderBy(r => r));
                s.Run("tap Day", "choose " + today.DayOfWeek);
                s.WaitFor("Product revenue today");
                s.Run("tap action_select_product.png", "choose " + Names[top[1]]);
                var screen = Loaded(s, "Label \"" + Names[top[1]] + "\"");
                Assert.Equal(PerSite(top[1], today), GridRows(screen).OrderBy(r => r));

                var row = GridRows(screen)[0];
                // Finds the site code from the name prefix of the first grid row.
                var site = SiteNames.First(n => row.StartsWith(n.Value + " |")).Key;
                s.Run("tap " + row);
                screen = Loaded(s, "Time of day");
                Assert.Contains("== ProductPage", screen);
                // Preselects invoices by the "number:" text; By then keys other products' lines
                // with "" and drops them, leaving sales per clock hour.
                var invoices = s.Invoices(new[] { site }, today, 4).Where(f => f[5].Contains(top[1] + ":"));
                Assert.Equal(string.Join(",", By(invoices, (f, l) => l[0] == top[1] ? f[2].Substring(0, 2) + ":00" : "", true).Where(e => e.Key != "")
                        .OrderBy(e => e.Key).Select(e => e.Key + "=" + Math.Round(e.Value.sales, 2).ToString(Inv))),
                    string.Join(",", Points(screen).Where(p => p.Value != 0).OrderBy(p => p.Key).Select(p => p.Key + "=" + p.Value.ToString(Inv))));
                s.Run("tap week");
                var monday = today.AddDays(-(((int)today.DayOfWeek + 6) % 7));
                screen = Loaded(s, "Sales this week");
                // Expects one value per weekday from Monday, 0 where the site sold none of the
                // product.
                Assert.Equal(Enumerable.Range(0, 7).Select(i => Math.Round(Products(s, monday.AddDays(i), new[] { site }).TryGetValue(top[1], out var v) ? v.sales : 0, 2)),
                    Series(screen).Select(v => Math.Round(v, 2)));
                s.Run("tap " + GridRows(screen)[(today - monday).Days]); // today's row opens its hours
                Assert.Contains("Label \"Sales today\"", Loaded(s, "Time of day"));

                // today's hours come from the server: without it, the page says so
                s.StopServer();
                s.Run("tap Refresh");
                s.WaitFor("Label \"Check connection or try later\"");
            }
        }
    }
}
