using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Client.Logic.Components.Ui;

namespace Shared.Client.App.Connection.LiveApps.Empower.Outgoing;

/// <summary>
/// Tells one UI connection of every change: a new model on each state change (and at once, so a new
/// UI has it), the stored settings, the links to open, and the sign-in links meant for this UI.
/// </summary>
public class EmpowerOutgoingContractLogic : IDisposable
{
    private readonly StatusProvider _statusProvider;
    private readonly EmpowerContractSender _sender;
    private readonly Guid _connectionId;

    public EmpowerOutgoingContractLogic(StatusProvider statusProvider, EmpowerContractSender sender, Guid connectionId)
    {
        _statusProvider = statusProvider;
        _sender = sender;
        _connectionId = connectionId;
        _statusProvider.OnSendCurrentState += SendModel;
        _statusProvider.OnWebStatusUpdated += SendModel;
        _statusProvider.OnSendStoredSettings += SendStoredSettings;
        _statusProvider.OnSendWeblink += SendWeblink;
        _statusProvider.OnSendSamlLink += SendSamlLink;
        SendModel();
    }

    private void SendModel() => _sender.SendSetModel(SetModelContract.From(_statusProvider));

    private void SendStoredSettings(string blob) => _sender.SendStoredSettings(new StoredSettingsContract { StoredSettingsBlob = blob });

    private void SendWeblink(string url) => _sender.SendWeblink(new WeblinkContract { Url = url });

    private void SendSamlLink(string url, Guid? instance)
    {
        if (instance == null || instance == _connectionId)
        {
            _sender.SendSamlLink(new WeblinkContract { Url = url });
        }
    }

    public void Dispose()
    {
        _statusProvider.OnSendCurrentState -= SendModel;
        _statusProvider.OnWebStatusUpdated -= SendModel;
        _statusProvider.OnSendStoredSettings -= SendStoredSettings;
        _statusProvider.OnSendWeblink -= SendWeblink;
        _statusProvider.OnSendSamlLink -= SendSamlLink;
    }
}
