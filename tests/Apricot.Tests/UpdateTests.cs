/*
 * Checks update detection against a local feed file: a version one build ahead of the running one
 * yields an update with its notes, and the running version itself yields null.
 */
using Apricot.Core.Services;

namespace Apricot.Tests;

public class UpdateTests : TempAppData
{
    [Fact]
    public async Task NewerFeedVersion_GivesUpdate_RunningVersionGivesNull()
    {
        var feedFolder = Path.Combine(AppFolder, "feed");
        Directory.CreateDirectory(feedFolder);
        var feed = Path.Combine(feedFolder, "latest.json");
        await StartStandInAsync("--UpdateFolder", feedFolder);
        var running = UpdateService.CurrentVersion;
        // For example, running 2.1.5 gives 2.1.6, and the three-part constructor makes ToString
        // print exactly three fields.
        var newer = new Version(running.Major, running.Minor, running.Build + 1);

        File.WriteAllText(feed, $$"""{ "version": "{{newer}}", "releaseNotes": "Faster answers", "downloadUrl": "ApricotSetup.exe" }""");
        var update = await UpdateService.CheckForUpdateAsync();

        Assert.Equal((newer.ToString(), "Faster answers"), (update?.Version, update?.ReleaseNotes));

        // ToString(3) writes the running version in the same three-field form.
        File.WriteAllText(feed, $$"""{ "version": "{{running.ToString(3)}}", "downloadUrl": "ApricotSetup.exe" }""");
        Assert.Null(await UpdateService.CheckForUpdateAsync());
    }
}
