/*
 * Opens a Unix domain stream socket named service.sock in the working directory and runs an accept
 * loop in the background. Each accepted socket is wrapped as a text link for the callback.
 * Disposing the returned listener ends the loop through the caught exception.
 */
using System.Net.Sockets;
using Shared.Base.Stream;
using Shared.Base.Stream.Interfaces;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>The Unix socket service.sock in the working directory, one text line per message.</summary>
public class UnixSocketServerCommunicationFactory : IServiceServerCommunicationFactory
{
    public IDisposable Listen(string workingDirectory, Action<ITextMessageCommunication> onClient)
    {
        var path = Path.Combine(workingDirectory, "service.sock");
        // Removes a socket file left from an earlier run, because binding fails while the path
        // exists.
        File.Delete(path);
        var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
        listener.Bind(new UnixDomainSocketEndPoint(path));
        listener.Listen();
        _ = AcceptAsync(listener, onClient);
        return listener;
    }

    private static async Task AcceptAsync(Socket listener, Action<ITextMessageCommunication> onClient)
    {
        while (true)
        {
            try
            {
                onClient(new SocketTextMessageCommunication(await listener.AcceptAsync().ConfigureAwait(false)));
            }
            catch (Exception e) when (e is SocketException or ObjectDisposedException)
            {
                return;
            }
        }
    }
}
