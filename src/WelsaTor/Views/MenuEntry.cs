namespace WelsaTor.Views;

/// <summary>A native-ish context menu entry. Title "-" renders a separator.</summary>
public sealed class MenuEntry
{
  public string Title = "";
  public string? Icon;
  public bool Destructive;
  public bool Disabled;
  public Action? Action;
  public List<MenuEntry>? Submenu;

  /// <summary>
  /// Entries titled "-" render as a separator.
  /// </summary>
  public static MenuEntry Separator() => new() { Title = "-" };
}
