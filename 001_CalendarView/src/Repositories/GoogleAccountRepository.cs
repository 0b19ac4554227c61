/*
 * Stores and loads Google account rows in the local SQLite GoogleAccount table, opening and
 * disposing a new connection from LocalDatabase on each call. Reads pass through ReadAccount,
 * which maps columns by position, and writes pass through BindAccountParameters, which stores
 * dates as round-trip ISO text and IsActive as 0 or 1. Both helpers must stay in step with the
 * column lists in the SQL. The active flag is plain column data: DeactivateAll clears it on every
 * row, and Insert or Update set it for one account.
 */
using System;
using System.Collections.Generic;
using Microsoft.Data.Sqlite;
using CalendarView.Helpers;
using CalendarView.Infrastructure;
using CalendarView.Interfaces;
using CalendarView.Models;

namespace CalendarView.Repositories
{
    public class GoogleAccountRepository : IGoogleAccountRepository
    {
        private readonly LocalDatabase _database;

        public GoogleAccountRepository(LocalDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Returns the first row whose IsActive is 1, or null when there is none. LIMIT 1 has no
        /// ORDER BY, so if several rows are active, SQLite may return any one of them.
        /// </summary>
        public GoogleAccount? GetActive()
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"SELECT
    Id,
    GoogleUserId,
    Email,
    DisplayName,
    ProfileImageUrl,
    CreatedAt,
    LastLoginAt,
    IsActive
FROM GoogleAccount
WHERE IsActive = 1
LIMIT 1;";

            using var reader = cmd.ExecuteReader();

            if (!reader.Read())
                return null;

            return ReadAccount(reader);
        }
        /// <summary>
        /// Returns null when no row matches.
        /// </summary>
        public GoogleAccount? GetByGoogleUserId(string googleUserId)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"SELECT
    Id,
    GoogleUserId,
    Email,
    DisplayName,
    ProfileImageUrl,
    CreatedAt,
    LastLoginAt,
    IsActive
FROM GoogleAccount
WHERE GoogleUserId = @userId
LIMIT 1;";

            cmd.Parameters.AddWithValue("@userId", googleUserId);

            using var reader = cmd.ExecuteReader();

            if (!reader.Read())
                return null;

            return ReadAccount(reader);
        }

        /// <summary>
        /// Any exception while opening, querying or mapping is logged and swallowed. The caller
        /// then gets the rows read so far, which may be an empty list, and never sees an exception.
        /// </summary>
        public IEnumerable<GoogleAccount> GetAll()
        {
            var list = new List<GoogleAccount>();
            try
            {
                using var conn = _database.OpenConnection();
                using var cmd = conn.CreateCommand();

                cmd.CommandText =
                @"SELECT
    Id,
    GoogleUserId,
    Email,
    DisplayName,
    ProfileImageUrl,
    CreatedAt,
    LastLoginAt,
    IsActive
FROM GoogleAccount;";

                using var reader = cmd.ExecuteReader();

                while (reader.Read())
                {
                    list.Add(ReadAccount(reader));
                }
                DebugLogger.Log($"DB에서 {list.Count}개의 계정 정보를 로드했습니다.");
            }
            catch (Exception ex)
            {
                DebugLogger.Log("GetAll 계정 로드 중 오류: " + ex.Message, LogLevel.Error);
            }

            return list;
        }

        /// <summary>
        /// The column list leaves out Id, so any Id already on the object is ignored and replaced
        /// by the key SQLite generates.
        /// </summary>
        public void Insert(GoogleAccount account)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"INSERT INTO GoogleAccount (
    GoogleUserId,
    Email,
    DisplayName,
    ProfileImageUrl,
    CreatedAt,
    LastLoginAt,
    IsActive
)
VALUES (
    @GoogleUserId,
    @Email,
    @DisplayName,
    @ProfileImageUrl,
    @CreatedAt,
    @LastLoginAt,
    @IsActive
);";

            BindAccountParameters(cmd, account);

            cmd.ExecuteNonQuery();

            // last_insert_rowid is tracked per connection, so it has to run on this same
            // connection right after the insert to return the new row's key.
            cmd.CommandText = "SELECT last_insert_rowid()";
            account.Id = Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Overwrites the changeable fields of the row matching account.Id and leaves GoogleUserId
        /// and CreatedAt as stored. Nothing changes if no row has that Id.
        /// </summary>
        public void Update(GoogleAccount account)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"UPDATE GoogleAccount SET
    Email = @Email,
    DisplayName = @DisplayName,
    ProfileImageUrl = @ProfileImageUrl,
    LastLoginAt = @LastLoginAt,
    IsActive = @IsActive
WHERE Id = @Id;";

            cmd.Parameters.AddWithValue("@Id", account.Id);

            BindAccountParameters(cmd, account, includeId: false);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Clears the active flag on every row in one statement and deletes nothing.
        /// </summary>
        public void DeactivateAll()
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"UPDATE GoogleAccount
SET IsActive = 0;";

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps columns by position, so it depends on the SELECT order Id, GoogleUserId, Email,
        /// DisplayName, ProfileImageUrl, CreatedAt, LastLoginAt, IsActive. Only ProfileImageUrl may
        /// be NULL. IsActive is true only for the stored value 1.
        /// </summary>
        private static GoogleAccount ReadAccount(SqliteDataReader reader)
        {
            return new GoogleAccount
            {
                Id = reader.GetInt32(0),
                GoogleUserId = reader.GetString(1),
                Email = reader.GetString(2),
                DisplayName = reader.GetString(3),
                ProfileImageUrl = reader.IsDBNull(4) ? null : reader.GetString(4),
                CreatedAt = DateTime.Parse(reader.GetString(5)),
                LastLoginAt = DateTime.Parse(reader.GetString(6)),
                IsActive = reader.GetInt32(7) == 1
            };
        }

        private static void BindAccountParameters(
    SqliteCommand cmd,
    GoogleAccount account,
    bool includeId = true)
        {
            cmd.Parameters.AddWithValue("@GoogleUserId", account.GoogleUserId);
            cmd.Parameters.AddWithValue("@Email", account.Email);
            cmd.Parameters.AddWithValue("@DisplayName", account.DisplayName);
            // A null image URL is stored as SQL NULL, which ReadAccount turns back into null.
            cmd.Parameters.AddWithValue(
                "@ProfileImageUrl",
                account.ProfileImageUrl ?? (object)DBNull.Value);

            // Dates are stored as round-trip ISO text so that DateTime.Parse in ReadAccount can
            // read them back.
            cmd.Parameters.AddWithValue(
                "@CreatedAt",
                account.CreatedAt.ToString("o"));

            cmd.Parameters.AddWithValue(
                "@LastLoginAt",
                account.LastLoginAt.ToString("o"));

            cmd.Parameters.AddWithValue(
                "@IsActive",
                account.IsActive ? 1 : 0);
        }

        public void DeleteAll()
        {
            using var connection = _database.OpenConnection();
            using var cmd = connection.CreateCommand();

            // 데이터만 지우고 테이블 구조는 그대로 유지합니다.
            cmd.CommandText = "DELETE FROM GoogleAccount";
            cmd.ExecuteNonQuery();
        }
    }
}
