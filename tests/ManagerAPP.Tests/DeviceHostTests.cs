using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using AndroidHost;
using Xunit;

namespace ManagerAPP.Tests
{
    // The app started from its Android head on the device host, through the host's own calls (Phone).
    public class DeviceHostTests : IDisposable
    {
        /// <summary>
        /// Each test instance gets its own folder, so stored settings and the database never carry
        /// over between tests.
        /// </summary>
        readonly string dir = Path.Combine(Path.GetTempPath(), "managerapp-test-" + Guid.NewGuid().ToString("N"));

        public DeviceHostTests()
        {
            Directory.CreateDirectory(dir);
            // no server: a closed port on 127.0.0.1 (the host keeps a MANAGERAPP_SERVER the process already has)
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            var port = ((IPEndPoint)listener.LocalEndpoint).Port;
            // Nothing listens after Stop, so every connection to the port is refused.
            listener.Stop();
            Environment.SetEnvironmentVariable("MANAGERAPP_SERVER", $"http://127.0.0.1:{port}/");
        }

        public void Dispose()
        {
            // A file still held open makes Delete throw IOException; the leftover folder is
            // ignored.
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }

        [Fact]
        public void SplashStartsMainActivityAndTheAppShowsItsDashboardWithoutServer()
        {
            using (var phone = new Phone(dir))
            {
                var screen = phone.Start();
                Assert.StartsWith("== FavoritePage > CompanyDaySalesPage", screen);
                Assert.Contains("MenuBarView\n  Button icon_menu.png\n  Label \"Company\"\n  Button icon_mb_offline.png", screen);
                Assert.Contains("DaySalesCompleteView\n  Label \"Daily turnover\"", screen);

                // the background loop's first login fails: the app's own "server not reachable" text, in the chart
                // tile and, behind the offline icon, in its alert
                Assert.True(phone.WaitFor("DaySalesChartView\n  Label \"Check connection or try later\"", TimeSpan.FromSeconds(30)), phone.Screen);
                screen = phone.Execute("tap icon_mb_offline.png");
                Assert.Contains("[alert] Unknown Error\n  Check connection or try later\n  > OK", screen);
                Assert.DoesNotContain("[alert]", phone.Execute("choose OK"));
            }
            var log = File.ReadAllText(Path.Combine(dir, "log.txt"));
            // The splash must be started, then MainActivity, and the splash finished right after
            // MainActivity starts.
            Assert.Matches("START ManagerAPP.Droid.SplashActivity\\n(.*\\n)*ActivityManager: START ManagerAPP.Droid.MainActivity\\n" +
                "ActivityManager: FINISH ManagerAPP.Droid.SplashActivity", log);
            Assert.Contains("server connectivity: ServerNotReachable", log);
            // the database was copied from Resources/raw/TorletroMenuData and migrated by the app
            var db = File.ReadAllBytes(Path.Combine(dir, "Documents", "MyManagerAPP.db3"));
            // The first 15 bytes are the SQLite file header text.
            Assert.Equal("SQLite format 3", System.Text.Encoding.ASCII.GetString(db, 0, 15));
            Assert.True(db.Length > 4096);
        }

        [Fact]
        public void ASettingSurvivesTheNextStartOnTheSameFolder()
        {
            using (var phone = new Phone(dir))
            {
                phone.Start();
                phone.Execute("tap icon_menu.png");
                // Checks the default first, so the later "off" can only come from the toggle.
                Assert.Contains("- Use unique product numbers | on", phone.Execute("tap Settings"));
                phone.Execute("toggle Use unique product numbers");
                Assert.StartsWith("== FavoritePage", phone.Execute("tap check_menu.png"));
            }
            // The first Phone is disposed before this one opens the same folder, so the setting is
            // read from storage.
            using (var phone = new Phone(dir))
            {
                phone.Start();
                phone.Execute("tap icon_menu.png");
                Assert.Contains("- Use unique product numbers | off", phone.Execute("tap Settings"));
            }
        }
    }
}
