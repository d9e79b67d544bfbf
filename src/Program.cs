using System.Net.Sockets;
using System.Runtime.InteropServices;
using Shared.Base.Stream;
using Shared.Client.App;
using Shared.Client.App.Connection;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Factory;
using Shared.Debug;
using Shared.Service;

namespace Shared.Client;

public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        // The argument after the first "--dir"; null when it is missing or comes last.
        var directory = args.SkipWhile(arg => arg != "--dir").Skip(1).FirstOrDefault();
        switch (args.FirstOrDefault())
        {
            case "client" when directory != null:
                var isWeb = args.Contains("--web");
                var logicFactory = new LogicFactory(Path.GetFullPath(directory), isWeb ? ClientType.Web : ClientType.Desktop, new NullPlatformTools(), isWeb: isWeb,
                    userSecondsIdle: X11UserIdle.SecondsIdle);
                await using (var app = new UiApp(logicFactory))
                {
                    await app.RunAsync(Path.Combine(Path.GetFullPath(directory), "ui.sock"), isWeb);
                }
                return 0;
            case "service" when directory != null:
                var platformTools = new AlwaysOnHeadlessPlatformTools();
                var serviceLogicFactory = new LogicFactory(Path.GetFullPath(directory), ClientType.Headless, platformTools, isService: true);
                await using (var service = new ServiceApp(serviceLogicFactory.StatusProvider, new UnixSocketServerCommunicationFactory(),
                                 serviceLogicFactory.ConfiguratorManager, platformTools, serviceLogicFactory, Path.GetFullPath(directory)))
                {
                    // Cancel keeps the runtime from ending the process at once, so Shutdown lets
                    // the blocking StartService return and the service is disposed.
                    using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, Stop);
                    using var interrupt = PosixSignalRegistration.Create(PosixSignal.SIGINT, Stop);
                    await service.StartService(blocking: true);

                    void Stop(PosixSignalContext context)
                    {
                        context.Cancel = true;
                        serviceLogicFactory.StatusProvider.Shutdown();
                    }
                }
                return 0;
            default:
                Console.Error.WriteLine("usage: Security service --dir DIR | client --dir DIR [--web]");
                // Exit code 2 marks a usage error.
                return 2;
        }
    }

    /// <summary>
    /// The backend of the companion UI: one UI at a time on the Unix socket, the logic started once
    /// the UI is ready, and stopped by its quit, by SIGTERM, or 10 s after the UI is lost.
    /// </summary>
    private sealed class UiApp(LogicFactory logicFactory) : ApplicationContext(logicFactory, waitForReady: true)
    {
        private const int PingTimeoutMilliseconds = 5000;
        private static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(5);

        public async Task RunAsync(string socketPath, bool isWeb)
        {
            var liveAppHandler = new LiveAppHandler(new EmpowerLiveAppFactory(logicFactory.StatusProvider, isWeb), true, ShutdownBusinessLogic);
            using var terminate = PosixSignalRegistration.Create(PosixSignal.SIGTERM, context =>
            {
                context.Cancel = true;
                ShutdownBusinessLogic();
            });
            // Bind fails if the path exists, so a socket file left from an earlier run is removed
            // first.
            File.Delete(socketPath);
            using var listener = new Socket(AddressFamily.Unix, SocketType.Stream, ProtocolType.Unspecified);
            listener.Bind(new UnixDomainSocketEndPoint(socketPath));
            listener.Listen();
            Log.Info($"Waiting for the UI on {socketPath}.");
            // Not awaited. The loop ends when the listener is disposed at the end of this method.
            _ = AcceptAsync(listener, liveAppHandler);
            // Every 5 s each UI is pinged with a 5 s timeout.
            using var pings = new Timer(_ => _ = liveAppHandler.PingAsync(PingTimeoutMilliseconds), null, PingInterval, PingInterval);

            await StartBusinessLogic();
            await WaitForBusinessLogicThreadAsync();
            // Runs after the logic thread has stopped; the socket file is removed last.
            liveAppHandler.Dispose(true);
            File.Delete(socketPath);
        }

        private static async Task AcceptAsync(Socket listener, LiveAppHandler liveAppHandler)
        {
            while (true)
            {
                Socket socket;
                try
                {
                    socket = await listener.AcceptAsync();
                }
                catch (Exception e) when (e is SocketException or ObjectDisposedException)
                {
                    return;
                }
                var communication = new SocketTextMessageCommunication(socket);
                // A link the handler does not take is closed here, so the peer sees it end.
                if (liveAppHandler.CreateLiveApp(communication) == null)
                {
                    communication.Dispose();
                }
            }
        }
    }
}
