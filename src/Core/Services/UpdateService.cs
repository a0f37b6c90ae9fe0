using System.Diagnostics;
using System.Net.Http.Json;
using Apricot.Core.Models;

namespace Apricot.Core.Services;

public static class UpdateService
{
    private static readonly HttpClient _httpClient = new() { Timeout = TimeSpan.FromMinutes(10) };

    /// <summary>The running product's version, set once in src/Directory.Build.props.</summary>
    public static Version CurrentVersion => typeof(UpdateService).Assembly.GetName().Version ?? new Version(0, 0);

    private static string FeedFolderUrl => ConfigService.GetServerUrl() + "/update/";

    /// <summary>
    /// The update when the feed names a version newer than the running one, else null.
    /// </summary>
    public static async Task<UpdateInfo?> CheckForUpdateAsync()
    {
        var update = await _httpClient.GetFromJsonAsync<UpdateInfo>(FeedFolderUrl + "latest.json");
        return update != null && Version.TryParse(update.Version, out var latest) && latest > CurrentVersion
            ? update
            : null;
    }

    /// <summary>
    /// Downloads the installer into the temp folder, reporting percent, and starts it.
    /// </summary>
    public static async Task ApplyUpdateAsync(UpdateInfo update, IProgress<int>? progress)
    {
        // A relative download address is taken as relative to the feed's folder.
        var url = new Uri(new Uri(FeedFolderUrl), update.DownloadUrl);
        using var response = await _httpClient.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
        response.EnsureSuccessStatusCode();

        var installerPath = Path.Combine(Path.GetTempPath(), Path.GetFileName(url.LocalPath));
        var total = response.Content.Headers.ContentLength;
        await using (var source = await response.Content.ReadAsStreamAsync())
        await using (var target = File.Create(installerPath))
        {
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                if (total > 0)
                    progress?.Report((int)(received * 100 / total.Value));
            }
        }

        Process.Start(new ProcessStartInfo(installerPath) { UseShellExecute = true });
    }
}
