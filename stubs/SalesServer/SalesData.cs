// Stand-in for the vendor's sales server (the real one cannot be had): the data files in data/
// and the invoices that fall on a business day. The answers are computed from these in Server.cs.
//
// Time mapping: a row with day offset k and wall time HH:MM happened at (calendar date S - k) HH:MM,
// S being the server's today when it was created. Calendar dates outside S-13 .. S repeat the data
// cyclically (date C takes offset (S - C) mod days-in-file), so a server running past midnight
// keeps the past stable and still has a today, and long periods are not empty.
// An invoice at time t belongs to business date (t - H hours).Date, H = the account's day-break hour.
// Nothing later than now is ever returned.
using System.Globalization;

namespace SalesServer;

public record Account(string Login, string Password, bool Demo, int ChangeOfDay, string Currency, bool RefuseChangeOfDay);
public record Site(string Account, string Token, string Name, string Street, string StreetNo, string Plz, string Town, string[] Currencies);
public record Line(string Plu, decimal Quantity, decimal Amount);
public record Invoice(string Site, int Offset, TimeSpan Time, string Operator, string Check, Line[] Lines)
{
    public decimal Sales => Lines.Sum(l => l.Amount);
}
public record OpenCheck(string Site, string Check, string Name, decimal Amount, TimeSpan Opened);

/// <summary>An invoice with the moment it happened.</summary>
public record Sale(Invoice Invoice, DateTime Time);

public class SalesData
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;

    public List<Account> Accounts { get; } = new();
    public List<Site> Sites { get; } = new();
    public Dictionary<string, string> Products { get; } = new();
    public List<Invoice> Invoices { get; } = new();
    public List<OpenCheck> OpenChecks { get; } = new();
    /// <summary>Number of day offsets in the invoice file (highest offset + 1).</summary>
    public int Days { get; private set; }

    readonly Dictionary<(string Site, int Offset), List<Invoice>> byDay = new();

    public static SalesData Load(string dir)
    {
        var d = new SalesData();
        foreach (var r in Rows(dir, "accounts.csv"))
            d.Accounts.Add(new Account(r[0], r[1], r[2].Trim().ToLowerInvariant() == "demo", int.Parse(r[3], Inv), r[4], IsYes(r[5])));
        foreach (var r in Rows(dir, "sites.csv"))
            d.Sites.Add(new Site(r[0], r[1], r[2], r[3], r[4], r[5], r[6], r[7].Split('|', StringSplitOptions.RemoveEmptyEntries)));
        foreach (var r in Rows(dir, "products.csv"))
            d.Products[r[0]] = r[1];
        foreach (var r in Rows(dir, "invoices.csv"))
        {
            var lines = r[5].Split(';', StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(':'))
                .Select(p => new Line(p[0], decimal.Parse(p[1], Inv), decimal.Parse(p[2], Inv))).ToArray();
            var inv = new Invoice(r[0], int.Parse(r[1], Inv), TimeSpan.Parse(r[2], Inv), r[3], r[4], lines);
            d.Invoices.Add(inv);
            if (!d.byDay.TryGetValue((inv.Site, inv.Offset), out var list))
                d.byDay[(inv.Site, inv.Offset)] = list = new List<Invoice>();
            list.Add(inv);
        }
        foreach (var r in Rows(dir, "opencheck.csv"))
            d.OpenChecks.Add(new OpenCheck(r[0], r[1], r[2], decimal.Parse(r[3], Inv), TimeSpan.Parse(r[4], Inv)));
        d.Days = d.Invoices.Count == 0 ? 1 : d.Invoices.Max(i => i.Offset) + 1;
        return d;
    }

    /// <summary>Invoices of a site on business date <paramref name="date"/> (day-break hour <paramref name="hour"/>),
    /// up to <paramref name="now"/>, in time order. <paramref name="today"/> is the calendar date of offset 0.</summary>
    public IEnumerable<Sale> Day(Site site, DateTime date, int hour, DateTime today, DateTime now)
    {
        var from = date.Date.AddHours(hour);
        var until = from.AddDays(1);
        var result = new List<Sale>();
        for (var c = date.Date; c <= date.Date.AddDays(1); c = c.AddDays(1))
        {
            var offset = (((today - c).Days % Days) + Days) % Days;
            if (!byDay.TryGetValue((site.Token, offset), out var list))
                continue;
            foreach (var inv in list)
            {
                var t = c + inv.Time;
                if (t >= from && t < until && t <= now)
                    result.Add(new Sale(inv, t));
            }
        }
        return result.OrderBy(s => s.Time);
    }

    static bool IsYes(string s) => s.Trim().ToLowerInvariant() is "yes" or "true" or "1";

    static IEnumerable<string[]> Rows(string dir, string file) =>
        File.ReadLines(Path.Combine(dir, file)).Skip(1)
            .Where(l => l.Trim().Length > 0 && !l.StartsWith('#'))
            .Select(l => l.Split(',').Select(f => f.Trim()).ToArray());
}
