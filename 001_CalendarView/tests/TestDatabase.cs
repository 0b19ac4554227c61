/*
 * Builds a fresh SQLite database in a temp folder for each test, wires up the program's
 * repositories on it, and deletes the folder on disposal; test parallelization is turned off for
 * the whole assembly.
 */
using CalendarView.Infrastructure;
using CalendarView.Repositories;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace CalendarView.Tests;

/// <summary>A fresh SQLite file in a temp folder, with the repositories the program builds on it.</summary>
public sealed class TestDatabase : IDisposable
{
    /// <summary>
    /// A new GUID per instance gives every test its own folder.
    /// </summary>
    public string Folder { get; } = Path.Combine(Path.GetTempPath(), "cv-tests-" + Guid.NewGuid().ToString("N"));
    public LocalDatabase Db { get; }
    public CalendarRepository Calendars { get; }
    public EventRepository Events { get; }
    public SyncStateRepository SyncState { get; }
    public GoogleAccountRepository Accounts { get; }
    public GoogleTokenRepository Tokens { get; }

    public TestDatabase()
    {
        Db = new LocalDatabase(Path.Combine(Folder, "calendar.db"));
        // Initialize must run before the repositories are used.
        Db.Initialize();
        Calendars = new CalendarRepository(Db);
        Events = new EventRepository(Db);
        SyncState = new SyncStateRepository(Db);
        Accounts = new GoogleAccountRepository(Db);
        Tokens = new GoogleTokenRepository(Db);
    }

    public void Dispose()
    {
        // Pooled SQLite connections can keep the file open, so the pools are cleared first; a
        // failed delete is ignored.
        Microsoft.Data.Sqlite.SqliteConnection.ClearAllPools();
        try { Directory.Delete(Folder, true); } catch { }
    }
}
