using System.Windows;

namespace ValveRadioSdr;

/// <summary>WPF application entry point.</summary>
public partial class App : Application
{
}
