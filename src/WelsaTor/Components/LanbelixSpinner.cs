/*
 * Draws a rotating 270-degree arc. A DispatcherTimer advances the angle and invalidates the
 * control only while it is in the visual tree. Render draws the arc at the current angle in the
 * theme's B.Primary brush, or in gray if that resource is missing.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;

namespace WelsaTor.Components;

/// Ein kreisender Bogen in der Akzentfarbe, solange etwas läuft.
public sealed class LanbelixSpinner : Control
{
    private readonly DispatcherTimer _timer;
    private double _angle;

    public LanbelixSpinner(double diameter = 20)
    {
        Width = Height = diameter;
        // Each tick of about 16 ms adds 6 degrees, so 60 ticks make one full turn, roughly one
        // second.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(16), DispatcherPriority.Render, (_, _) => { _angle = (_angle + 6) % 360; InvalidateVisual(); });
        AttachedToVisualTree += (_, _) => _timer.Start();
        DetachedFromVisualTree += (_, _) => _timer.Stop();
    }

    public override void Render(DrawingContext context)
    {
        var brush = this.TryFindResource("B.Primary", ActualThemeVariant, out var b) && b is IBrush ib ? ib : Brushes.Gray;
        // The radius is inset by half the 3-px pen width so the stroke stays inside the control's
        // bounds.
        double r = Width / 2 - 1.5;
        var center = new Point(Width / 2, Height / 2);
        Point At(double deg) => new(center.X + r * Math.Cos(deg * Math.PI / 180), center.Y + r * Math.Sin(deg * Math.PI / 180));
        var arc = new StreamGeometry();
        using (var g = arc.Open())
        {
            g.BeginFigure(At(_angle), false);
            // The large-arc flag is set because the sweep of 270 degrees exceeds 180.
            g.ArcTo(At(_angle + 270), new Size(r, r), 0, true, SweepDirection.Clockwise);
        }
        context.DrawGeometry(null, new Pen(brush, 3, lineCap: PenLineCap.Round), arc);
    }
}
