/*
 * Wires the whole program's logic once at start-up over one working directory. The JSON-backed
 * secure storage and settings are created first and shared by the setup, status, update and
 * session logic. SetupLogic and SessionLogicFactory depend on each other, so SetupLogic gets a
 * lambda that reads a local assigned afterwards. StatusProvider and SessionCollectionLogic also
 * refer to each other, so the property link is set once both exist. CreateBusinessLogic then hands
 * out the finished parts.
 */
using System.Runtime.InteropServices;
using Shared.Client.App;
using Shared.Client.App.Configuration;
using Shared.Client.App.Interfaces;
using Shared.Client.DeviceClaims;
using Shared.Client.DeviceClaims.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate;
using Shared.Client.Logic.Components.ClientIdle;
using Shared.Client.Logic.Components.Session;
using Shared.Client.Logic.Components.Setup;
using Shared.Client.Logic.Components.Ui;
using Shared.Client.Tokens;
using Shared.Debug;
using Shared.Vpn;

namespace Shared.Client.Logic.Factory;

/// <summary>
/// Builds the program's logic over one working directory: settings.json and secure.json (which also
/// keeps what a configurator set), client certificates (PEM files) in certificates/, downloaded updates
/// in updates/, and the in-process VPN driver.
/// </summary>
public class LogicFactory
{
    private readonly SessionCollectionLogic _sessionCollectionLogic;

    /// <summary>
    /// systemInformationProvider is this machine's unless one is given; userSecondsIdle tells how
    /// long the user has not used the device, none when not given (this platform reports no input).
    /// </summary>
    public LogicFactory(string workingDirectory, ClientType clientType, IPlatformTools platformTools, bool isService = false, bool isWeb = false,
        ISystemInformationProvider systemInformationProvider = null, Func<int> userSecondsIdle = null)
    {
        // Creates missing parent directories too and does nothing when the directory exists.
        Directory.CreateDirectory(workingDirectory);
        var secureStorage = new JsonSecureStorage(Path.Combine(workingDirectory, "secure.json"));
        // The settings manager is given the secure storage as well as its own file.
        var settingsManager = new JsonSettingsManager(Path.Combine(workingDirectory, "settings.json"), isService, isWeb, secureStorage);
        AppConfiguration = new AppConfiguration { SettingsManager = settingsManager, SecureStorage = secureStorage, PlatformTools = platformTools };
        ConfiguratorManager = new JsonConfiguratorManager(secureStorage, settingsManager);
        var setup = new Setup(secureStorage);
        var appSettings = new AppSettings(setup)
        {
            ClientType = clientType,
            AutoStart = settingsManager.AutoStart,
            AutoSaml = settingsManager.AutoSaml,
            PinCaching = settingsManager.PinCaching,
            NoIntroMessage = settingsManager.NoIntroMessage
        };
        systemInformationProvider ??= new SystemInformationProvider();
        var sessionCollection = new SessionCollection();
        var logPackageHandler = new LogPackageHandler();
        var versionUpdateLogic = new VersionUpdateLogic(settingsManager, Path.Combine(workingDirectory, "updates"));
        SessionLogicFactory sessionLogicFactory = null;
        var setupLogic = new SetupLogic(setup, sessionCollection, settingsManager, secureStorage,
            profile => sessionLogicFactory.ResolveIdentityProvider(profile));
        StatusProvider = new StatusProvider(setupLogic, logPackageHandler, settingsManager, secureStorage, systemInformationProvider,
            versionUpdateLogic, appSettings, sessionCollection);
        // The certificate lambda runs on every call: it reloads the PEM files and appends the
        // configurator's certificate when one exists, so two PEM files and a configured
        // certificate give a list of three.
        sessionLogicFactory = new SessionLogicFactory(StatusProvider, AppConfiguration, versionUpdateLogic, systemInformationProvider,
            new VpnDriverService(), logPackageHandler, () => SecureCertificate.LoadDirectory(Path.Combine(workingDirectory, "certificates"))
                .Concat(ConfiguratorManager.GetAuthenticationCert() is { } configured ? [configured] : []).ToList());
        // Without a userSecondsIdle function the idle time always reads 0 seconds.
        _sessionCollectionLogic = new SessionCollectionLogic(sessionLogicFactory, sessionCollection, new ClientIdleLogic(userSecondsIdle ?? (() => 0)));
        // Set only after both objects exist, closing the reference loop between them.
        StatusProvider.SessionCollectionLogic = _sessionCollectionLogic;
        if (isWeb)
        {
            // In web mode each change of secure storage sends the stored settings again through
            // the status provider.
            secureStorage.OnChanged += StatusProvider.SendStoredSettings;
        }
        OsInformation = new Os { Name = RuntimeInformation.OSDescription, Version = Environment.OSVersion.VersionString };
    }

    public StatusProvider StatusProvider { get; }
    public AppConfiguration AppConfiguration { get; }
    public IConfiguratorManager ConfiguratorManager { get; }
    public Os OsInformation { get; }

    public BusinessLogic CreateBusinessLogic(bool waitForReady) => new(_sessionCollectionLogic, StatusProvider, waitForReady);
}
