using System.Diagnostics;
using Shared.Client.App.Interfaces;
using Shared.Client.Logic.Components.AutoUpdate.Types;
using Shared.Client.Logic.Components.Ui.Types;
using Shared.Debug;

namespace Shared.Client.Logic.Components.AutoUpdate;

public interface IVersionUpdateLogic
{
    event Func<UpdateClientResult, Task> UpdateStateChangedAsync;
    bool HasPendingVersionUpdate();
    Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceUpdate);
    Task<(bool Succeeded, ErrorMessage ErrorMessage)> StartUpdatingAsync();
}

/// <summary>
/// Downloads the client update the controller names into a folder and offers it; installing it is
/// handed to the platform, which opens the downloaded package.
/// </summary>
public class VersionUpdateLogic(ISettingsManager settingsManager, string downloadDirectory) : IVersionUpdateLogic
{
    private string _downloadedUrl;
    private string _downloadedFile;

    public event Func<UpdateClientResult, Task> UpdateStateChangedAsync;

    /// <summary>
    /// _downloadedFile is null until this instance has downloaded, and File.Exists(null) is false,
    /// so a pending flag left in the settings counts only once the package is fetched again.
    /// </summary>
    public bool HasPendingVersionUpdate() => settingsManager.HasPendingVersionUpdate && File.Exists(_downloadedFile);

    public async Task<bool> TriggerVersionUpdateAsync(string clientUpdateUrl, bool forceUpdate)
    {
        // The same URL already downloaded and still on disk: no download and no notifications.
        if (clientUpdateUrl == _downloadedUrl && HasPendingVersionUpdate())
        {
            return true;
        }
        await NotifyAsync(UpdateClientState.Downloading, clientUpdateUrl).ConfigureAwait(false);
        try
        {
            var uri = new Uri(clientUpdateUrl);
            Directory.CreateDirectory(downloadDirectory);
            // The file is named after the URL's last path segment, e.g. ".../client/setup.msi"
            // gives "setup.msi"; a path ending in '/' gives "update". A later download with the
            // same name overwrites the earlier file.
            var file = Path.Combine(downloadDirectory, Path.GetFileName(uri.LocalPath) is { Length: > 0 } name ? name : "update");
            using (var client = new HttpClient())
            {
                // The whole package is held in memory before it is written.
                await File.WriteAllBytesAsync(file, await client.GetByteArrayAsync(uri).ConfigureAwait(false)).ConfigureAwait(false);
            }
            // URL and file are recorded only after the write succeeded, so a failed download
            // leaves an earlier one pending.
            _downloadedUrl = clientUpdateUrl;
            _downloadedFile = file;
            settingsManager.HasPendingVersionUpdate = true;
            Log.Info($"Client update downloaded to {file}{(forceUpdate ? ", the controller requires it" : "")}.");
            await NotifyAsync(UpdateClientState.Downloaded, file).ConfigureAwait(false);
            return true;
        }
        catch (Exception e) when (e is HttpRequestException or IOException or UriFormatException or TaskCanceledException)
        {
            Log.Warn($"Client update download failed: {e.Message}");
            await NotifyAsync(UpdateClientState.Error, clientUpdateUrl).ConfigureAwait(false);
            return false;
        }
    }

    public Task<(bool Succeeded, ErrorMessage ErrorMessage)> StartUpdatingAsync()
    {
        if (!HasPendingVersionUpdate())
        {
            return Task.FromResult((false, new ErrorMessage("No client update is downloaded.")));
        }
        try
        {
            // UseShellExecute makes the platform open the package with its associated handler; the
            // flag is cleared only once Process.Start returned.
            Process.Start(new ProcessStartInfo(_downloadedFile) { UseShellExecute = true });
            settingsManager.HasPendingVersionUpdate = false;
            return Task.FromResult((true, (ErrorMessage)null));
        }
        catch (Exception e)
        {
            return Task.FromResult((false, new ErrorMessage(e.Message)));
        }
    }

    private Task NotifyAsync(UpdateClientState state, string link) =>
        AsyncEvent.InvokeAsync(UpdateStateChangedAsync, new UpdateClientResult { State = state, UpdateLink = link });
}
