using System;
using System.Collections.Generic;
using System.Text;
using System.Text.Encodings.Web;
using System.Text.Json;
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Store;

/// <summary>
/// The JSON account list produced by the vault export — the converse of
/// VaultImport. The plan and the serialiser are pure, hence here.
/// </summary>
public static class VaultExport
{
    /// <summary>
    /// Importer-ready account pairs for <paramref name="entries"/>.
    ///
    /// A credential is included only if its login is not blank and it has a
    /// password; the rest are counted on the plan, never written.
    /// </summary>
    public static ExportPlan Plan(IReadOnlyList<Credential> entries)
    {
        var plan = new ExportPlan();
        foreach (Credential c in entries)
        {
            // Only the login is trimmed for the blank check; a whitespace-only login counts as
            // missing and the trimmed value is what gets exported.
            string email = c.Username.Trim();
            if (email.Length == 0) { plan.SkippedNoEmail++; continue; }

            // The password is tested and written untrimmed, so a password of spaces is exported as
            // it stands, not skipped.
            if (c.Password.Length == 0) { plan.SkippedNoPassword++; continue; }

            // A blank or whitespace-only title becomes a null label, and Json then leaves the
            // "label" key out entirely.
            string title = c.Title.Trim();
            plan.Accounts.Add(new Account(
                email,
                c.Password,
                title.Length == 0 ? null : title));
        }
        return plan;
    }

    /// <summary>
    /// The Account JSON format: a bare array of objects with exactly the keys
    /// the importer looks for — "email" and "password", and the human "label" only
    /// when there is one. Every string is JSON-escaped, and "/" is not escaped.
    /// </summary>
    public static byte[] Json(IReadOnlyList<Account> accounts)
    {
        // UnsafeRelaxedJsonEscaping: don't escape '/', '<', '>', '&' or '+'.
        var opts = new JsonSerializerOptions
        {
            Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping
        };
        // Serialising a lone string yields the quoted, escaped JSON literal, so each value is
        // built by hand around these pieces and keeps the key order email, password, label.
        string Quoted(string value) => JsonSerializer.Serialize(value, opts);

        var objects = new List<string>();
        foreach (Account a in accounts)
        {
            var fields = new List<string> { "\"email\": " + Quoted(a.Email), "\"password\": " + Quoted(a.Password) };
            if (a.Label is string l) fields.Add("\"label\": " + Quoted(l));
            objects.Add("  { " + string.Join(", ", fields) + " }");
        }
        // An empty list is written as "[]" rather than an open bracket followed by a bare newline;
        // either way the output ends in a newline.
        string text = objects.Count == 0 ? "[]\n" : "[\n" + string.Join(",\n", objects) + "\n]\n";
        return Encoding.UTF8.GetBytes(text);
    }

    /// <summary>One importable account pair; <paramref name="Label"/> is the human name, null when there is none.</summary>
    public readonly record struct Account(string Email, string Password, string? Label);

    /// <summary>What <see cref="Plan"/> made of a vault, with the skipped entries counted.</summary>
    public sealed class ExportPlan
    {
        public List<Account> Accounts { get; } = new List<Account>();
        public int SkippedNoEmail { get; set; }
        public int SkippedNoPassword { get; set; }
        /// <summary>
        /// Skipped is the sum of the two counters, since each entry is counted under only its first
        /// failing reason.
        /// </summary>
        public int Skipped => SkippedNoEmail + SkippedNoPassword;
    }
}
