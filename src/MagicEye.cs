using System;
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// The EM84 tuning indicator: a green glowing target with a dark shadow wedge across
/// it that narrows as signal strength rises.
/// </summary>
public sealed class MagicEye : FrameworkElement
{
    private double _level, _power;

    /// <summary>0..1, how closed the shadow is.</summary>
    public double Level { get => _level; set { _level = Math.Clamp(value, 0, 1); InvalidateVisual(); } }

    /// <summary>0..1, overall brightness of the glow.</summary>
    public double Power { get => _power; set { _power = Math.Clamp(value, 0, 1); InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        var c = new Point(w / 2, h / 2);
        double r = Math.Min(w, h) / 2 - 3;

        // Chrome bezel
        var bezel = new LinearGradientBrush(
            Color.FromRgb(0xF4, 0xF4, 0xF4), Color.FromRgb(0x50, 0x50, 0x50), 45);
        dc.DrawEllipse(bezel, new Pen(Brushes.Black, 1), c, r, r);

        double inner = r * .82;
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x05, 0x0A, 0x05)), null, c, inner, inner);

        // The glowing target area
        byte glow = (byte)(255 * _power);
        var g = new RadialGradientBrush { Center = new Point(.5, .5), RadiusX = .5, RadiusY = .5 };
        g.GradientStops.Add(new GradientStop(Color.FromArgb(glow, 0xE6, 0xFF, 0xB8), 0));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(glow, 0x58, 0xFF, 0x40), .45));
        g.GradientStops.Add(new GradientStop(Color.FromArgb(glow, 0x0A, 0x70, 0x18), 1));
        dc.DrawEllipse(g, null, c, inner, inner);

        // The shadow: a wedge from the centre, opening downwards, whose angle shrinks
        // as signal level rises. At level 1 only a thin sliver is left.
        double half = 110 * (1 - _level) + 4;   // degrees
        // With y pointing down, 90 degrees is straight down, so the wedge is centred below the
        // middle.
        double a0 = (90 - half / 2) * Math.PI / 180, a1 = (90 + half / 2) * Math.PI / 180;
        var shadow = new StreamGeometry();
        using (var gc = shadow.Open())
        {
            gc.BeginFigure(c, true, true);
            gc.LineTo(new Point(c.X + inner * Math.Cos(a0), c.Y + inner * Math.Sin(a0)), true, false);
            // The short clockwise arc from a0 to a1 passes through straight down. The opening
            // never exceeds 114 degrees, so it is never the large arc.
            gc.ArcTo(new Point(c.X + inner * Math.Cos(a1), c.Y + inner * Math.Sin(a1)),
                new Size(inner, inner), 0, false, SweepDirection.Clockwise, true, false);
        }
        // Frozen, since it is rebuilt on every render and never changed afterwards.
        shadow.Freeze();
        dc.DrawGeometry(new SolidColorBrush(Color.FromRgb(0x03, 0x0C, 0x04)), null, shadow);

        // The small central cap the shadow is cast from
        dc.DrawEllipse(new SolidColorBrush(Color.FromRgb(0x14, 0x1C, 0x14)), null, c, inner * .14, inner * .14);

        // Glass highlight
        var hl = new LinearGradientBrush(
            Color.FromArgb(120, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 80);
        dc.DrawEllipse(hl, null, new Point(c.X - inner * .2, c.Y - inner * .45), inner * .5, inner * .28);
    }
}
