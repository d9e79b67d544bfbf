using Shared.Base.Stream.Interfaces;
using Shared.Debug;
using Shared.Service.Configurator;

namespace Shared.Service.Headless;

/// <summary>Makes the connection of each configurator.</summary>
public class HeadlessConnectionFactory(ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
{
    public HeadlessConnection Create(ITextMessageCommunication communication) => new(communication, configureParser, serviceUiHandler);
}

/// <summary>
/// One configurator: each line is a configure command, or `status`, and gets one line back. A
/// command that changed the configuration lets the service answer the sign-in again.
/// </summary>
public class HeadlessConnection(ITextMessageCommunication communication, ConfigureParser configureParser, ServiceUiHandler serviceUiHandler)
{
    public async Task RunAsync()
    {
        try
        {
            while (true)
            {
                var command = (await communication.ReadMessageAsync().ConfigureAwait(false)).Trim();
                string answer;
                if (command == "status")
                {
                    answer = serviceUiHandler.Status;
                }
                else
                {
                    answer = configureParser.Parse(command);
                    if (answer.StartsWith("ok", StringComparison.Ordinal))
                    {
                        await serviceUiHandler.ConfigurationChangedAsync().ConfigureAwait(false);
                    }
                }
                communication.SendMessage(answer + "\n");
            }
        }
        catch (IOException)
        {
            Log.Debug("A configurator has gone.");
        }
        finally
        {
            communication.Dispose();
        }
    }
}
