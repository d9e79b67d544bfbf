namespace Shared.Communication;

public static class CommunicationHelper
{
    public const int DefaultTimeoutMilliseconds = 30000;

    public static CancellationTokenSource GetTimeoutTokenSource(int timeoutMilliseconds = DefaultTimeoutMilliseconds)
    {
        // Cancels itself after the timeout, 30000 ms (30 s) by default; the caller owns the source
        // and disposes it.
        return new CancellationTokenSource(timeoutMilliseconds);
    }
}
