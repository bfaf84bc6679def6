using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;

namespace VelneRo.Core.DataBases;

/// <summary>
/// The SQLite store of devices and monitors. By default the file sits in the same FendezaApp folder
/// under the local application data folder as the diagnostics logs; a context can also be pointed
/// at another database file.
/// </summary>
public class FendezaAppContext : DbContext
{
    private const string AppDirectoryName = "FendezaApp";
    private const string DatabaseFileName = "velnero.db";

    private readonly string _databasePath;

    public FendezaAppContext()
        : this(GetDefaultDatabasePath())
    {
    }

    public FendezaAppContext(string databasePath)
    {
        _databasePath = databasePath;
    }

    public DbSet<FendezaDevice> FendezaDevices => Set<FendezaDevice>();

    public DbSet<DetectedMonitor> DetectedMonitors => Set<DetectedMonitor>();

    protected override void OnConfiguring(DbContextOptionsBuilder optionsBuilder)
    {
        var connectionString = new SqliteConnectionStringBuilder { DataSource = _databasePath }.ToString();
        optionsBuilder.UseSqlite(connectionString);
    }

    private static string GetDefaultDatabasePath()
    {
        string directoryPath = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            AppDirectoryName);
        Directory.CreateDirectory(directoryPath);
        return Path.Combine(directoryPath, DatabaseFileName);
    }
}
