using Avalonia.Controls;

namespace WelsaTor.Views;

public static class ResourceLookup
{
    /// <summary>Die Ressource unter <paramref name="key"/> im aktuellen Theme, sonst default.</summary>
    public static T? Res<T>(this Control control, string key) =>
        control.TryFindResource(key, control.ActualThemeVariant, out var value) && value is T t ? t : default;
}
