// Every test reads the same environment variable and per-user files, so none run side by side.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Apricot.Tests;

/// <summary>
/// Points ApplicationData (XDG_CONFIG_HOME on Linux) at a new temporary folder for one test.
/// </summary>
public abstract class TempAppData : IDisposable
{
    private readonly string _folder = Path.Combine(Path.GetTempPath(), "apricot-tests-" + Guid.NewGuid());

    protected TempAppData()
    {
        Directory.CreateDirectory(_folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", _folder);
    }

    protected string AppFolder => Path.Combine(_folder, "Apricot");

    public virtual void Dispose()
    {
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_folder, true);
    }
}
