using Shared.Base.Stream.Interfaces;

namespace Shared.Service.Interfaces;

/// <summary>The client as a system service: started by its host, disposed when the host stops it.</summary>
public interface ISystemService : IAsyncDisposable
{
    Task StartService(bool blocking = false);
}

/// <summary>The service's local endpoint for its configurators.</summary>
public interface IServiceServerCommunicationFactory
{
    /// <summary>Listens in the working directory and hands each client on as a text link, until disposed.</summary>
    IDisposable Listen(string workingDirectory, Action<ITextMessageCommunication> onClient);
}
