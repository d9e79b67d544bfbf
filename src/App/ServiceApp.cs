/*
 * Runs the client as a system service: a listener built from a headless connection factory, a
 * configure parser and a UI handler, with the inherited business logic running alongside. Starting
 * opens the listener before the logic starts. Disposal disposes the UI handler, then shuts down
 * and awaits the logic, then disposes the listener.
 */
using System.Threading.Tasks;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Logic.Factory;
using Shared.Service;
using Shared.Service.Configurator;
using Shared.Service.Headless;
using Shared.Service.Interfaces;

namespace Shared.Client.App;

public class ServiceApp : ApplicationContext, ISystemService
{
    private readonly ServiceListener _serviceListener;
    private readonly ServiceUiHandler _serviceUiHandler;
    
    public ServiceApp(StatusProvider statusProvider, IServiceServerCommunicationFactory communicationServerFactory,
        IConfiguratorManager configurationManager, IPlatformTools platformTools, LogicFactory logicFactory,
        string workingDirectory = null) : base(logicFactory, false)
    {
        _serviceUiHandler = new ServiceUiHandler(statusProvider, configurationManager, platformTools);
        _serviceListener = new ServiceListener(communicationServerFactory,
            new HeadlessConnectionFactory(new ConfigureParser(configurationManager, statusProvider.AppSettings.Setup), _serviceUiHandler), workingDirectory);
    }

    public override async ValueTask DisposeAsync()
    {
        _serviceUiHandler.Dispose();
        
        ShutdownBusinessLogic();
        await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        
        _serviceListener.Dispose();
        // The base class disposes the business logic after these steps.
        await base.DisposeAsync().ConfigureAwait(false);
    }

    public async Task StartService(bool blocking = false)
    {
        _serviceListener.Start();
        await StartBusinessLogic().ConfigureAwait(false);
        
        // Blocking mode returns only once the business logic's StartAsync task has ended.
        if (blocking)
        {
            await WaitForBusinessLogicThreadAsync().ConfigureAwait(false);
        }
    }
}
