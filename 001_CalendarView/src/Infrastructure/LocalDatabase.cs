/*
 * Holds a SQLite connection string for one database file and hands out opened connections with
 * per-connection settings applied. Initialize builds the schema with IF NOT EXISTS statements, so
 * it can run at every start but never alters tables that already exist. Callers own and dispose
 * each connection returned by OpenConnection.
 */
using System.IO;
using Microsoft.Data.Sqlite;

namespace CalendarView.Infrastructure
{
    public sealed class LocalDatabase
    {
        public string ConnectionString { get; }

        public LocalDatabase(string dbPath)
        {
            // The parent folder must exist before SQLite can create the file; dbPath needs a
            // directory part.
            Directory.CreateDirectory(Path.GetDirectoryName(dbPath)!);

            // ReadWriteCreate creates the file on first open; Shared cache lets connections in
            // this process share one page cache.
            var builder = new SqliteConnectionStringBuilder
            {
                DataSource = dbPath,
                Mode = SqliteOpenMode.ReadWriteCreate,
                Cache = SqliteCacheMode.Shared
            };

            ConnectionString = builder.ToString();
        }

        public SqliteConnection OpenConnection()
        {
            var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            // 연결마다 PRAGMA 적용(외래키는 연결당 켜야 함)
            using var cmd = conn.CreateCommand();
            // WAL lets readers run while a write is in progress; foreign_keys must be on for the
            // ON DELETE CASCADE rules from Calendars to Events and from GoogleAccount to
            // GoogleToken to take effect.
            cmd.CommandText =
            @"PRAGMA journal_mode=WAL;
PRAGMA synchronous=NORMAL;
PRAGMA foreign_keys=ON;";
            // A failed PRAGMA (e.g. a locked file) leaves no open connection behind.
            try { cmd.ExecuteNonQuery(); }
            catch { conn.Dispose(); throw; }

            return conn;
        }

        public void Initialize()
        {
            using var conn = OpenConnection();
            using var cmd = conn.CreateCommand();
            // Because each table uses IF NOT EXISTS, columns added here are not applied to an
            // existing database file. The unique index on GoogleToken.AccountId allows one token
            // row per account.
            cmd.CommandText =
            @"CREATE TABLE IF NOT EXISTS Calendars (
    Id TEXT PRIMARY KEY,
    Summary TEXT,
    CustomName TEXT,
    CalendarColorId TEXT NOT NULL,
    AccessRole TEXT,
    IsPrimary INTEGER NOT NULL DEFAULT 0,
    IsShared INTEGER NOT NULL DEFAULT 0,
    IsVisible INTEGER NOT NULL DEFAULT 1
);

CREATE TABLE IF NOT EXISTS Events (
    Id TEXT PRIMARY KEY,
    CalendarId TEXT NOT NULL,
    Title TEXT,
    Start TEXT,
    End TEXT,
    IsAllDay INTEGER NOT NULL DEFAULT 0,
    Updated TEXT,
    Status TEXT,
    EventColorId TEXT NULL,
    Location TEXT NULL,
    RemindersJson TEXT NULL,       -- ⭕ 이렇게 변경합니다
    Description TEXT NULL,

    Recurrence TEXT NULL,       -- ✅ [추가] 반복 규칙
    RecurringEventId TEXT NULL, -- ✅ [추가] 원본 일정 ID
    IsMaster INTEGER NOT NULL DEFAULT 0,

    Transparency TEXT NULL,
    Visibility TEXT NULL,

    RawJson TEXT,
    FOREIGN KEY(CalendarId) REFERENCES Calendars(Id) ON DELETE CASCADE
);

CREATE INDEX IF NOT EXISTS IX_Events_CalendarId_Start ON Events(CalendarId, Start);

CREATE TABLE IF NOT EXISTS SyncState (
    CalendarId TEXT PRIMARY KEY,
    SyncToken TEXT,
    LastSync TEXT
);

CREATE TABLE IF NOT EXISTS GoogleAccount (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    GoogleUserId TEXT NOT NULL UNIQUE,
    Email TEXT NOT NULL,
    DisplayName TEXT NOT NULL,
    ProfileImageUrl TEXT,
    CreatedAt TEXT NOT NULL,
    LastLoginAt TEXT NOT NULL,
    IsActive INTEGER NOT NULL
);

CREATE TABLE IF NOT EXISTS GoogleToken (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,

    AccountId INTEGER NOT NULL,
    AccessToken TEXT NOT NULL,
    RefreshToken TEXT NOT NULL,
    ExpiresAt TEXT NOT NULL,
    Scope TEXT NOT NULL,

    FOREIGN KEY(AccountId) REFERENCES GoogleAccount(Id)
        ON DELETE CASCADE
);

-- ✅ [추가] 동기화 작업 큐 테이블
CREATE TABLE IF NOT EXISTS SyncQueue (
    Id INTEGER PRIMARY KEY AUTOINCREMENT,
    Operation TEXT NOT NULL,
    CalendarId TEXT NOT NULL,
    LocalId TEXT NOT NULL,
    JsonData TEXT,
    CreatedAt TEXT DEFAULT CURRENT_TIMESTAMP,
    RetryCount INTEGER DEFAULT 0
);

CREATE TABLE IF NOT EXISTS TempIdMap (
    TempId TEXT PRIMARY KEY,
    RealId TEXT NOT NULL,
    UpdatedAt TEXT NOT NULL
);

CREATE UNIQUE INDEX IF NOT EXISTS UX_GoogleToken_AccountId ON GoogleToken(AccountId);";
            cmd.ExecuteNonQuery();
        }
    }
}
