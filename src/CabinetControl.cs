/*
 * Paints a procedural cabinet panel entirely in OnRender. Apply stores the material, palette,
 * corner radii and seed in the fields, then invalidates the control so it redraws. OnRender clips
 * to the rounded outline from Rounded and lays a vertical light-mid-dark gradient. It then calls
 * one pattern method and adds a vignette, a gloss for wood and bakelite, and a bead border before
 * popping the clip. Each pattern method reseeds its own Random from the stored seed, so the same
 * seed and size always give the same drawing.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>Procedural cabinet finishes — wood, leather and bakelite drawn with clipped gradients, grain strands, speckles and an inset glass-bead border. Drawn in code for a crisp result at any scale; no image assets needed.</summary>
public sealed class CabinetControl : FrameworkElement
{
    /// <summary>
    /// Defaults used until Apply is first called: a wood finish in brown tones with 60-unit
    /// corners.
    /// </summary>
    private CabinetMaterial _mat = CabinetMaterial.Wood;
    private Color _light = Colors.Peru, _mid = Colors.Sienna, _dark = Colors.SaddleBrown, _grain = Colors.Black;
    private CornerRadius _radii = new(60);
    private int _seed = 1;

    /// <summary>Applies a material and its palette, then redraws.</summary>
    /// <param name="m">Material family (wood, leather, bakelite).</param>
    /// <param name="light">Highlight colour.</param>
    /// <param name="mid">Midtone colour.</param>
    /// <param name="dark">Shadow colour.</param>
    /// <param name="grain">Grain/pattern colour.</param>
    /// <param name="radii">Corner radii of the cabinet.</param>
    /// <param name="seed">Seed for the deterministic grain pattern.</param>
    public void Apply(CabinetMaterial m, Color light, Color mid, Color dark, Color grain, CornerRadius radii, int seed)
    { _mat = m; _light = light; _mid = mid; _dark = dark; _grain = grain; _radii = radii; _seed = seed; InvalidateVisual(); }

    /// <summary>
    /// Sets alpha after clamping it to 0..255, so out-of-range values saturate instead of wrapping
    /// on the byte cast; fractions are truncated, e.g. 45.9 becomes 45.
    /// </summary>
    private static Color A(Color c, double alpha) => Color.FromArgb((byte)Math.Clamp(alpha, 0, 255), c.R, c.G, c.B);
    /// <summary>
    /// Linear per-channel blend from a (t=0) to b (t=1), always opaque; e.g. red 200 mixed toward
    /// white at 0.35 gives 200 + 55 * 0.35 = 219.25, truncated to 219.
    /// </summary>
    private static Color Mix(Color a, Color b, double t) => Color.FromRgb((byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>Builds a frozen rounded-rect <see cref="Geometry"/> with per-corner radii.</summary>
    /// <param name="r">Bounds of the rectangle.</param>
    /// <param name="c">Per-corner radii.</param>
    /// <returns>The frozen rounded-rect geometry.</returns>
    public static Geometry Rounded(Rect r, CornerRadius c)
    {
        // Each radius is floored at 0.01, so every ArcTo below gets a positive size; a zero radius
        // still draws as an almost square corner.
        double tl = Math.Max(c.TopLeft, .01), tr = Math.Max(c.TopRight, .01), br = Math.Max(c.BottomRight, .01), bl = Math.Max(c.BottomLeft, .01);
        var g = new StreamGeometry();
        using (var cx = g.Open())
        {
            // The figure starts just after the top-left arc and is filled and closed; the path
            // then goes clockwise, alternating straight edges with corner arcs.
            cx.BeginFigure(new Point(r.Left + tl, r.Top), true, true);
            cx.LineTo(new Point(r.Right - tr, r.Top), true, false);
            cx.ArcTo(new Point(r.Right, r.Top + tr), new Size(tr, tr), 0, false, SweepDirection.Clockwise, true, false);
            cx.LineTo(new Point(r.Right, r.Bottom - br), true, false);
            cx.ArcTo(new Point(r.Right - br, r.Bottom), new Size(br, br), 0, false, SweepDirection.Clockwise, true, false);
            cx.LineTo(new Point(r.Left + bl, r.Bottom), true, false);
            cx.ArcTo(new Point(r.Left, r.Bottom - bl), new Size(bl, bl), 0, false, SweepDirection.Clockwise, true, false);
            cx.LineTo(new Point(r.Left, r.Top + tl), true, false);
            cx.ArcTo(new Point(r.Left + tl, r.Top), new Size(tl, tl), 0, false, SweepDirection.Clockwise, true, false);
        }
        // Freezing makes the geometry immutable, which lets WPF skip change tracking; both
        // OnRender and DrawLeather reuse the result.
        g.Freeze();
        return g;
    }

    private static void Poly(DrawingContext dc, List<Point> pts, Pen pen)
    {
        // A polyline needs at least two points; shorter lists draw nothing.
        if (pts.Count < 2) return;
        var g = new StreamGeometry();
        // The figure is open and unfilled, so only the pen stroke shows; GetRange passes every
        // point after the start point.
        using (var c = g.Open()) { c.BeginFigure(pts[0], false, false); c.PolyLineTo(pts.GetRange(1, pts.Count - 1), true, true); }
        g.Freeze();
        dc.DrawGeometry(null, pen, g);
    }

    /// <summary>Draws the cabinet panel and dispatches to the per-material pattern.</summary>
    /// <param name="dc">Drawing context.</param>
    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        // Panels under 20 px in either dimension are left blank.
        if (w < 20 || h < 20) return;
        var rect = new Rect(0, 0, w, h);
        var geo = Rounded(rect, _radii);
        // Everything drawn up to the matching Pop is clipped to the rounded outline, including
        // grain strands that run 10 px past each side.
        dc.PushClip(geo);

        // base sheen
        var bg = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
        bg.GradientStops.Add(new GradientStop(_light, .0));
        bg.GradientStops.Add(new GradientStop(_mid, .45));
        bg.GradientStops.Add(new GradientStop(_dark, 1));
        dc.DrawRectangle(bg, null, rect);

        // Any material other than Wood or Bakelite falls through to the leather pattern.
        switch (_mat)
        {
            case CabinetMaterial.Wood: DrawWood(dc, w, h); break;
            case CabinetMaterial.Bakelite: DrawBakelite(dc, w, h); break;
            default: DrawLeather(dc, w, h); break;
        }

        // soft vignette
        var vig = new RadialGradientBrush { Center = new Point(.5, .5), GradientOrigin = new Point(.5, .45), RadiusX = .78, RadiusY = .85 };
        // The vignette stays clear inside 55% of the radius, then darkens to alpha 150 at the rim,
        // drawn over the pattern.
        vig.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), .55));
        vig.GradientStops.Add(new GradientStop(Color.FromArgb(150, 0, 0, 0), 1));
        dc.DrawRectangle(vig, null, rect);

        // top-lit highlight edge (inner gloss)
        if (_mat != CabinetMaterial.Leather)
        {
            var gloss = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            // Bakelite gets a stronger top gloss than wood (alpha 110 vs 70), fading out over the
            // top 22% of the height.
            gloss.GradientStops.Add(new GradientStop(Color.FromArgb((byte)(_mat == CabinetMaterial.Bakelite ? 110 : 70), 255, 255, 255), 0));
            gloss.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
            dc.DrawRectangle(gloss, null, new Rect(0, 0, w, h * 0.22));
            // A second, fainter highlight fades across the left 10% of the width.
            var side = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 0) };
            side.GradientStops.Add(new GradientStop(Color.FromArgb(55, 255, 255, 255), 0));
            side.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 1));
            dc.DrawRectangle(side, null, new Rect(0, 0, w * 0.1, h));
        }

        // glass-bead border: warm highlight at top-left, drop shadow at bottom-right
        var bead = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(1, 1) };
        bead.GradientStops.Add(new GradientStop(Color.FromArgb(150, 255, 235, 200), 0.0));
        bead.GradientStops.Add(new GradientStop(Color.FromArgb(0, 255, 255, 255), 0.4));
        bead.GradientStops.Add(new GradientStop(Color.FromArgb(0, 0, 0, 0), 0.6));
        bead.GradientStops.Add(new GradientStop(Color.FromArgb(170, 0, 0, 0), 1.0));
        // The 10-unit pen is centred on the outline, and the clip removes its outer half, so about
        // 5 units of bead show inside the edge.
        dc.DrawGeometry(null, new Pen(bead, 10), geo);

        dc.Pop();
    }

    private void DrawWood(DrawingContext dc, double w, double h)
    {
        // The pattern depends on the order of random draws; adding or removing any NextDouble or
        // Next call changes every stroke after it for all seeds.
        var r = new Random(_seed);
        var lit = Mix(_light, Colors.White, 0.35);
        // Sixteen soft horizontal bands, 20 to 90 px tall; 60% use the grain colour and the rest a
        // whitened highlight, peaking at alpha 22 to 46 at mid-band.
        for (int i = 0; i < 16; i++)
        {
            double yc = r.NextDouble() * h;
            double band = 20 + r.NextDouble() * 70;
            var col = r.NextDouble() < 0.6 ? _grain : lit;
            var g = new LinearGradientBrush { StartPoint = new Point(0, 0), EndPoint = new Point(0, 1) };
            g.GradientStops.Add(new GradientStop(A(col, 0), 0.0));
            g.GradientStops.Add(new GradientStop(A(col, 22 + r.NextDouble() * 24), 0.5));
            g.GradientStops.Add(new GradientStop(A(col, 0), 1.0));
            dc.DrawRectangle(g, null, new Rect(0, yc, w, band));
        }
        for (int i = 0; i < 280; i++)
        {
            // Strand baselines range from -0.1h to 1.1h, so some strands enter and leave across
            // the top and bottom edges.
            double y0 = r.NextDouble() * h * 1.2 - h * 0.1;
            double amp = 2 + r.NextDouble() * 12;
            double freq = 0.002 + r.NextDouble() * 0.007;
            double ph = r.NextDouble() * 6.283;
            double tilt = (r.NextDouble() - 0.5) * 0.07;
            bool dark = r.NextDouble() < 0.72;
            var col = A(dark ? _grain : lit, dark ? 20 + r.NextDouble() * 80 : 16 + r.NextDouble() * 40);
            var pen = new Pen(new SolidColorBrush(col), 0.4 + r.NextDouble() * 1.9);
            var pts = new List<Point>();
            // Points are sampled every 12 px; y is the baseline plus a linear tilt plus two sines,
            // the second at 2.7 times the frequency and 0.4 times the amplitude.
            for (double x = -10; x <= w + 10; x += 12)
                pts.Add(new Point(x, y0 + tilt * x + amp * Math.Sin(x * freq + ph) + amp * 0.4 * Math.Sin(x * freq * 2.7 + ph * 1.7)));
            Poly(dc, pts, pen);
        }
        // Five arch clusters of 8 to 15 nested rings; ring i rises by i * lift * (1 - u*u), e.g. i
        // = 3 with lift 4 gives 12 px above cy at the centre and 0 at both ends.
        for (int r0 = 0; r0 < 5; r0++)
        {
            double cx = r.NextDouble() * w, span = 110 + r.NextDouble() * 240;
            double cy = r.NextDouble() * h, lift = 2.6 + r.NextDouble() * 2.8;
            int rings = 8 + r.Next(8);
            for (int i = 1; i <= rings; i++)
            {
                var pen = new Pen(new SolidColorBrush(A(_grain, 30 + r.NextDouble() * 55)), 0.6 + r.NextDouble() * 1.2);
                var pts = new List<Point>();
                // The 1.001 limit keeps the u = 1 endpoint despite rounding drift from adding 0.1
                // repeatedly.
                for (double u = -1; u <= 1.001; u += 0.1)
                   pts.Add(new Point(cx + u * span, cy - i * lift * (1 - u * u) + Math.Sin(u * 9 + i) * 0.8));
                Poly(dc, pts, pen);
            }
        }
        // Fine pores: 1800 dashes 2 to 10 px long, each ending within half a pixel of its starting
        // height.
        for (int i = 0; i < 1800; i++)
        {
            double x = r.NextDouble() * w, y = r.NextDouble() * h;
            double len = 2 + r.NextDouble() * 8;
            dc.DrawLine(new Pen(new SolidColorBrush(A(_grain, 25 + r.NextDouble() * 40)), 0.7), new Point(x, y), new Point(x + len, y + (r.NextDouble() - 0.5)));
        }
    }

    private void DrawBakelite(DrawingContext dc, double w, double h)
    {
        var r = new Random(_seed);
        // 260 faint radial blotches, radius 30 to 150, with a vertical radius of 40 to 100% of the
        // horizontal one, half in grain colour and half in the dark tone.
        for (int i = 0; i < 260; i++)
        {
            double x = r.NextDouble() * w, y = r.NextDouble() * h;
            double rad = 30 + r.NextDouble() * 120;
            var col = r.NextDouble() < .5 ? _grain : _dark;
            var g = new RadialGradientBrush(A(col, 14 + r.NextDouble() * 22), A(col, 0));
            dc.DrawEllipse(g, null, new Point(x, y), rad, rad * (0.4 + r.NextDouble() * 0.6));
        }
        // Seventy wavy swirl lines, each a single sine sampled every 14 px.
        for (int i = 0; i < 70; i++)
        {
            double y0 = r.NextDouble() * h, amp = 4 + r.NextDouble() * 20, fr = 0.003 + r.NextDouble() * 0.006, ph = r.NextDouble() * 6.28;
            var pen = new Pen(new SolidColorBrush(A(_grain, 10 + r.NextDouble() * 24)), 0.8 + r.NextDouble() * 2.5);
            var pts = new List<Point>();
            for (double x = -10; x <= w + 10; x += 14) pts.Add(new Point(x, y0 + amp * Math.Sin(x * fr + ph)));
            Poly(dc, pts, pen);
        }
    }

    private void DrawLeather(DrawingContext dc, double w, double h)
    {
        var r = new Random(_seed);
        // Speckle count scales with area at one per 70 square px; a 700 x 400 panel gets 4000.
        int speckles = (int)(w * h / 70);
        for (int i = 0; i < speckles; i++)
        {
            double x = r.NextDouble() * w, y = r.NextDouble() * h;
            double s = 0.5 + r.NextDouble() * 1.1;
            bool hi = r.NextDouble() < .45;
            // About 45% are white speckles with alpha 20 to 54; the rest are black with alpha 30
            // to 79.
            dc.DrawEllipse(new SolidColorBrush(hi ? Color.FromArgb((byte)(20 + r.Next(35)), 255, 255, 255) : Color.FromArgb((byte)(30 + r.Next(50)), 0, 0, 0)), null, new Point(x, y), s, s);
        }
        // The stitched seam is a dashed pen, 3 units on and 3 off.
        var seam = new Pen(new SolidColorBrush(Color.FromArgb(170, 190, 180, 150)), 1.6) { DashStyle = new DashStyle(new double[] { 3, 3 }, 0) };
        // The seam's corner radii are 14 less than the cabinet's, but never below 4.
        var inset = new CornerRadius(Math.Max(_radii.TopLeft - 14, 4), Math.Max(_radii.TopRight - 14, 4), Math.Max(_radii.BottomRight - 14, 4), Math.Max(_radii.BottomLeft - 14, 4));
        // The seam runs 16 px inside the edge, so a panel 32 px or less across has no room for it.
        if (w > 32 && h > 32) dc.DrawGeometry(null, seam, Rounded(new Rect(16, 16, w - 32, h - 32), inset));
    }
}
