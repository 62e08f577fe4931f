/*
 * Drives the app through `AppSession` with scripted steps (taps, choices, toggles, typed text) and
 * checks the text dump of the screen. `Run` performs the steps in order and returns the screen
 * afterwards. `WaitFor` returns the screen once it contains the given text. Each test uses its own
 * session inside a `using` block, so the app is disposed when the test ends. Tests that change the
 * day start or data options first wait for "(page 2 of 3)", so the change acts on data the first
 * sync has already stored.
 */
using Xunit;

namespace ManagerAPP.Tests
{
    // Settings and account (connecting: SyncTests): error paths of connecting, the day start, display and data options.
    public class SettingsJobTests
    {
        [Fact]
        public void AnInvalidServerUrlIsRefusedAndNothingSaved()
        {
            using (var session = new AppSession())
            {
                // The server address lacks the colon after "http", so the check button is refused.
                // The app stays on the settings page and shows the invalid-url toast.
                var screen = session.Run("tap icon_menu.png", "tap Settings", "tap Online server", "choose obviVo",
                    "type Login url/anna", "type Password anna", "type Server Url http//127.0.0.1", "tap check_menu.png");
                Assert.StartsWith("== SettingsPage", screen);
                Assert.Contains("toast: Invalid url! Please correct!", screen);

                // Cancel drops everything typed: the server row returns to "Please select" and no
                // login field is left on the page.
                screen = session.Run("tap cancel_menu.png");
                Assert.Contains("- Online server | Please select", screen);
                Assert.DoesNotContain("Login", screen);
            }
        }

        [Fact]
        public void APlainLoginOnMyNortavelGoesToTheSalesServer()
        {
            using (var session = new AppSession())
            {
                session.Run("tap icon_menu.png", "tap Settings", "tap Online server", "choose myNortavel",
                    "type Login anna", "type Password anna", "tap check_menu.png");
                // The pattern needs a two-digit hour and minute after "Update", a label that only
                // appears once a sync with the server has finished.
                Assert.Matches("Label \"Update [0-9]{2}:[0-9]{2}\"", session.WaitFor("Update "));
            }
        }

        [Fact]
        public void WithoutNetworkTheMenuBarShowsOfflineAndItsTapExplains()
        {
            using (var session = new AppSession())
            {
                // "network off" cuts the simulated network before connecting, so the connection
                // attempt cannot reach the server.
                session.Run("network off");
                session.Connect("anna", "anna");
                Assert.Contains("Button icon_mb_offline.png", session.WaitFor("Label \"No connection\""));
                // Tapping the offline icon opens an alert that repeats the reason shown on the
                // label.
                Assert.Contains("[alert] Unknown Error\n  No connection", session.Run("tap icon_mb_offline.png"));
            }
        }

        [Fact]
        public void ANewDayStartReloadsTheDataFromThatHour()
        {
            using (var session = new AppSession())
            {
                session.Connect("anna", "anna");
                session.WaitFor("(page 2 of 3)"); // the first sync done, up to the product overview
                // a day start some hours back (not anna's 04:00), so that the new day has sales in more than one hour
                int hour = (session.Now.Hour + 20) % 24;
                // An hour of 4 is replaced by 3 so the choice always differs from the current day
                // start. At 08:30, (8+20)%24 = 4, so 03:00 is chosen.
                if (hour == 4)
                    hour = 3;
                // The D2 format pads the hour to two digits, for example "03:00", matching the
                // entries in the picker.
                var screen = session.Run("tap icon_menu.png", "tap Settings", "tap Daily start time", $"choose {hour:D2}:00", "tap check_menu.png");
                // A new day start needs all stored data to be reset, so saving asks for
                // confirmation first. Choosing OK then shows the busy indicator.
                Assert.Contains("[confirm] Daily start of business\n  This requires the reset of all current data.", screen);
                Assert.Contains("SfBusyIndicator busy", session.Run("choose OK"));

                // The chart has a point at the new start hour only after the data was reloaded
                // from that hour.
                Assert.StartsWith("== FavoritePage", session.WaitFor($"LineSeries: {hour:D2}:00="));
                // The sales the server holds for the three sites since the new start hour must
                // equal the stored company sales since the same time, to two decimal places.
                Assert.Equal((double)session.Sales(new[] { "A1", "A2", "A3" }, 0, hour), session.CompanySales(session.Now.AddHours(-hour)), 2);
            }
        }

        [Fact]
        public void ARefusedDayStartShowsTheDayBreakErrorAndSettingsStayOpen()
        {
            using (var session = new AppSession())
            {
                session.Connect("carl", "carl");
                session.WaitFor("(page 2 of 3)"); // the first sync done, up to the product overview
                // "choose OK" confirms the reset dialog opened by the check button, so the day
                // break request is actually sent.
                session.Run("tap icon_menu.png", "tap Settings", "tap Daily start time", "choose 08:00", "tap check_menu.png", "choose OK");

                session.WaitFor("toast: Please adjust daily start of business");
                // Waiting for the back button makes sure the app has returned to its idle settings
                // screen after the toast.
                var screen = session.WaitFor("Button icon_mb_back.png");
                Assert.StartsWith("== SettingsPage", screen);
                // The refused hour stays on the row, so the user can correct it without choosing
                // it again.
                Assert.Contains("- Daily start time | 08:00", screen);
            }
        }

        [Fact]
        public void HiddenCurrencySymbolAndUniqueProductNumbersOffAndOnAgain()
        {
            using (var session = new AppSession())
            {
                // Before the option is toggled, the value under "Today" starts with the euro sign.
                Assert.Contains("Label \"Today\"\n  Label \"€ ", session.ConnectDemo());
                session.WaitFor("(page 2 of 3)");
                var screen = session.Run("tap icon_menu.png", "tap Settings");
                // A non-beta build offers no language setting, in contrast to the beta test at the
                // end of this class.
                Assert.DoesNotContain("Language", screen);
                screen = session.Run("toggle Hide currency symbol", "tap check_menu.png");
                // The pattern allows only digits, dots and commas after "Today", so any currency
                // symbol left in the value fails it.
                Assert.Matches("Label \"Today\"\n  Label \"[0-9.,]+\"", screen);
                Assert.True(session.Stored("__vma_appcurrency__", "")); // kept for the next start

                // a watch list, then unique product numbers off: the product overview goes, the watch list is cleared
                session.Run("tap icon_menu.png", "tap Selected:");
                session.WaitFor("Label \"Selected:\"");
                screen = session.Run("tap Espresso");
                // Searching only after the "Selected:" label keeps an Espresso shown elsewhere on
                // the page from counting.
                Assert.Contains("Espresso", screen.Substring(screen.IndexOf("Label \"Selected:\"")));
                session.Run("tap check_menu.png", "tap icon_menu.png", "tap Settings", "toggle Use unique product numbers");
                screen = session.Run("tap check_menu.png");
                // With unique product numbers off, the pager shrinks to two pages and the product
                // overview page is no longer in the screen.
                Assert.Contains("(page 1 of 2)", screen);
                Assert.DoesNotContain("CompanyProductsPage", screen);

                // Turning the option back on restores three pages, but the watch list that was
                // cleared stays empty, as the check at the end shows.
                session.Run("tap icon_menu.png", "tap Settings", "toggle Use unique product numbers", "tap check_menu.png");
                session.WaitFor("(page 2 of 3)");
                session.Run("tap icon_menu.png", "tap Selected:");
                screen = session.WaitFor("Label \"Selected:\"");
                Assert.DoesNotContain("Espresso", screen.Substring(screen.IndexOf("Label \"Selected:\"")));
            }
        }

        [Fact]
        public void ABetaBuildOffersLanguageAndFullScreen()
        {
            // `beta: true` starts the session as a beta build, which offers the language and
            // full-screen rows.
            using (var session = new AppSession(beta: true))
            {
                var screen = session.Run("tap icon_menu.png", "tap Settings");
                Assert.Contains("- Language | Automatic\n    - Full screen | off", screen);
                screen = session.Run("tap Language", "choose Deutsch", "toggle Full screen", "tap check_menu.png");
                // Saving only warns that a restart is needed; the rows show the new values as soon
                // as settings are opened again.
                Assert.Contains("toast: Restart application so changes can take effect", screen);

                screen = session.Run("tap icon_menu.png", "tap Settings");
                Assert.Contains("- Language | Deutsch\n    - Full screen | on", screen);
            }
        }
    }
}
