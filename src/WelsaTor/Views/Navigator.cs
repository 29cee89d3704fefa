/*
 * Lists the areas the navigator offers, each with its view kind, a symbol name and its label from
 * `AppViewKindNames`.
 */
using Lanbelix.Core.Model;

namespace WelsaTor.Views;

public static class Navigator
{
    /// <summary>
    /// Builds a new array on every read. The order matters: NavigatorPanel numbers its shortcuts by
    /// index, so Notes at index 0 shows Strg+1.
    /// </summary>
    public static IReadOnlyList<NavigatorTarget> Targets => new[]
    {
        new NavigatorTarget(AppViewKind.Notes, "doc.text", AppViewKindNames.Label(AppViewKind.Notes)),
        new NavigatorTarget(AppViewKind.Tasks, "checkmark.square", AppViewKindNames.Label(AppViewKind.Tasks)),
        new NavigatorTarget(AppViewKind.Planner, "calendar.day.timeline.left", AppViewKindNames.Label(AppViewKind.Planner)),
        new NavigatorTarget(AppViewKind.Calendar, "calendar", AppViewKindNames.Label(AppViewKind.Calendar)),
        new NavigatorTarget(AppViewKind.Vault, "lock.shield", AppViewKindNames.Label(AppViewKind.Vault)),
        new NavigatorTarget(AppViewKind.Settings, "slider.horizontal.3", AppViewKindNames.Label(AppViewKind.Settings)),
    };
}
