/*
 * Produces random passwords from the enabled character classes and random passphrases from
 * Wordlist.German, with every choice drawn from RandomNumberGenerator. Classes turns Options into
 * a list of character sets. Both Generate and the password EntropyBits read that list, so the
 * ambiguity filter shrinks the estimated pool as well as the output alphabet.
 */
namespace Lanbelix.Core.Store;

using System.Security.Cryptography;

/// <summary>Passwörter und Passphrasen aus kryptografischem Zufall.</summary>
public static class PasswordGenerator
{
    private const string Lower = "abcdefghijklmnopqrstuvwxyz", Upper = "ABCDEFGHIJKLMNOPQRSTUVWXYZ";
    private const string DigitChars = "0123456789", SymbolChars = "!#$%&*+-=?@^_~.:;";
    private const string Ambiguous = "0O1lI";

    public sealed class Options
    {
        public int Length { get; set; } = 20;
        public bool Lowercase { get; set; } = true;
        public bool Uppercase { get; set; } = true;
        public bool Digits { get; set; } = true;
        public bool Symbols { get; set; } = true;
        public bool AvoidAmbiguous { get; set; }
        public bool AnyClassEnabled => Lowercase || Uppercase || Digits || Symbols;
    }

    public sealed class PassphraseOptions
    {
        public int Words { get; set; } = 5;
        public bool Capitalize { get; set; }
        public bool AppendNumber { get; set; }
        public string Separator { get; set; } = "-";
    }

    /// <summary>
    /// Returns one string per enabled class, in the fixed order lower, upper, digits, symbols. With
    /// AvoidAmbiguous, each set loses the characters 0, O, 1, l and I, so lowercase keeps 25,
    /// uppercase 24 and digits 8.
    /// </summary>
    private static List<string> Classes(Options o)
    {
        var sets = new List<string>();
        if (o.Lowercase) sets.Add(Lower);
        if (o.Uppercase) sets.Add(Upper);
        if (o.Digits) sets.Add(DigitChars);
        if (o.Symbols) sets.Add(SymbolChars);
        return o.AvoidAmbiguous
            ? sets.Select(s => new string(s.Where(c => !Ambiguous.Contains(c)).ToArray())).ToList()
            : sets;
    }

    /// <summary>Jede eingeschaltete Klasse kommt mindestens einmal vor; leer, wenn keine an ist.</summary>
    public static string Generate(Options o)
    {
        var sets = Classes(o);
        if (sets.Count == 0) return "";
        string all = string.Concat(sets);
        // Reserves at least one slot per class, so Length 2 with four classes still yields 4
        // characters.
        int length = Math.Max(o.Length, sets.Count);
        var chars = new char[length];
        for (int i = 0; i < length; i++)
        {
            // The first sets.Count slots each take a character from their own class, which
            // guarantees every enabled class appears; the remaining slots draw from the union of
            // all sets.
            string from = i < sets.Count ? sets[i] : all;
            chars[i] = from[RandomNumberGenerator.GetInt32(from.Length)];
        }
        // Shuffling afterwards keeps the guaranteed characters from always sitting at the front in
        // class order.
        RandomNumberGenerator.Shuffle(chars.AsSpan());
        return new string(chars);
    }

    public static string GeneratePassphrase(PassphraseOptions o)
    {
        var words = new List<string>();
        for (int i = 0; i < o.Words; i++)
        {
            string w = Wordlist.German[RandomNumberGenerator.GetInt32(Wordlist.German.Length)];
            words.Add(o.Capitalize ? char.ToUpperInvariant(w[0]) + w[1..] : w);
        }
        // The number is a single digit from 0 to 9, appended to the last word rather than added as
        // another word.
        if (o.AppendNumber) words[^1] += RandomNumberGenerator.GetInt32(10);
        return string.Join(o.Separator, words);
    }

    public static double EntropyBits(Options o)
    {
        int pool = Classes(o).Sum(s => s.Length);
        // Example: all four classes unfiltered give a pool of 26 + 26 + 10 + 17 = 79, so Length 20
        // yields 20 × log2 79 ≈ 126 bits.
        return pool == 0 ? 0 : o.Length * Math.Log2(pool);
    }

    /// <summary>
    /// Each word adds log2 of the word list size, and the optional digit adds log2 10 ≈ 3.32 bits.
    /// </summary>
    public static double EntropyBits(PassphraseOptions o) =>
        o.Words * Math.Log2(Wordlist.German.Length) + (o.AppendNumber ? Math.Log2(10) : 0);
}
