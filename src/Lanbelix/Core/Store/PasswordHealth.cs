namespace Lanbelix.Core.Store;

/// <summary>Einschätzung eines Passworts aus seiner geschätzten Entropie.</summary>
public static class PasswordHealth
{
    public enum Strength { Weak, Fair, Good, Strong }

    public enum Tone { Danger, Caution, Info, Success }

    /// <summary>
    /// Pool of the character classes used, times the length; each character that repeats its
    /// predecessor adds nothing.
    /// </summary>
    public static double EntropyBits(string password)
    {
        if (password.Length == 0) return 0;
        int pool = 0;
        if (password.Any(char.IsLower)) pool += 26;
        if (password.Any(char.IsUpper)) pool += 26;
        if (password.Any(char.IsDigit)) pool += 10;
        if (password.Any(c => !char.IsLetterOrDigit(c))) pool += 33;
        int effective = 1;
        for (int i = 1; i < password.Length; i++)
            if (password[i] != password[i - 1]) effective++;
        return effective * Math.Log2(pool);
    }

    public static Strength StrengthOf(string password) => EntropyBits(password) switch
    {
        < 40 => Strength.Weak,
        < 60 => Strength.Fair,
        < 80 => Strength.Good,
        _ => Strength.Strong,
    };

    public static Tone ToneOf(Strength s) => s switch
    {
        Strength.Weak => Tone.Danger,
        Strength.Fair => Tone.Caution,
        Strength.Good => Tone.Info,
        _ => Tone.Success,
    };

    public static string Label(Strength s) => s switch
    {
        Strength.Weak => Tr.L("schwach", "weak"),
        Strength.Fair => Tr.L("mäßig", "fair"),
        Strength.Good => Tr.L("gut", "good"),
        _ => Tr.L("stark", "strong"),
    };

    /// <summary>Füllstand des Balkens, ein Viertel je Stufe.</summary>
    public static double Fraction(Strength s) => ((int)s + 1) / 4.0;
}
