using System.Globalization;
using Lanbelix.Core.Model;

namespace Lanbelix.Core;

/// <summary>Die gewählte und die aufgelöste Oberflächensprache.</summary>
public static class LocState
{
    /// <summary>Gewählte Sprache; System folgt der Sprache des Betriebssystems.</summary>
    public static AppLanguage Chosen { get; set; } = AppLanguage.System;

    /// <summary>Aufgelöste Sprache: nie System.</summary>
    public static AppLanguage Effective => Chosen != AppLanguage.System
        ? Chosen
        : CultureInfo.CurrentUICulture.TwoLetterISOLanguageName == "de" ? AppLanguage.De : AppLanguage.En;

    public static CultureInfo Culture => CultureInfo.GetCultureInfo(Effective == AppLanguage.De ? "de-DE" : "en-US");
}
