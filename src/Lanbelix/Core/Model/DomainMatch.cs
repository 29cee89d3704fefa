using System;
using System.Collections.Generic;
using System.Linq;
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Model;

/// <summary>
/// Matching a credential entry's url against the site the browser is on.
///
/// Two ways a stored url matches a site:
/// <list type="bullet">
/// <item><b>Exact</b> — same host. http/https on the same host both match.</item>
/// <item><b>Subdomain</b> — the page is a subdomain of the stored host:
///   "shop.example.com" holds the "example.com" login.</item>
/// </list>
/// Subdomain is strictly downward: a page on "sso.example.com" may use an entry
/// at "example.com", an entry at "other.com" never. "badexample.com" is not a
/// subdomain of "example.com" — the dot is required.
///
/// A dotless host other than "localhost", or a host that is itself a listed
/// multi-label registry suffix, is never used as an entry, so "example.co.uk"
/// cannot match an entry at "co.uk". IP addresses match only exactly.
/// </summary>
public static class DomainMatch
{
    public enum Kind
    {
        Exact,
        Subdomain,
    }

    /// <param name="raw">A url or a bare host.</param>
    /// <returns>The normalised host of a url or a bare host, or null when there is none. http/https count alike; anything that is not and cannot become an address is null too, so a busted address matches nothing.</returns>
    public static string NormalizedHost(string raw)
    {
        string trimmed = raw.Trim();
        if (trimmed.Length == 0) return null;
        if (!trimmed.Contains("://", StringComparison.Ordinal)) trimmed = "https://" + trimmed;
        if (!Uri.TryCreate(trimmed, UriKind.Absolute, out Uri uri)) return null;
        string host = uri.Host;
        if (host.Length == 0) return null;
        host = host.ToLowerInvariant();
        while (host.EndsWith(".", StringComparison.Ordinal)) host = host[..^1];
        if (host.StartsWith("www.", StringComparison.Ordinal)) host = host[4..];
        // bracketed IPv6 ([::1]); strip brackets for comparison
        host = host.Trim('[', ']');
        return host.Length > 0 ? host : null;
    }

    /// <summary>
    /// An entry host is usable — an IP address, "localhost", or a dotted host
    /// that is not itself a recognised multi-label registry suffix.
    /// </summary>
    public static bool IsUsableEntryHost(string host)
    {
        if (host.Length == 0) return false;
        if (IsIpLiteral(host)) return true;
        if (host == "localhost") return true;
        // A dotless host would make every host under that label a subdomain, so it is refused
        // unless it is "localhost".
        if (!host.Contains('.')) return false;
        return !RegistrySuffixes.Contains(host);
    }

    /// <summary>
    /// An IP address literal — IPv4 dotted-quad or IPv6 (bare "::1" or bracketed
    /// "[::1]"). IPv6 is recognised by the presence of ':', matching NormalizedHost
    /// which has already stripped surrounding brackets.
    /// </summary>
    public static bool IsIpLiteral(string host)
    {
        // After brackets are stripped, only IPv6 leaves a ':' in a host, because Uri.Host holds no
        // port.
        if (host.Contains(':')) return true;
        string[] parts = host.Split('.');
        if (parts.Length != 4) return false;
        // Each part has at most three digits, which keeps int.Parse in range before the ≤ 255
        // check.
        return parts.All(p => p.Length > 0 && p.Length <= 3 && p.All(char.IsDigit) && int.Parse(p) <= 255);
    }

    /// <summary>How the entry url matches the page at <paramref name="site"/>, or null when it doesn't. https/http counted alike.</summary>
    public static Kind? KindOf(string site, string entry)
    {
        string normalized = NormalizedHost(site);
        return normalized == null ? null : KindOfNormalized(normalized, entry);
    }

    /// <summary>Like <see cref="KindOf(string,string)"/> when the page's host is already normalised.</summary>
    public static Kind? KindOfNormalized(string site, string entry)
    {
        string entryHost = NormalizedHost(entry);
        if (entryHost == null || !IsUsableEntryHost(entryHost)) return null;
        // An equal host is an exact match even for an IP literal; IP addresses never go on to the
        // subdomain test below.
        if (site == entryHost) return Kind.Exact;
        // An IP literal is its own host, never a registered name: it matches
        // its exact host only, never as a subdomain.
        if (IsIpLiteral(site) || IsIpLiteral(entryHost)) return null;
        // The leading dot is needed so "badexample.com" does not count as a subdomain of
        // "example.com".
        return site.EndsWith("." + entryHost, StringComparison.Ordinal) ? Kind.Subdomain : null;
    }

    public static Kind? KindOfEntry(string site, Credential entry)
    {
        string normalized = NormalizedHost(site);
        return normalized == null ? null : KindOfEntryNormalized(normalized, entry);
    }

    public static Kind? KindOfEntryNormalized(string site, Credential entry)
    {
        Kind? best = null;
        foreach (string raw in entry.Urls)
        {
            Kind? kind = KindOfNormalized(site, raw);
            // An exact match on any url wins at once; otherwise the first subdomain match found is
            // kept.
            if (kind is Kind exact && exact == Kind.Exact) return Kind.Exact;
            if (best == null && kind != null) best = kind;
        }
        return best;
    }

    /// <summary>A credential and how it matched the page; <see cref="Kind"/> is
    /// <see cref="Kind.Exact"/> or <see cref="Kind.Subdomain"/>.</summary>
    public readonly record struct Match(Credential Credential, Kind Kind);

    /// <summary>
    /// Every credential that matches the page, best first: exact before
    /// subdomain, favourites first within a kind, then by name and username.
    /// </summary>
    public static List<Match> Rank(IEnumerable<Credential> credentials, string siteUrl)
    {
        string siteHost = NormalizedHost(siteUrl);
        // A page whose address cannot be parsed matches nothing at all.
        if (siteHost == null) return new List<Match>();
        var result = new List<Match>();
        foreach (Credential c in credentials)
        {
            if (KindOfEntryNormalized(siteHost, c) is Kind k) result.Add(new Match(c, k));
        }
        result.Sort((a, b) =>
        {
            // Exact sorts before Subdomain whatever the enum's numbers are, because the order is
            // written out here rather than taken from the values.
            if (a.Kind != b.Kind) return a.Kind == DomainMatch.Kind.Exact ? -1 : 1;
            if (a.Credential.Favorite != b.Credential.Favorite) return a.Credential.Favorite ? -1 : 1;
            int byTitle = string.Compare(a.Credential.Title, b.Credential.Title, StringComparison.CurrentCultureIgnoreCase);
            return byTitle != 0 ? byTitle : string.Compare(a.Credential.Username, b.Credential.Username, StringComparison.CurrentCultureIgnoreCase);
        });
        return result;
    }

    /// <summary>
    /// Multi-label public suffixes: a TLD plus one label that together form the
    /// registry boundary — "example.co.uk" is a different site than
    /// "other.co.uk". A working subset of the Public Suffix List for common
    /// suffixes.
    /// </summary>
    public static readonly HashSet<string> RegistrySuffixes = new HashSet<string>(StringComparer.Ordinal)
    {
        "co.uk", "org.uk", "ac.uk", "gov.uk", "me.uk", "net.uk", "sch.uk", "ltd.uk", "plc.uk",
        "com.au", "net.au", "org.au", "edu.au", "gov.au", "id.au",
        "co.jp", "or.jp", "ne.jp", "ac.jp", "go.jp",
        "co.nz", "net.nz", "org.nz", "govt.nz",
        "co.za", "org.za",
        "co.in", "net.in", "org.in",
        "co.kr", "co.il", "co.th", "co.id",
        "com.br", "com.mx", "com.ar", "com.co", "com.pe", "com.ve", "com.tr",
        "com.cn", "com.tw", "com.hk", "com.sg", "com.my", "com.ph", "com.vn",
        "com.pl", "com.ua", "com.ru", "com.es", "com.pt", "com.gr", "com.cy",
    };
}
