/*
 * Starts the configurator listener and hands each new client to its own headless connection. Every
 * client is kept so that Dispose can stop listening and then close all of them.
 */
using Shared.Base.Stream.Interfaces;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Service;

/// <summary>Takes the configurators' connections in the working directory; each one's commands go to its headless connection.</summary>
public class ServiceListener(IServiceServerCommunicationFactory communicationFactory, HeadlessConnectionFactory headlessConnectionFactory,
    string workingDirectory) : IDisposable
{
    private readonly List<ITextMessageCommunication> _clients = new();
    private IDisposable _listening;

    public void Start()
    {
        _listening = communicationFactory.Listen(workingDirectory, communication =>
        {
            lock (_clients)
            {
                // The list is locked because clients are added from the listener's accept loop
                // while Dispose may run on another thread.
                _clients.Add(communication);
            }
            _ = headlessConnectionFactory.Create(communication).RunAsync();
        });
    }

    public void Dispose()
    {
        _listening?.Dispose();
        lock (_clients)
        {
            _clients.ForEach(client => client.Dispose());
            _clients.Clear();
        }
    }
}
