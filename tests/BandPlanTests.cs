/*
 * Tests station-list loading and the band table. A temp file mixing comments, blanks and malformed
 * lines must give only its three parseable entries, in file order. A path that does not exist must
 * give an empty list. The stations.csv copied beside the test binaries must hold at least one
 * named station inside each of bands C2, C1 and C3.
 */
using ValveRadioSdr;
using Xunit;

public class BandPlanTests
{
    [Fact]
    public void LoadStations_ReadsFrequencyAndName_SkippingWhatIsNotAStation()
    {
        var path = Path.GetTempFileName();
        File.WriteAllLines(path, new[]
        {
            "# comment",
            "   # indented comment",
            "",
            "6055,5; Radio Decimal",
            "9420 ; Name; with; semicolons ",
            "no semicolon here",
            "abc; Not a frequency",
            "15770;WRMI",
        });
        var list = BandPlan.LoadStations(path);
        File.Delete(path);

        // "6055,5" becomes 6 055 500 Hz, so the first field is kHz with a comma decimal. The name
        // is everything after the first semicolon, trimmed, so later semicolons stay in it.
        Assert.Equal(new[] { 6_055_500.0, 9_420_000.0, 15_770_000.0 }, list.Select(s => s.Hz));
        Assert.Equal(new[] { "Radio Decimal", "Name; with; semicolons", "WRMI" }, list.Select(s => s.Name));
    }

    [Fact]
    public void LoadStations_MissingFile_GivesEmptyList()
        => Assert.Empty(BandPlan.LoadStations(Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".csv")));

    [Fact]
    public void ShippedStations_LieInEachShortwaveBand()
    {
        var stations = BandPlan.LoadStations(Path.Combine(AppContext.BaseDirectory, "stations.csv"));
        foreach (var name in new[] { "C2", "C1", "C3" })
        {
            var b = BandPlan.All.Single(b => b.Name == name);
            // Both band edges count as inside.
            Assert.Contains(stations, s => s.Hz >= b.Min && s.Hz <= b.Max && s.Name.Length > 0);
        }
    }
}
