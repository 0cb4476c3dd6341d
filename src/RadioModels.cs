/*
 * Describes each selectable radio's look as a plain data object, plus a fixed list of five
 * presets. MainWindow fills its model picker from RadioModels.All in array order, applies entry 0
 * at startup and passes the chosen entry to ApplyModel, which reads every field. Adding a preset
 * only means appending an entry here.
 */
using System.Windows;
using System.Windows.Media;

namespace ValveRadioSdr;

/// <summary>
/// Name and Material are init-only; every other member is a public mutable field set by object
/// initializers.
/// </summary>
public sealed class RadioModel
{
    public string Name { get; init; } = "";
    public CabinetMaterial Material { get; init; }
    /// <summary>
    /// Passed with the material and cabinet colours to Cabinet.Apply; 1 unless an entry sets it.
    /// </summary>
    public int Seed = 1;

    public Color CabLight, CabMid, CabDark, Grain;
    /// <summary>
    /// WPF CornerRadius order is top-left, top-right, bottom-right, bottom-left, so (90, 90, 45,
    /// 45) rounds the top corners twice as much as the bottom.
    /// </summary>
    public CornerRadius Radii;

    public bool SpeakerLeft = true;
    /// <summary>
    /// Star width of the speaker column against 1 for the control panel, whichever side the speaker
    /// is on.
    /// </summary>
    public double SpeakerRatio = 1.0;
    public SpeakerStyle Speaker;
    public Color SpkLight, SpkDark;

    public Color PanelLight, PanelDark, Frame;

    public Color KnobLight, KnobMid, KnobDark, KnobPointer;

    /// <summary>
    /// Label becomes one solid brush shared by both knob captions and the brand text.
    /// </summary>
    public Color FaceTop, FaceBottom, Ink, Lamp, Label;

    /// <summary>
    /// Only when true does ApplyModel make the tuning eye visible.
    /// </summary>
    public bool MagicEye;
}

public static class RadioModels
{
    /// <summary>
    /// Unpacks 0xRRGGBB. Each shift moves a channel to the low 8 bits and the byte cast drops the
    /// rest, e.g. 0x123456 gives R 0x12, G 0x34, B 0x56.
    /// </summary>
    private static Color C(int rgb) => Color.FromRgb((byte)(rgb >> 16), (byte)(rgb >> 8), (byte)rgb);

    /// <summary>
    /// Index here equals the picker index, so reordering changes which model loads first. Only the
    /// fourth entry enables MagicEye.
    /// </summary>
    public static readonly RadioModel[] All =
    {
        new()
        {
            // Each entry sets every colour ApplyModel reads. An omitted colour would stay
            // default(Color), which is fully transparent.
            Name = "Telefunken (stile anni '40, legno)",
            Material = CabinetMaterial.Wood, Seed = 11,
            CabLight = C(0xC8843F), CabMid = C(0x9B5F28), CabDark = C(0x5E3A1C),
            Grain = C(0x3E2210),
            Radii = new CornerRadius(90, 90, 45, 45),
            SpeakerLeft = true, SpeakerRatio = 1.05,
            Speaker = SpeakerStyle.Slots,
            SpkLight = C(0xB07A5A), SpkDark = C(0x4E2E1E),
            PanelLight = C(0x9A6A44), PanelDark = C(0x6C4630),
            Frame = C(0x8A5B36),
            KnobLight = C(0x9A5540), KnobMid = C(0x4A1B14), KnobDark = C(0x220A07),
            KnobPointer = C(0xF0E2C0),
            FaceTop = C(0xF1EEC9), FaceBottom = C(0xD8D3A2),
            Ink = C(0x2A2016), Lamp = C(0xFFBE64), Label = C(0x2A1A10)
        },
        new()
        {
            Name = "Bush DAC90 (stile anni '50, bakelite)",
            Material = CabinetMaterial.Bakelite, Seed = 23,
            CabLight = C(0x8A4A28), CabMid = C(0x5A2A14), CabDark = C(0x2A1209),
            Grain = C(0xC08050),
            Radii = new CornerRadius(130, 130, 55, 55),
            SpeakerLeft = false, SpeakerRatio = 0.85,
            Speaker = SpeakerStyle.Cloth,
            SpkLight = C(0xD9C79A), SpkDark = C(0x8C7A52),
            PanelLight = C(0xD8D2C0), PanelDark = C(0xA29B86),
            Frame = C(0xB8A06A),
            KnobLight = C(0xFFF6DC), KnobMid = C(0xD8C9A0), KnobDark = C(0x8A7A52),
            KnobPointer = C(0x3A2A10),
            FaceTop = C(0xF7E6B8), FaceBottom = C(0xE4CD8E),
            Ink = C(0x3A2410), Lamp = C(0xFFAA46), Label = C(0x2A2216)
        },
        new()
        {
            Name = "Zenith Trans-Oceanic (stile anni '50, pelle)",
            Material = CabinetMaterial.Leather, Seed = 5,
            CabLight = C(0x2E2E2E), CabMid = C(0x1A1A1A), CabDark = C(0x0A0A0A),
            Grain = C(0x555555),
            Radii = new CornerRadius(34, 34, 24, 24),
            SpeakerLeft = true, SpeakerRatio = 0.75,
            Speaker = SpeakerStyle.Round,
            SpkLight = C(0xD6D6D6), SpkDark = C(0x6A6A6A),
            PanelLight = C(0xC8C8C8), PanelDark = C(0x7C7C7C),
            Frame = C(0x2E2E2E),
            KnobLight = C(0xFFFFFF), KnobMid = C(0xA8A8A8), KnobDark = C(0x404040),
            KnobPointer = C(0x101010),
            FaceTop = C(0xFAF8EE), FaceBottom = C(0xE6E3D0),
            Ink = C(0x14110C), Lamp = C(0xFFEBBE), Label = C(0x151515)
        },
        new()
        {
            Name = "Grundig Majestic (stile anni '50, noce + occhio magico)",
            Material = CabinetMaterial.Wood, Seed = 31,
            CabLight = C(0x7A4A2A), CabMid = C(0x4E2C16), CabDark = C(0x24120A),
            Grain = C(0x160A04),
            Radii = new CornerRadius(60, 60, 40, 40),
            SpeakerLeft = true, SpeakerRatio = 1.0,
            Speaker = SpeakerStyle.Cloth,
            SpkLight = C(0xC9B27A), SpkDark = C(0x6E5B30),
            PanelLight = C(0xC9A24A), PanelDark = C(0x8A6A22),
            Frame = C(0x7A5A20),
            KnobLight = C(0xFBF3DA), KnobMid = C(0xD6C79A), KnobDark = C(0x8C7B50),
            KnobPointer = C(0x1A1208),
            FaceTop = C(0xE8F2D8), FaceBottom = C(0xCFE2B8),
            Ink = C(0x1C2A14), Lamp = C(0xBEFFAA), Label = C(0x2A2008),
            MagicEye = true
        },
        new()
        {
            Name = "Philips Philetta (stile anni '30, bakelite avorio)",
            Material = CabinetMaterial.Bakelite, Seed = 47,
            CabLight = C(0xEADDB8), CabMid = C(0xC9B67F), CabDark = C(0x7A6535),
            Grain = C(0x9A8450),
            Radii = new CornerRadius(170, 170, 30, 30),
            SpeakerLeft = true, SpeakerRatio = 0.9,
            Speaker = SpeakerStyle.Round,
            SpkLight = C(0xC08A3E), SpkDark = C(0x5A3A14),
            PanelLight = C(0x7A4A2A), PanelDark = C(0x4A2A14),
            Frame = C(0x3A2210),
            KnobLight = C(0x9A5540), KnobMid = C(0x4A1B14), KnobDark = C(0x220A07),
            KnobPointer = C(0xF0E2C0),
            FaceTop = C(0xFFE6A8), FaceBottom = C(0xF0C874),
            Ink = C(0x3A1C08), Lamp = C(0xFFA03C), Label = C(0xF0DDB0)
        }
    };
}
