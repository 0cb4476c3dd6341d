using System;
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// The glass over the dial: lamp glow from behind at each end, a darkening when the
/// lamps flicker, a vignette round the edges and a reflection across the top-left corner.
/// </summary>
public sealed class DialOverlay : FrameworkElement
{
    private double _lit;
    public Color Lamp { get; set; } = Color.FromRgb(0xFF, 0xBE, 0x64);
    private double _flicker = 1;

    /// <summary>1 is steady; below 1 the lamps dim and the face darkens.</summary>
    public double Flicker { get => _flicker; set { _flicker = value; InvalidateVisual(); } }

    /// <summary>Fades the lamps with the dial's own lighting.</summary>
    public double Lit { get => _lit; set { _lit = value; InvalidateVisual(); } }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        if (w < 20) return;

        // Flicker itself isn't clamped; the product is clamped so the alpha bytes stay in range.
        double lit = Math.Clamp(_lit * _flicker, 0, 1);

        // Two lamps behind the glass, one near each end.
        foreach (double fx in new double[] { 0.1, 0.9 })
        {
            var lamp = new RadialGradientBrush { Center = new Point(.5, .5), RadiusX = .5, RadiusY = .5 };
            lamp.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(150 * lit), Lamp.R, Lamp.G, Lamp.B), 0));
            lamp.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(55 * lit), Lamp.R, Lamp.G, Lamp.B), .5));
            lamp.GradientStops.Add(new GradientStop(Color.FromArgb(0, Lamp.R, Lamp.G, Lamp.B), 1));
            double rx = w * 0.62;
            // Each glow's radius is 62% of the width, so the two lamps overlap across the middle.
            dc.DrawEllipse(lamp, null, new Point(w * fx, h * 0.5), rx, h * 0.75);
        }

        // Flicker darkens the whole face a little.
        double dim = (1 - _flicker) * _lit * 0.8;
        // Zero when flicker is steady. Flicker 0.9 when fully lit gives 0.08, which is alpha 20.
        // Tiny values are skipped, and so is flicker above 1, which makes dim negative.
        if (dim > 0.002)
            dc.DrawRectangle(new SolidColorBrush(Color.FromArgb((byte)(255 * dim), 20, 8, 0)), null, new Rect(0, 0, w, h));

        // Darker towards the edges.
        var vignette = new RadialGradientBrush { Center = new Point(.5, .5), RadiusX = .75, RadiusY = .75 };
        // Clear out to 60% of the radius, then darkening to alpha 95 at the edge.
        vignette.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), .6));
        vignette.GradientStops.Add(new GradientStop(Color.FromArgb(95, 0, 0, 0), 1));
        dc.DrawRectangle(vignette, null, new Rect(0, 0, w, h));

        // A reflection on the glass across the top-left corner.
        var glare = new StreamGeometry();
        using (var gc = glare.Open())
        {
            gc.BeginFigure(new Point(0, 0), true, true);
            gc.LineTo(new Point(w * 0.7, 0), true, false);
            gc.LineTo(new Point(0, h * 0.42), true, false);
        }
        // Frozen, since it is rebuilt on every render and never changed afterwards.
        glare.Freeze();
        var sheen = new LinearGradientBrush(
            Color.FromArgb(60, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 35);
        dc.DrawGeometry(sheen, null, glare);
    }
}
