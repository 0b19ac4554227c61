/*
 * Keeps at most one OAuth token row per account in the local GoogleToken table, keyed by
 * AccountId. GetByAccountId reads that row through ReadToken, Upsert creates or replaces it in a
 * single statement, and DeleteByAccountId removes it. Each call opens and disposes its own
 * connection.
 */
using Microsoft.Data.Sqlite;
using System;
using CalendarView.Infrastructure;
using CalendarView.Interfaces;
using CalendarView.Models;

namespace CalendarView.Repositories
{
    public class GoogleTokenRepository : IGoogleTokenRepository
    {
        private readonly LocalDatabase _database;

        public GoogleTokenRepository(LocalDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Returns null when the account has no stored token.
        /// </summary>
        public GoogleToken? GetByAccountId(int accountId)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"SELECT
    Id,
    AccountId,
    AccessToken,
    RefreshToken,
    ExpiresAt,
    Scope
FROM GoogleToken
WHERE AccountId = @AccountId
LIMIT 1;";

            cmd.Parameters.AddWithValue("@AccountId", accountId);

            using var reader = cmd.ExecuteReader();

            if (!reader.Read())
                return null;

            return ReadToken(reader);
        }

        /// <summary>
        /// The ON CONFLICT(AccountId) target needs a unique key on AccountId in the table. With
        /// that key, saving a second time for the same account overwrites all four token fields on
        /// the existing row, which keeps its Id, instead of adding a row.
        /// </summary>
        public void Upsert(GoogleToken token)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"INSERT INTO GoogleToken (
    AccountId,
    AccessToken,
    RefreshToken,
    ExpiresAt,
    Scope
)
VALUES (
    @AccountId,
    @AccessToken,
    @RefreshToken,
    @ExpiresAt,
    @Scope
)
ON CONFLICT(AccountId) DO UPDATE SET
    AccessToken = excluded.AccessToken,
    RefreshToken = excluded.RefreshToken,
    ExpiresAt = excluded.ExpiresAt,
    Scope = excluded.Scope;";

            cmd.Parameters.AddWithValue("@AccountId", token.AccountId);
            cmd.Parameters.AddWithValue("@AccessToken", token.AccessToken);
            cmd.Parameters.AddWithValue("@RefreshToken", token.RefreshToken);
            // The expiry is stored as round-trip ISO text, which ReadToken parses back with
            // DateTime.Parse.
            cmd.Parameters.AddWithValue("@ExpiresAt", token.ExpiresAt.ToString("o"));
            cmd.Parameters.AddWithValue("@Scope", token.Scope);

            cmd.ExecuteNonQuery();
        }

        public void DeleteByAccountId(int accountId)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"DELETE FROM GoogleToken
WHERE AccountId = @AccountId;";

            cmd.Parameters.AddWithValue("@AccountId", accountId);

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Maps columns by position in SELECT order and reads every column as non-null, so a NULL
        /// in any column makes GetString throw.
        /// </summary>
        private static GoogleToken ReadToken(SqliteDataReader reader)
        {
            return new GoogleToken
            {
                Id = reader.GetInt32(0),
                AccountId = reader.GetInt32(1),
                AccessToken = reader.GetString(2),
                RefreshToken = reader.GetString(3),
                ExpiresAt = DateTime.Parse(reader.GetString(4)),
                Scope = reader.GetString(5)
            };
        }
    }
}
