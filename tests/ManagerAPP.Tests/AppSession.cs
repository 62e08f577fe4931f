using System;
using System.Collections.Generic;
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
        /// <summary>
        /// This is read once. The server's clock returns this value for the whole session, so its
        /// time never moves on.
        /// </summary>
        public readonly DateTime Now = PastDayBreak();
        /// <summary>
        /// Each session gets a folder of its own, so sessions never see each other's app files.
        /// </summary>
        public readonly string DataDir = Path.Combine(Path.GetTempPath(), "managerapp-test-" + Guid.NewGuid().ToString("N"));
        public readonly string ServerUrl;
        public Phone Phone { get; private set; }
        WebApplication server;
        readonly string serverData;
        readonly bool beta;

        public AppSession(bool beta = false, string serverData = null)
        {
            this.beta = beta;
            this.serverData = serverData;
            // With port 0 the server picks a free port. The address it got is read back after
            // start and set in MANAGERAPP_SERVER before the phone is created.
            server = SalesServer.Server.Create("http://127.0.0.1:0", serverData, () => Now);
            server.StartAsync().Wait();
            ServerUrl = server.Urls.First() + "/";
            Environment.SetEnvironmentVariable("MANAGERAPP_SERVER", ServerUrl);
            Directory.CreateDirectory(DataDir);
            Phone = new Phone(DataDir, beta);
            Phone.Start();
        }

        /// <summary>Now, once it is not in the minutes around an account's day break (accounts.csv): the server's clock stands
        /// still for a session while the app's goes on, so a session begun just before a break would see two business days,
        /// and one begun just after it finds no sales of the new day yet.</summary>
        static DateTime PastDayBreak()
        {
            // Column 3 of each row after the header is an account's day-break hour.
            var breaks = File.ReadLines(Path.Combine(SalesServer.Server.DefaultDataDir, "accounts.csv")).Skip(1).Select(l => int.Parse(l.Split(',')[3])).ToList();
            // This is the minutes since each break, kept non-negative by the added day. With a
            // break at 4, 03:58 gives 1438 and 04:03 gives 3, and both wait, in 5-second steps.
            while (breaks.Select(h => (DateTime.Now.TimeOfDay - TimeSpan.FromHours(h) + TimeSpan.FromDays(1)).TotalMinutes % 1440).Any(m => m < 5 || m > 1437))
                System.Threading.Thread.Sleep(5000);
            return DateTime.Now;
        }

        /// <summary>The server started again on its address (reading its data files anew), then the app on the same folder.</summary>
        public void Restart()
        {
            Phone.Dispose();
            // The old server is stopped before a new one takes the same address. The trailing
            // slash is trimmed because it was only added for ServerUrl.
            server.StopAsync().Wait();
            server = SalesServer.Server.Create(ServerUrl.TrimEnd('/'), serverData, () => Now);
            server.StartAsync().Wait();
            Phone = new Phone(DataDir, beta);
            Phone.Start();
        }

        /// <summary>The sales server gone, as when it cannot be reached.</summary>
        public void StopServer() => server.StopAsync().Wait();

        public string Run(params string[] commands)
        {
            string screen = Phone.Screen;
            foreach (var command in commands)
            {
                screen = Phone.Execute(command);
                // A screen starting with "!" counts as a failed command. The message names the
                // command and shows that screen.
                Assert.False(screen.StartsWith("!"), command + "\n" + screen);
            }
            return screen;
        }

        /// <summary>The last screen if it shows text, else the next one that does.</summary>
        public string WaitFor(string text, int seconds = 30)
        {
            // The current screen is checked first, so text already shown needs no new screen.
            if (!Phone.Screen.Contains(text))
                Assert.True(Phone.WaitFor(text, TimeSpan.FromSeconds(seconds)), "waiting for " + text + "\n" + Phone.Screen);
            return Phone.Screen;
        }

        /// <summary>Settings, "Use demo data", confirm: the demo account's first sync.</summary>
        public string ConnectDemo()
        {
            Run("tap icon_menu.png", "tap Settings", "toggle Use demo data", "tap check_menu.png");
            WaitFor("Update ");
            return WaitFor("(page 2 of 3)"); // the first sync done, up to the product overview
        }

        /// <summary>Settings, an account on a server of one's own: login url/NAME, the server's address, password.</summary>
        public string Connect(string login, string password)
        {
            Run("tap icon_menu.png", "tap Settings", "tap Online server", "choose obviVo",
                "type Login url/" + login, "type Password " + password, "type Server Url " + ServerUrl, "tap check_menu.png");
            return Phone.Screen;
        }

        /// <summary>Whether the app's property store (the phone's PropertyStore.forms), which the next start reads, holds the
        /// text under the key; the app saves it in the background, so this waits a few seconds for it.</summary>
        public bool Stored(string key, string value)
        {
            var entry = new MemoryStream();
            // The bytes searched for are the key and text, length-prefixed as BinaryWriter writes
            // them, with the byte 1 between.
            using (var w = new BinaryWriter(entry)) { w.Write(key); w.Write((byte)1); w.Write(value); }
            var bytes = entry.ToArray();
            var store = Path.Combine(DataDir, "Documents", "PropertyStore.forms");
            // This gives false if the entry has not appeared after 5000 ms.
            return System.Threading.SpinWait.SpinUntil(() => File.ReadAllBytes(store).AsSpan().IndexOf(bytes) >= 0, 5000);
        }

        /// <summary>The app's database, read while the app may be writing it.</summary>
        public SQLiteConnection OpenDatabase()
            => new SQLiteConnection(Path.Combine(DataDir, "Documents", "MyManagerAPP.db3")) { BusyTimeout = TimeSpan.FromSeconds(10) };

        /// <summary>The company's sales of a business day in the app's database.</summary>
        public double CompanySales(DateTime businessDay)
        {
            using (var db = OpenDatabase())
                return db.ExecuteScalar<double>("select sales from sumsales where storeid='__company__' and date=?", businessDay.ToString("yyyy-MM-dd"));
        }

        /// <summary>The data files' sales of the sites on business day today - days (day-break hour), up to Now.</summary>
        public decimal Sales(string[] sites, int days, int hour) => Sales(sites, Now.AddHours(-hour).Date.AddDays(-days), hour);

        public decimal Sales(string[] sites, DateTime businessDay, int hour) => Invoices(sites, businessDay, hour).Sum(Amount);

        /// <summary>An invoice row's sales: the sum of its lines' amounts.</summary>
        static decimal Amount(string[] f) => f[5].Split(';').Sum(l => decimal.Parse(l.Split(':')[2], CultureInfo.InvariantCulture));

        static readonly string[][] InvoiceRows = File.ReadLines(Path.Combine(SalesServer.Server.DefaultDataDir, "invoices.csv")).Skip(1)
            .Select(l => l.Split(',')).ToArray();

        /// <summary>The data files' invoices (site, offset, time, operator, check, lines) of the sites on a business day, up to
        /// Now; calendar dates before the file's days repeat them (offset = days before Now's date, modulo their number).</summary>
        public IEnumerable<string[]> Invoices(string[] sites, DateTime businessDay, int hour)
        {
            // This is the number of days the file covers (offsets 0 to max).
            int n = InvoiceRows.Max(f => int.Parse(f[1])) + 1;
            // A business day's invoices lie on its own date or, before the break hour, on the next
            // date. The double modulo keeps the offset in 0..n-1 for any date: with n = 7, a date
            // 9 days before Now's gives 2.
            return InvoiceRows.Where(f => sites.Contains(f[0]) && new[] { businessDay, businessDay.AddDays(1) }.Any(c =>
                ((Now.Date - c).Days % n + n) % n == int.Parse(f[1]) && c + TimeSpan.Parse(f[2]) <= Now
                && (c + TimeSpan.Parse(f[2])).AddHours(-hour).Date == businessDay));
        }

        /// <summary>The data files' invoices of the sites on business day today - days, up to Now: site, wall time, operator, sales.</summary>
        public (string Site, DateTime Time, string Operator, decimal Sales)[] Invoices(string[] sites, int days, int hour) =>
            Invoices(sites, Now.AddHours(-hour).Date.AddDays(-days), hour)
                .Select(f => (f[0], Now.Date.AddDays(-int.Parse(f[1])) + TimeSpan.Parse(f[2]), f[3], Amount(f))).ToArray();

        /// <summary>The data files' checks of the sites open at Now: site, check number, name, amount.</summary>
        public string[][] OpenChecks(string[] sites) =>
            File.ReadLines(Path.Combine(SalesServer.Server.DefaultDataDir, "opencheck.csv")).Skip(1).Select(l => l.Split(','))
                .Where(f => sites.Contains(f[0]) && TimeSpan.Parse(f[4]) <= Now.TimeOfDay).ToArray();

        /// <summary>A site's projection for the rest of today as the app makes it from the data files, at the sync time (wall
        /// clock): last week's sales after it (its hour split by the minute), scaled by today's against last week's up to
        /// then once today has 10 invoices; with that trend in % (null: none).</summary>
        public (decimal Projection, decimal? Trend) Projection(string site, TimeSpan sync, int hour)
        {
            var today = Invoices(new[] { site }, 0, hour);
            var week = Invoices(new[] { site }, 7, hour);
            // This is the business hour of the sync, kept in 0..23. For example, sync 02:30 with
            // hour 4 gives 22.
            int h = (sync.Hours - hour + 24) % 24;
            decimal Week(Func<int, bool> hours) => week.Where(i => hours(i.Time.AddHours(-hour).Hour)).Sum(i => i.Sales);
            // That hour is split by minutes. At :15 a quarter of its week sales counts before the
            // sync and three quarters as rest.
            decimal before = Week(x => x < h) + Week(x => x == h) * sync.Minutes / 60, rest = Week(x => x > h) + Week(x => x == h) * (60 - sync.Minutes) / 60;
            // With nothing before the sync last week there is nothing to divide by, and with under
            // 10 invoices today there is no trend.
            if (before == 0 || today.Length < 10)
                return (rest, null);
            // Today 120 against 100 gives a factor of 1.2 and a trend of 20.
            var factor = today.Sum(i => i.Sales) / before;
            return (rest * factor, (factor - 1) * 100);
        }

        /// <summary>The hour charts' columns of invoice sets: sales per business hour from the first to the last hour any set
        /// has, labelled with the wall-clock hour.</summary>
        public static string[] HourColumns(int hour, params (string Site, DateTime Time, string Operator, decimal Sales)[][] sets)
        {
            // All sets are pooled so every set gets the same columns. With no invoice in any set,
            // Min throws.
            var hours = sets.SelectMany(x => x).Select(i => i.Time.AddHours(-hour).Hour).ToList();
            // Business hour 22 with hour 4 is labelled 02:00.
            return sets.Select(set => string.Join(", ", Enumerable.Range(hours.Min(), hours.Max() - hours.Min() + 1).Select(h => $"{(h + hour) % 24:D2}:00=" +
                set.Where(i => i.Time.AddHours(-hour).Hour == h).Sum(i => i.Sales).ToString("0.##", CultureInfo.InvariantCulture)))).ToArray();
        }

        /// <summary>A sum as the app shows it: "€ 12.30", from 1000 on rounded to whole euros with group separators.</summary>
        public static string Euro(decimal v)
        {
            double d = (double)v;  // the app rounds the cents of doubles
            // For example, 12.996 gives whole 12 and cents 100, shown as "13.00".
            int whole = (int)d, cents = (int)Math.Round((d - whole) * 100);
            // The threshold is tested on the value rounded to cents, so 999.996 shows as "1,000".
            return "€ " + (Math.Round(d, 2) >= 1000 ? Math.Round(d).ToString("#,##0", CultureInfo.InvariantCulture)
                : cents == 100 ? (whole + 1) + ".00" : whole + "." + cents.ToString("D2"));
        }

        /// <summary>A text made with a sum as the app shows it (Euro). The app reaches a sum in doubles: one that lies on a half
        /// cent shows as either neighbour, whichever way its doubles fall, so the text is the one the screen holds.</summary>
        public static string WithSum(string screen, decimal v, Func<string, string> text)
        {
            // Only a value on a half cent, such as 12.305, can show as either neighbour.
            if (v * 100 % 1 != 0.5m)
                return text(Euro(v));
            var up = text(Euro(v + 0.005m));
            return screen.Contains(up) ? up : text(Euro(v - 0.005m));
        }

        public void Dispose()
        {
            Phone.Dispose();
            server.StopAsync().Wait();
            // The folder may still be held open. A leftover folder does not fail the run.
            try { Directory.Delete(DataDir, true); } catch (IOException) { }
        }
    }
}
