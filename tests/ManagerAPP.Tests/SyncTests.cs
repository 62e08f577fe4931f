/*
 * Checks what the background sync stores in the app's SQLite database and shows on screen, against
 * the sales server that `AppSession` runs. The demo account has sites D1 to D3 with a day break at
 * 4. One test works on a private copy of the server data, edits sites.csv, and restarts the app to
 * check that a dropped site's rows are deleted. The other tests check the menu bar and the
 * messages for an own-server account and for a wrong password.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace ManagerAPP.Tests
{
    // The background sync through ApiService and BackgroundTask, as App starts them, against the sales server.
    public class SyncTests
    {
        [Fact]
        public void DemoDataFillTheDatabaseWithTodaysCompanySales()
        {
            using (var session = new AppSession())
            {
                var screen = session.ConnectDemo();

                var expected = session.Sales(new[] { "D1", "D2", "D3" }, 0, 4);
                // The server's sales for the three sites since the day break must equal the stored
                // company sales to two decimal places.
                Assert.Equal((double)expected, session.CompanySales(session.Now.AddHours(-4)), 2);
                using (var db = session.OpenDatabase())
                {
                    // The count leaves out the company row `__company__`, so it counts only the
                    // three sites with licence value 2.
                    Assert.Equal(3, db.ExecuteScalar<int>("select count(*) from stores where storetoken!='__company__' and licence=2"));
                    Assert.True(db.ExecuteScalar<int>("select count(*) from opensale") > 0);
                    Assert.True(db.ExecuteScalar<int>("select count(*) from topflopplusale") > 0);
                }
                Assert.Contains("Label \"Today\"\n  Label \"€ ", screen);
            }
        }

        [Fact]
        public void ASiteTheServerNoLongerListsIsDeletedWithItsSalesAtTheNextStart()
        {
            // A fresh temporary copy of the server data lets this test rewrite sites.csv without
            // changing the files other tests use.
            var serverData = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "managerapp-data-" + Guid.NewGuid().ToString("N"))).FullName;
            foreach (var file in Directory.GetFiles(SalesServer.Server.DefaultDataDir))
                File.Copy(file, Path.Combine(serverData, Path.GetFileName(file)));
            using (var session = new AppSession(serverData: serverData))
            {
                session.ConnectDemo();
                // Each query opens its own connection, so every call reads the current state of
                // the database.
                int Rows(string query)
                {
                    using (var db = session.OpenDatabase())
                        return db.ExecuteScalar<int>(query);
                }
                Assert.True(Rows("select count(*) from sumsales where storeid='D3'") > 0);

                var sites = Path.Combine(serverData, "sites.csv");
                // Only the demo account's D3 line is removed; every other line is written back
                // unchanged.
                File.WriteAllLines(sites, File.ReadAllLines(sites).Where(l => !l.StartsWith("mynortavelapp,D3,")));
                session.Restart();

                // `SpinUntil` polls until the D3 store row is gone or 30 seconds pass. On timeout
                // it returns false and the assertion fails.
                Assert.True(SpinWait.SpinUntil(() => Rows("select count(*) from stores where storetoken='D3'") == 0, TimeSpan.FromSeconds(30)));
                // The sum over the four sales tables must be zero, so no D3 row is left in any of
                // them.
                Assert.Equal(0, Rows("select count(*) from sumsales where storeid='D3'") + Rows("select count(*) from sales where storeid='D3'")
                    + Rows("select count(*) from clerksale where siteid='D3'") + Rows("select count(*) from dayclerksale where siteid='D3'"));
                // Removing D3 must leave the other sites' sales in place.
                Assert.True(Rows("select count(*) from sumsales where storeid='D1'") > 0);
            }
            Directory.Delete(serverData, true);
        }

        [Fact]
        public void AnAccountOfOnesOwnServerSyncsCompanyTotalsButNoSiteLicence()
        {
            using (var session = new AppSession())
            {
                session.Connect("anna", "anna");
                var screen = session.WaitFor("Update ");
                // The menu bar shows "Company" and the time of the last update.
                Assert.Matches("MenuBarView\n  Button icon_menu.png\n  Label \"Company\"\n  Label \"Update \\d\\d:\\d\\d\"", screen);

                session.WaitFor("(page 2 of 3)"); // the first sync done, up to the product overview
                session.Run("swipe left");
                // A site of an own-server account is listed but marked as having no license.
                screen = session.WaitFor("- Anna's Kitchen | License not available"); // the list fills in the background
                Assert.Contains("CompanyStoresPage", screen);
            }
        }

        [Fact]
        public void AWrongPasswordEndsInFailedAuthentication()
        {
            using (var session = new AppSession())
            {
                session.Connect("anna", "wrong");
                var screen = session.WaitFor("toast: Please enter a correct password!");
                // The wrong password returns the app to the settings page with a toast. The log
                // records the authentication failure.
                Assert.Contains("== SettingsPage", screen);
                Assert.Contains("server connectivity: AuthentificationFailed", File.ReadAllText(session.Phone.LogFile));

                // the menu bar shows the offline state, its tap the reason
                Assert.Contains("Button icon_mb_offline.png", session.Run("back"));
                // The offline icon's alert repeats the password message as its reason.
                Assert.Contains("[alert] Unknown Error\n  Please enter a correct password!", session.Run("tap icon_mb_offline.png"));
            }
        }
    }
}
