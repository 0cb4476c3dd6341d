using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// A turned, ribbed bakelite knob with a pointer line.
///
/// Drag it round, or use the wheel on it. A fixed turn rate rather than speed-dependent:
/// speed-dependence gives you big jumps from a careless swipe. Hold Ctrl for a ten
/// times finer adjustment.
/// </summary>
public sealed class KnobControl : FrameworkElement
{
    private double _value, _last;
    private bool _drag;
    private double _sweep = 270;

    public event EventHandler? ValueChanged;

    /// <summary>Change in Value per wheel notch, before the Ctrl fine adjustment.</summary>
    public double WheelStep { get; set; } = 0.02;
    private Color _light = Color.FromRgb(0x9A, 0x55, 0x40), _mid = Color.FromRgb(0x4A, 0x1B, 0x14),
                  _dark = Color.FromRgb(0x22, 0x0A, 0x07), _pointer = Color.FromRgb(0xF0, 0xE2, 0xC0);

    public double Value
    {
        get => _value;
        set
        {
            value = Math.Clamp(value, 0, 1);
            // Changes under 1e-12, including ones clamped away at an end, raise no event.
            if (Math.Abs(value - _value) < 1e-12) return;
            _value = value;
            InvalidateVisual();
            ValueChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    public double SweepDegrees { get => _sweep; set { _sweep = value; InvalidateVisual(); } }

    public KnobControl() { Cursor = Cursors.Hand; }

    public void ApplyColors(Color light, Color mid, Color dark, Color pointer)
    { _light = light; _mid = mid; _dark = dark; _pointer = pointer; InvalidateVisual(); }

    private static Color Lerp(Color a, Color b, double t) => Color.FromRgb(
        (byte)(a.R + (b.R - a.R) * t), (byte)(a.G + (b.G - a.G) * t), (byte)(a.B + (b.B - a.B) * t));

    /// <summary>
    /// Degrees in -180..180, measured clockwise from the right because y points down.
    /// </summary>
    private double AngleAt(Point p) =>
        Math.Atan2(p.Y - ActualHeight / 2, p.X - ActualWidth / 2) * 180 / Math.PI;

    protected override void OnMouseLeftButtonDown(MouseButtonEventArgs e)
    {
        _drag = true;
        _last = AngleAt(e.GetPosition(this));
        CaptureMouse();
        // Handled so the press doesn't also reach the parent elements.
        e.Handled = true;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        if (!_drag) return;
        double a = AngleAt(e.GetPosition(this));
        double da = a - _last;
        // Atan2 jumps at ±180 degrees: last 170 and now -170 gives -340, unwrapped to +20.
        if (da > 180) da -= 360; if (da < -180) da += 360;   // unwrap across the seam
        _last = a;
        // One full sweep of pointer rotation covers the whole 0..1 range: 270 degrees by default,
        // 2700 with Ctrl held.
        Value = Value + da / _sweep * (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1 : 1);
    }

    protected override void OnMouseLeftButtonUp(MouseButtonEventArgs e)
    { _drag = false; ReleaseMouseCapture(); }

    // Capture can also be lost with the button still down (another window takes it); the drag
    // ends there too.
    protected override void OnLostMouseCapture(MouseEventArgs e)
    { _drag = false; }

    protected override void OnMouseWheel(MouseWheelEventArgs e)
    {
        double step = WheelStep * (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1 : 1);
        // Only the sign of Delta counts, so each wheel event is exactly one step whatever its
        // size.
        Value += Math.Sign(e.Delta) * step;
        e.Handled = true;
    }

    protected override void OnRender(DrawingContext dc)
    {
        double w = ActualWidth, h = ActualHeight;
        var c = new Point(w / 2, h / 2);
        double r = Math.Min(w, h) / 2 - 4;

        // A drop shadow offset down and to the right.
        dc.DrawEllipse(new SolidColorBrush(Color.FromArgb(120, 0, 0, 0)), null,
            new Point(c.X + 3, c.Y + 5), r, r);

        // The disc itself: bakelite, not plastic. Dark, warm, slightly glossy
        // at the top-left where a real light would catch it.
        var face = new RadialGradientBrush
        {
            GradientOrigin = new Point(.35, .3), Center = new Point(.5, .5),
            RadiusX = .75, RadiusY = .75,
            GradientStops =
            {
                new GradientStop(_light, 0),
                new GradientStop(_mid, .6),
                new GradientStop(_dark, 1),
            }
        };
        dc.DrawEllipse(face, new Pen(new SolidColorBrush(Color.FromRgb(0x18, 0x07, 0x05)), 1.2), c, r, r);

        // Ribs round the rim, turning with the knob.
        double ang = (_value - .5) * _sweep;                              // +-135 deg
        double a0 = ang * Math.PI / 180;
        var rib = new Pen(new SolidColorBrush(Color.FromArgb(150, 0x14, 0x05, 0x03)), 1.6);
        for (int i = 0; i < 28; i++)                                      // the turned ribs
        {
            // 28 evenly spaced ribs, offset by the knob's angle so they turn with it.
            double ra = a0 + i * 2 * Math.PI / 28;
            dc.DrawLine(rib,
                new Point(c.X + Math.Cos(ra) * r * .86, c.Y + Math.Sin(ra) * r * .86),
                new Point(c.X + Math.Cos(ra) * r * .97, c.Y + Math.Sin(ra) * r * .97));
        }
        var knob = new RadialGradientBrush
        {
            GradientOrigin = new Point(.35, .3),
            GradientStops =
            {
                new GradientStop(Lerp(_light, _mid, .25), 0),
                new GradientStop(Lerp(_mid, _dark, .4), 1),
            }
        };
        dc.DrawEllipse(knob, null, c, r * .8, r * .8);

        dc.PushTransform(new RotateTransform(ang, c.X, c.Y));
        dc.DrawLine(new Pen(new SolidColorBrush(_pointer), 3.5)
        { StartLineCap = PenLineCap.Round, EndLineCap = PenLineCap.Round },
            new Point(c.X, c.Y - r * .38), new Point(c.X, c.Y - r * .76));
        dc.Pop();

        dc.DrawEllipse(new LinearGradientBrush(
            Color.FromArgb(110, 255, 255, 255), Color.FromArgb(0, 255, 255, 255), 60),
            null, new Point(c.X - r * .18, c.Y - r * .3), r * .45, r * .3);
    }
}
