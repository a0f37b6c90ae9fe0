using Microsoft.AspNetCore.Builder;

// Every test reads the same environment variable and per-user files, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apricot.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a new temporary folder for one test, and
/// starts the stand-in server there on request.
/// </summary>
public abstract class TempAppData : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "apricot-tests-" + Guid.NewGuid());
    private WebApplication? _server;

    protected TempAppData()
    {
        Directory.CreateDirectory(AppFolder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
    }

    protected string AppFolder => Path.Combine(_folder, "Apricot");

    /// <summary>
    /// Starts the stand-in server on a free loopback port and points ServerUrl at it.
    /// </summary>
    protected async Task StartStandInAsync(params string[] args)
    {
        _server = ApricotServer.StandInServer.Create([.. args, "--urls", "http://127.0.0.1:0"]);
        await _server.StartAsync();
        PointServerUrlAt(_server.Urls.First());
    }

    protected void PointServerUrlAt(string url) =>
        File.WriteAllText(Path.Combine(AppFolder, "settings.json"), $$"""{ "ServerUrl": "{{url}}" }""");

    public virtual void Dispose()
    {
        _server?.StopAsync().GetAwaiter().GetResult();
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }
}
