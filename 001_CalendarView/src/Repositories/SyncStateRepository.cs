/*
 * Persists three kinds of sync bookkeeping in the local SQLite database: per-calendar sync tokens
 * and last-sync times in SyncState, an ordered queue of pending operations in SyncQueue, and a map
 * from temporary ids to real ids in TempIdMap. Each method opens and disposes its own connection,
 * so no state is kept in memory between calls. Queue tasks are taken in Id order: a caller reads
 * the head with GetNextTask, then either removes it or raises its retry count. Timestamps written
 * here are UTC round-trip ISO text.
 */
#nullable disable
using System;
using System.Collections.Generic;
using CalendarView.Infrastructure;
using CalendarView.Interfaces;
using CalendarView.Models;
using Microsoft.Data.Sqlite;

namespace CalendarView.Repositories
{
    public sealed class SyncStateRepository : ISyncStateRepository
    {
        private readonly LocalDatabase _db;
        public SyncStateRepository(LocalDatabase db) => _db = db;

        /// <summary>
        /// Returns (null, null) when the calendar has no row, and null in either slot when that
        /// column is NULL.
        /// </summary>
        public (string SyncToken, string LastSyncIso) Get(string calendarId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT SyncToken, LastSync FROM SyncState WHERE CalendarId=@id";
            cmd.Parameters.AddWithValue("@id", calendarId);
            using var r = cmd.ExecuteReader();
            if (!r.Read())
                return (null, null);
            var tok = r.IsDBNull(0) ? null : r.GetString(0);
            var last = r.IsDBNull(1) ? null : r.GetString(1);
            return (tok, last);
        }

        /// <summary>여러 캘린더 행 중 가장 최근 동기화 시각(UTC). 없으면 null.</summary>
        public DateTime? GetLatestLastSyncUtc()
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // SQL filters out NULL and blank values, but the maximum is taken in C#. Stored text
            // may carry different offsets, so comparing it as strings would not give the latest
            // time.
            cmd.CommandText = @"SELECT LastSync FROM SyncState WHERE LastSync IS NOT NULL AND trim(LastSync) != ''";
            DateTime? best = null;
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                if (r.IsDBNull(0))
                    continue;
                // A value that fails to parse is skipped instead of failing the whole method.
                // RoundtripKind keeps any offset, so a value with +09:00 is moved back nine hours
                // by UtcDateTime before it is compared.
                if (!DateTimeOffset.TryParse(r.GetString(0), System.Globalization.CultureInfo.InvariantCulture,
                        System.Globalization.DateTimeStyles.RoundtripKind, out var dto))
                    continue;
                var u = dto.UtcDateTime;
                if (!best.HasValue || u > best.Value)
                    best = u;
            }

            return best;
        }

        /// <summary>
        /// Keeps one row per calendar. Passing null for either value writes NULL over the old
        /// value, so a later Get returns null for it.
        /// </summary>
        public void Upsert(string calendarId, string syncToken, string lastSyncIso)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // CalendarId가 PRIMARY KEY이므로 같은 캘린더의 행은 ON CONFLICT로 갱신
            cmd.CommandText = @"INSERT INTO SyncState (CalendarId, SyncToken, LastSync)
VALUES (@id, @token, @last)
ON CONFLICT(CalendarId) DO UPDATE SET
    SyncToken=excluded.SyncToken,
    LastSync=excluded.LastSync;";
            cmd.Parameters.AddWithValue("@id", calendarId);
            cmd.Parameters.AddWithValue("@token", (object)syncToken ?? DBNull.Value);
            cmd.Parameters.AddWithValue("@last", (object)lastSyncIso ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        public void Delete(string calendarId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"DELETE FROM SyncState WHERE CalendarId=@id";
            cmd.Parameters.AddWithValue("@id", calendarId);
            cmd.ExecuteNonQuery();
        }

        /// 로그아웃 등: 모든 캘린더의 증분 토큰을 비워 재로그인 시 스냅샷부터 돌릴 수 있음.
        public void DeleteAll()
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM SyncState";
            cmd.ExecuteNonQuery();
        }

        #region [Queue: 오프라인 큐잉 및 동기화]

        /// <summary>
        /// Appends a task with RetryCount 0 and CreatedAt set to the current UTC time, whatever
        /// those fields hold on the task. A null JsonData is stored as NULL.
        /// </summary>
        public void AddToQueue(SyncTask task)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"
            INSERT INTO SyncQueue (Operation, CalendarId, LocalId, JsonData, CreatedAt, RetryCount)
            VALUES (@op, @calId, @locId, @json, @date, 0)";

            cmd.Parameters.AddWithValue("@op", task.Operation);
            cmd.Parameters.AddWithValue("@calId", task.CalendarId);
            cmd.Parameters.AddWithValue("@locId", task.LocalId);
            cmd.Parameters.AddWithValue("@json", task.JsonData ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@date", DateTime.UtcNow.ToString("o"));

            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Returns the oldest task whose RetryCount is below 10, or null when none qualifies. Tasks
        /// at 10 or more stay in the table but are skipped here.
        /// </summary>
        public SyncTask GetNextTask()
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT * FROM SyncQueue WHERE RetryCount < 10 ORDER BY Id ASC LIMIT 1";

            using var r = cmd.ExecuteReader();
            if (r.Read()) return ReadTask(r);
            return null;
        }

        /// <summary>큐 순서대로 전부 읽습니다.</summary>
        public IEnumerable<SyncTask> GetPendingTasks()
        {
            // Because this is an iterator, nothing runs until enumeration starts. The connection
            // and reader then stay open until enumeration ends or the enumerator is disposed.
            // Unlike GetNextTask, this returns tasks at any retry count.
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT * FROM SyncQueue ORDER BY Id ASC";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                yield return ReadTask(r);
        }

        public void RemoveTask(int id)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM SyncQueue WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Each call adds one, so after the tenth call GetNextTask stops returning the task.
        /// </summary>
        public void IncrementRetry(int id)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE SyncQueue SET RetryCount = RetryCount + 1 WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Points every queued task whose LocalId is oldId to newId, so work queued under a
        /// temporary id follows the new one. No rows change if none match.
        /// </summary>
        public void UpdateQueueLocalId(string oldId, string newId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE SyncQueue SET LocalId = @newId WHERE LocalId = @oldId";
            cmd.Parameters.AddWithValue("@oldId", oldId);
            cmd.Parameters.AddWithValue("@newId", newId);
            cmd.ExecuteNonQuery();
        }

        #endregion

        #region [ID Mapping: 가상 ID와 실제 ID 연결]

        /// <summary>
        /// Keeps one row per temporary id. Mapping the same tempId again replaces its RealId and
        /// refreshes UpdatedAt.
        /// </summary>
        public void UpsertTempIdMap(string tempId, string realId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO TempIdMap (TempId, RealId, UpdatedAt)
VALUES (@t, @r, @u)
ON CONFLICT(TempId) DO UPDATE SET
    RealId=excluded.RealId,
    UpdatedAt=excluded.UpdatedAt;";
            cmd.Parameters.AddWithValue("@t", tempId);
            cmd.Parameters.AddWithValue("@r", realId);
            cmd.Parameters.AddWithValue("@u", DateTime.UtcNow.ToString("o"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// ExecuteScalar yields null when no row matches and DBNull when RealId is NULL; both cases
        /// return null.
        /// </summary>
        public string GetRealIdByTempId(string tempId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT RealId FROM TempIdMap WHERE TempId=@t LIMIT 1";
            cmd.Parameters.AddWithValue("@t", tempId);
            var val = cmd.ExecuteScalar();
            return val == null || val == DBNull.Value ? null : (string)val;
        }

        /// <summary>
        /// Reads by position because the queries use SELECT *, so it depends on the table's column
        /// order Id, Operation, CalendarId, LocalId, JsonData, CreatedAt, RetryCount.
        /// </summary>
        private static SyncTask ReadTask(SqliteDataReader r)
        {
            return new SyncTask
            {
                Id = r.GetInt32(0),
                Operation = r.GetString(1),
                CalendarId = r.GetString(2),
                LocalId = r.GetString(3),
                JsonData = r.IsDBNull(4) ? null : r.GetString(4),
                CreatedAt = DateTime.Parse(r.GetString(5)),
                RetryCount = r.GetInt32(6)
            };
        }
        #endregion
    }
}
