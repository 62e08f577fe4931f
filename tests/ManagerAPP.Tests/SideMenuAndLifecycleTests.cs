/*
 * Checks the side menu and the app's move to the background and back, using screen dumps, the
 * phone's log file and direct database queries. The log is read either whole, to compare the order
 * of two events, or from an earlier length, so only events written after that point count. The
 * database query while the app sleeps shows that nothing was loaded in the background.
 */
using System.IO;
using Xunit;

namespace ManagerAPP.Tests
{
    // The side menu with its entries Start, Info and the legal pages; the app going to the background and back.
    public class SideMenuAndLifecycleTests
    {
        [Fact]
        public void TheSideMenuOpensOverADimmedPageAndStartClosesEveryPage()
        {
            using (var session = new AppSession())
            {
                session.ConnectDemo();
                session.WaitFor("(page 2 of 3)"); // the first sync done, up to the product overview
                // Opening the menu puts a dimmed `BoxView` over the page, with the menu list
                // starting at Start and Settings.
                Assert.Contains("BoxView (dimmed)\nListView\n  - Start\n  - Settings", session.Run("tap icon_menu.png"));
                // Tapping the dimmed area closes the menu, and the dimming goes with it.
                Assert.DoesNotContain("(dimmed)", session.Run("tap (dimmed)"));

                // The swipe goes to the sites list; tapping a site opens its page, whose operators
                // action is awaited before continuing.
                session.Run("swipe left", "tap Demo Bar");
                session.WaitFor("action_operators.png");
                session.Run("tap Staff");
                // A staff row with a euro amount shows the modal operators page has finished
                // loading before the menu is opened over it.
                Assert.StartsWith("== OperatorsPage (modal)", session.WaitFor(" € | ")); // loaded: a staff member's row
                var screen = session.Run("tap icon_menu.png", "tap Start");
                // Start pops every pushed and modal page, leaving the root pages only.
                Assert.StartsWith("== FavoritePage > CompanyStoresPage", screen);
                Assert.DoesNotContain("(dimmed)", screen);
            }
        }

        [Fact]
        public void InfoShowsVersionAndDatabaseSizeAndResetReloadsTheData()
        {
            using (var session = new AppSession())
            {
                session.ConnectDemo();
                session.WaitFor("(page 2 of 3)"); // the first sync done, up to the product overview
                var screen = session.Run("tap icon_menu.png", "tap Info");
                // Version and database size must be plain digits, with the size given in KB.
                Assert.Matches("InfoPageView\n  Label \"Version: \\d+\"\n  Label \"Database: \\d+ KB\"\n  Label \"Reset\"", screen);
                Assert.Contains("[confirm] Reset\n  All local data will be deleted.", session.Run("tap Reset"));
                Assert.Contains("SfBusyIndicator busy", session.Run("choose OK"));

                session.WaitFor("== FavoritePage");
                var log = File.ReadAllText(session.Phone.LogFile);
                // The last sync message must come after the first reset entry, showing that data
                // was loaded again after the reset. The whole log is passed along as the failure
                // message.
                Assert.True(log.LastIndexOf("DataAvailableMessage/lastsync") > log.IndexOf("database reseted"), log);
            }
        }

        [Fact]
        public void LegalNoticeAndDataProtectionOpenTheirAddresses()
        {
            using (var session = new AppSession())
            {
                // Each legal entry makes the phone report an opened address instead of showing a
                // page inside the app.
                Assert.Contains("open uri: http://www.pos-maker.example/en/imprint.html", session.Run("tap icon_menu.png", "tap Impressum"));
                Assert.Contains("open uri: http://www.pos-maker.example/en/data-protection/privacy-policy-apps.html",
                    session.Run("tap icon_menu.png", "tap Data protection"));
            }
        }

        [Fact]
        public void SleepHidesThePageAndHaltsTheLoopResumeShowsItAndLoads()
        {
            using (var session = new AppSession())
            {
                // demo data chosen while offline: nothing loaded yet
                session.Run("network off", "tap icon_menu.png", "tap Settings", "toggle Use demo data", "tap check_menu.png");
                session.WaitFor("Label \"No connection\"");

                // The log length saved here lets the later check read only the lines written after
                // it.
                var logged = File.ReadAllText(session.Phone.LogFile).Length;
                // While the app is in the background, the network comes back and two waits pass.
                // The screen then reports the background state instead of a page.
                Assert.StartsWith("(the app is in the background", session.Run("sleep", "network on", "wait 2"));
                Assert.Contains("DidHide: MainPage", File.ReadAllText(session.Phone.LogFile).Substring(logged));
                using (var db = session.OpenDatabase())
                    Assert.Equal(0, db.ExecuteScalar<int>("select count(*) from stores"));

                // Resume shows the page again, and waiting for "Update " confirms that the loop
                // loads data once more.
                Assert.StartsWith("== FavoritePage > CompanyDaySalesPage", session.Run("resume"));
                session.WaitFor("Update ");
            }
        }
    }
}
