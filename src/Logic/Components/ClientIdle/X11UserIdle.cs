using System.Runtime.InteropServices;

namespace Shared.Client.Logic.Components.ClientIdle;

/// <summary>
/// How long the desktop's user has been idle, in seconds, from the X screen saver extension of the
/// display that DISPLAY names; 0 without a display or its libraries.
/// </summary>
public static class X11UserIdle
{
    private static IntPtr? _display;

    public static int SecondsIdle()
    {
        try
        {
            _display ??= XOpenDisplay(null);
            var info = new XScreenSaverInfo();
            return _display != IntPtr.Zero && XScreenSaverQueryInfo(_display.Value, XDefaultRootWindow(_display.Value), ref info) != 0
                ? (int)(info.Idle / 1000)
                : 0;
        }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException)
        {
            _display = IntPtr.Zero;
            return 0;
        }
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct XScreenSaverInfo
    {
        public nuint Window;
        public int State;
        public int Kind;
        public nuint TilOrSince;
        public nuint Idle;
        public nuint EventMask;
    }

    [DllImport("libX11.so.6")]
    private static extern IntPtr XOpenDisplay(string displayName);

    [DllImport("libX11.so.6")]
    private static extern nuint XDefaultRootWindow(IntPtr display);

    [DllImport("libXss.so.1")]
    private static extern int XScreenSaverQueryInfo(IntPtr display, nuint drawable, ref XScreenSaverInfo info);
}
