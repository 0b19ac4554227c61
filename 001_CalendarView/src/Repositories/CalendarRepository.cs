/*
 * Stores calendars in the local Calendars table through Microsoft.Data.Sqlite. Upsert writes
 * server metadata while leaving per-user state in place. The update methods change single columns
 * by Id, and the readers turn rows into LocalCalendar objects or (Id, IsVisible) pairs. Booleans
 * are stored as 1 and 0. Every method opens and disposes its own connection, so calls need no
 * particular order.
 */
using System;
using System.Collections.Generic;
using CalendarView.Infrastructure;
using CalendarView.Interfaces;
using CalendarView.Models;
using Microsoft.Data.Sqlite;

namespace CalendarView.Repositories
{
    /// <summary>
    /// Reads and writes the Calendars table. Each method opens its own connection.
    /// </summary>
    public class CalendarRepository : ICalendarRepository
    {
        private readonly LocalDatabase _database;

        public CalendarRepository(LocalDatabase database)
        {
            _database = database;
        }

        /// <summary>
        /// Sync calls this on every pass: an existing row takes the server's values but keeps its
        /// CustomName when none is given, and always keeps its IsVisible.
        /// </summary>
        public void Upsert(
            string id,
            string summary,
            string customName,
            string colorId,
            string accessRole,
            bool isPrimary,
            bool isShared,
            bool isVisible)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();

            cmd.CommandText =
            @"INSERT INTO Calendars (
    Id, Summary, CustomName, CalendarColorId, AccessRole, IsPrimary, IsShared, IsVisible
)
VALUES (
    @Id, @Summary, @CustomName, @CalendarColorId, @AccessRole, @IsPrimary, @IsShared, @IsVisible
)
ON CONFLICT(Id) DO UPDATE SET
    Summary = excluded.Summary,
    CustomName = COALESCE(excluded.CustomName, Calendars.CustomName),
    CalendarColorId = excluded.CalendarColorId,
    AccessRole = excluded.AccessRole,
    IsPrimary = excluded.IsPrimary,
    IsShared = excluded.IsShared;";

            cmd.Parameters.AddWithValue("@Id", id);
            // Null text is passed as DBNull.Value, so the column receives SQL NULL rather than an
            // unset parameter.
            cmd.Parameters.AddWithValue("@Summary", (object?)summary ?? DBNull.Value);
            // Only a null customName keeps the stored name through COALESCE; an empty string is
            // not null and overwrites it.
            cmd.Parameters.AddWithValue("@CustomName", (object?)customName ?? DBNull.Value);
            // The column is NOT NULL; a calendar without a colour id is stored with an empty one.
            cmd.Parameters.AddWithValue("@CalendarColorId", colorId ?? "");
            cmd.Parameters.AddWithValue("@AccessRole", (object?)accessRole ?? DBNull.Value);
            // Booleans go in as 1 and 0; the readers treat only 1 as true.
            cmd.Parameters.AddWithValue("@IsPrimary", isPrimary ? 1 : 0);
            cmd.Parameters.AddWithValue("@IsShared", isShared ? 1 : 0);
            cmd.Parameters.AddWithValue("@IsVisible", isVisible ? 1 : 0);

            // A new Id inserts one row, and an existing Id updates that row in place, so repeated
            // syncs never duplicate a calendar.
            cmd.ExecuteNonQuery();
        }

        public void UpdateCustomName(string id, string customName)
        {
            // An unknown Id matches no row and changes nothing, without an error. A null name
            // clears the column to NULL.
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Calendars SET CustomName = @CustomName WHERE Id = @Id;";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@CustomName", (object?)customName ?? DBNull.Value);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same effect as SetVisible, under a second name.
        /// </summary>
        public void UpdateSelection(string id, bool isVisible) => SetVisible(id, isVisible);

        public void SetVisible(string id, bool isVisible)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Calendars SET IsVisible = @IsVisible WHERE Id = @Id;";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.Parameters.AddWithValue("@IsVisible", isVisible ? 1 : 0);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads every row, hidden calendars included; any IsVisible value other than 1 reads as
        /// false.
        /// </summary>
        public IEnumerable<(string Id, bool IsVisible)> GetVisibleStates()
        {
            var list = new List<(string Id, bool IsVisible)>();
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Id, IsVisible FROM Calendars;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add((reader.GetString(0), reader.GetInt32(1) == 1));
            // The list is filled before the connection is disposed, so callers can enumerate it
            // after the method returns.
            return list;
        }

        public IEnumerable<LocalCalendar> GetAll()
        {
            var list = new List<LocalCalendar>();
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText =
            @"SELECT Id, Summary, CustomName, CalendarColorId, AccessRole, IsPrimary, IsShared, IsVisible
FROM Calendars;";
            using var reader = cmd.ExecuteReader();
            while (reader.Read())
                list.Add(ReadCalendar(reader));
            return list;
        }

        public void DeleteAll()
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Empties the whole table in one statement.
            cmd.CommandText = "DELETE FROM Calendars;";
            cmd.ExecuteNonQuery();
        }

        public void Delete(string id)
        {
            using var conn = _database.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Calendars WHERE Id = @Id;";
            cmd.Parameters.AddWithValue("@Id", id);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Ordinals follow GetAll's SELECT list, so changing that list means changing these
        /// indexes. CalendarColorId is read without a null check because its column is NOT NULL.
        /// </summary>
        private static LocalCalendar ReadCalendar(SqliteDataReader reader)
        {
            return new LocalCalendar
            {
                Id = reader.GetString(0),
                Summary = reader.IsDBNull(1) ? null : reader.GetString(1),
                CustomName = reader.IsDBNull(2) ? null : reader.GetString(2),
                CalendarColorId = reader.GetString(3),
                AccessRole = reader.IsDBNull(4) ? null : reader.GetString(4),
                IsPrimary = reader.GetInt32(5) == 1,
                IsShared = reader.GetInt32(6) == 1,
                IsVisible = reader.GetInt32(7) == 1
            };
        }
    }
}
