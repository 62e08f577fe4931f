using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using AndroidHost;
using Microsoft.AspNetCore.Builder;
using Xunit;

namespace ManagerAPP.Tests
{
    // The sales server stand-in on 127.0.0.1 (clock fixed at the session's start) and a phone on an empty
    // folder, started from the Android head, as a user has them.
    public sealed class AppSession : IDisposable
    {
        public readonly DateTime Now = DateTime.Now;
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "managerapp-test-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl;
        public readonly Phone Phone;
        readonly WebApplication server;

        public AppSession()
        {
            server = SalesServer.Server.Create("http://127.0.0.1:0", null, () => Now);
            server.StartAsync().Wait();
            ServerUrl = server.Urls.First() + "/";
            Environment.SetEnvironmentVariable("MANAGERAPP_SERVER", ServerUrl);
            Directory.CreateDirectory(DataDir);
            Phone = new Phone(DataDir);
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

        /// <summary>The data files' sales of the sites on business day today - days (day-break hour), up to Now.</summary>
        public decimal Sales(string[] sites, int days, int hour) => Sales(sites, Now.AddHours(-hour).Date.AddDays(-days), hour);

        public decimal Sales(string[] sites, DateTime businessDay, int hour) =>
            Invoices(sites, businessDay, hour).Sum(f => f[5].Split(';').Sum(l => decimal.Parse(l.Split(':')[2], CultureInfo.InvariantCulture)));

        static readonly string[][] InvoiceRows = File.ReadLines(Path.Combine(SalesServer.Server.DefaultDataDir, "invoices.csv")).Skip(1)
            .Select(l => l.Split(',')).ToArray();

        /// <summary>The data files' invoices (site, offset, time, operator, check, lines) of the sites on a business day, up to
        /// Now; calendar dates before the file's days repeat them (offset = days before Now's date, modulo their number).</summary>
        public IEnumerable<string[]> Invoices(string[] sites, DateTime businessDay, int hour)
        {
            int n = InvoiceRows.Max(f => int.Parse(f[1])) + 1;
            return InvoiceRows.Where(f => sites.Contains(f[0]) && new[] { businessDay, businessDay.AddDays(1) }.Any(c =>
                ((Now.Date - c).Days % n + n) % n == int.Parse(f[1]) && c + TimeSpan.Parse(f[2]) <= Now
                && (c + TimeSpan.Parse(f[2])).AddHours(-hour).Date == businessDay));
        }

        public void Dispose()
        {
            Phone.Dispose();
            server.StopAsync().Wait();
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
