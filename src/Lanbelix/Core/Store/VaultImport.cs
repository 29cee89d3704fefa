using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Store;

/// <summary>
/// Parses the CSV file a desktop password manager exports and turns it into
/// the app's own credentials: the column mapping and the unusable-rows filter.
/// </summary>
public static class VaultImport
{
    /// <summary>RFC 4180 quoting; a leading BOM is dropped and blank lines are skipped.</summary>
    public static List<List<string>> ParseCsv(string raw)
    {
        // The BOM is stripped before anything else so the first header name compares equal to its
        // alias.
        string text = raw.StartsWith('\uFEFF') ? raw[1..] : raw;
        // Line endings are folded to '\n' first so that CRLF splits rows only once; inside quotes
        // this also turns CRLF into a plain '\n'.
        text = text.Replace("\r\n", "\n").Replace('\r', '\n');
        var rows = new List<List<string>>();
        var row = new List<string>();
        var field = new System.Text.StringBuilder();
        bool quoted = false;
        for (int i = 0; i < text.Length; i++)
        {
            char ch = text[i];
            if (quoted)
            {
                if (ch == '"')
                {
                    // A doubled quote inside a quoted field is a literal quote, so the loop skips
                    // the second one.
                    if (i + 1 < text.Length && text[i + 1] == '"') { field.Append('"'); i++; }
                    else quoted = false;
                }
                else field.Append(ch);
                continue;
            }
            switch (ch)
            {
                // A quote opens a quoted section even in the middle of a field; the text on either
                // side of it joins the same field.
                case '"': quoted = true; break;
                case ',': row.Add(field.ToString()); field.Clear(); break;
                case '\n': row.Add(field.ToString()); field.Clear(); rows.Add(row); row = new List<string>(); break;
                default: field.Append(ch); break;
            }
        }
        // The final row has no newline after it, so it is flushed here; a trailing newline leaves
        // both the field and the row empty, and nothing is added.
        if (field.Length > 0 || row.Count > 0) { row.Add(field.ToString()); rows.Add(row); }
        // A blank line parses as a single empty or whitespace cell and is dropped, while a row of
        // empty cells such as ",," stays.
        return rows.Where(r => r.Count != 1 || r[0].Trim().Length != 0).ToList();
    }

    /// <summary>
    /// A CSV's url cell may hold several urls, one per line; each is trimmed
    /// and blank ones are dropped.
    /// </summary>
    public static List<string> SplitUrls(string raw)
    {
        // Both separators are split on, so "a\r\nb" yields "a", "", "b" and the empty middle piece
        // is removed by the length filter.
        return raw.Split('\n', '\r').Select(s => s.Trim()).Where(s => s.Length > 0).ToList();
    }

    /// <summary>
    /// A password list's column names vary between managers and languages, so
    /// the CSV's own names are mapped to our fields by these known names.
    /// </summary>
    private static readonly Dictionary<string, string[]> Aliases = new()
    {
        ["title"]    = new[] { "title", "name", "account", "item name", "entry", "titel", "konto", "bezeichnung" },
        ["username"] = new[] { "username", "user name", "login_username", "login name", "login", "user", "email", "e-mail", "benutzername", "benutzer", "anmeldename" },
        ["password"] = new[] { "password", "login_password", "pass", "passwort", "kennwort" },
        ["url"]      = new[] { "url", "urls", "website", "web site", "login_uri", "uri", "link", "webseite", "adresse" },
        ["notes"]    = new[] { "notes", "note", "comment", "comments", "notiz", "notizen", "kommentar", "bemerkung" },
        ["folder"]   = new[] { "folder", "group", "grouping", "collection", "vault", "safe", "ordner", "gruppe", "sammlung" },
    };

    /// <summary>
    /// The desktop managers' CSV column names mapped onto the app's fields: a
    /// header that equals a known name first, then, for the fields still
    /// unmapped, the first header that contains one of the known names.
    /// </summary>
    public static Dictionary<string, int> MapColumns(IReadOnlyList<string> header)
    {
        var cols = new Dictionary<string, int>(StringComparer.Ordinal);
        // Headers are compared trimmed and lower-cased, and the alias lists are lower-case to
        // match them.
        var names = header.Select(h => h.Trim().ToLowerInvariant()).ToList();
        foreach (var (field, aliases) in Aliases)
        {
            // Exact matches for every field are made before any substring match, so a column such
            // as "username" cannot be taken by a looser "name" rule first.
            int i = names.FindIndex(h => aliases.Contains(h));
            if (i >= 0) cols[field] = i;
        }
        foreach (var (field, aliases) in Aliases)
        {
            if (cols.ContainsKey(field)) continue;
            // The substring pass can give two fields the same column. For example "login_uri"
            // contains "login", so it is mapped to username when no exact username header exists.
            int i = names.FindIndex(h => aliases.Any(a => h.Contains(a, StringComparison.Ordinal)));
            if (i >= 0) cols[field] = i;
        }
        return cols;
    }

    /// <summary>null when the CSV is unusable: no data rows, no password column, or neither a title nor a url column.</summary>
    public static List<Credential> CredentialsFromCsv(string raw)
    {
        var rows = ParseCsv(raw);
        // A header row alone gives no data, so anything under two rows is rejected.
        if (rows.Count < 2) return null;
        var cols = MapColumns(rows[0]);
        if (!cols.ContainsKey("password") || (!cols.ContainsKey("title") && !cols.ContainsKey("url"))) return null;
        var result = new List<Credential>();
        foreach (var row in rows.Skip(1))
        {
            // Short rows yield "" for any missing cells instead of throwing an index error.
            string Value(string field) => cols.TryGetValue(field, out int i) && i < row.Count ? row[i].Trim() : "";
            string title = Value("title"), password = Value("password"), username = Value("username");
            var urls = SplitUrls(Value("url"));
            // When there is no title, the host of the first url stands in for it.
            if (title.Length == 0) title = urls.Count > 0 ? Credential.HostOf(urls[0]) : "";
            // A row is dropped only when it has no title, password or username; urls and notes
            // alone do not keep it.
            if (title.Length == 0 && password.Length == 0 && username.Length == 0) continue;
            if (title.Length == 0) title = Tr.L("Ohne Titel", "Untitled");
            string folder = Value("folder");
            result.Add(new Credential
            {
                Title = title, Urls = urls, Username = username, Password = password,
                Notes = Value("notes"),
                Folder = folder.Length == 0 ? "" : folder.Split('/').Last().Trim(),
            });
        }
        return result;
    }
}
