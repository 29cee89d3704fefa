using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lanbelix.Core.Store;

namespace Lanbelix.Core.Model;

/// <summary>
/// One entry in the local credential vault.
/// </summary>
public sealed class Credential
{
    public string Id { get; set; } = Guid.NewGuid().ToString();
    public string Title { get; set; } = "";

    /// <summary>
    /// All the sites this login is for.
    /// </summary>
    public List<string> Urls { get; set; } = new List<string>();
    public bool Favorite { get; set; } = false;
    public string Username { get; set; } = "";
    public string Password { get; set; } = "";
    public string Notes { get; set; } = "";
    public string Folder { get; set; } = "";

    /// <summary>
    /// Days until the login should be changed; 0 means it never expires.
    /// </summary>
    public int ExpiryDays { get; set; } = 0;

    /// <summary>The single primary url, so code that predates a login carrying several still reads one.</summary>
    public string Url => Urls.Count > 0 ? Urls[0] : "";

    /// <param name="raw">A url or a bare host.</param>
    /// <returns>The host of a url or a bare host, without "www." — the column's sort key.</returns>
    public static string HostOf(string raw)
    {
        string s = raw.Trim();
        if (s.Length == 0) return "";
        string candidate = s.Contains("://", StringComparison.Ordinal) ? s : "https://" + s;
        // Text that does not parse as a url is returned trimmed as it is, not as empty, so the
        // entry still has a display and sort key.
        if (!Uri.TryCreate(candidate, UriKind.Absolute, out Uri uri) || uri.Host.Length == 0) return s;
        string host = uri.Host;
        return host.StartsWith("www.", StringComparison.OrdinalIgnoreCase) ? host[4..] : host;
    }

    /// <summary>The host of the url, for display and for sorting.</summary>
    public string Host => HostOf(Url);

    /// <summary>Every site's host, in saved order.</summary>
    public List<string> Hosts => Urls.Select(HostOf).Where(h => h.Length > 0).ToList();

    /// <summary>The primary url ready to open, or null when there is nothing to open.</summary>
    public string OpenableUrl => Openable(Url);

    /// <param name="raw">The url to normalise.</param>
    /// <returns>the url normalised for opening — a bare host gets "https://", a scheme is kept, null when there is nothing to open</returns>
    public static string Openable(string raw)
    {
        string url = raw.Trim();
        if (url.Length == 0) return null;
        string candidate = url.Contains("://", StringComparison.Ordinal) ? url : "https://" + url;
        return Uri.TryCreate(candidate, UriKind.Absolute, out _) ? candidate : null;
    }

    /// <summary>the instant the login must be changed, null when it never expires</summary>
    public double? ExpiryDate => ExpiryDays > 0 ? PasswordChanged + ExpiryDays * 86400.0 : null;

    /// <param name="needle">The text to look for, case-insensitively; blank matches everything.</param>
    /// <returns>whether the login shows for this search — across all its fields, not just the title</returns>
    public bool Matches(string needle)
    {
        string q = needle.Trim();
        if (q.Length == 0) return true;
        bool Has(string s) => s.Contains(q, StringComparison.CurrentCultureIgnoreCase);
        return Has(Title) || Has(Username) || Urls.Any(Has) || Has(Notes) || Has(Folder);
    }

    public double Created { get; set; } = Database.Now;
    public double Updated { get; set; } = Database.Now;
    // when the password last changed; the expiry date counts from it
    public double PasswordChanged { get; set; } = Database.Now;

    /// <summary>
    /// Urls gets a fresh list, so editing the copy's sites leaves the original unchanged.
    /// </summary>
    public Credential Copy() => new Credential
    {
        Id = Id, Title = Title, Urls = new List<string>(Urls), Username = Username,
        Password = Password, Notes = Notes, Folder = Folder, Favorite = Favorite,
        Created = Created, Updated = Updated, PasswordChanged = PasswordChanged,
        ExpiryDays = ExpiryDays,
    };

    public Dictionary<string, object> ToDict()
    {
        return new Dictionary<string, object>
        {
            // "url" is the primary site, for a reader that knows only one; "urls" is every site
            ["title"] = Title, ["url"] = Url, ["urls"] = new List<string>(Urls), ["username"] = Username,
            ["password"] = Password, ["notes"] = Notes, ["folder"] = Folder,
            ["favorite"] = Favorite ? 1 : 0,
            ["created"] = Created, ["password_changed"] = PasswordChanged,
            ["expiry_days"] = ExpiryDays,
        };
    }

    /// <param name="d">The decrypted entry.</param>
    /// <param name="id">The id stored outside the ciphertext.</param>
    /// <param name="updated">The row's updated time.</param>
    /// <returns>The credential the entry describes.</returns>
    public static Credential FromDict(Dictionary<string, object> d, string id, double updated)
    {
        string S(string k) => d.TryGetValue(k, out object v) ? CloudRecord.AsString(v) : "";
        double F(string k) => d.TryGetValue(k, out object v) ? CloudRecord.AsDouble(v) : 0;
        double created = F("created");
        // Older entries without "password_changed" fall back to the created time, so their expiry
        // still has a start point.
        double switchTime = F("password_changed") > 0 ? F("password_changed") : created;
        var urls = new List<string>();
        if (d.TryGetValue("urls", out object us) && us != null)
            foreach (string u in CloudRecord.AsStringList(us)) { if (u.Trim().Length > 0) urls.Add(u); }
        // The single "url" key is read only when "urls" has nothing usable, so entries with one
        // url still load.
        if (urls.Count == 0 && S("url").Trim().Length > 0) urls.Add(S("url"));
        return new Credential
        {
            Id = id, Title = S("title"), Urls = urls, Username = S("username"),
            Password = S("password"), Notes = S("notes"), Folder = S("folder"),
            Favorite = d.TryGetValue("favorite", out object fav) && CloudRecord.AsInt(fav) != 0,
            Created = created, Updated = updated,
            PasswordChanged = switchTime,
            ExpiryDays = d.TryGetValue("expiry_days", out object ex) ? CloudRecord.AsInt(ex) : 0,
        };
    }
}

public static class CredentialSortEx
{
    public static string Label(this CredentialSort s)
    {
        switch (s)
        {
            case CredentialSort.Title: return Tr.L("Name", "Name");
            case CredentialSort.Updated: return Tr.L("Änderungsdatum", "Date modified");
            case CredentialSort.Username: return Tr.L("Benutzername", "Username");
            // Any sort value not named above is shown as the security sort.
            default: return Tr.L("Sicherheit", "Security");
        }
    }
}
