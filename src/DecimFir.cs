/*
 * Low-pass filters successive blocks of I/Q samples and keeps every m-th output, computing only
 * those. The taps are built by LowPass, and Process is called once per block. Between calls it
 * carries the last taps-1 inputs and the offset of the next kept sample, so output runs on across
 * block boundaries.
 */
using System;

namespace ValveRadioSdr;

/// <summary>Filter then decimate: doing the two together means we only ever compute
/// the samples we're going to keep.</summary>
internal sealed class DecimFir
{
    private readonly float[] _h;
    private readonly int _m;
    private int _phase;
    private float[] _ci = Array.Empty<float>(), _cq = Array.Empty<float>();
    private readonly float[] _tailI, _tailQ;

    public DecimFir(float[] taps, int decimation)
    {
        _h = taps; _m = decimation;
        _tailI = new float[taps.Length - 1]; _tailQ = new float[taps.Length - 1];
    }

    public static float[] LowPass(int taps, double cutoffHz, double fs)
    {
        // An even count is raised by one so there is a centre tap; 64 becomes 65.
        if (taps % 2 == 0) taps++;
        var h = new float[taps];
        double mid = (taps - 1) / 2.0, wc = 2 * Math.PI * cutoffHz / fs, sum = 0;
        for (int i = 0; i < taps; i++)
        {
            double t = i - mid, x = t == 0 ? wc / Math.PI : Math.Sin(wc * t) / (Math.PI * t);
            double w = 0.54 - 0.46 * Math.Cos(2 * Math.PI * i / (taps - 1));
            h[i] = (float)(x * w); sum += h[i];
        }
        // Dividing by the sum gives the filter unity gain at DC.
        for (int i = 0; i < taps; i++) h[i] = (float)(h[i] / sum);
        return h;
    }

    // Writes the decimated outputs, returns how many were actually written.
    public int Process(float[] xi, float[] xq, int n, float[] yi, float[] yq)
    {
        int taps = _h.Length, hist = taps - 1;
        // Grows only. It holds the history first, then the new block.
        if (_ci.Length < n + hist) { _ci = new float[n + hist]; _cq = new float[n + hist]; }

        Array.Copy(_tailI, 0, _ci, 0, hist);
        Array.Copy(_tailQ, 0, _cq, 0, hist);
        Array.Copy(xi, 0, _ci, hist, n);
        Array.Copy(xq, 0, _cq, hist, n);

        int count = 0;
        int i = _phase;
        for (; i < n; i += _m)
        {
            float si = 0, sq = 0;
            for (int k = 0; k < taps; k++)
            {
                float c = _h[k]; si += c * _ci[i + k]; sq += c * _cq[i + k];
            }
            yi[count] = si; yq[count] = sq; count++;
        }
        // The next kept sample's offset into the following block; with n=10, m=4 and phase 0,
        // outputs come at 0, 4 and 8, and phase becomes 2.
        _phase = i - n;

        // The last hist inputs become the next call's history.
        Array.Copy(_ci, n, _tailI, 0, hist);
        Array.Copy(_cq, n, _tailQ, 0, hist);
        return count;
    }
}
