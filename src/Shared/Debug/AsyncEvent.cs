namespace Shared.Debug;

/// <summary>Awaits every subscriber of an asynchronous multicast event in turn; a null event does nothing.</summary>
public static class AsyncEvent
{
    public static async Task InvokeAsync(Func<Task> handlers)
    {
        if (handlers == null) return;
        foreach (Func<Task> handler in handlers.GetInvocationList())
        {
            await handler().ConfigureAwait(false);
        }
    }

    public static async Task InvokeAsync<T>(Func<T, Task> handlers, T argument)
    {
        if (handlers == null) return;
        foreach (Func<T, Task> handler in handlers.GetInvocationList())
        {
            await handler(argument).ConfigureAwait(false);
        }
    }
}
