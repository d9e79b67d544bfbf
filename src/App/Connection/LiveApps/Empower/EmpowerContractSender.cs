/*
 * Pushes UI contract objects to the connected peer as JSON-RPC notifications under fixed method
 * names, so no reply is awaited. Each send gets a timeout token from CommunicationHelper. Only
 * I/O, cancellation and aggregate exceptions are logged; any other exception reaches the caller.
 */
using System;
using System.Threading.Tasks;
using Microsoft.VisualStudio.Threading;
using Shared.Client.App.Connection.LiveApps.Empower.Outgoing.Contracts;
using Shared.Communication;
using Shared.Debug;
using StreamJsonRpc;

namespace Shared.Client.App.Connection.LiveApps.Empower;

public class EmpowerContractSender(JsonRpc jsonRpc)
{
    public void SendSetModel(SetModelContract contract)
    {
        SendContract("setModel", contract);
    }

    public void SendStoredSettings(StoredSettingsContract storedSettingsContract)
    {
        SendContract("storedSettings", storedSettingsContract);
    }

    public void SendWeblink(WeblinkContract weblinkContract)
    {
        SendContract("webLink", weblinkContract);
    }
    
    /// <summary>
    /// Takes the same contract type as SendWeblink but uses the method name samlLink.
    /// </summary>
    public void SendSamlLink(WeblinkContract weblinkContract)
    {
        SendContract("samlLink", weblinkContract);
    }

    private void SendContract(string method, object contract)
    {
        try
        {
            using var cancellationTokenSource = CommunicationHelper.GetTimeoutTokenSource();
            jsonRpc.NotifyWithParameterObjectAsync(method, contract).WithCancellation(cancellationTokenSource.Token);
        }
        catch (Exception e) when (e is IOException or TaskCanceledException or AggregateException)
        {
            Log.Error("Sending empower contract failed: " + e.Message);
        }
    }
}
