using System;
using System.Globalization;
using System.IO;
using System.Linq;
using AndroidHost;
using Microsoft.AspNetCore.Builder;
using SQLite;
using Xunit;

namespace ManagerAPP.Tests
{
    // The sales server stand-in on 127.0.0.1 (clock fixed at the session's start) and a phone on an empty
    // folder, started from the Android head (beta: its beta build), as a user has them.
    public sealed class AppSession : IDisposable
    {
        public readonly DateTime Now = DateTime.Now;
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "managerapp-test-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl;
        public readonly Phone Phone;
        readonly WebApplication server;

        public AppSession(bool beta = false)
        {
            server = SalesServer.Server.Create("http://127.0.0.1:0", null, () => Now);
            server.StartAsync().Wait();
            ServerUrl = server.Urls.First() + "/";
            Environment.SetEnvironmentVariable("MANAGERAPP_SERVER", ServerUrl);
            Directory.CreateDirectory(DataDir);
            Phone = new Phone(DataDir, beta);
            Phone.Start();
        }

        public string Run(params string[] commands)
        {
            string screen = Phone.Screen;
            foreach (var command in commands)
            {
                screen = Phone.Execute(command);
                Assert.False(screen.StartsWith("!"), command + "\n" + screen);
            }
            return screen;
        }

        /// <summary>The last screen if it shows text, else the next one that does.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            if (!Phone.Screen.Contains(text))
                Assert.True(Phone.WaitFor(text, TimeSpan.FromSeconds(seconds)), "waiting for " + text + "\n" + Phone.Screen);
            return Phone.Screen;
        }

        /// <summary>Settings, "Use demo data", confirm: the demo account's first sync.</summary>
        public string ConnectDemo()
        {
            Run("tap icon_menu.png", "tap Settings", "toggle Use demo data", "tap check_menu.png");
            return WaitFor("Update ");
        }

        /// <summary>Settings, an account on a server of one's own: login url/NAME, the server's address, password.</summary>
        public string Connect(string login, string password)
        {
            Run("tap icon_menu.png", "tap Settings", "tap Online server", "choose obviVo",
                "type Login url/" + login, "type Password " + password, "type Server Url " + ServerUrl, "tap check_menu.png");
            return Phone.Screen;
        }

        /// <summary>The app's database, read while the app may be writing it.</summary>
        public SQLiteConnection OpenDatabase()
            => new SQLiteConnection(Path.Combine(DataDir, "Documents", "MyManagerAPP.db3")) { BusyTimeout = TimeSpan.FromSeconds(10) };

        /// <summary>The data files' sales of the sites on business day today - days (day-break hour), up to Now.</summary>
        public decimal Sales(string[] sites, int days, int hour)
        {
            var businessDay = Now.AddHours(-hour).Date.AddDays(-days);
            return File.ReadLines(Path.Combine(SalesServer.Server.DefaultDataDir, "invoices.csv")).Skip(1)
                .Select(l => l.Split(','))
                .Where(f => sites.Contains(f[0]))
                .Select(f => new { time = Now.Date.AddDays(-int.Parse(f[1])) + TimeSpan.Parse(f[2]), lines = f[5] })
                .Where(i => i.time <= Now && i.time.AddHours(-hour).Date == businessDay)
                .Sum(i => i.lines.Split(';').Sum(l => decimal.Parse(l.Split(':')[2], CultureInfo.InvariantCulture)));
        }

        public void Dispose()
        {
            Phone.Dispose();
            server.StopAsync().Wait();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
