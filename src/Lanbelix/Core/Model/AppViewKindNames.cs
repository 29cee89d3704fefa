/*
 * Gives each AppViewKind value a display label by passing a German and an English text to Tr.L,
 * through a Label extension method.
 */
using Lanbelix.Core.Model;

namespace Lanbelix.Core.Model;

public static class AppViewKindNames
{
    public static string Label(this AppViewKind view)
    {
        switch (view)
        {
            case AppViewKind.Notes: return Tr.L("Notizen", "Notes");
            case AppViewKind.Tasks: return Tr.L("Aufgaben", "Tasks");
            case AppViewKind.Planner: return Tr.L("Planer", "Planner");
            case AppViewKind.Calendar: return Tr.L("Kalender", "Calendar");
            case AppViewKind.Browser: return Tr.L("Browser", "Browser");
            case AppViewKind.Vault: return Tr.L("Tresor", "Vault");
            case AppViewKind.Settings: return Tr.L("Einstellungen", "Settings");
            // Any view kind not listed above gets an empty label instead of an exception.
            default: return "";
        }
    }
}
