using Shared.Base.Stream.Interfaces;
using Shared.Client.App.Connection.LiveApps.Empower;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.Logic.Factory;

/// <summary>Makes the link of each UI connection to the one status provider.</summary>
public class EmpowerLiveAppFactory(StatusProvider statusProvider, bool isWeb)
{
    public EmpowerLiveApp Create(ITextMessageCommunication communication) => new(communication, statusProvider, isWeb);
}
