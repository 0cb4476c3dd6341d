using System.Runtime.InteropServices;
using ValveRadioSdr;
using Xunit;

/// <summary>
/// SdrReceiver as MainWindow drives it, on the stand-ins in stubs/: the dongle hears the recording
/// a test makes, and the audio played comes back from WAVEOUT_FILE.
/// </summary>
public sealed class SdrReceiverTests : IDisposable
{
    const int Tone = 1000;
    readonly List<string> _files = new();
    string _audio = "";

    // .NET's own SetEnvironmentVariable does not reach the stand-ins' getenv on Linux.
    [DllImport("libc")] static extern int setenv(string name, string value, int overwrite);

    public void Dispose() { foreach (var f in _files) File.Delete(f); }

    string TempFile() { var f = Path.GetTempFileName(); _files.Add(f); return f; }

    /// <summary>Half a second of unsigned 8-bit I/Q recorded at centreHz, holding one station at
    /// offsetHz from it, carrying the tone, with a little noise. It loops without a seam.</summary>
    void Record(double centreHz, double offsetHz, Demod mode)
    {
        var rnd = new Random(1);
        int n = SdrReceiver.SampleRate / 2;
        var iq = new byte[2 * n];
        static byte U8(double x) => (byte)Math.Clamp(Math.Round(127.5 + 127.5 * x), 0, 255);
        for (int i = 0; i < n; i++)
        {
            double t = (double)i / SdrReceiver.SampleRate, tone = 2 * Math.PI * Tone * t;
            // AM: 50% modulation; FM: 50 kHz deviation.
            double amp = mode == Demod.AM ? 0.3 * (1 + 0.5 * Math.Cos(tone)) : 0.3;
            double phase = 2 * Math.PI * offsetHz * t + (mode == Demod.FM ? 50 * Math.Sin(tone) : 0);
            iq[2 * i] = U8(amp * Math.Cos(phase) + (rnd.NextDouble() - 0.5) * 0.02);
            iq[2 * i + 1] = U8(amp * Math.Sin(phase) + (rnd.NextDouble() - 0.5) * 0.02);
        }
        var path = TempFile();
        File.WriteAllBytes(path, iq);
        setenv("RTLSDR_IQ", path, 1);
        setenv("RTLSDR_IQ_HZ", ((long)centreHz).ToString(), 1);
    }

    /// <summary>Powers on as MainWindow does: settings first, then Start, audio to a new file.</summary>
    SdrReceiver Start(double freqHz, Demod mode, RtlModel model, SdrReceiver? rx = null)
    {
        _audio = TempFile();
        setenv("WAVEOUT_FILE", _audio, 1);
        rx ??= new SdrReceiver { Volume = 0.5f, Vintage = true };
        rx.Configure(freqHz, mode, model, 0, 0, false);
        rx.Start();
        return rx;
    }

    static bool WaitFor(Func<bool> done, double seconds = 6)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!done() && DateTime.UtcNow < end) Thread.Sleep(20);
        return done();
    }

    /// <summary>The audio played from now on, after the first second.</summary>
    float[] Listen()
    {
        const int Skip = SdrReceiver.AudioRate * 4, Take = SdrReceiver.AudioRate / 2 * 4;
        long from = new FileInfo(_audio).Length;
        Assert.True(WaitFor(() => new FileInfo(_audio).Length >= from + Skip + Take), "no audio played");
        var bytes = File.ReadAllBytes(_audio);
        var audio = new float[Take / 4];
        Buffer.BlockCopy(bytes, (int)from + Skip, audio, 0, Take);
        return audio;
    }

    /// <summary>The audio carries the tone: its zero crossings give the tone's frequency.</summary>
    static void AssertTone(float[] audio)
    {
        int crossings = 0;
        for (int i = 1; i < audio.Length; i++) if (audio[i - 1] < 0 != audio[i] < 0) crossings++;
        Assert.InRange(crossings / 2.0 / audio.Length * SdrReceiver.AudioRate, Tone * 0.95, Tone * 1.05);
    }

    [Theory]
    [InlineData(Demod.AM, 999e3)]
    [InlineData(Demod.FM, 100e6)]
    public void V4_HearsStation150kHzBelowTheCentre(Demod mode, double freqHz)
    {
        Record(freqHz + 150e3, -150e3, mode);
        using var rx = Start(freqHz, mode, RtlModel.V4);
        AssertTone(Listen());
        Assert.Equal("In ascolto", rx.Status);
        Assert.InRange(rx.SignalDb, -20, 0);
    }

    [Fact]
    public void V3_DirectSampling_HearsMediumWave_AndAbove14MHzAt28_8MHzLessItsFrequency()
    {
        Record(999e3, 0, Demod.AM);
        using (var rx = Start(999e3, Demod.AM, RtlModel.V3Direct)) AssertTone(Listen());

        Record(28.8e6 - 15.77e6, 0, Demod.AM);
        using (var rx = Start(15.77e6, Demod.AM, RtlModel.V3Direct)) AssertTone(Listen());
    }

    [Fact]
    public void InvertIq_HearsStationOfMirroredRecording()
    {
        // Mirrored, the station lies 150 kHz above the centre instead of below.
        Record(999e3 + 150e3, 150e3, Demod.AM);
        using var rx = Start(999e3, Demod.AM, RtlModel.V4);
        Listen();
        Assert.True(rx.SignalDb < -30, $"heard {rx.SignalDb} dB without invert");

        rx.Configure(999e3, Demod.AM, RtlModel.V4, 0, 0, invertIq: true);
        AssertTone(Listen());
        Assert.True(rx.SignalDb > -20);
    }

    [Fact]
    public void BandChange_V3_FromMediumWaveToFm_RestartsCapture_AndHearsFm()
    {
        Record(100e6 + 150e3, -150e3, Demod.FM);
        using var rx = Start(999e3, Demod.AM, RtlModel.V3Direct);
        Assert.True(WaitFor(() => new FileInfo(_audio).Length > 0));

        rx.Configure(100e6, Demod.FM, RtlModel.V3Direct, 0, 0, false);
        AssertTone(Listen());
        Assert.True(rx.IsRunning);
        Assert.Equal("In ascolto", rx.Status);
    }

    [Fact]
    public void SwitchedOffAndOnAgain_HearsTheStationAgain()
    {
        Record(999e3 + 150e3, -150e3, Demod.AM);
        using var rx = Start(999e3, Demod.AM, RtlModel.V4);
        Assert.True(WaitFor(() => rx.SignalDb > -20));
        rx.Stop();

        Start(999e3, Demod.AM, RtlModel.V4, rx);
        AssertTone(Listen());
    }

    [Fact]
    public void NoDongle_StatusSaysSo_AndReceiverIsNotRunning()
    {
        setenv("RTLSDR_IQ", Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".iq"), 1);
        using var rx = Start(999e3, Demod.AM, RtlModel.V4);
        Assert.True(WaitFor(() => !rx.IsRunning));
        Assert.Equal("Nessun RTL-SDR trovato (driver Zadig?)", rx.Status);
    }
}
