namespace Lanbelix.Core;

/// <summary>
/// Zweisprachige Texte (Deutsch/Englisch).
/// Die aufgelöste Sprache liegt als <see cref="LocState.Effective"/> vor; jede andere
/// Sprache als Deutsch liefert den englischen Text.
/// </summary>
public static class Tr
{
    /// <summary>
    /// Compares against the default enum value rather than a named German member, so whichever
    /// member is declared first gets the German text.
    /// </summary>
    public static string L(string de, string en) => LocState.Effective != default ? en : de;
}
