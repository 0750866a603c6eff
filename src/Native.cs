/*
 * P/Invoke declarations and flag values for keeping the system and display awake and for reading
 * or setting whether the screen saver is active.
 */
using System.Runtime.InteropServices;

namespace HostLiveBoost;

internal static class Native
{
    [DllImport("kernel32.dll")]
    public static extern uint SetThreadExecutionState(uint flags);
    public const uint ES_CONTINUOUS = 0x80000000;
    public const uint ES_SYSTEM_REQUIRED = 0x00000001;
    public const uint ES_DISPLAY_REQUIRED = 0x00000002;

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint action, uint param, ref int value, uint winIni);
    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool SystemParametersInfo(uint action, uint param, nint value, uint winIni);
    public const uint SPI_GETSCREENSAVEACTIVE = 0x0010;
    public const uint SPI_SETSCREENSAVEACTIVE = 0x0011;
    /// <summary>
    /// 0x03 combines writing the user profile and broadcasting the change.
    /// </summary>
    public const uint SPIF_UPDATEINIFILE_SENDCHANGE = 0x03;
}
