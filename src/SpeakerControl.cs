/*
 * Renders a speaker grille entirely in OnRender: a beveled frame tinted from two colors, one of
 * three grille patterns clipped inside it, and a gloss stroke on top. Apply stores the style and
 * colors and invalidates the visual, so each change redraws everything from those three fields.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>Retro speaker look for any panel color:
/// Slots draws horizontal woven strips, Cloth a striped fabric with metal bars,
/// Round a grille of holes in rings.</summary>
public sealed class SpeakerControl : FrameworkElement
{
    private SpeakerStyle _style = SpeakerStyle.Slots;
    private Color _light = Colors.Peru, _dark = Colors.SaddleBrown;

    public void Apply(SpeakerStyle s, Color light, Color dark)
    { _style = s; _light = light; _dark = dark; InvalidateVisual(); }

    /// <summary>
    /// A replaces only alpha, clamped to 0..255 first; Mix interpolates each channel linearly and
    /// returns an opaque color, so Mix(c, Black, 0.5) halves every channel.
    /// </summary>
    private static Color A(Color c, double a) => Color.FromArgb((byte)Math.Clamp(a, 0, 255), c.R, c.G, c.B);
    private static Color Mix(Color a, Color b, double t) =>
        Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Below 40 px the insets of 8 and 9 px and corner radii of 22 to 26 px would leave no
        // usable area.
        if (w < 40 || h < 40) return;

        // metal frame (color-tinted) with a bevel
        var frameBg = new LinearGradientBrush(_light, _dark, 45);
        Color frameEdge = Mix(_dark, Colors.Black, 0.5);
        // The 5 px pen is centered on a rectangle inset 2.5 px, so the stroke ends exactly at the
        // element's edge.
        dc.DrawRoundedRectangle(frameBg, new Pen(new SolidColorBrush(frameEdge), 5), new Rect(2.5, 2.5, w - 5, h - 5), 26, 26);

        // The clip is inset 8 px so each pattern can fill the whole size and still stay inside the
        // frame.
        dc.PushClip(CabinetControl.Rounded(new Rect(8, 8, w - 16, h - 16), new CornerRadius(22)));
        switch (_style)
        {
            case SpeakerStyle.Slots: Slots(dc, w, h); break;
            case SpeakerStyle.Cloth: Cloth(dc, w, h); break;
            default: Round(dc, w, h); break;
        }
        dc.Pop();

        // soft inner shine
        var gloss = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 1) };
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0));
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(120, 0, 0, 0), 0.5));
        gloss.GradientStops.Add(new GradientStop(Color.FromArgb(160, 255, 255, 255), 1));
        dc.DrawRoundedRectangle(null, new Pen(gloss, 3), new Rect(9, 9, w - 18, h - 18), 22, 22);
    }

    // horizontal strips with a woven strand pattern and a shadow at the top
    private void Slots(DrawingContext dc, double w, double h)
    {
        const int n = 11;
        double left = w * 0.09, barW = w * 0.82, top = h * 0.06;
        // Eleven strips share 88% of the height from 6% down; each bar is 62% of its slot and
        // centered in it, so h = 300 gives slots of 24 px and bars of 14.88 px.
        double slot = (h * 0.88) / n, barH = slot * 0.62;
        var strand = new Pen(new SolidColorBrush(A(Mix(_light, Colors.White, 0.35), 150)), 0.8);
        var dark = new SolidColorBrush(Mix(_dark, Colors.Black, 0.65));
        for (int i = 0; i < n; i++)
        {
            double by = top + i * slot + (slot - barH) / 2;
            var rect = new Rect(left, by, barW, barH);
            dc.DrawRoundedRectangle(dark, new Pen(new SolidColorBrush(A(Colors.Black, 200)), 1.5), rect, barH / 2, barH / 2);

            dc.PushClip(new RectangleGeometry(rect, barH / 2, barH / 2));
            // The crosshatch starts and ends one bar height beyond the bar so the clipped
            // diagonals also cover its rounded ends.
            for (double x = left - barH; x < left + barW + barH; x += 3.2)
            {
                dc.DrawLine(strand, new Point(x, by), new Point(x + barH, by + barH));
                dc.DrawLine(strand, new Point(x + barH, by), new Point(x, by + barH));
            }
            // inner shadow along the top of the strip
            var shadow = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(0, 1) };
            shadow.GradientStops.Add(new GradientStop(Color.FromArgb(170, 0, 0, 0), 0));
            shadow.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.55));
            dc.DrawRectangle(shadow, null, rect);
            dc.Pop();
            // bright bezel line on the bottom edge of each strip
            dc.DrawLine(new Pen(new SolidColorBrush(A(Colors.White, 110)), 1.6), new Point(left + barH / 2, by + barH + 1.5),
                new Point(left + barW - barH / 2, by + barH + 1.5));
        }
    }

    private void Cloth(DrawingContext dc, double w, double h)
    {
        // A fixed seed gives the same stripe alphas on every render, so redraws look identical.
        var rnd = new Random(7);
        var body = new LinearGradientBrush(Mix(_light, Colors.White, 0.1), _dark, 90);
        dc.DrawRectangle(body, null, new Rect(0, 0, w, h));
        Color scratch = Mix(_dark, Colors.Black, 0.55);
        for (double y = 8; y < h; y += 2.6)
            dc.DrawLine(new Pen(new SolidColorBrush(A(scratch, 40 + rnd.Next(40))), 1.1), new Point(8, y), new Point(w - 8, y));
        Color shine = Mix(_light, Colors.White, 0.5);
        for (double xx = 8; xx < w; xx += 2.6)
            dc.DrawLine(new Pen(new SolidColorBrush(A(shine, 20 + rnd.Next(40))), 1), new Point(xx, 8), new Point(xx, h - 8));
        // Three 10 px metal bars centered at 14%, 50% and 86% of the width.
        foreach (var rel in new[] { 0.14, 0.5, 0.86 })
        {
            var grad = new LinearGradientBrush { StartPoint = new(0, 0), EndPoint = new(1, 0) };
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(112, 112, 112), 0));
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(250, 250, 250), 0.35));
            grad.GradientStops.Add(new GradientStop(Color.FromRgb(136, 136, 136), 1));
            dc.DrawRectangle(grad, null, new Rect(w * rel - 5, 8, 10, h - 16));
        }
    }

    private void Round(DrawingContext dc, double w, double h)
    {
        var body = new LinearGradientBrush(_light, _dark, 60);
        dc.DrawRectangle(body, null, new Rect(0, 0, w, h));
        var center = new Point(w / 2, h / 2);
        double maxR = Math.Min(w, h) * 0.44;
        dc.DrawEllipse(new SolidColorBrush(Mix(_dark, Colors.Black, 0.7)), null, center, maxR, maxR);
        var hole = new RadialGradientBrush(Mix(_light, Colors.White, 0.5), Mix(_light, _dark, 0.5)) { GradientOrigin = new(0.3, 0.3) };
        // Rings every 11 px from radius 14 to 6 px short of maxR; each has one hole per 11 px of
        // circumference, at least 6, so r = 14 gives (int)(87.96 / 11) = 7, and the r × 0.05 angle
        // offset staggers the rings.
        for (double r = 14; r < maxR - 6; r += 11)
        {
            int count = Math.Max(6, (int)(2 * Math.PI * r / 11));
            for (int i = 0; i < count; i++)
            {
                double ang = i * 2 * Math.PI / count + r * 0.05;
                var p = new Point(center.X + r * Math.Cos(ang), center.Y + r * Math.Sin(ang));
                dc.DrawEllipse(hole, null, p, 3, 3);
            }
        }
        // A 9 px center cap, then a 9 px rim drawn at maxR + 4, just outside the dark disc.
        dc.DrawEllipse(new RadialGradientBrush(Mix(_light, Colors.White, 0.7), Mix(_dark, Colors.Black, 0.2)) { GradientOrigin = new(0.3, 0.3) },
            null, center, 9, 9);
        var rim = new LinearGradientBrush(Color.FromRgb(255, 255, 255), Color.FromRgb(85, 85, 85), 45);
        dc.DrawEllipse(null, new Pen(rim, 9), center, maxR + 4, maxR + 4);
    }
}
