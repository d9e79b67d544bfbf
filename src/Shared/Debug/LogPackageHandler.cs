using System.IO.Compression;
using Shared.Client.Logic.Components.ClientApps.Types;
using Shared.Utility.Json;

namespace Shared.Debug;

/// <summary>Builds the support log package: a zip of what the package handlers write into a temporary folder.</summary>
public class LogPackageHandler
{
    /// <summary>Uploads a package (id, hostname, zip path) for a gateway that asked for the logs.</summary>
    public event Func<string, string, string, Task> OnUploadLogsAsync;

    /// <summary>Writes the session's files into the package folder and returns the app shortcuts to add.</summary>
    public event Func<string, AppShortcutStore> OnSaveLogs;

    public async Task<string> SaveLogsAsync()
    {
        var folder = Directory.CreateTempSubdirectory("logs-");
        await File.WriteAllTextAsync(Path.Combine(folder.FullName, "client.txt"),
            $"{DateTimeOffset.Now:O} log level {Log.Level}, {Environment.OSVersion}, .NET {Environment.Version}\n");
        if (OnSaveLogs?.Invoke(folder.FullName) is { } appShortcutStore)
        {
            await File.WriteAllTextAsync(Path.Combine(folder.FullName, "shortcuts.json"), appShortcutStore.Apps.ToJson(Serializer.IndentedJson));
        }
        var zipPath = folder.FullName + ".zip";
        ZipFile.CreateFromDirectory(folder.FullName, zipPath);
        folder.Delete(true);
        return zipPath;
    }

    public async Task UploadLogsAsync(string id, string hostname)
    {
        if (OnUploadLogsAsync == null)
        {
            throw new NotImplementedException();
        }
        var zipPath = await SaveLogsAsync();
        try
        {
            foreach (Func<string, string, string, Task> upload in OnUploadLogsAsync.GetInvocationList())
            {
                await upload(id, hostname, zipPath);
            }
        }
        finally
        {
            File.Delete(zipPath);
        }
    }

    /// <summary>A profile link without its query, which may carry secrets.</summary>
    public static string TruncateProfileLink(string profileLink)
    {
        var query = profileLink?.IndexOf('?') ?? -1;
        return query < 0 ? profileLink : profileLink[..query];
    }
}
