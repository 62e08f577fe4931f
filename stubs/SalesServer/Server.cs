// Stand-in for the vendor's sales server (the real one cannot be had). Serves the endpoints
// ManagerAPP's ApiService calls (shared/docs/server-contract.md), computing every answer from the
// files in data/ (see SalesData.cs). Two servers in one process: the normal one at {base} and the
// demo server at {base}demo/; each account belongs to one of them. It grants no contract: sites carry
// no contract or expiry, the login no basicStartDate.
//   dotnet run --project stubs/SalesServer -- --urls http://127.0.0.1:5080 [--data DIR]
// Tests: var app = SalesServer.Server.Create("http://127.0.0.1:5080"); await app.StartAsync(); ... await app.StopAsync();
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;

namespace SalesServer;

public static class Server
{
    /// <summary>The data files copied next to the assembly (bin/.../data).</summary>
    public static string DefaultDataDir =>
        Path.Combine(Path.GetDirectoryName(typeof(Server).Assembly.Location) is { Length: > 0 } d ? d : AppContext.BaseDirectory, "data");

    public static void Main(string[] args) => Build(args, null, null, quiet: false).Run();

    /// <summary>Builds the server listening on <paramref name="url"/> (port 0 picks a free one; see app.Urls after start).
    /// <paramref name="clock"/> replaces DateTime.Now (the server's "now"); the caller starts and stops the app.</summary>
    public static WebApplication Create(string url, string? dataDir = null, Func<DateTime>? clock = null) =>
        Build(new[] { "--urls", url }, dataDir, clock, quiet: true);

    static WebApplication Build(string[] args, string? dataDir, Func<DateTime>? clock, bool quiet)
    {
        var builder = WebApplication.CreateBuilder(new WebApplicationOptions { Args = args, ContentRootPath = AppContext.BaseDirectory });
        if (builder.Configuration["urls"] is null)
            builder.WebHost.UseUrls("http://127.0.0.1:5080");
        if (quiet)
            builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var api = new Api(SalesData.Load(dataDir ?? builder.Configuration["data"] ?? DefaultDataDir), clock ?? (() => DateTime.Now));

        app.MapGet("/", () => "ManagerAPP sales server stand-in");
        app.MapGet("/demo/", () => "ManagerAPP sales server stand-in (demo)");
        foreach (var demo in new[] { false, true })
        {
            var prefix = demo ? "/demo/" : "/";
            app.MapPost(prefix + "login", (HttpContext c) => Handle(c, r => api.Login(r, demo)));
            foreach (var (name, endpoint) in api.Endpoints)
                app.MapPost(prefix + name, (HttpContext c) => Handle(c, r => api.Authorize(r, demo) is Account a ? endpoint(a, r) : (403, null)));
        }
        return app;
    }

    static readonly JsonSerializerOptions Json = new() { Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping };

    static async Task Handle(HttpContext c, Func<Req, (int Status, object? Data)> handler)
    {
        var body = await new StreamReader(c.Request.Body).ReadToEndAsync();
        var (status, data) = Req.Parse(body) is Req r ? handler(r) : (400, null);
        c.Response.StatusCode = status;
        await c.Response.WriteAsJsonAsync(new { status, data }, Json);
    }
}

/// <summary>The app's RequestHeader: string fields by name, case-insensitive; null, absent and blank alike.</summary>
public class Req
{
    readonly Dictionary<string, string> fields = new(StringComparer.OrdinalIgnoreCase);

    public string? this[string name] => fields.TryGetValue(name, out var v) && v.Trim().Length > 0 ? v.Trim() : null;

    public static Req? Parse(string body)
    {
        var r = new Req();
        if (body.Trim().Length == 0)
            return r;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object)
                return null;
            foreach (var p in doc.RootElement.EnumerateObject())
                if (p.Value.ValueKind == JsonValueKind.String)
                    r.fields[p.Name] = p.Value.GetString()!;
                else if (p.Value.ValueKind is JsonValueKind.Number or JsonValueKind.True or JsonValueKind.False)
                    r.fields[p.Name] = p.Value.GetRawText();
            return r;
        }
        catch (JsonException)
        {
            return null;
        }
    }
}

/// <summary>The endpoints. Sessions and changed day-break hours live here, in memory, per server instance.</summary>
public class Api
{
    static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
    static readonly byte[] HmacKey = Encoding.UTF8.GetBytes(Hex(MD5.HashData(Encoding.UTF8.GetBytes("YOUR_HMAC_KEY"))));

    readonly SalesData data;
    readonly Func<DateTime> clock;
    readonly DateTime offsetZero; // calendar date of day offset 0
    readonly Dictionary<string, int> hours = new();
    readonly Dictionary<string, List<(string Sid, string Login)>> sessions = new();

    public Api(SalesData data, Func<DateTime> clock)
    {
        this.data = data;
        this.clock = clock;
        offsetZero = clock().Date;
        foreach (var a in data.Accounts)
            hours[a.Login] = a.ChangeOfDay;
    }

    public Dictionary<string, Func<Account, Req, (int, object?)>> Endpoints => new()
    {
        ["sites"] = Sites,
        ["sales"] = Sales,
        ["globalsales"] = GlobalSales,
        ["operatorsales"] = OperatorSales,
        ["invoice/open"] = OpenSales,
        ["topflopplusales"] = TopFlop,
        ["plusalesforsite"] = PluSalesForSite,
        ["hourlyplusalesforsite"] = HourlyPluSalesForSite,
        ["plusalespersite"] = PluSalesPerSite,
        ["changeofday"] = ChangeOfDay,
    };

    /// <summary>Lower-case hex HMAC-SHA256 of login+"+"+sid, key = UTF-8 of the lower-case hex MD5 of "YOUR_HMAC_KEY".</summary>
    public static string Token(string login, string sid) => Hex(HMACSHA256.HashData(HmacKey, Encoding.UTF8.GetBytes(login + "+" + sid)));

    static string Hex(byte[] b) => Convert.ToHexString(b).ToLowerInvariant();

    Account? Find(string? login, bool demo)
    {
        if (login is null)
            return null;
        var name = login.StartsWith("url/", StringComparison.OrdinalIgnoreCase) ? login[4..] : login;
        return data.Accounts.FirstOrDefault(a => a.Login == name && a.Demo == demo);
    }

    int Hour(Account a) { lock (hours) return hours[a.Login]; }

    // ---- login and token ----

    public (int, object?) Login(Req r, bool demo)
    {
        var a = Find(r["login"], demo);
        if (a is null || a.Password != r["password"])
            return (401, null);
        var sid = Guid.NewGuid().ToString("N");
        lock (sessions)
        {
            if (!sessions.TryGetValue(a.Login, out var list))
                sessions[a.Login] = list = new();
            list.Add((sid, r["login"]!));
            if (list.Count > 50) // several clients may share an account; keep the recent sids
                list.RemoveAt(0);
        }
        return (200, new { user = new { sid, loggedIn = true, Token = Token(r["login"]!, sid), changeofday = $"{Hour(a):00}:00" } });
    }

    /// <summary>The account when login and token match a sid issued to it on this server, else null (403).</summary>
    public Account? Authorize(Req r, bool demo)
    {
        var a = Find(r["login"], demo);
        var token = r["token"]?.ToLowerInvariant();
        if (a is null || token is null)
            return null;
        lock (sessions)
            return sessions.TryGetValue(a.Login, out var list)
                && list.Any(s => Token(r["login"]!, s.Sid) == token || Token(s.Login, s.Sid) == token) ? a : null;
    }

    // ---- helpers ----

    static string D(DateTime d) => d.ToString("yyyy-MM-dd", Inv);

    DateTime Today(Account a) => clock().AddHours(-Hour(a)).Date;

    static DateTime? ParseDate(string? s)
    {
        if (DateTime.TryParseExact(s, "yyyy-MM-dd", Inv, DateTimeStyles.None, out var d))
            return d;
        return DateTime.TryParse(s, Inv, DateTimeStyles.None, out d) ? d.Date : null;
    }

    /// <summary>The request's date, or the account's business today when absent; null when unreadable.</summary>
    DateTime? DateOf(Req r, Account a, string field = "date") => r[field] is null ? Today(a) : ParseDate(r[field]);

    /// <summary>The account's sites, or the one named by sitetoken; null when sitetoken is not one of them.</summary>
    List<Site>? SitesOf(Account a, string? sitetoken)
    {
        var sites = data.Sites.Where(s => s.Account == a.Login && (sitetoken is null || s.Token == sitetoken)).ToList();
        return sitetoken is not null && sites.Count == 0 ? null : sites;
    }

    List<Sale> Day(Site s, DateTime date, Account a) => data.Day(s, date, Hour(a), offsetZero, clock()).ToList();

    List<Sale> Range(Site s, DateTime from, DateTime until, Account a)
    {
        var list = new List<Sale>();
        for (var d = from; d <= until; d = d.AddDays(1))
            list.AddRange(Day(s, d, a));
        return list;
    }

    int Index(int wallHour, Account a) => (24 + wallHour - Hour(a)) % 24;

    /// <summary>Business index of the request's start hour ("9", "09", "09:00"); 0 when absent.</summary>
    int StartIndex(Req r, Account a) =>
        int.TryParse(r["start"]?.Split(':')[0], NumberStyles.Integer, Inv, out var h) && h is >= 0 and <= 23 ? Index(h, a) : 0;

    static int Operators(IEnumerable<Sale> s) => s.Select(x => x.Invoice.Operator).Distinct().Count();

    string PluName(string plu) => data.Products.TryGetValue(plu, out var n) && n.Length > 0 ? n : "PLU " + plu;

    object PluDetail(string plu, IEnumerable<Line> lines, int hour = 0) =>
        new { pluno = plu, pluname = PluName(plu), sales = lines.Sum(l => l.Amount), quantity = lines.Sum(l => l.Quantity), hour };

    static IEnumerable<IGrouping<string, Line>> ByPlu(IEnumerable<Sale> sales) =>
        sales.SelectMany(s => s.Invoice.Lines).GroupBy(l => l.Plu);

    static readonly (int, object?) BadRequest = (400, null), NotFound = (404, null);

    // ---- endpoints ----

    (int, object?) Sites(Account a, Req r)
    {
        var sites = SitesOf(a, null)!;
        DateTime? from = null, until = null;
        if (r["datefrom"] is not null || r["dateuntil"] is not null)
        {
            from = ParseDate(r["datefrom"] ?? r["dateuntil"]);
            until = ParseDate(r["dateuntil"] ?? r["datefrom"]);
            if (from is null || until is null || from > until)
                return BadRequest;
        }
        return (200, new
        {
            sites = sites.Select(s =>
            {
                var site = new Dictionary<string, object>
                {
                    ["site"] = s.Name,
                    ["sitetoken"] = s.Token,
                    ["address"] = new { street = s.Street, streetno = s.StreetNo, plz = s.Plz, town = s.Town },
                    ["currencies"] = s.Currencies,
                };
                if (from is DateTime f && until is DateTime u)
                {
                    var sales = Range(s, f, u, a);
                    site["sales"] = new
                    {
                        sales = sales.Sum(x => x.Invoice.Sales),
                        invoicecount = sales.Count,
                        clerkcount = Operators(sales),
                        isocode = s.Currencies.FirstOrDefault() ?? a.Currency,
                        datefrom = D(f),
                        dateuntil = D(u),
                    };
                }
                return site;
            }).ToList()
        });
    }

    (int, object?) Sales(Account a, Req r)
    {
        if (r["sitetoken"] is null)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not [var s])
            return NotFound;
        var from = r["datefrom"] is null && r["dateuntil"] is null ? Today(a) : ParseDate(r["datefrom"] ?? r["dateuntil"]);
        var until = r["datefrom"] is null && r["dateuntil"] is null ? Today(a) : ParseDate(r["dateuntil"] ?? r["datefrom"]);
        if (from is not DateTime f || until is not DateTime u || f > u)
            return BadRequest;
        var sales = Range(s, f, u, a);
        return (200, new
        {
            sales = new
            {
                site = s.Name,
                sitetoken = s.Token,
                sales = sales.Sum(x => x.Invoice.Sales),
                operatorcount = Operators(sales),
                invoicecount = sales.Count,
                datefrom = D(f),
                dateuntil = D(u),
            }
        });
    }

    (int, object?) GlobalSales(Account a, Req r)
    {
        if (DateOf(r, a) is not DateTime date)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not { } sites)
            return NotFound;
        var start = StartIndex(r, a);
        var list = sites.Select(s => new
        {
            site = s.Name,
            sitetoken = s.Token,
            sitesales = Day(s, date, a).GroupBy(x => x.Time.Hour)
                .Where(g => Index(g.Key, a) >= start)
                .OrderBy(g => Index(g.Key, a))
                .Select(g => new
                {
                    hour = g.Key.ToString(Inv),
                    sales = g.Sum(x => x.Invoice.Sales),
                    invoicecount = g.Count(),
                    operatorcount = Operators(g),
                }).ToList(),
        }).ToList();
        object? answer = list.Any(s => s.sitesales.Count > 0) ? new { datefrom = D(date), dateuntil = D(date), sites = list } : null;
        return (200, new { globalsales = answer });
    }

    (int, object?) OperatorSales(Account a, Req r)
    {
        if (DateOf(r, a) is not DateTime date)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not { } sites)
            return NotFound;
        var start = StartIndex(r, a);
        var days = sites.Select(s => (Site: s, Sales: Day(s, date, a))).ToList();
        var list = days.Select(d => new
        {
            sitetoken = d.Site.Token,
            sales = d.Sales.Sum(x => x.Invoice.Sales),
            operatorcount = Operators(d.Sales),
            invoicecount = d.Sales.Count,
            operators = d.Sales.GroupBy(x => (x.Invoice.Operator, x.Time.Hour))
                .Where(g => Index(g.Key.Hour, a) >= start)
                .OrderBy(g => Index(g.Key.Hour, a)).ThenBy(g => int.TryParse(g.Key.Operator, out var n) ? n : 0)
                .Select(g => new
                {
                    @operator = g.Key.Operator,
                    hour = g.Key.Hour.ToString(Inv),
                    sales = g.Sum(x => x.Invoice.Sales),
                    invoicecount = g.Count(),
                }).ToList(),
        }).ToList();
        object? answer = days.Any(d => d.Sales.Count > 0) ? new { sites = list } : null;
        return (200, new { operatorsales = answer });
    }

    (int, object?) OpenSales(Account a, Req r)
    {
        if (SitesOf(a, r["sitetoken"]) is not { } sites)
            return NotFound;
        var now = clock().TimeOfDay;
        return (200, new
        {
            opensales = sites.Select(s =>
            {
                var open = data.OpenChecks.Where(o => o.Site == s.Token && o.Opened <= now).ToList();
                return new
                {
                    site = s.Name,
                    token = s.Token,
                    sum = open.Sum(o => o.Amount),
                    invoicecount = (double)open.Count,
                    details = open.Select(o => new { guestcheck = o.Check, name = o.Name, sales = o.Amount }).ToList(),
                };
            }).ToList()
        });
    }

    (int, object?) TopFlop(Account a, Req r)
    {
        if (DateOf(r, a) is not DateTime date)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not { } sites)
            return NotFound;
        var limit = int.TryParse(r["limit"], NumberStyles.Integer, Inv, out var l) && l > 0 ? l : 20;
        var plus = ByPlu(sites.SelectMany(s => Day(s, date, a)))
            .Select(g => (Plu: g.Key, Sales: g.Sum(x => x.Amount), Detail: PluDetail(g.Key, g))).ToList();
        object? answer = plus.Count == 0 ? null : new
        {
            datefrom = D(date),
            dateuntil = D(date),
            topplus = plus.OrderByDescending(p => p.Sales).ThenBy(p => p.Plu).Take(limit).Select(p => p.Detail).ToList(),
            flopplus = plus.OrderBy(p => p.Sales).ThenBy(p => p.Plu).Take(limit).Select(p => p.Detail).ToList(),
        };
        return (200, new { topflopplus = answer });
    }

    (int, object?) PluSalesForSite(Account a, Req r)
    {
        if (DateOf(r, a) is not DateTime date || r["sitetoken"] is null)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not [var s])
            return NotFound;
        var plus = ByPlu(Day(s, date, a)).OrderByDescending(g => g.Sum(x => x.Amount)).ThenBy(g => g.Key)
            .Select(g => PluDetail(g.Key, g)).ToList();
        return (200, new { sales = new { site = s.Name, sitetoken = s.Token, datefrom = D(date), dateuntil = D(date), plusales = plus.Count > 0 ? plus : null } });
    }

    (int, object?) HourlyPluSalesForSite(Account a, Req r)
    {
        var plu = r["pluno"];
        if (DateOf(r, a) is not DateTime date || r["sitetoken"] is null || plu is null)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not [var s])
            return NotFound;
        var plus = Day(s, date, a).SelectMany(x => x.Invoice.Lines.Where(l => l.Plu == plu).Select(l => (x.Time.Hour, Line: l)))
            .GroupBy(x => x.Hour).OrderBy(g => Index(g.Key, a))
            .Select(g => PluDetail(plu, g.Select(x => x.Line), g.Key)).ToList();
        return (200, new { sales = new { site = s.Name, sitetoken = s.Token, datefrom = D(date), dateuntil = D(date), plusales = plus.Count > 0 ? plus : null } });
    }

    (int, object?) PluSalesPerSite(Account a, Req r)
    {
        var plu = r["pluno"];
        if (DateOf(r, a) is not DateTime date || plu is null)
            return BadRequest;
        if (SitesOf(a, r["sitetoken"]) is not { } sites)
            return NotFound;
        var list = sites.Select(s => (Site: s, Lines: Day(s, date, a).SelectMany(x => x.Invoice.Lines).Where(l => l.Plu == plu).ToList()))
            .Where(x => x.Lines.Count > 0)
            .Select(x => new { site = x.Site.Name, sitetoken = x.Site.Token, sitesales = new[] { PluDetail(plu, x.Lines) } })
            .ToList();
        object? answer = list.Count == 0 ? null : new { datefrom = D(date), dateuntil = D(date), sites = list };
        return (200, new { plusales = answer });
    }

    /// <summary>Sets the account's day-break hour and echoes the request; 400 when the account refuses
    /// (refusechangeofday in accounts.csv) or the value is not an hour "H", "HH" or "HH:00".</summary>
    (int, object?) ChangeOfDay(Account a, Req r)
    {
        var value = r["changeofday"];
        var parts = value?.Split(':') ?? Array.Empty<string>();
        if (a.RefuseChangeOfDay || parts.Length is < 1 or > 2 || (parts.Length == 2 && parts[1] != "00")
            || !int.TryParse(parts[0], NumberStyles.None, Inv, out var h) || h > 23)
            return BadRequest;
        lock (hours)
            hours[a.Login] = h;
        return (200, new { changeofday = value });
    }
}
