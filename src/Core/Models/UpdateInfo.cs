/*
 * Feed entry; CheckForUpdateAsync compares Version, and ApplyUpdateAsync downloads DownloadUrl.
 */
namespace Apricot.Core.Models;

/// <summary>The update feed, {ServerUrl}/update/latest.json.</summary>
public class UpdateInfo
{
    public string Version { get; set; } = "";
    public string? ReleaseNotes { get; set; }
    public string DownloadUrl { get; set; } = "";
}
