using ValveRadioSdr;
using Xunit;

public class DecimFirTests
{
    [Fact]
    public void Process_KeepsEveryMthSample_CarryingThePhaseIntoTheNextBlock()
    {
        // One unit tap passes the input through, so the outputs show which samples were kept.
        var fir = new DecimFir(new[] { 1f }, 4);
        var yi = new float[8]; var yq = new float[8];

        float[] first = Enumerable.Range(0, 10).Select(i => (float)i).ToArray();
        // Indices 0, 4 and 8 of the ten inputs are kept, giving three outputs.
        Assert.Equal(3, fir.Process(first, first, 10, yi, yq));
        Assert.Equal(new[] { 0f, 4, 8 }, yi.Take(3));

        float[] second = Enumerable.Range(10, 10).Select(i => (float)i).ToArray();
        // The last kept index was 8, so the next are 12 and 16; 20 would fall in a later block.
        Assert.Equal(2, fir.Process(second, second, 10, yi, yq));
        Assert.Equal(new[] { 12f, 16 }, yi.Take(2));
        Assert.Equal(new[] { 12f, 16 }, yq.Take(2));
    }

    [Fact]
    public void LowPass_PassesToneBelowCutoff_AndTakesOutToneWellAbove()
    {
        static double OutputRms(double toneHz)
        {
            const double fs = 240000; const int n = 24000;
            // Decimating 240 kHz by 5 gives a 48 kHz output rate with a 6 kHz cutoff.
            var fir = new DecimFir(DecimFir.LowPass(63, 6000, fs), 5);
            var xi = new float[n]; var xq = new float[n];
            for (int i = 0; i < n; i++)
            {
                xi[i] = (float)Math.Cos(2 * Math.PI * toneHz * i / fs);
                xq[i] = (float)Math.Sin(2 * Math.PI * toneHz * i / fs);
            }
            // With M=5, n/5+1 is room for every possible output.
            var yi = new float[n / 5 + 1]; var yq = new float[n / 5 + 1];
            int count = fir.Process(xi, xq, n, yi, yq);
            // Past the filter's start-up, the magnitude of the complex tone.
            return Math.Sqrt(Enumerable.Range(20, count - 20).Average(i => yi[i] * yi[i] + yq[i] * yq[i]));
        }

        Assert.InRange(OutputRms(1000), 0.95, 1.05);
        // 30 kHz is five times the cutoff and must come out below 0.01, roughly 40 dB down.
        Assert.InRange(OutputRms(30000), 0, 0.01);
    }
}
