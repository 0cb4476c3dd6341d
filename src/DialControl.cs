using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// The tuning dial. Each band gets one row: a linear frequency scale (the cord) with
/// its stations named above it, ticks and labels below, and markers for round numbers
/// of metres. The active band shows a lamp and the needle at the current frequency.
///
/// Clicking or dragging on a row tunes within that band; the row hit at the press is
/// kept for the whole drag.
/// </summary>
public sealed class DialControl : FrameworkElement
{
    private Band[] _bands = Array.Empty<Band>();
    private List<Station> _stations = new();

    /// <summary>
    /// -1 while no press is in progress; moves are ignored until a press sets a row.
    /// </summary>
    private int _dragRow = -1;

    /// <summary>
    /// Left and right margins in pixels outside the cord; the band name sits in the right one.
    /// </summary>
    private const double ML = 30, MR = 44;

    private double _freq, _lit;
    private int _active;

    /// <summary>Raised on press and on drag on the display. Carries which band row was hit
    /// and the frequency under the pointer.</summary>
    public event Action<int, double>? DialClicked;

    // The glass face and the ink, as seen when fully lit.
    private Color _faceTop = Color.FromRgb(0xF1, 0xEE, 0xC9);
    private Color _faceBot = Color.FromRgb(0xD8, 0xD3, 0xA2);
    private Color _inkLit = Color.FromRgb(0x2A, 0x20, 0x16);

    public double Frequency { get => _freq; set { _freq = value; InvalidateVisual(); } }
    public int ActiveIndex { get => _active; set { _active = value; InvalidateVisual(); } }

    /// <summary>0..1. How far the face, ink, lamp and needle are lit.</summary>
    public double Lit { get => _lit; set { _lit = Math.Clamp(value, 0, 1); InvalidateVisual(); } }

    public void ApplyTheme(Color top, Color bottom, Color ink)
    { _faceTop = top; _faceBot = bottom; _inkLit = ink; InvalidateVisual(); }

    public void Setup(Band[] bands, List<Station> stations)
    {
        _bands = bands;
        _stations = stations;
        InvalidateVisual();
    }

    /// <summary>
    /// t is expected in 0..1; callers pass the clamped lighting level, so each channel stays within
    /// a byte.
    /// </summary>
    private static Color Lerp(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    protected override void OnMouseLeftButtonDown(System.Windows.Input.MouseButtonEventArgs e)
    {
        if (_bands.Length == 0) return;
        // Row from the press height: with height 300 and three bands, y = 150 gives 1.5, so row 1.
        // The clamp covers y equal to the full height, which would otherwise index one past the
        // end.
        _dragRow = (int)Math.Clamp(e.GetPosition(this).Y / (ActualHeight / _bands.Length), 0, _bands.Length - 1);
        // Capture keeps move and release events arriving when the pointer leaves the control
        // mid-drag.
        CaptureMouse();
        Handle(e.GetPosition(this));
    }

    protected override void OnMouseMove(System.Windows.Input.MouseEventArgs e)
    { if (_dragRow >= 0) Handle(e.GetPosition(this)); }

    protected override void OnMouseLeftButtonUp(System.Windows.Input.MouseButtonEventArgs e)
    { _dragRow = -1; ReleaseMouseCapture(); }

    // Capture can also be lost with the button still down (another window takes it); the drag
    // ends there too.
    protected override void OnLostMouseCapture(System.Windows.Input.MouseEventArgs e)
    { _dragRow = -1; }

    private void Handle(Point p)
    {
        var b = _bands[_dragRow];
        double w = ActualWidth - ML - MR;
        // Same linear mapping as the drawing. Band 500 000..1 500 000 Hz at width 374 gives 300 px
        // of cord, and x = 180 gives 1 000 000 Hz. A pointer in the margins is clamped to the band
        // ends.
        double f = b.Min + (p.X - ML) / w * (b.Max - b.Min);
        DialClicked?.Invoke(_dragRow, Math.Clamp(f, b.Min, b.Max));
    }

    private void Text(DrawingContext dc, string s, double x, double y, double size,
        Brush br, bool bold = false, bool center = false)
    {
        // Invariant culture and the control's own DPI, so the text measures the same on every
        // machine.
        var ft = new FormattedText(s, System.Globalization.CultureInfo.InvariantCulture,
            FlowDirection.LeftToRight,
            new Typeface(new FontFamily("Arial Narrow, Segoe UI"),
                FontStyles.Normal, bold ? FontWeights.Bold : FontWeights.Normal, FontStretches.Normal),
            size, br, VisualTreeHelper.GetDpi(this).PixelsPerDip);
        dc.DrawText(ft, new Point(center ? x - ft.Width / 2 : x, y));
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        int n = _bands.Length;
        // Nothing is drawn with no bands, or when narrower than 50 px.
        if (n == 0 || w < 50) return;

        // Unlit the face is a dull grey; it fades towards the theme colours as it lights.
        dc.DrawRectangle(new LinearGradientBrush(Lerp(Color.FromRgb(0x3E, 0x3C, 0x34), _faceTop, _lit), Lerp(Color.FromRgb(0x30, 0x2E, 0x28), _faceBot, _lit), 90), null, new Rect(0, 0, w, h));

        var brush = new SolidColorBrush(Lerp(Color.FromRgb(0x78, 0x76, 0x6A), _inkLit, _lit));
        var pen = new Pen(brush, 1);
        var faint = new Pen(new SolidColorBrush(Color.FromArgb(70, 40, 30, 20)), 1);

        // Each band owns an equal slice of the display.
        double rowH = h / n;
        double plot = w - ML - MR;   // how much horizontal space the cord actually gets

        for (int r = 0; r < n; r++)
        {
            var b = _bands[r];
            // cordY is the cord's height, 42% of the way down the row; names sit above it, ticks
            // and labels below.
            double top = r * rowH, cordY = top + rowH * 0.42;

            // Stations in small type above the cord, alternating between two heights so
            // neighbouring names don't overlap.
            double XOf(double f) => ML + (f - b.Min) / (b.Max - b.Min) * plot;
            int k = 0;
            // Sorted by frequency so the two heights alternate from left to right along the cord.
            foreach (var s in _stations.Where(s => s.Hz >= b.Min && s.Hz <= b.Max).OrderBy(s => s.Hz))
            {
                double x = XOf(s.Hz);
                double ny = top + 4 + (k % 2) * 11;
                Text(dc, s.Name, x, ny, 9.5, brush, center: true);
                dc.DrawLine(pen, new Point(x, ny + 12), new Point(x, cordY - 1));
                k++;
            }

            // The cord within this band
            dc.DrawLine(pen, new Point(ML, cordY), new Point(ML + plot, cordY));
            // Segments are clipped to the band and kept at least 2 px wide, so very short ones
            // still show.
            foreach (var (lo, hi) in b.Segments)
                dc.DrawRectangle(brush, null, new Rect(XOf(Math.Max(lo, b.Min)), cordY - 2.5,
                    Math.Max(2, XOf(Math.Min(hi, b.Max)) - XOf(Math.Max(lo, b.Min))), 5));

            // The small tolerances keep floating-point error from dropping a tick that falls
            // exactly on Min or Max. With Min 520 000 and Minor 10 000, i starts at 52.
            for (long i = (long)Math.Ceiling(b.Min / b.Minor - 1e-9); i * b.Minor <= b.Max + 1e-6; i++)
            {
                double f = i * b.Minor, x = XOf(f);
                // A minor tick counts as a labelled major one when its frequency is a whole
                // multiple of Major.
                bool labelled = Math.Abs(f / b.Major - Math.Round(f / b.Major)) < 1e-6;
                dc.DrawLine(pen, new Point(x, cordY + 3), new Point(x, cordY + (labelled ? 9 : 6)));
                if (labelled) Text(dc, (f / b.LabelDiv).ToString("0", System.Globalization.CultureInfo.InvariantCulture), x, cordY + 20, 9.5, brush, center: true);
            }

            // Wavelength: a marker for each listed number of metres, at the frequency
            // c / wavelength, drawn on the same scale as the cord.
            foreach (double m in b.Metres)
            {
                // 299 792 458 m/s divided by the wavelength; 49 m gives about 6 118 213 Hz.
                double f = 299792458.0 / m;
                double x = XOf(f);
                // Wavelengths whose frequency falls outside the band are skipped.
                if (f < b.Min || f > b.Max) continue;
                dc.DrawLine(pen, new Point(x, cordY - 5), new Point(x, cordY));
                Text(dc, m.ToString("0", System.Globalization.CultureInfo.InvariantCulture), x, cordY + 6, 10, brush, true, true);   // always on its own tick
            }
            // "m" alone at the start of the row, on the same axis, or the numbers float.
            if (b.Metres.Length > 0) Text(dc, "m", 6, cordY + 6, 10, brush, true);

            // The unit at the left edge, level with the scale labels.
            Text(dc, b.Unit, 2, cordY + 20, 8.5, brush);

            // The band's name in the right margin.
            Text(dc, b.Name, w - MR + 8, cordY - 12, 17, brush, true);

            // The needle
            bool active = r == _active;
            if (active)
            {
                // The indicator lamp for the active band fades with the dial's lighting.
                var lampBrush = new SolidColorBrush(Lerp(Color.FromRgb(0x40, 0x20, 0x10), Color.FromRgb(0xFF, 0x7A, 0x1A), _lit));
                // The lamp sits in the right margin near the row's top.
                dc.DrawEllipse(lampBrush, null, new Point(w - 14, top + 12), 4, 4);
            }
            // A faint divider along the bottom of each row.
            dc.DrawLine(faint, new Point(6, top + rowH), new Point(w - 6, top + rowH));

            if (active)
            {
                // Clamped so an out-of-band frequency parks the needle at the nearer end.
                double x = XOf(Math.Clamp(_freq, b.Min, b.Max));
                Color red = Lerp(Color.FromRgb(0x50, 0x20, 0x20), Color.FromRgb(0xE0, 0x1A, 0x14), _lit);
                // A soft glow either side of the needle, reaching alpha 80 when fully lit.
                dc.DrawRectangle(new LinearGradientBrush(
                    [new GradientStop(Color.FromArgb(0, 0xFF, 0x78, 0x3C), 0),
                     new GradientStop(Color.FromArgb((byte)(80 * _lit), 0xFF, 0x78, 0x3C), .5),
                     new GradientStop(Color.FromArgb(0, 0xFF, 0x78, 0x3C), 1)], 0),
                    null, new Rect(x - 7, top + 2, 14, Math.Max(rowH - 4, 0)));
                dc.DrawLine(new Pen(new SolidColorBrush(red), 2.2),
                    new Point(x, top + 2), new Point(x, top + rowH - 2));
            }
        }
    }
}
