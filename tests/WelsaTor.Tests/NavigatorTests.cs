using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using Lanbelix.Core.Model;
using Xunit;

namespace WelsaTor.Tests;

public class NavigatorTests
{
    [AvaloniaFact]
    public void NavigatorSwitchesAreasAndKeepsItsPlace()
    {
        var h = new Harness();
        h.Press(h.Find<Border>("NavigatorButton"));
        var panel = h.Window.Navigator!;
        Assert.True(panel.IsVisible);
        var rows = panel.GetVisualDescendants().OfType<TextBlock>().Select(t => t.Text).ToList();
        Assert.Contains("Strg+1", rows);

        // Dragging the head moves the card; the place is stored on release.
        var head = panel.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "AREAS");
        var from = head.TranslatePoint(new Point(2, 2), h.Window)!.Value;
        h.Window.MouseDown(from, MouseButton.Left);
        // The move carries the left-button modifier, so it is seen as a drag and not a hover.
        h.Window.MouseMove(from + new Vector(-120, 40), RawInputModifiers.LeftMouseButton);
        h.Window.MouseUp(from + new Vector(-120, 40), MouseButton.Left);
        Harness.Settle();
        // The stored offset equals the drag vector, (-120, 40).
        Assert.Equal((-120, 40), (h.State.Prefs.NavigatorOffsetX, h.State.Prefs.NavigatorOffsetY));
        // This place is compared against the panel that is opened next.
        var placed = head.TranslatePoint(new Point(2, 2), h.Window);

        h.Press(panel.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "Tasks"));
        Assert.Equal(AppViewKind.Tasks, h.State.View);
        // Choosing an area also closes the panel.
        Assert.False(panel.IsVisible);
        // A new panel opens where the card was left.
        h.Press(h.Find<Border>("NavigatorButton"));
        var reopened = h.Window.Navigator!.GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == "AREAS");
        Assert.Equal(placed, reopened.TranslatePoint(new Point(2, 2), h.Window));
        // This press closes the panel again before the shortcuts are tried.
        h.Press(h.Find<Border>("NavigatorButton"));

        h.Key(Key.D1, RawInputModifiers.Control);
        Assert.Equal(AppViewKind.Notes, h.State.View);
        // Switching back shows the same NotesView instance, not a new one.
        Assert.Same(h.Notes, h.Find<ContentControl>("AreaHost").Content);
        h.Key(Key.OemComma, RawInputModifiers.Control);
        Assert.Equal(AppViewKind.Settings, h.State.View);
        h.Key(Key.D4, RawInputModifiers.Control);
        Assert.Equal(AppViewKind.Calendar, h.State.View);
    }
}
