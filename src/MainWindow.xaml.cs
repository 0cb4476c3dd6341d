/*
 * Drives a WPF window styled as a valve radio that controls an SDR receiver. The constructor wires
 * the dial, knobs, model picker and a 50 ms timer. Every band, frequency or settings change goes
 * through SetFrequency into PushConfig, which hands the current frequency, band mode and UI
 * settings to the receiver. The volume knob doubles as the power switch and sets a lamp target
 * that OnTick ramps toward while animating flicker, the tuning eye and the status text. _ready
 * blocks handlers that fire during construction, and _updating stops code-driven tune knob moves
 * from feeding back.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace ValveRadioSdr;

public partial class MainWindow : Window
{
    private readonly SdrReceiver _rx = new();
    private readonly Band[] _bands = BandPlan.All;
    /// <summary>
    /// Last tuned frequency per band, indexed like _bands, so switching bands returns to where each
    /// was left.
    /// </summary>
    private readonly double[] _freqs;

    /// <summary>
    /// Animation state advanced only by OnTick: lamp flicker offset, random brightness dip and
    /// smoothed eye level.
    /// </summary>
    private double _flicker, _dip, _eye;
    private int _bi;
    private bool _ready, _updating, _power;
    /// <summary>
    /// Lamp brightness OnTick ramps toward: 1 while powered, 0 when off.
    /// </summary>
    private double _litTarget;

    private bool _full;
    /// <summary>
    /// Window settings saved on entering full screen and restored on leaving it.
    /// </summary>
    private WindowState _prevState;
    private WindowStyle _prevStyle;
    private ResizeMode _prevResize;

    private readonly DispatcherTimer _timer = new() { Interval = TimeSpan.FromMilliseconds(50) };
    private readonly Random _rnd = new();

    public MainWindow()
    {
        InitializeComponent();

        // Each band starts at its snapped midpoint, e.g. Min 500, Max 1600, Snap 9: 1050/9 =
        // 116.67 rounds to 117, giving 1053.
        _freqs = _bands.Select(b => Snap(b, (b.Min + b.Max) / 2)).ToArray();

        Dial.Setup(_bands, BandPlan.LoadStations(Path.Combine(AppContext.BaseDirectory, "stations.csv")));
        Dial.DialClicked += (i, f) =>
        {
            // The band must be switched first because SetFrequency clamps and stores against
            // _bands[_bi].
            if (i != _bi) SelectBand(i);
            SetFrequency(Snap(_bands[i], f), updateKnob: true);
        };

        // Zero means powered off; it is set before the handler is attached, so it does not run
        // OnVolume.
        KnobVol.Value = 0;
        KnobVol.ValueChanged += (_, _) => OnVolume();
        KnobTune.ValueChanged += OnTune;

        foreach (var m in RadioModels.All) CbRadio.Items.Add(m.Name);
        // From here PushConfig and OnTune act. The first model is applied explicitly as well as
        // through the selection.
        _ready = true;
        CbRadio.SelectedIndex = 0;
        ApplyModel(RadioModels.All[0]);

        // Also pushes the band's frequency to knob, dial and receiver.
        SelectBand(Array.FindIndex(_bands, b => b.Name == "M"));

        _timer.Tick += OnTick;
        _timer.Start();

        Closing += (_, _) => _rx.Dispose();
        PreviewKeyDown += OnKey;
        Loaded += (_, _) => Focus();
    }

    private void OnModelChanged(object sender, SelectionChangedEventArgs e)
    {
        // Skips events raised before construction finishes and the -1 index of an empty selection.
        if (_ready && CbRadio.SelectedIndex >= 0)
            ApplyModel(RadioModels.All[CbRadio.SelectedIndex]);
    }

    /// <summary>
    /// Speaker and control panel swap between grid columns 0 and 2. SpeakerRatio sizes the speaker
    /// column in star units against 1 for the panel, e.g. 0.75 gives the speaker 0.75/1.75 of the
    /// shared width.
    /// </summary>
    private void ApplyModel(RadioModel m)
    {
        Cabinet.Apply(m.Material, m.CabLight, m.CabMid, m.CabDark, m.Grain, m.Radii, m.Seed);
        Speaker.Apply(m.Speaker, m.SpkLight, m.SpkDark);

        Grid.SetColumn(Speaker, m.SpeakerLeft ? 0 : 2);
        Grid.SetColumn(PanelBox, m.SpeakerLeft ? 2 : 0);
        Col0.Width = new GridLength(m.SpeakerLeft ? m.SpeakerRatio : 1, GridUnitType.Star);
        Col2.Width = new GridLength(m.SpeakerLeft ? 1 : m.SpeakerRatio, GridUnitType.Star);

        PanelBox.Background = new LinearGradientBrush(m.PanelLight, m.PanelDark, 45);
        // The frame gradient fades to the same colour at half intensity per channel.
        DialFrame.BorderBrush = new LinearGradientBrush(
            m.Frame, Color.FromRgb((byte)(m.Frame.R / 2), (byte)(m.Frame.G / 2), (byte)(m.Frame.B / 2)), 45);

        KnobVol.ApplyColors(m.KnobLight, m.KnobMid, m.KnobDark, m.KnobPointer);
        KnobTune.ApplyColors(m.KnobLight, m.KnobMid, m.KnobDark, m.KnobPointer);
        Dial.ApplyTheme(m.FaceTop, m.FaceBottom, m.Ink);
        DialLight.Lamp = m.Lamp;

        var label = new SolidColorBrush(m.Label);
        TxtVolLabel.Foreground = label;
        TxtTuneLabel.Foreground = label;
        Brand.Foreground = label;

        Eye.Visibility = m.MagicEye ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>
    /// Rounds to the nearest multiple of the band's snap step, then clamps, e.g. 1057 with step 9:
    /// 117.44 rounds to 117, giving 1053.
    /// </summary>
    private static double Snap(Band b, double f)
        => Math.Clamp(Math.Round(f / b.Snap) * b.Snap, b.Min, b.Max);

    private void SelectBand(int i)
    {
        _bi = i;
        var b = _bands[i];
        KnobTune.SweepDegrees = b.Sweep;
        // WheelStep is a fraction of the knob's 0–1 range, e.g. step 9 over a 1100-wide band is
        // about 0.0082.
        KnobTune.WheelStep = b.Step / (b.Max - b.Min);
        Dial.ActiveIndex = i;
        SetFrequency(_freqs[i], updateKnob: true);
    }

    /// <summary>
    /// The one path for frequency changes: clamp to the current band, remember it, move the dial
    /// and optionally the knob, then reconfigure the receiver.
    /// </summary>
    private void SetFrequency(double f, bool updateKnob)
    {
        var b = _bands[_bi];
        f = Math.Clamp(f, b.Min, b.Max);
        _freqs[_bi] = f;
        Dial.Frequency = f;
        if (updateKnob)
        {
            // While _updating is set, OnTune ignores the ValueChanged this assignment raises, so
            // the value is not snapped and written back again.
            _updating = true;
            KnobTune.Value = (f - b.Min) / (b.Max - b.Min);
            _updating = false;
        }
        PushConfig();
    }

    private void OnTune(object? s, EventArgs e)
    {
        if (_updating || !_ready) return;
        var b = _bands[_bi];
        // Maps the knob's 0–1 position back to Hz. The knob is the source here, so it is not moved
        // again.
        SetFrequency(Snap(b, b.Min + KnobTune.Value * (b.Max - b.Min)), updateKnob: false);
    }

    private void OnVolume()
    {
        double v = KnobVol.Value;
        // The bottom 4% of travel is the off zone. Above it, the rest is stretched to 0–1 volume,
        // e.g. knob 0.52 gives (0.52-0.04)/0.96 = 0.5.
        const double Off = 0.04;
        bool on = v > Off;

        _rx.Volume = (float)Math.Clamp((v - Off) / (1 - Off), 0, 1);

        if (on && !_power)
        {
            _power = true;
            // Configures before Start so the receiver starts on the current settings.
            PushConfig();
            _rx.Start();
            _litTarget = 1;
        }
        else if (!on && _power)
        {
            _power = false;
            _rx.Stop();
            _litTarget = 0;
        }
    }

    private void OnConfigChanged(object sender, RoutedEventArgs e) => PushConfig();

    private void PushConfig()
    {
        if (!_ready) return;

        // Slider values under 0.5 mean automatic gain (0, shown as AGC); otherwise gain is rounded
        // to 0.1 dB.
        double gain = SGain.Value < 0.5 ? 0 : Math.Round(SGain.Value, 1);
        TxtGain.Text = gain <= 0 ? "AGC" : gain.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture) + " dB";

        // Unparsable text leaves ppm at 0. An empty CbModel selection (-1) maps to RtlModel 0.
        int.TryParse(TbPpm.Text, out int ppm);

        _rx.Vintage = ChkVintage.IsChecked == true;
        _rx.Configure(
            _freqs[_bi], _bands[_bi].Mode,
            (RtlModel)Math.Max(CbModel.SelectedIndex, 0),
            gain, ppm, ChkInvert.IsChecked == true);
    }

    private void OnKey(object sender, KeyEventArgs e)
    {
        // F11 always toggles full screen, and Escape only leaves it. Other keys are ignored while
        // a TextBox has focus so typing is not taken over.
        if (e.Key == Key.F11)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }
        if (e.Key == Key.Escape && _full)
        {
            ToggleFullScreen();
            e.Handled = true;
            return;
        }

        if (Keyboard.FocusedElement is TextBox) return;

        var b = _bands[_bi];
        // Ctrl gives a tenth of the band step and Shift ten times it; Ctrl wins if both are held.
        double step = b.Step * (Keyboard.Modifiers.HasFlag(ModifierKeys.Control) ? 0.1
                  : Keyboard.Modifiers.HasFlag(ModifierKeys.Shift) ? 10 : 1);

        switch (e.Key)
        {
            case Key.Left:  SetFrequency(_freqs[_bi] - step, true); e.Handled = true; break;
            case Key.Right: SetFrequency(_freqs[_bi] + step, true); e.Handled = true; break;
            // Volume keys go through the knob, so its ValueChanged runs OnVolume and can switch
            // power.
            case Key.Up:    KnobVol.Value += 0.05; e.Handled = true; break;
            case Key.Down:  KnobVol.Value -= 0.05; e.Handled = true; break;
            // Adding Length-1 before the modulo wraps band 0 to the last band instead of going
            // negative.
            case Key.PageUp:   SelectBand((_bi + _bands.Length - 1) % _bands.Length); e.Handled = true; break;
            case Key.PageDown: SelectBand((_bi + 1) % _bands.Length); e.Handled = true; break;
        }
    }

    /// <summary>
    /// Climbs from d through visual parents for Visual/Visual3D nodes and logical parents
    /// otherwise. Returns true as soon as d or an ancestor is a T.
    /// </summary>
    private static bool IsInside<T>(DependencyObject? d) where T : DependencyObject
    {
        while (d is not null)
        {
            if (d is T) return true;
            d = d is Visual or System.Windows.Media.Media3D.Visual3D
                ? VisualTreeHelper.GetParent(d)
                : LogicalTreeHelper.GetParent(d);
        }
        return false;
    }

    private void OnWindowPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clicking outside a text box returns focus to the window, so OnKey handles tuning keys
        // again.
        if (!IsInside<TextBox>(e.OriginalSource as DependencyObject))
            ReturnFocusToRadio();
    }

    private void ReturnFocusToRadio()
    {
        Keyboard.ClearFocus();
        Focus();
    }

    private void OnPpmKeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter || e.Key == Key.Return)
        {
            PushConfig();
            ReturnFocusToRadio();
            e.Handled = true;
        }
    }

    private void OnFullScreenClick(object sender, RoutedEventArgs e)
    {
        ToggleFullScreen();
        ReturnFocusToRadio();
    }

    private void ToggleFullScreen()
    {
        if (!_full)
        {
            _prevState = WindowState;
            _prevStyle = WindowStyle;
            _prevResize = ResizeMode;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            // Passing through Normal makes Maximized apply again under the new borderless style.
            WindowState = WindowState.Normal;
            WindowState = WindowState.Maximized;

            // The top bar starts hidden in full screen; OnWindowMouseMove reveals it.
            Grid.SetRow(TopBar, 1);
            TopBar.VerticalAlignment = VerticalAlignment.Top;
            TopBar.Visibility = Visibility.Collapsed;
            StatusBar.Visibility = Visibility.Collapsed;
            BtnFull.Content = "Esci da schermo intero (F11)";
            _full = true;
        }
        else
        {
            WindowStyle = _prevStyle;
            ResizeMode = _prevResize;
            WindowState = _prevState;

            Grid.SetRow(TopBar, 0);
            TopBar.VerticalAlignment = VerticalAlignment.Stretch;
            TopBar.Visibility = Visibility.Visible;
            StatusBar.Visibility = Visibility.Visible;
            BtnFull.Content = "Schermo intero (F11)";
            _full = false;
        }
    }

    private void OnWindowMouseMove(object sender, MouseEventArgs e)
    {
        if (!_full) return;
        double y = e.GetPosition(this).Y;
        // Within 6 px of the top the bar shows. Below 80 px it hides unless one of its dropdowns
        // is open. In between it keeps its state.
        if (y < 6)
            TopBar.Visibility = Visibility.Visible;
        else if (y > 80 && !CbRadio.IsDropDownOpen && !CbModel.IsDropDownOpen)
            TopBar.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// 1 MHz and above shows MHz with three decimals, e.g. 1053000 gives 1.053 MHz; below that
    /// shows whole kHz, e.g. 531000 gives 531 kHz.
    /// </summary>
    private static string FormatFreq(double hz)
        => hz >= 1_000_000
            ? (hz / 1e6).ToString("0.000", System.Globalization.CultureInfo.InvariantCulture) + " MHz"
            : (hz / 1000).ToString("0", System.Globalization.CultureInfo.InvariantCulture) + " kHz";

    private void OnTick(object? s, EventArgs e)
    {
        double lit = Dial.Lit;
        if (Math.Abs(lit - _litTarget) > 0.001)
        {
            // Per 50 ms tick the lamp rises 0.020, about 2.5 s from dark to full, and falls 0.075,
            // under a second.
            lit += Math.Sign(_litTarget - lit) * (_litTarget > lit ? 0.020 : 0.075);
            Dial.Lit = lit;
        }

        // Random walk pulled back toward zero by 8% of its value each tick.
        _flicker += (_rnd.NextDouble() - 0.5) * 0.045 - _flicker * 0.08;

        // About 1.2% of ticks start a dip of 0.10–0.28, which decays by 18% per tick.
        if (_rnd.NextDouble() < 0.012)
            _dip = 0.10 + _rnd.NextDouble() * 0.18;
        _dip *= 0.82;

        DialLight.Lit = lit;
        DialLight.Flicker = Math.Clamp(0.93 + _flicker - _dip, 0.55, 1.0);

        // Signal maps linearly from -55 dB to 0 up to -20 dB to 1. The eye closes 15% of the
        // remaining gap per tick, and falls to 0 when off.
        double target = _power ? Math.Clamp((_rx.SignalDb + 55) / 35.0, 0, 1) : 0;
        _eye += (target - _eye) * 0.15;
        Eye.Level = _eye;
        Eye.Power = lit;

        TxtStatus.Text = _power
            ? $"{FormatFreq(_freqs[_bi])}   banda {_bands[_bi].Name}   {(_bands[_bi].Mode == Demod.AM ? "AM" : "FM")}   segnale {_rx.SignalDb:0} dB   {_rx.Status}{(_rx.Dropped > 0 ? $"   blocchi persi: {_rx.Dropped}" : "")}"
            : "Radio spenta - ruota la manopola del volume (a sinistra) per accenderla";
    }
}
