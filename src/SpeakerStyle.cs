/*
 * Defines an enum whose three values name speaker styles.
 */
using System.Windows;
using System.Windows.Controls;

namespace ValveRadioSdr
{
    public enum SpeakerStyle
    {
        Slots,
        Cloth,
        Round
    }
}
