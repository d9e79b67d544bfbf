// Part of the stand-in for the collective's servers: the command line that starts them and prints the
// profile link of the controller and the gateways' addresses.
namespace Collective;

public static class Program
{
    private const string Usage = "usage: Collective [--config FILE] [--data DIR] [--port N]";

    public static async Task<int> Main(string[] args)
    {
        string configPath = null;
        var dataDirectory = "collective-data";
        int? port = null;
        for (var i = 0; i < args.Length; i++)
        {
            var value = i + 1 < args.Length ? args[i + 1] : null;
            switch (args[i])
            {
                case "--config" when value is not null:
                    configPath = value;
                    break;
                case "--data" when value is not null:
                    dataDirectory = value;
                    break;
                case "--port" when int.TryParse(value, out var number) && number is >= 0 and <= 65535:
                    port = number;
                    break;
                default:
                    Console.Error.WriteLine(Usage);
                    return 2;
            }
            i++;
        }

        configPath ??= new[]
        {
            Path.Combine(Directory.GetCurrentDirectory(), "collective.json"),
            Path.Combine(AppContext.BaseDirectory, "collective.json"),
        }.FirstOrDefault(File.Exists);
        if (configPath is null || !File.Exists(configPath))
        {
            Console.Error.WriteLine($"No collective.json found (give one with --config). {Usage}");
            return 2;
        }

        var config = CollectiveServer.LoadConfig(configPath);
        await using var server = await CollectiveServer.StartAsync(config, dataDirectory, port ?? config.Port);
        Console.WriteLine($"Profile link: {server.ProfileLink(config.IdentityProviders.FirstOrDefault()?.Name)}");
        Console.WriteLine($"Controller: {server.ControllerUrl}");
        foreach (var site in config.Sites)
        {
            foreach (var gateway in site.Gateways)
            {
                Console.WriteLine($"Gateway {gateway.Name} of {site.Name} on 127.0.0.1:{server.Gateway(gateway.Name).Port}");
            }
        }
        await server.WaitForShutdownAsync();
        return 0;
    }
}
