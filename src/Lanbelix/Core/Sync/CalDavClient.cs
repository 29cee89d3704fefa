/*
 * Talks CalDAV to one account's server over a shared HttpClient, using WebDAV methods (PROPFIND,
 * PROPPATCH, REPORT, PUT, DELETE) with XML bodies. Every request goes through Send, which follows
 * redirects itself and decides on each hop whether credentials may go along. Discover runs first
 * to find the principal and calendar home, and ListCalendars then reads the home the account
 * already stores. Ctag, FetchEvents, PutEvent and DeleteEvent then work on single calendar or
 * event URLs. Failures surface as DavException, tagged with a kind and, for HTTP errors, the
 * status code.
 */
using System.Net;
using System.Text;
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Sync;

public enum DavErrorKind { Transport, Http, XmlParse, Discovery }

public sealed class DavException : Exception
{
    public DavErrorKind Kind { get; }
    public int StatusCode { get; }
    public DavException(DavErrorKind kind, string message, int status = 0) : base(message) { Kind = kind; StatusCode = status; }
    /// <summary>
    /// Builds a message such as "HTTP 404 – detail", or just "HTTP 404" when no detail is given,
    /// and keeps the code in StatusCode.
    /// </summary>
    public static DavException Http(int code, string msg = "") => new(DavErrorKind.Http, $"HTTP {code}" + (msg.Length > 0 ? " – " + msg : ""), code);
}

public sealed class CalDavClient
{
    private readonly DavAccount _account;
    private readonly string _password;
    /// <summary>
    /// One client is shared by all instances. Automatic redirects are off so Send can re-check
    /// credentials per hop, and cookies are off so no session state leaks between accounts.
    /// </summary>
    private static readonly HttpClient Http = new(new HttpClientHandler { AllowAutoRedirect = false, UseCookies = false })
    { Timeout = TimeSpan.FromSeconds(30) };
    static CalDavClient() => Http.DefaultRequestHeaders.UserAgent.ParseAdd("Lanbelix/1.0 CalDAV");

    public CalDavClient(DavAccount account, string password) { _account = account; _password = password; }
    /// <summary>
    /// Built fresh on every access from "username:password" as UTF-8, Base64-encoded for HTTP Basic
    /// authentication.
    /// </summary>
    private System.Net.Http.Headers.AuthenticationHeaderValue AuthHeader =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(_account.Username + ":" + _password)));

    /// <summary>
    /// Returns the status, body, URL actually answered (after redirects) and response headers.
    /// Callers resolve relative hrefs against that final URL.
    /// </summary>
    private async Task<(int Status, string Body, Uri FinalUrl, System.Net.Http.Headers.HttpResponseHeaders RespHeaders)>
        Send(string method, Uri url, string? depth = null, string? body = null, Dictionary<string, string>? headers = null, CancellationToken ct = default)
    {
        Uri current = url;
        // Each hop rebuilds the request with the same method, body and headers, because an
        // HttpRequestMessage cannot be sent twice. After five redirect hops it gives up.
        for (int hop = 0; hop < 5; hop++)
        {
            using var req = new HttpRequestMessage(new HttpMethod(method), current);
            // Compares against the first URL, not the previous hop, so a redirect chain cannot
            // carry credentials onto a host the caller never named.
            if (MaySendCredentials(url, current)) req.Headers.Authorization = AuthHeader;
            if (depth != null) req.Headers.TryAddWithoutValidation("Depth", depth);
            if (body != null)
            {
                req.Content = new StringContent(body, Encoding.UTF8);
                // Content-Type belongs on the content, not the request headers, so it is taken
                // from the dictionary here and skipped in the loop below.
                req.Content.Headers.ContentType = System.Net.Http.Headers.MediaTypeHeaderValue.Parse(
                    headers != null && headers.TryGetValue("Content-Type", out var ct2) ? ct2 : "application/xml; charset=utf-8");
            }
            if (headers != null) foreach (var (k, v) in headers)
                    if (!k.Equals("Content-Type", StringComparison.OrdinalIgnoreCase)) req.Headers.TryAddWithoutValidation(k, v);

            HttpResponseMessage res;
            try { res = await Http.SendAsync(req, ct).ConfigureAwait(false); }
            catch (Exception ex) when ((ex is HttpRequestException or TaskCanceledException) && !ct.IsCancellationRequested)
            { throw new DavException(DavErrorKind.Transport, Tr.L("Server nicht erreichbar", "Server unreachable")); }
            using (res)
            {
                int code = (int)res.StatusCode;
                // Only these four codes with a Location header are followed; a relative Location
                // is resolved against the current hop. Any other status, including a redirect
                // without Location, is returned to the caller.
                if (code is 301 or 302 or 307 or 308) { var loc = res.Headers.Location; if (loc != null) { current = loc.IsAbsoluteUri ? loc : new Uri(current, loc); continue; } }
                string text = await res.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
                return (code, text, current, res.Headers);
            }
        }
        throw new DavException(DavErrorKind.Transport, Tr.L("Zu viele Weiterleitungen", "Too many redirects"));
    }

    /// <summary>
    /// Allows credentials on the same host with the same scheme and port, or on an upgrade from
    /// http to https on the same host with any port. An https-to-http step or a host change returns
    /// false.
    /// </summary>
    private static bool MaySendCredentials(Uri origin, Uri target)
    {
        if (!string.Equals(origin.Host, target.Host, StringComparison.OrdinalIgnoreCase)) return false;
        if (string.Equals(origin.Scheme, target.Scheme, StringComparison.OrdinalIgnoreCase)) return origin.Port == target.Port;
        return origin.Scheme == Uri.UriSchemeHttp && target.Scheme == Uri.UriSchemeHttps;
    }

    private static bool Ok(int code) => code >= 200 && code < 300 || code == 207;

    private static string Resolve(string href, Uri baseUrl)
    {
        if (href.StartsWith("http://") || href.StartsWith("https://")) return href;
        string origin = baseUrl.IsDefaultPort ? baseUrl.Scheme + "://" + baseUrl.Host : $"{baseUrl.Scheme}://{baseUrl.Host}:{baseUrl.Port}";
        return origin + (href.StartsWith("/") ? href : "/" + href);
    }

    public sealed record RemoteEvent(string Href, string Etag, string Ics);

    public async Task<(string Principal, string Home)> Discover(CancellationToken ct = default)
    {
        string server = _account.ServerUrl.TrimEnd('/');
        // Seeds are tried in order, and the first one whose multistatus names a non-empty
        // current-user-principal wins. A failing seed is skipped rather than aborting discovery.
        string[] seeds = [server + "/.well-known/caldav", server, server + "/remote.php/dav"];
        string principal = "";
        const string principalBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<d:propfind xmlns:d=\"DAV:\"><d:prop><d:current-user-principal/></d:prop></d:propfind>";
        foreach (string seed in seeds)
        {
            if (!Uri.TryCreate(seed, UriKind.Absolute, out var seedUri)) continue;
            try
            {
                var (code, body, finalUrl, _) = await Send("PROPFIND", seedUri, depth: "0", body: principalBody, ct: ct).ConfigureAwait(false);
                if (!Ok(code) || body.Length == 0) continue;
                string? p = MultiStatusParser.Parse(body).Select(r => r.CurrentUserPrincipal).FirstOrDefault(p => p.Length > 0);
                if (p == null) continue;
                principal = Resolve(p, finalUrl);
                break;
            }
            catch (DavException) { continue; }
        }
        // Reached with an empty principal when every seed failed or returned none.
        if (principal.Length == 0 || !Uri.TryCreate(principal, UriKind.Absolute, out var principalUri))
            throw new DavException(DavErrorKind.Discovery,
                Tr.L("Konnte den Zugang nicht ermitteln – Server/Anmeldedaten prüfen.", "Could not resolve the account – check server/credentials."));

        const string homeBody = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<d:propfind xmlns:d=\"DAV:\" xmlns:c=\"urn:ietf:params:xml:ns:caldav\"><d:prop><c:calendar-home-set/></d:prop></d:propfind>";
        // The calendar-home-set query goes to the principal URL, and the home href is resolved
        // against the URL that finally answered.
        var (hc, hb, hu, _) = await Send("PROPFIND", principalUri, depth: "0", body: homeBody, ct: ct).ConfigureAwait(false);
        if (!Ok(hc)) throw DavException.Http(hc, Tr.L("Kalender-Home nicht gefunden", "calendar-home not found"));
        string? home = MultiStatusParser.Parse(hb).Select(r => r.CalendarHomeSet).FirstOrDefault(h => h.Length > 0);
        if (home == null) throw new DavException(DavErrorKind.Discovery, Tr.L("Keine Kalender-Sammlung gefunden.", "No calendar collection found."));
        return (principal, Resolve(home, hu));
    }

    public async Task<List<DavCalendar>> ListCalendars(CancellationToken ct = default)
    {
        // An unset or relative home yields an empty list instead of an error, so Discover must
        // have stored an absolute home first.
        if (!Uri.TryCreate(_account.CalendarHome, UriKind.Absolute, out var homeUri)) return [];
        const string body =
        """
        <?xml version="1.0" encoding="utf-8"?>
        <d:propfind xmlns:d="DAV:" xmlns:c="urn:ietf:params:xml:ns:caldav"
                    xmlns:cs="http://calendarserver.org/ns/" xmlns:ic="http://apple.com/ns/ical/">
          <d:prop>
            <d:resourcetype/><d:displayname/><d:current-user-privilege-set/>
            <cs:getctag/><ic:calendar-color/><c:supported-calendar-component-set/>
          </d:prop>
        </d:propfind>
        """;
        var (code, text, finalUrl, _) = await Send("PROPFIND", homeUri, depth: "1", body: body, ct: ct).ConfigureAwait(false);
        if (!Ok(code)) throw DavException.Http(code);
        var calendars = new List<DavCalendar>();
        var pos = 0;
        foreach (var r in MultiStatusParser.Parse(text).Where(r => r.IsCalendar))
        {
            // Collections that list their supported components but leave out VEVENT are dropped;
            // collections that report no component set are kept.
            if (r.HasComponentInfo && !r.SupportsVEvent) continue;
            string href = Resolve(r.Href, finalUrl);
            // A calendar that reports no privileges at all is treated as writable.
            bool writable = r.Privileges.Count == 0 || r.Privileges.Contains("write") || r.Privileges.Contains("write-content");
            calendars.Add(new DavCalendar
            {
                Id = _account.Id + "|" + href, AccountId = _account.Id, Href = href,
                DisplayName = r.DisplayName, ColorHex = NormalizeColor(r.Color), Ctag = "",
                ReadOnly = !writable, Enabled = true, Position = pos++
            });
        }
        return calendars;
    }

    public async Task SetCalendarName(string href, string name, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(href, UriKind.Absolute, out var u)) throw new DavException(DavErrorKind.Transport, "Bad URL");
        string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n" +
                      "<d:propertyupdate xmlns:d=\"DAV:\">\n  <d:set><d:prop><d:displayname>" + EscapeXml(name) +
                      "</d:displayname></d:prop></d:set>\n</d:propertyupdate>";
        var (code, _, _, _) = await Send("PROPPATCH", u, body: body, ct: ct).ConfigureAwait(false);
        if (!Ok(code)) throw DavException.Http(code);
    }

    public static string EscapeXml(string s) => s.Replace("&", "&amp;").Replace("<", "&lt;").Replace(">", "&gt;");

    public async Task<string> Ctag(string calHref, CancellationToken ct = default)
    {
        // Any status is accepted here. An unparsable URL or a response with no ctag yields "".
        if (!Uri.TryCreate(calHref, UriKind.Absolute, out var u)) return "";
        const string body = "<?xml version=\"1.0\" encoding=\"utf-8\"?>\n<d:propfind xmlns:d=\"DAV:\" xmlns:cs=\"http://calendarserver.org/ns/\"><d:prop><cs:getctag/></d:prop></d:propfind>";
        var (_, text, _, _) = await Send("PROPFIND", u, depth: "0", body: body, ct: ct).ConfigureAwait(false);
        return MultiStatusParser.Parse(text).FirstOrDefault()?.Ctag ?? "";
    }

    public async Task<List<RemoteEvent>> FetchEvents(string calHref, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(calHref, UriKind.Absolute, out var u)) return [];
        const string body =
        """
        <?xml version="1.0" encoding="utf-8"?>
        <c:calendar-query xmlns:d="DAV:" xmlns:c="urn:ietf:params:xml:ns:caldav">
          <d:prop><d:getetag/><c:calendar-data/></d:prop>
          <c:filter><c:comp-filter name="VCALENDAR"><c:comp-filter name="VEVENT"/></c:comp-filter></c:filter>
        </c:calendar-query>
        """;
        var (code, text, finalUrl, _) = await Send("REPORT", u, depth: "1", body: body, ct: ct).ConfigureAwait(false);
        if (!Ok(code)) throw DavException.Http(code);
        // Responses without calendar data are left out, so collection entries and filtered-out
        // resources do not become events.
        return MultiStatusParser.Parse(text).Where(r => r.CalendarData.Length > 0)
            .Select(r => new RemoteEvent(Resolve(r.Href, finalUrl), r.Etag, r.CalendarData)).ToList();
    }

    public async Task<string> PutEvent(string eventUrl, string ics, string? ifMatch, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(eventUrl, UriKind.Absolute, out var u)) throw new DavException(DavErrorKind.Transport, "Bad URL");
        var hdrs = new Dictionary<string, string> { ["Content-Type"] = "text/calendar; charset=utf-8" };
        // With a known ETag the write is conditional on it being unchanged. Without one,
        // If-None-Match "*" makes the PUT succeed only if nothing exists at that URL yet.
        if (!string.IsNullOrEmpty(ifMatch)) hdrs["If-Match"] = ifMatch; else hdrs["If-None-Match"] = "*";
        var (code, _, _, respHeaders) = await Send("PUT", u, body: ics, headers: hdrs, ct: ct).ConfigureAwait(false);
        if (code < 200 || code >= 300) throw DavException.Http(code);
        // Returns "" when the server sends no ETag, so callers may need to fetch it separately.
        return respHeaders.TryGetValues("ETag", out var vals) ? vals.FirstOrDefault() ?? "" : "";
    }

    public async Task DeleteEvent(string eventUrl, string ifMatch, CancellationToken ct = default)
    {
        if (!Uri.TryCreate(eventUrl, UriKind.Absolute, out var u)) throw new DavException(DavErrorKind.Transport, "Bad URL");
        var hdrs = new Dictionary<string, string>();
        // An empty ifMatch sends an unconditional delete.
        if (ifMatch.Length > 0) hdrs["If-Match"] = ifMatch;
        var (code, _, _, _) = await Send("DELETE", u, headers: hdrs, ct: ct).ConfigureAwait(false);
        // A 404 counts as success, because the event is already gone.
        if (code < 200 || (code >= 300 && code != 404)) throw DavException.Http(code);
    }

    /// <summary>
    /// Strips whitespace and a leading '#' and keeps the first six characters uppercased, so
    /// "#ff8800cc" becomes "#FF8800". Anything shorter than six gets a fixed fallback colour.
    /// </summary>
    public static string NormalizeColor(string raw)
    {
        string s = raw.Trim().TrimStart('#');
        if (s.Length < 6) return "#7A1CE0";
        return "#" + s.Substring(0, 6).ToUpperInvariant();
    }
}
