// Stand-in for the native FIDO2 library (a device that cannot be had here): only its log hook.
namespace Shared.FIDO2;

public static class Fido2Wrapper
{
    public enum Fido2ShimLogLevel
    {
        Level0,
        Level1,
        Level2
    }

    public delegate void LogCallback(string text);

    private static LogCallback _logCallback;

    public static void shim_fido2_set_log_callback(LogCallback callback, Fido2ShimLogLevel level) => _logCallback = callback;
}
