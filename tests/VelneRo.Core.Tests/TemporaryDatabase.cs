/*
 * Gives each test its own SQLite file with the app's schema, a store bound to it, and helpers to
 * seed and read back the device table; disposing deletes the folder.
 */
using VelneRo.Core.DataBases;

namespace VelneRo.Core.Tests;

/// <summary>
/// A SQLite file in its own temporary folder, with the schema made the way the app makes it.
/// </summary>
internal sealed class TemporaryDatabase : IDisposable
{
    private readonly string _directory = Directory.CreateTempSubdirectory("velnero-tests-").FullName;

    public TemporaryDatabase()
    {
        // The schema is created before the store exists, and the store receives the CreateContext
        // factory rather than a single context.
        using var context = CreateContext();
        context.Database.EnsureCreated();
        Store = new FendezaDeviceStore(CreateContext);
    }

    public FendezaDeviceStore Store { get; }

    public FendezaAppContext CreateContext() => new(Path.Combine(_directory, "test.db"));

    public List<FendezaDevice> Rows()
    {
        using var context = CreateContext();
        return [.. context.FendezaDevices.OrderBy(device => device.Id)];
    }

    public void Add(params FendezaDevice[] devices)
    {
        using var context = CreateContext();
        context.FendezaDevices.AddRange(devices);
        context.SaveChanges();
    }

    public void Dispose()
    {
        // Pooled connections can keep the database file open, so the pools are cleared before the
        // folder is deleted.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        Directory.Delete(_directory, recursive: true);
    }
}
