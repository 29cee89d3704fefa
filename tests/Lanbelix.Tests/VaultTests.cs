/*
 * Covers the password vault helpers: CSV import from another password manager, the export plan and
 * its JSON, domain ranking for a page URL, per-entry sealing, and password generation with a
 * strength rating. Input that cannot be used yields null or an empty result instead of an
 * exception.
 */
using Lanbelix.Core.Model;
using Lanbelix.Core.Store;
using Lanbelix.Core.Sync;
using Xunit;

namespace Lanbelix.Tests;

public class VaultTests
{
    [Fact]
    public void CsvOfAPasswordManagerBecomesCredentials()
    {
        // The CSV starts with a byte-order mark and has quoted fields that hold a comma, a line
        // break and doubled quotes.
        const string csv = "\uFEFFname,url,username,password,note\r\n" +
                           "\"Bank, privat\",https://bank.example,anna,geheim,\r\n" +
                           "Mail,\"https://mail.example\nhttps://www.webmail.example\",anna@mail.example,pw2,\"mit \"\"Zitat\"\"\"\r\n" +
                           ",https://www.shop.example/login,kunde,pw3,\r\n";
        var list = VaultImport.CredentialsFromCsv(csv)!;
        Assert.Equal(3, list.Count);
        Assert.Equal("Bank, privat", list[0].Title);
        // A line break inside the url field splits it into two URLs, and doubled quotes collapse
        // to one.
        Assert.Equal(new[] { "https://mail.example", "https://www.webmail.example" }, list[1].Urls);
        Assert.Equal("mit \"Zitat\"", list[1].Notes);
        Assert.Equal("shop.example", list[2].Title);
        Assert.Equal("kunde", list[2].Username);
    }

    [Fact]
    public void UnusableCsvGivesNull()
    {
        // A header with no data rows, or a file with no password column, gives null.
        Assert.Null(VaultImport.CredentialsFromCsv("title,password\n"));
        Assert.Null(VaultImport.CredentialsFromCsv("title,username\nA,b\n"));
    }

    [Fact]
    public void ExportSkipsEntriesWithoutLoginOrPassword()
    {
        var plan = VaultExport.Plan(new[]
        {
            new Credential { Title = " Bank ", Username = " anna ", Password = "pw" },
            new Credential { Title = "", Username = "bob", Password = "x/y" },
            new Credential { Title = "Leer", Username = "  ", Password = "pw" },
            new Credential { Title = "Ohne", Username = "c", Password = "" },
        });
        // Title and username are trimmed. A blank username counts as a missing email, and an empty
        // password as a missing password.
        Assert.Equal(1, plan.SkippedNoEmail);
        Assert.Equal(1, plan.SkippedNoPassword);
        string json = System.Text.Encoding.UTF8.GetString(VaultExport.Json(plan.Accounts));
        // The JSON leaves out label when the title is empty and does not escape the slash in x/y.
        Assert.Equal("[\n  { \"email\": \"anna\", \"password\": \"pw\", \"label\": \"Bank\" },\n  { \"email\": \"bob\", \"password\": \"x/y\" }\n]\n", json);
        Assert.Equal("[]\n", System.Text.Encoding.UTF8.GetString(VaultExport.Json([])));
    }

    [Fact]
    public void DomainRankPutsExactBeforeSubdomainAndFavouritesFirst()
    {
        var sub = new Credential { Title = "A", Urls = ["example.com"] };
        var exact = new Credential { Title = "B", Urls = ["https://login.example.com"] };
        var fav = new Credential { Title = "C", Urls = ["login.example.com"], Favorite = true };
        var other = new Credential { Title = "D", Urls = ["example.org"] };
        var ranked = DomainMatch.Rank(new[] { sub, exact, other, fav }, "https://www.login.example.com/path");
        Assert.Equal(new[] { fav, exact, sub }, ranked.Select(m => m.Credential));
        Assert.Equal(DomainMatch.Kind.Subdomain, ranked[2].Kind);
        // A URL that does not parse gives no matches, and so does a credential that names only
        // co.uk.
        Assert.Empty(DomainMatch.Rank(new[] { sub }, "::kaputt::"));
        Assert.Empty(DomainMatch.Rank(new[] { new Credential { Urls = ["co.uk"] } }, "https://example.co.uk"));
    }

    [Fact]
    public void VaultSealOpensOnlyWithItsIdAndKey()
    {
        var key = CloudCrypto.RandomBytes(32);
        var entry = new Credential { Title = "Bank", Urls = ["bank.example"], Password = "pw" };
        // The entry id is bound into the blob: opening it under another id, with another key, or
        // from non-Base64 text gives null.
        string blob = VaultCrypto.Seal(entry.ToDict()!, key, entry.Id);
        var back = Credential.FromDict(VaultCrypto.Open(blob, key, entry.Id)!, entry.Id, 1);
        Assert.Equal("pw", back.Password);
        Assert.Equal("bank.example", back.Url);
        Assert.Null(VaultCrypto.Open(blob, key, "other-id"));
        Assert.Null(VaultCrypto.Open(blob, CloudCrypto.RandomBytes(32), entry.Id));
        Assert.Null(VaultCrypto.Open("not base64!", key, entry.Id));
    }

    [Fact]
    public void GeneratorHonoursClassesAndHealthRatesIt()
    {
        var o = new PasswordGenerator.Options { Length = 12, Symbols = false, Uppercase = false, AvoidAmbiguous = true };
        // Twenty runs check that each password has the set length, at least one character of every
        // enabled class, and no excluded or ambiguous character.
        for (int i = 0; i < 20; i++)
        {
            string pw = PasswordGenerator.Generate(o);
            Assert.Equal(12, pw.Length);
            Assert.Contains(pw, char.IsDigit);
            Assert.Contains(pw, char.IsLower);
            Assert.DoesNotContain(pw, c => char.IsUpper(c) || "0O1lI".Contains(c) || !char.IsLetterOrDigit(c));
        }
        // With every class turned off the result is empty.
        Assert.Equal("", PasswordGenerator.Generate(new PasswordGenerator.Options { Lowercase = false, Uppercase = false, Digits = false, Symbols = false }));
        var phrase = PasswordGenerator.GeneratePassphrase(new PasswordGenerator.PassphraseOptions { Words = 4, Separator = ".", AppendNumber = true, Capitalize = true });
        var words = phrase.Split('.');
        Assert.Equal(4, words.Length);
        Assert.All(words, w => Assert.True(char.IsUpper(w[0])));
        Assert.True(char.IsDigit(phrase[^1]));
        // Four words with default options rate 32 bits, checked to three decimals.
        Assert.Equal(32, PasswordGenerator.EntropyBits(new PasswordGenerator.PassphraseOptions { Words = 4 }), 3);

        // Twelve repeats of one letter rate Weak despite their length.
        Assert.Equal(PasswordHealth.Strength.Weak, PasswordHealth.StrengthOf("aaaaaaaaaaaa"));
        Assert.Equal(PasswordHealth.Tone.Danger, PasswordHealth.ToneOf(PasswordHealth.StrengthOf("abc")));
        Assert.Equal(PasswordHealth.Strength.Strong, PasswordHealth.StrengthOf("x7#Lq9!vR2@mZ4$w"));
        Assert.Equal(1.0, PasswordHealth.Fraction(PasswordHealth.Strength.Strong));
    }
}
