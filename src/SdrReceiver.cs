/*
 * Receives AM or FM from an RTL-SDR dongle and plays it through NAudio. Start runs a read thread
 * that opens the device, starts a DSP thread and runs the native capture; its callback copies each
 * buffer into a pooled Block and queues it, and the DSP thread filters, demodulates and shapes it
 * before PushAudio buffers it for playback. Configure only stores settings and marks them dirty,
 * and ApplyHw, called from either thread, sends just the changed values. A direct-sampling change
 * needs the capture cancelled and restarted, which the DSP thread requests through _restart.
 */
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using NAudio.Wave;

namespace ValveRadioSdr;

public sealed class SdrReceiver : IDisposable
{
    /// <summary>
    /// Two decimate-by-5 stages turn 1.2 MS/s into 1.2e6 / 25 = 48 kS/s, so these rates must stay a
    /// factor of 25 apart.
    /// </summary>
    public const int SampleRate = 1_200_000, AudioRate = 48_000;
    /// <summary>
    /// 131072 bytes hold 65536 interleaved I/Q byte pairs, the N that DspLoop sizes its work arrays
    /// for.
    /// </summary>
    private const int BlockBytes = 131072;
    /// <summary>
    /// Equals SampleRate / 8: without direct sampling the tuner is set 150 kHz above the station,
    /// and the DSP's fs/8 rotation moves the station back to 0 Hz.
    /// </summary>
    private const double Offset = 150_000;

    /// <summary>
    /// _lock guards _set and _dirty; _hwLock serializes ApplyHw and the _cur* cache, because the
    /// read and DSP threads both call it.
    /// </summary>
    private readonly object _lock = new();
    private readonly object _hwLock = new();
    private Settings _set = new() { Freq = 1.0e6, Mode = Demod.AM, Model = RtlModel.V3Direct };
    private bool _dirty = true;
    /// <summary>
    /// NaN and -1 never equal a real setting, so they force the next ApplyHw to resend gain and
    /// frequency.
    /// </summary>
    private double _curGain = double.NaN, _curHw = -1; private bool _curDirect;
    private int _curPpm; private int[] _gains = Array.Empty<int>();
    /// <summary>
    /// _restart is set by the DSP thread so ReadLoop starts a new capture after a cancel instead of
    /// treating the stop as an error.
    /// </summary>
    volatile bool _run, _restart; int _dropped;
    IntPtr _dev;
    Thread? _readThread, _dspThread;
    RtlNative.ReadAsyncCb? _cb;
    private sealed class Block { public int Len; public readonly byte[] Data = new byte[BlockBytes]; }
    private struct Settings { public double Freq, Gain; public Demod Mode; public RtlModel Model; public int Ppm; public bool Invert; }
    readonly BlockingCollection<Block> _full = new(16);
    readonly ConcurrentQueue<Block> _free = new();
    WaveOutEvent? _out; BufferedWaveProvider? _buf; bool _playing;

    public volatile float Volume = 0.5f;
    public volatile bool Vintage = true;
    public volatile string Status = "Spenta";
    public volatile float SignalDb = -120;
    public bool IsRunning => _run;
    public int Dropped => Volatile.Read(ref _dropped);

    /// <summary>
    /// Replaces all settings at once under _lock; the device is untouched here, the change reaches
    /// it at the next ApplyHw and the demodulator at its next block.
    /// </summary>
    public void Configure(double freqHz, Demod mode, RtlModel model, double gainDb, int ppm, bool invertIq)
    {
        lock (_lock)
        {
            _set = new Settings { Freq = freqHz, Mode = mode, Model = model, Gain = gainDb, Ppm = ppm, Invert = invertIq };
            _dirty = true;
        }
    }

    public void Start()
    {
        // A capture that ended on its own (an error) still holds its audio output: Stop releases it.
        if (_run) return; Stop(); _run = true; _restart = false; _playing = false; Volatile.Write(ref _dropped, 0);
        lock (_lock) _dirty = true;
        Status = "Avvio...";
        // Leftover blocks from a previous run are drained and the pool rebuilt, with 24 blocks so
        // some stay free for the callback while 16 wait in _full.
        while (_full.TryTake(out _)) { }
        _free.Clear();
        for (int i = 0; i < 24; i++) _free.Enqueue(new Block());

        _buf = new BufferedWaveProvider(WaveFormat.CreateIeeeFloatWaveFormat(AudioRate, 1))
        { BufferDuration = TimeSpan.FromSeconds(1), DiscardOnBufferOverflow = true, ReadFully = true };
        _out = new WaveOutEvent { DesiredLatency = 100, NumberOfBuffers = 2 };
        _out.Init(_buf);

        _readThread = new Thread(ReadLoop) { IsBackground = true, Name = "RTL-SDR read", Priority = ThreadPriority.AboveNormal };
        _readThread.Start();
    }

    public void Stop()
    {
        if (_readThread == null && _out == null) return;
        _run = false;
        // The handle is copied because ReadLoop zeroes _dev on exit; cancelling makes
        // rtlsdr_read_async return so ReadLoop sees _run is false.
        try { var d = _dev; if (d != IntPtr.Zero) RtlNative.rtlsdr_cancel_async(d); } catch { }
        _readThread?.Join(3000);
        _dspThread?.Join(2000);
        _readThread = null; _dspThread = null;
        try { _out?.Stop(); _out?.Dispose(); } catch { }
        _out = null; _buf = null;
        Status = "Spenta";
    }

    public void Dispose() => Stop();

    // --- configurazione hardware (direct sampling per V3, AGC/guadagno, PPM) ---
    private bool ApplyHw(IntPtr dev, bool streaming)
    {
        lock (_hwLock)
        {
            // The snapshot and the clearing of dirty happen in one step, so a Configure arriving
            // afterwards marks dirty again rather than being lost.
            Settings s; lock (_lock) { if (!_dirty) return false; s = _set; _dirty = false; }
            bool direct = s.Model == RtlModel.V3Direct && s.Freq < 28.8e6;
            if (direct != _curDirect)
            {
                // While streaming the mode cannot switch, so dirty is restored and true tells the
                // DSP thread to cancel the capture; ReadLoop then calls this with streaming false
                // and the switch is made. Resetting _curHw forces a retune in the new mode.
                if (streaming) { lock (_lock) _dirty = true; return true; } // serve riavviare lo streaming
                RtlNative.rtlsdr_set_direct_sampling(dev, direct ? 2 : 0); _curDirect = direct; _curHw = -1;
            }
            if (s.Ppm != _curPpm) { RtlNative.rtlsdr_set_freq_correction(dev, s.Ppm); _curPpm = s.Ppm; }
            if (s.Gain != _curGain)
            {
                if (s.Gain <= 0) { RtlNative.rtlsdr_set_tuner_gain_mode(dev, 0); RtlNative.rtlsdr_set_agc_mode(dev, 1); }
                else
                {
                    RtlNative.rtlsdr_set_agc_mode(dev, 0); RtlNative.rtlsdr_set_tuner_gain_mode(dev, 1);
                    // Manual gain snaps to the nearest supported value in tenths of a dB: with
                    // gains [254, 280, 297] and 28.5 dB, tenth is 285 and 280 wins by 5. With an
                    // empty list the raw 285 is sent.
                    int tenth = (int)(s.Gain * 10), pick = tenth, best = int.MaxValue;
                    foreach (var gg in _gains) { int d = Math.Abs(gg - tenth); if (d < best) { best = d; pick = gg; } }
                    RtlNative.rtlsdr_set_tuner_gain(dev, pick);
                }
                _curGain = s.Gain;
            }
            // Direct sampling runs at 28.8 MHz, so above 14.4 MHz a station appears at 28.8 MHz
            // minus its frequency: 20 MHz tunes as 8.8 MHz with a mirrored spectrum, undone in
            // DspLoop. Otherwise the tuner sits Offset above the station, so 1 MHz on a V4 tunes
            // 1.15 MHz.
            double hw = direct ? (s.Freq > 14.4e6 ? 28.8e6 - s.Freq : s.Freq) : s.Freq + Offset;
            if (hw != _curHw) { RtlNative.rtlsdr_set_center_freq(dev, (uint)Math.Round(hw)); _curHw = hw; }
            return false;
        }
    }

    /// <summary>
    /// Runs on the native capture thread for each buffer and never waits: a missing free block or a
    /// full queue counts a drop, and a rejected block goes back to the pool.
    /// </summary>
    void OnData(IntPtr buf, uint len, IntPtr ctx)
    {
        if (!_run || len == 0) return;
        if (_free.TryDequeue(out var b))
        {
            int n = (int)Math.Min(len, (uint)BlockBytes);
            Marshal.Copy(buf, b.Data, 0, n); b.Len = n;
            if (!_full.TryAdd(b)) { _free.Enqueue(b); Interlocked.Increment(ref _dropped); }
        }
        else Interlocked.Increment(ref _dropped);
    }

    void ReadLoop()
    {
        IntPtr dev = IntPtr.Zero;
        try
        {
            if (RtlNative.rtlsdr_get_device_count() == 0) { Status = "Nessun RTL-SDR trovato (driver Zadig?)"; _run = false; return; }
            if (RtlNative.rtlsdr_open(out dev, 0) != 0) { Status = "Impossibile aprire l'RTL-SDR (occupato?)"; _run = false; return; }
            _dev = dev;
            // A freshly opened device holds its own defaults (no direct sampling, no PPM correction):
            // the cache starts from them again, so ApplyHw sends the settings to this device.
            lock (_hwLock) { _curGain = double.NaN; _curHw = -1; _curDirect = false; _curPpm = 0; }
            RtlNative.rtlsdr_set_sample_rate(dev, SampleRate);
            int ng = RtlNative.rtlsdr_get_tuner_gains(dev, null!);
            if (ng > 0) { var g = new int[ng]; RtlNative.rtlsdr_get_tuner_gains(dev, g); _gains = g; }

            // Kept in a field so the delegate stays alive while native code holds its pointer.
            _cb = OnData;
            _dspThread = new Thread(DspLoop) { IsBackground = true, Name = "RTL-SDR dsp" };
            _dspThread.Start();
            Status = "In ascolto";

            while (_run)
            {
                // Each pass applies pending settings with streaming false, so a direct-sampling
                // switch requested by the DSP thread takes effect here; _restart is cleared before
                // the capture so blocks reach the DSP again.
                ApplyHw(dev, false);
                _restart = false;
                RtlNative.rtlsdr_reset_buffer(dev);
                // 12 buffer da 128 KB
                RtlNative.rtlsdr_read_async(dev, _cb, IntPtr.Zero, 12, BlockBytes);
                if (!_run) break; // rtlsdr_cancel_async fermato dall'utente
                // se la cattura e' terminata NON perche' e' stato chiesto uno stop:
                // riavvia solo se il DSP l'ha richiesto (cambio direct sampling); altrimenti arrendersi
                if (!_restart) { Status = "Errore di lettura (chiavetta scollegata?)"; _run = false; break; }
            }
        }
        catch (DllNotFoundException) { Status = "rtlsdr.dll / libusb-1.0.dll non trovate (cartella Native)"; _run = false; }
        catch (BadImageFormatException) { Status = "DLL a 32 bit: servono rtlsdr.dll x64"; _run = false; }
        catch (Exception ex) { Status = "Errore: " + ex.Message; _run = false; }
        finally
        {
            // _run is cleared so DspLoop leaves its loop, and the DSP thread is joined and _dev
            // zeroed before the handle is closed, so neither Stop nor DspLoop reaches a closed
            // device.
            _run = false;
            _dspThread?.Join(2000);
            _dev = IntPtr.Zero;
            if (dev != IntPtr.Zero) RtlNative.rtlsdr_close(dev);
        }
    }

    // --- DSP: FIR di canale e demodulazione (AM inviluppo / FM discriminatore) poi audio ---
    static (DecimFir channel, DecimFir audio) BuildChain(Demod m)
    {
        var channel = new DecimFir(DecimFir.LowPass(91, 90000, SampleRate), 5);        // IQ 1.2 MS/s -> 240 k S/s
        int ad = 5;                                                            // -> 48 k S/s
        var audio = m == Demod.AM
            ? new DecimFir(DecimFir.LowPass(63, 6000, 240000), ad)             // canale ~6 kHz
            : new DecimFir(DecimFir.LowPass(91, 15000, 240000), ad);           // audio FM ~15 kHz
        return (channel, audio);
    }

    void DspLoop()
    {
        try
        {
            const int N = 65536;
            float[] fi = new float[N], fq = new float[N];
            float[] si = new float[N / 5 + 8], sq = new float[N / 5 + 8];
            float[] zeroQ = new float[N / 5 + 8], dfm = new float[N / 5 + 8];
            float[] aud = new float[N / 25 + 8], scr = new float[N / 25 + 8], res = new float[N / 25 + 8];
            byte[] bytes = new byte[res.Length * 4];

            DecimFir? deciChannel = null, deciAud = null;
            Settings cur = default; bool haveCur = false, curInv = false;
            Demod curM = Demod.AM; bool curDirect = true, mirror = false;
            float[] rotI = new float[8], rotQ = new float[8]; int rotIdx = 0;
            float prevI = 0, prevQ = 0, fmA = 0, am = 0;
            float lp2 = 0, hp = 0, lp1 = 0, ramp = 0;
            float smDb = -120; int glitch = 0, tuneHold = 0;

            while (_run)
            {
                if (!_full.TryTake(out var b, 100)) continue;
                try
                {
                    // continue inside try still runs finally, so skipped blocks return to the
                    // pool.
                    if (_restart) continue; // stiamo per riavviare la cattura: svuota le code
                    // cambia parametri model/freq/mode (solo quando dirty)
                    Settings s; bool dirty;
                    lock (_lock) { s = _set; dirty = _dirty; }
                    // Returns true only when direct sampling must change. The capture is then
                    // cancelled and the read loop restarts it. A stale block can get here between
                    // two captures, where the cancel finds none running: the flag is cleared again
                    // and the settings stay dirty, so the next block asks once more.
                    if (dirty && ApplyHw(_dev, true))
                    {
                        _restart = true;
                        if (RtlNative.rtlsdr_cancel_async(_dev) != 0) _restart = false;
                        continue;
                    }
                    bool nowDirect = s.Model == RtlModel.V3Direct && s.Freq < 28.8e6;
                    if (!haveCur || s.Mode != curM)
                    {
                        var ch = BuildChain(s.Mode);
                        deciChannel = ch.channel; deciAud = ch.audio; curM = s.Mode;
                        prevI = prevQ = fmA = am = 0f;
                    }
                    if (!haveCur || s.Invert != curInv)
                    {
                        // Table for multiplying by e^(±j·2πk/8): the + sign shifts the spectrum up
                        // by fs/8, moving a station at -150 kHz to 0 Hz; Invert flips the sign for
                        // a mirrored IQ spectrum.
                        double sg = s.Invert ? -1 : 1;
                        for (int k = 0; k < 8; k++)
                        { rotI[k] = (float)Math.Cos(2 * Math.PI * k / 8); rotQ[k] = (float)(sg * Math.Sin(2 * Math.PI * k / 8)); }
                    }
                    // A jump over 20 kHz or a direct-mode switch mutes one whole block; any
                    // frequency change also fades the next 96 samples in, from 0 up to 95/96,
                    // about 2 ms at 48 kHz.
                    if (haveCur && (Math.Abs(s.Freq - cur.Freq) > 20000 || nowDirect != curDirect)) tuneHold = 1;
                    if (!haveCur || s.Freq != cur.Freq) glitch = 96;
                    mirror = nowDirect && s.Freq > 14.4e6;
                    curDirect = nowDirect;
                    cur = s; curInv = s.Invert; haveCur = true;

                    var d = b.Data;
                    int n = b.Len / 2;
                    // senza direct sampling: rotazione di fs/8 (8 valori/ciclo) per riportare a 0 Hz l'offset di sintonia
                    if (!curDirect)
                    {
                        for (int i = 0; i < n; i++)
                        {
                            float I = (d[2 * i] - 127.5f) / 127.5f;
                            float Q = (d[2 * i + 1] - 127.5f) / 127.5f;
                            float ci = rotI[rotIdx], cq = rotQ[rotIdx];
                            // The phase index wraps 0..7 and carries over between blocks, so the
                            // rotation stays continuous.
                            rotIdx = (rotIdx + 1) & 7;
                            fi[i] = I * ci - Q * cq;
                            fq[i] = I * cq + Q * ci;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < n; i++)
                        {
                            // No rotation here: direct mode tunes the station itself, and negating
                            // Q undoes the mirroring above 14.4 MHz.
                            fi[i] = (d[2 * i] - 127.5f) / 127.5f;
                            float q = (d[2 * i + 1] - 127.5f) / 127.5f;
                            fq[i] = mirror ? -q : q;
                        }
                    }
                    int sN = deciChannel!.Process(fi, fq, n, si, sq);
                    // Mean channel power in dB, smoothed 0.8/0.2 per block (a full block is 65536
                    // / 1.2e6 ≈ 54.6 ms); the 1e-12 floors a silent or empty block at -120 dB.
                    double pw = 0; for (int i = 0; i < sN; i++) pw += si[i] * (double)si[i] + sq[i] * (double)sq[i];
                    smDb = smDb * 0.8f + 0.2f * (float)(10.0 * Math.Log10(pw / Math.Max(sN, 1) + 1e-12));
                    SignalDb = smDb;

                    int aN;
                    if (curM == Demod.AM)
                    {
                        aN = deciAud!.Process(si, sq, sN, aud, scr);
                        for (int i = 0; i < aN; i++)
                        {
                            float mag = MathF.Sqrt(aud[i] * aud[i] + scr[i] * scr[i]);
                            // The carrier average is seeded from the first magnitude, then follows
                            // with a time constant of 1 / 0.00004 = 25000 samples; dividing by it
                            // sets the carrier to 1 and subtracting 1 leaves the modulation, so
                            // mag 1.2 over am 1.0 gives 0.2 × 0.8 = 0.16.
                            if (am <= 0f) am = mag;
                            am += (mag - am) * 0.00004f;    // AGC lenta (~0.5 s a 48 k) + rimozione portante
                            res[i] = (mag / (am + 1e-6f) - 1f) * 0.8f;
                        }
                    }
                    else
                    {
                        for (int i = 0; i < sN; i++)
                        {
                            float a = si[i], bq = sq[i];
                            float re = a * prevI + bq * prevQ;     // Re(s[n]·conj(s[n-1]))
                            float im = bq * prevI - a * prevQ;     // Im
                            // Phase step per sample at 240 kS/s; the factor is 240000 /
                            // (2π·75000), so a 75 kHz frequency deviation maps to 1.0.
                            dfm[i] = MathF.Atan2(im, re) * 0.5092958f;
                            prevI = a; prevQ = bq;
                        }
                        aN = deciAud!.Process(dfm, zeroQ, sN, aud, scr);
                        for (int i = 0; i < aN; i++)
                        {
                            // 0.341 = 1 - exp(-1 / (48000 × 50e-6)), the one-pole coefficient for
                            // a 50 µs time constant at 48 kHz.
                            fmA += 0.341f * (aud[i] - fmA); // de-enfasi 50 us @48 k
                            res[i] = fmA * 0.9f;
                        }
                    }

                    float v = Volume;
                    // Volume is squared and ramped in: ramp grows by each block's audio seconds /
                    // 2.5 and reaches 1 after 2.5 s, so volume 0.5 ends at 0.25 × 2.5 = 0.625.
                    float gain = v * v * 2.5f * Math.Min(1f, ramp);
                    ramp += (float)aN / AudioRate / 2.5f;  // rampa ~2.5 s dopo l'accensione
                    bool vintage = Vintage;
                    bool tuneMute = tuneHold > 0;
                    if (tuneHold > 0) tuneHold--;
                    for (int i = 0; i < aN; i++)
                    {
                        float x = res[i];
                        if (vintage)
                        {
                            // suono valvolare: passa-alto, passa-basso (solo AM) + saturazione tubo
                            hp += 0.0157f * (x - hp); x -= hp;                     // HPF ~120 Hz
                            if (curM == Demod.AM)
                            {
                                lp1 += 0.392f * (x - lp1);                       // LPF ~4 kHz
                                lp2 += 0.392f * (lp1 - lp2); x = lp2;            // secondo polo LPF ~4 kHz
                            }
                            x = MathF.Tanh(x * gain * 1.5f) * 0.8f;              // leggera saturazione
                        }
                        else x = Math.Clamp(x * gain, -1f, 1f);
                        if (tuneMute) x = 0f;
                        if (glitch > 0) { x *= 1f - glitch / 96f; glitch--; }
                        res[i] = x;
                    }
                    PushAudio(res, aN, bytes);
                }
                finally { _free.Enqueue(b); }
            }
        }
        catch (Exception ex) { Status = "Errore DSP: " + ex.Message; _run = false; }
    }

    void PushAudio(float[] aud, int n, byte[] bytes)
    {
        var buf = _buf; var o = _out; if (buf == null || o == null) return;
        double buffered = buf.BufferedDuration.TotalMilliseconds;
        // Samples are added only below 450 ms buffered, otherwise the block is dropped and
        // counted; playback starts at 250 ms and pauses below 20 ms, so about five full blocks of
        // ≈54.6 ms are queued before sound begins.
        if (buffered < 450)
        {
            Buffer.BlockCopy(aud, 0, bytes, 0, n * 4);
            buf.AddSamples(bytes, 0, n * 4);
            buffered += n * 1000.0 / AudioRate;
        }
        else Interlocked.Increment(ref _dropped);
        if (!_playing) { if (buffered >= 250) { o.Play(); _playing = true; } }
        else if (buffered < 20) { o.Pause(); _playing = false; }
    }
}
