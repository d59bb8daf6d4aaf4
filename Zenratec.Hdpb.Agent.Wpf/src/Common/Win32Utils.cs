using System.Runtime.InteropServices;

namespace Zenratec.Hdpb.Agent.Wpf.Common;

/// <summary>
/// The system cursors of user32 (OCR_* ids) that the app shows while it starts.
/// </summary>
public enum Cursors : uint
{
    Normal = 32512,
    AppStarting = 32650,
}

public static class Win32Utils
{
    private const uint SPI_SETCURSORS = 0x0057;
    private const int ASFW_ANY = -1;

    /// <summary>
    /// Replaces the normal system cursor with <paramref name="cursor"/> until
    /// <see cref="RestoreCursor"/> is called, so it shows before any window exists.
    /// </summary>
    public static void SetCursor(Cursors cursor)
    {
        // SetSystemCursor takes ownership of the handle, so a copy of the shared cursor is passed.
        var handle = CopyIcon(LoadCursor(IntPtr.Zero, (int)cursor));
        SetSystemCursor(handle, (uint)Cursors.Normal);
    }

    /// <summary>
    /// Reloads the user's system cursors.
    /// </summary>
    public static void RestoreCursor()
    {
        SystemParametersInfo(SPI_SETCURSORS, 0, IntPtr.Zero, 0);
    }

    /// <summary>
    /// Lets the running copy of the app bring its window to the foreground.
    /// </summary>
    public static void GrantForegroundPermission()
    {
        AllowSetForegroundWindow(ASFW_ANY);
    }

    [DllImport("user32.dll")]
    private static extern IntPtr LoadCursor(IntPtr hInstance, int lpCursorName);

    [DllImport("user32.dll")]
    private static extern IntPtr CopyIcon(IntPtr hIcon);

    [DllImport("user32.dll")]
    private static extern bool SetSystemCursor(IntPtr hcur, uint id);

    [DllImport("user32.dll")]
    private static extern bool SystemParametersInfo(uint uiAction, uint uiParam, IntPtr pvParam, uint fWinIni);

    [DllImport("user32.dll")]
    private static extern bool AllowSetForegroundWindow(int dwProcessId);
}
