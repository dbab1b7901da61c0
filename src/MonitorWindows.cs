/*
 * Reads the primary display's current resolution and its list of modes through
 * EnumDisplaySettings, using a DEVMODE struct laid out for the Unicode version of the call. Nativa
 * falls back to WPF's SystemParameters when the call fails or reports a width of zero. Suportadas
 * returns each width and height pair once, in the order the system lists them, so modes that
 * differ only in refresh rate or color depth collapse into one.
 */
using System.Runtime.InteropServices;
using System.Windows;

namespace DranoDex;

/// <summary>Resolução do monitor principal e modos que ele aceita (user32 EnumDisplaySettings).</summary>
public static class MonitorWindows
{
    /// <summary>
    /// Passing -1 as the mode index asks for the settings in use now rather than an entry of the
    /// mode list.
    /// </summary>
    private const int ConfiguracaoAtual = -1;

    public static (int Largura, int Altura) Nativa()
    {
        var modo = NovoModo();
        // The fallback is in WPF device-independent units, which differ from pixels when display
        // scaling is above 100%.
        return EnumDisplaySettings(null, ConfiguracaoAtual, ref modo) && modo.dmPelsWidth > 0
            ? (modo.dmPelsWidth, modo.dmPelsHeight)
            : ((int)SystemParameters.PrimaryScreenWidth, (int)SystemParameters.PrimaryScreenHeight);
    }

    public static List<(int Largura, int Altura)> Suportadas()
    {
        var modos = new List<(int Largura, int Altura)>();
        var modo = NovoModo();
        // The index grows until the call returns false, which ends the list; the same struct is
        // refilled on each pass.
        for (var i = 0; EnumDisplaySettings(null, i, ref modo); i++)
            if (!modos.Contains((modo.dmPelsWidth, modo.dmPelsHeight))) modos.Add((modo.dmPelsWidth, modo.dmPelsHeight));
        return modos;
    }

    /// <summary>
    /// dmSize must hold the struct's size before the call, because the API reads it to know which
    /// layout it is filling.
    /// </summary>
    private static DEVMODE NovoModo() => new() { dmSize = (short)Marshal.SizeOf<DEVMODE>() };

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplaySettings(string? dispositivo, int modo, ref DEVMODE devMode);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DEVMODE
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmDeviceName;
        public short dmSpecVersion, dmDriverVersion, dmSize, dmDriverExtra;
        public int dmFields, dmPositionX, dmPositionY, dmDisplayOrientation, dmDisplayFixedOutput;
        public short dmColor, dmDuplex, dmYResolution, dmTTOption, dmCollate;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string dmFormName;
        public short dmLogPixels;
        public int dmBitsPerPel, dmPelsWidth, dmPelsHeight, dmDisplayFlags, dmDisplayFrequency;
        public int dmICMMethod, dmICMIntent, dmMediaType, dmDitherType, dmReserved1, dmReserved2, dmPanningWidth, dmPanningHeight;
    }
}
