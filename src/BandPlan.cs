using System;
using System.IO;
using System.Linq;

namespace ValveRadioSdr;

/// <summary>A named fixed station (HFCC list).</summary>
public sealed class Station
{
    /// <summary>Carrier frequency (Hz).</summary>
    public double Hz { get; init; }
    /// <summary>Display name.</summary>
    public string Name { get; init; } = "";
}

/// <summary>A band of the radio dial: tuning bounds + how to draw its scale.</summary>
public sealed class Band
{
    public string Name { get; init; } = "";
    /// <summary>
    /// In All, every band has Min below Max and keeps its Segments ranges inside that span.
    /// </summary>
    public double Min { get; init; }          // Hz
    public double Max { get; init; }          // Hz
    public Demod Mode { get; init; }

    public double Step { get; init; }     // Hz
    /// <summary>
    /// In every band of All, Snap is finer than Step, e.g. 50 kHz against 100 kHz on FM.
    /// </summary>
    public double Snap { get; init; }     // Hz
    public double Sweep { get; init; }
    public double[] Metres { get; init; } = Array.Empty<double>();
    /// <summary>Major tick spacing (Hz); labels = f / LabelDiv.</summary>
    public double Major { get; init; }
    /// <summary>Minor tick spacing (Hz).</summary>
    public double Minor { get; init; }
    /// <summary>Label divisor: 1e6 = show MHz, 1e3 = show kHz.</summary>
    public double LabelDiv { get; init; }
    /// <summary>Display unit for the band readout.</summary>
    public string Unit => LabelDiv >= 1e6 ? "MHz" : "kHz";
    /// <summary>Broadcast allocations marked on the scale (Hz ranges).</summary>
    public (double A, double B)[] Segments { get; init; } = Array.Empty<(double, double)>();
}

/// <summary>Loads the HFCC station list and holds the band plan for the dial and the retuner.</summary>
public static class BandPlan
{
    /// <summary>Parses the HFCC list: <c>freq(kHz); 'name'</c> entries, <c>#</c> comments, CRLF tolerated.</summary>
    /// <param name="path">Path to the station list.</param>
    /// <returns>The parsed stations (empty if the file is missing or unreadable).</returns>
    public static System.Collections.Generic.List<Station> LoadStations(string path)
    {
        var list = new System.Collections.Generic.List<Station>();
        try
        {
            // A missing file yields an empty list. ReadAllLines reads the whole file before any
            // station is added, so a read error caught below also yields an empty list.
            if (!File.Exists(path)) return list;
            foreach (var raw in File.ReadAllLines(path))
            {
                // Trim drops surrounding whitespace, so an indented '#' still marks a comment
                // line.
                var l = raw.Trim();
                if (l.Length == 0 || l.StartsWith('#')) continue;
                // Split at the first semicolon only, so a station name may itself contain
                // semicolons.
                var parts = l.Split(';', 2);
                if (parts.Length < 2) continue;
                // A decimal comma becomes a point and the text is parsed with the invariant
                // culture, so "6055,5" and "6055.5" both give 6,055,500 Hz. A line whose frequency
                // fails to parse is skipped without notice.
                if (double.TryParse(parts[0].Trim().Replace(',', '.'),
                        System.Globalization.NumberStyles.Float,
                        System.Globalization.CultureInfo.InvariantCulture, out double khz))
                    list.Add(new Station { Hz = khz * 1000.0, Name = parts[1].Trim() });
            }
        }
        catch { }
        return list;
    }
    /// <summary>All coverable bands, from FM down to MW; C2 includes all of 41 m.</summary>
    public static readonly Band[] All =
    {
        new() { Name="FM", Min=87.5e6, Max=108.0e6, Mode=Demod.FM,
                Step=100e3, Snap=50e3, Sweep=1440,
                Major=2e6, Minor=500e3, LabelDiv=1e6,
                Segments=new (double,double)[]{ (87.5e6,108.0e6) } },
        new() { Name="C2", Min=5.8e6,  Max=10.2e6, Mode=Demod.AM,
                Step=5e3, Snap=500, Sweep=2160,
                Metres=new[]{50.0,45,40,35,30},
                Major=1e6, Minor=100e3, LabelDiv=1e6,
                Segments=new (double,double)[]{ (5.9e6,6.2e6),(7.2e6,7.45e6),(9.4e6,9.9e6) } },
        new() { Name="C1", Min=11.4e6, Max=16.0e6, Mode=Demod.AM,
                Step=5e3, Snap=500, Sweep=2160,
                Metres=new[]{26.0,25,24,23,22,21,20,19},
                Major=1e6, Minor=100e3, LabelDiv=1e6,
                Segments=new (double,double)[]{ (11.6e6,12.1e6),(13.57e6,13.87e6),(15.1e6,15.8e6) } },
        new() { Name="C3", Min=17.4e6, Max=22.0e6, Mode=Demod.AM,
                Step=5e3, Snap=500, Sweep=2160,
                Metres=new[]{17.0,16,15,14},
                Major=1e6, Minor=100e3, LabelDiv=1e6,
                Segments=new (double,double)[]{ (17.48e6,17.9e6),(18.9e6,19.02e6),(21.45e6,21.85e6) } },
        new() { Name="M",  Min=520e3,  Max=1710e3,  Mode=Demod.AM,
                Step=9e3, Snap=1000, Sweep=1080,
                Metres=new[]{550.0,500,450,400,350,300,250,200},
                Major=100e3, Minor=50e3, LabelDiv=1000,
                Segments=new (double,double)[]{ (531e3,1602e3) } },
    };
}
