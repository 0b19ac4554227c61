/*
 * Stores calendar events in a local SQLite Events table and reads them back as CalendarEvent
 * objects. Each query and write method opens its own connection from the shared LocalDatabase,
 * runs one statement (or one transaction for bulk saves) and disposes it, so no connection state
 * carries between calls. Writes turn times into UTC round-trip strings and recurrence lists into
 * one ';'-joined string, and ReadEvent reverses both for every query. That is why each SELECT
 * lists the same columns in the same order. Date and range queries compare those strings directly,
 * while search adds virtual occurrences of recurring masters, dedupes them and orders the result
 * around the current time.
 */
using CalendarView.Infrastructure;
using CalendarView.Models;
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace CalendarView.Repositories
{
    /// <summary>
    /// Implements IEventRepository over the Events table, joining Calendars wherever only visible
    /// calendars should show.
    /// </summary>
    public sealed class EventRepository : IEventRepository
    {
        /// <summary>
        /// Connection source only; the repository keeps no open connection between calls.
        /// </summary>
        private readonly LocalDatabase _db;

        public EventRepository(LocalDatabase db)
        {
            _db = db;
        }

        // ==========================================
        // 기본 조회 (UI 렌더링용)
        // ==========================================

        public IEnumerable<CalendarEvent> GetAll()
        {
            // Because the method yields, the query runs only when the result is enumerated, and
            // the connection and reader stay open until enumeration ends or the enumerator is
            // disposed.
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Returns masters and instances alike from visible calendars, skipping cancelled rows.
            // ORDER BY e.Start sorts the stored UTC round-trip strings, whose fixed layout makes
            // text order match time order.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
JOIN Calendars c ON c.Id = e.CalendarId
WHERE c.IsVisible = 1
  AND (e.Status IS NULL OR e.Status <> 'cancelled')
ORDER BY e.Start;";

            using var r = cmd.ExecuteReader();
            while (r.Read())
                yield return ReadEvent(r);
        }

        public IEnumerable<CalendarEvent> GetMasterEvents()
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Unlike GetAll there is no Calendars join, so masters from hidden calendars are
            // included. A row needs IsMaster = 1 and a non-empty Recurrence string to count.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
WHERE e.IsMaster = 1
  AND e.Recurrence IS NOT NULL
  AND e.Recurrence <> ''
  AND (e.Status IS NULL OR e.Status <> 'cancelled')
ORDER BY e.Start;";

            using var r = cmd.ExecuteReader();
            while (r.Read())
                yield return ReadEvent(r);
        }

        public List<CalendarEvent> SearchByTitleOrDescription(string keyword, int take = 20)
        {
            // A null, empty or whitespace keyword returns an empty list without opening a
            // connection.
            if (string.IsNullOrWhiteSpace(keyword))
                return new List<CalendarEvent>();

            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Over-fetches because expansion and dedup below change the count. A take of 20 reads
            // 100 rows and a take of 30 reads 150, so small takes always read at least 100.
            int rawTake = Math.Max(take * 5, 100);

            // Matches the keyword as a substring of the lower-cased title or description with
            // instr, for any status but cancelled and with no calendar visibility filter. Sorting
            // by absolute distance in days from now keeps the matches nearest the present when
            // LIMIT cuts the list.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
WHERE (e.Status IS NULL OR e.Status <> 'cancelled')
  AND (
        (e.Title IS NOT NULL AND instr(lower(e.Title), lower(@keyword)) > 0)
     OR (e.Description IS NOT NULL AND instr(lower(e.Description), lower(@keyword)) > 0)
  )
ORDER BY ABS(JULIANDAY(e.Start) - JULIANDAY('now'))
LIMIT @rawTake;";

            // The trimmed keyword is bound as a parameter and searched with instr, so characters
            // such as % or _ match literally rather than as LIKE wildcards.
            cmd.Parameters.AddWithValue("@keyword", keyword.Trim());
            cmd.Parameters.AddWithValue("@rawTake", rawTake);

            var list = new List<CalendarEvent>();
            using (var r = cmd.ExecuteReader())
            {
                while (r.Read())
                    list.Add(ReadEvent(r));
            }

            // 가상 인스턴스 생성 — 반복 마스터 일정을 ±5년 범위의 인스턴스로 펼친다.
            //    같은 캘린더/시각의 실제 인스턴스가 이미 있으면 건너뛴다.
            var expandStart = DateTime.Now.AddYears(-5);
            var expandEnd = DateTime.Now.AddYears(5);
            // Holds keys only for real (non-master) rows returned by this search. An occurrence
            // whose real row was not fetched is missing from the set, so it will still be
            // generated virtually.
            var realKeys = list
                .Where(e => !e.IsMaster)
                .Select(e => (e.CalendarId, e.Start))
                .ToHashSet();

            var expanded = new List<CalendarEvent>(list.Count * 2);
            // Master Ids already expanded during this call.
            var seenMasters = new HashSet<string>();
            foreach (var e in list)
            {
                // Needs IsMaster and a rule. seenMasters.Add returns false for a repeated Id,
                // which sends that row to the else branch, where it is added as is. A master that
                // is expanded is replaced by its occurrences and is not added itself.
                if (e.IsMaster && !string.IsNullOrWhiteSpace(e.RecurrenceRule) && seenMasters.Add(e.Id))
                {
                    // Each virtual occurrence keeps the master's length: a master from 10:00 to
                    // 11:30 expanded to a 10:00 start on another day ends at 11:30 that day.
                    var duration = e.End - e.Start;
                    // Occurrence starts are requested for a window of five years either side of
                    // now, with 500 passed as the last argument.
                    foreach (var instStart in Common.Helpers.RecurrenceExpander.Expand(
                                 e.RecurrenceRule, e.Start, expandStart, expandEnd, 500))
                    {
                        // Skips a start already covered by a real row in the same calendar,
                        // matching on the exact local start time.
                        if (realKeys.Contains((e.CalendarId, instStart))) continue;
                        // The virtual Id is the master Id, an underscore and the local start
                        // formatted as yyyyMMddTHHmmss. RecurringEventId points back to the
                        // master, IsMaster is false and IsVirtual is true.
                        expanded.Add(new CalendarEvent
                        {
                            Id = e.Id + "_" + instStart.ToString("yyyyMMddTHHmmss"),
                            CalendarId = e.CalendarId,
                            Title = e.Title,
                            Start = instStart,
                            End = instStart + duration,
                            IsAllDay = e.IsAllDay,
                            EventColorId = e.EventColorId,
                            Status = e.Status,
                            Updated = e.Updated,
                            Location = e.Location,
                            Description = e.Description,
                            Reminders = e.Reminders,
                            Recurrence = e.Recurrence,
                            RecurrenceRule = e.RecurrenceRule,
                            RecurringEventId = e.Id,
                            IsMaster = false,
                            IsVirtual = true,
                            Transparency = e.Transparency,
                            Visibility = e.Visibility
                        });
                    }
                }
                else
                {
                    // Real instances, standalone events and masters without a rule pass through
                    // unchanged.
                    expanded.Add(e);
                }
            }

            // 제목+캘린더+시각 dedup — 같은 행사가 중복으로 들어온 경우
            //    실제 인스턴스 > 가상 인스턴스 > 마스터 순으로 하나만 남긴다.
            var deduped = expanded
                .GroupBy(e => (
                    Title: (e.Title ?? string.Empty).Trim(),
                    e.Start,
                    e.IsAllDay,
                    e.CalendarId))
                .Select(g => g.OrderBy(x => x.IsVirtual ? 1 : (x.IsMaster ? 2 : 0)).First())
                .ToList();

            // 최신→과거 순서 안정화:
            // 1) 선(先)일정(NOW 이전)을 최신순으로 뽑고
            // 2) 후(後)일정(NOW 이후)을 오름차순으로 뽑아
            // 3) 선(先)일정을 오름차순으로 정렬 + 후(後)일정 이어붙임
            var now = DateTime.Now;

            // 1) 선일정: NOW 이전(start < now), 최신순(내림차순), 최대 2건
            var pastPart = deduped
                .Where(e => e.Start < now)
                .OrderByDescending(e => e.Start)
                .Take(2)
                .OrderBy(e => e.Start) // 선일정을 오름차순으로 재정렬
                .ToList();

            // 2) 후일정: NOW 이후(start >= now), 오름차순
            var futurePart = deduped
                .Where(e => e.Start >= now)
                .OrderBy(e => e.Start)
                .Take(take - pastPart.Count)
                .ToList();

            // 3) 최종 결과: 선일정(오름차순) + 후일정(오름차순)
            var result = pastPart
                .Concat(futurePart)
                .ToList();

            // Before this point, dedup keeps one item per trimmed title, start, all-day flag and
            // calendar, preferring real over virtual over master; OrderBy is stable, so ties keep
            // list order. The result holds at most two past items, the two starts nearest before
            // now in ascending order, followed by upcoming items in ascending order. With take 20,
            // five past and thirty upcoming matches, that is 2 + 18 = 20. With fewer upcoming
            // matches the list is shorter. When take is below the past count, Take gets zero or a
            // negative count and adds no upcoming items.
            return result;
        }

        public List<CalendarEvent> GetEventsByMasterId(string masterId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Returns every stored instance of the master from any calendar, cancelled ones
            // included, in no set order. IsMaster = 0 leaves the master row itself out.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
WHERE e.RecurringEventId = @masterId AND e.IsMaster = 0";

            cmd.Parameters.AddWithValue("@masterId", masterId);

            var list = new List<CalendarEvent>();
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add(ReadEvent(r));

            return list;
        }

        public CalendarEvent? GetEventById(string eventId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Looks up by primary key with no status or visibility filter, so cancelled events and
            // events in hidden calendars are returned too. Returns null when no row matches.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
WHERE e.Id = @id";

            cmd.Parameters.AddWithValue("@id", eventId);

            using var r = cmd.ExecuteReader();
            return r.Read() ? ReadEvent(r) : null;
        }

        // 특정 날짜(date)의 일정 (SQL 쿼리 최적화)
        public IEnumerable<CalendarEvent> GetEventsByDate(DateTime date)
        {
            // The day runs from local midnight to the next local midnight. Both bounds are then
            // turned into UTC round-trip strings so they compare directly with the stored values.
            DateTime dayStart = date.Date;
            DateTime dayEnd = dayStart.AddDays(1);

            string queryStart = dayStart.ToUniversalTime().ToString("o");
            string queryEnd = dayEnd.ToUniversalTime().ToString("o");

            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Half-open overlap test: an event matches when it starts before the day ends and ends
            // after the day starts. An event from 23:00 to 01:00 therefore appears on both days,
            // while one ending exactly at midnight does not appear on the next day. Masters are
            // excluded, so only stored instances and standalone events show.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
JOIN Calendars c ON c.Id = e.CalendarId
WHERE c.IsVisible = 1
  AND (e.Status IS NULL OR e.Status <> 'cancelled')
  AND e.IsMaster = 0
  AND e.Start < @dayEnd
  AND e.End   > @dayStart;";

            // 쿼리 파라미터로 날짜 전달
            cmd.Parameters.AddWithValue("@dayStart", queryStart);
            cmd.Parameters.AddWithValue("@dayEnd", queryEnd);

            using var r = cmd.ExecuteReader();

            while (r.Read())
                yield return ReadEvent(r);
        }
        // start~end 범위의 모든 일정 가져오기
        public IEnumerable<CalendarEvent> GetEventsInRange(DateTime start, DateTime end)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();


            // 쿼리에 넘길 파라미터
            string fromValue = start.Date.ToUniversalTime().ToString("o");
            // Covers whole local days with an inclusive end date. A start at 14:00 on day 3 and an
            // end on day 5 become local midnight of day 3 through local midnight of day 6.
            string toValue = end.Date.AddDays(1).ToUniversalTime().ToString("o");

            // Like GetEventsByDate, this leaves out masters, cancelled rows and hidden calendars,
            // but it also orders the results by start.
            cmd.CommandText = @"SELECT
    e.Id, e.CalendarId, e.Title, e.Start, e.End,
    e.IsAllDay, e.Updated, e.Status, e.EventColorId,
    e.Location, e.RemindersJson, e.Description,
    e.Recurrence, e.RecurringEventId, e.IsMaster,
    e.Transparency, e.Visibility
FROM Events e
JOIN Calendars c ON c.Id = e.CalendarId
WHERE c.IsVisible = 1
  AND (e.Status IS NULL OR e.Status <> 'cancelled')
  AND (e.Start < @to AND ( CASE WHEN e.IsAllDay = 1 THEN strftime('%Y-%m-%dT%H:%M:%S.0000000Z', e.End, '+1 day')
      ELSE e.End
    END
  ) >= @from
)
  AND e.IsMaster = 0
ORDER BY e.Start;";

            // All-day events get one extra day added to End before the test, written back in the
            // stored "o" shape so the string comparison holds, and the test uses >=, so an event
            // whose end touches @from still matches.
            cmd.Parameters.AddWithValue("@from", fromValue);
            cmd.Parameters.AddWithValue("@to", toValue);

            using var r = cmd.ExecuteReader();
            while (r.Read())
                yield return ReadEvent(r);
        }

        // ==========================================
        // 데이터 쓰기 (Write)
        // ==========================================

        // 특정 일정 하나만 저장 (또는 업데이트)
        public void Upsert(CalendarEvent ev)
        {
            // ON CONFLICT DO UPDATE keeps the existing row and rewrites only the listed columns,
            // so RawJson, which is not listed, keeps its stored value. SaveEvents instead replaces
            // whole rows.
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // 1. 기존 항목이 있으면 업데이트(UPDATE), 없으면 삽입(INSERT)
            cmd.CommandText = @"INSERT INTO Events (
    Id, CalendarId, Title, Start, End, IsAllDay,
    Updated, Status, EventColorId, Location, RemindersJson, Description,
    Recurrence, RecurringEventId, IsMaster,
    Transparency, Visibility
)
VALUES (
    @Id, @CalendarId, @Title, @Start, @End, @IsAllDay,
    @Updated, @Status, @EventColorId, @Location, @RemindersJson, @Description,
    @Recurrence, @RecurringEventId, @IsMaster,
    @Transparency, @Visibility
)
ON CONFLICT(Id) DO UPDATE SET
    CalendarId      = excluded.CalendarId,
    Title           = excluded.Title,
    Start           = excluded.Start,
    End             = excluded.End,
    IsAllDay        = excluded.IsAllDay,
    Updated         = excluded.Updated,
    Status          = excluded.Status,
    EventColorId    = excluded.EventColorId,
    Location        = excluded.Location,
    RemindersJson   = excluded.RemindersJson,
    Description     = excluded.Description,
    Recurrence      = excluded.Recurrence,
    RecurringEventId= excluded.RecurringEventId,
    IsMaster        = excluded.IsMaster,
    Transparency    = excluded.Transparency,
    Visibility      = excluded.Visibility;";

            cmd.Parameters.AddWithValue("@Id", ev.Id);
            cmd.Parameters.AddWithValue("@CalendarId", ev.CalendarId);
            cmd.Parameters.AddWithValue("@Title", ev.Title ?? (object)DBNull.Value);

            // DateTime을 SQLite 인식 가능한 문자열 포맷으로 변환
            cmd.Parameters.AddWithValue("@Start", ev.Start.ToUniversalTime().ToString("o"));
            // Both times go through ToUniversalTime, which treats an unspecified-kind value as
            // local, and then through the round-trip format that the date and range queries
            // compare against.
            cmd.Parameters.AddWithValue("@End", ev.End.ToUniversalTime().ToString("o"));

            // Booleans are stored as 1 or 0, the values the SQL filters and ReadEvent test for.
            cmd.Parameters.AddWithValue("@IsAllDay", ev.IsAllDay ? 1 : 0);

            // Updated는 DateTime.MinValue일 수 있으므로 조건부 처리
            cmd.Parameters.AddWithValue("@Updated", ev.Updated != default(DateTime) ? ev.Updated.ToUniversalTime().ToString("o") : (object)DBNull.Value);

            // Status is stored as given, NULL included, whereas SaveEvents writes "confirmed" in
            // place of NULL.
            cmd.Parameters.AddWithValue("@Status", ev.Status ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@EventColorId", ev.EventColorId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Location", ev.Location ?? (object)DBNull.Value);

            // 알림 리스트나 반복 규칙은 보통 JSON 문자열로 변환하여 저장합니다.
            cmd.Parameters.AddWithValue("@RemindersJson",
                ev.Reminders != null && ev.Reminders.Any()
                    ? System.Text.Json.JsonSerializer.Serialize(ev.Reminders)
                    : (object)DBNull.Value);

            cmd.Parameters.AddWithValue("@Description", ev.Description ?? (object)DBNull.Value);

            // Recurrence(List<string>)는 여러 항목이 들어올 수 있으므로
            //    ';'로 이어 붙여 raw 문자열로 유지해서 재파싱이 가능하게 한다.
            string? recurrenceJoined = ev.Recurrence != null && ev.Recurrence.Count > 0
                ? string.Join(";", ev.Recurrence)
                : null;
            // As with Reminders, a null or empty list is stored as NULL and ReadEvent skips NULL,
            // so the two cases cannot be told apart after a round trip.
            cmd.Parameters.AddWithValue("@Recurrence", recurrenceJoined ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@RecurringEventId", ev.RecurringEventId ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@IsMaster", ev.IsMaster ? 1 : 0);
            cmd.Parameters.AddWithValue("@Transparency", ev.Transparency ?? (object)DBNull.Value);
            cmd.Parameters.AddWithValue("@Visibility", ev.Visibility ?? (object)DBNull.Value);

            cmd.ExecuteNonQuery();
        }



        // 대량 일정 저장 (동기화 시 사용)
        public void SaveEvents(IEnumerable<CalendarEvent> events)
        {
            using var conn = _db.OpenConnection();
            // All rows go through one transaction. If any insert throws, Commit is never reached
            // and disposing the uncommitted transaction rolls it back, so none of the batch is
            // kept.
            using var tx = conn.BeginTransaction();
            foreach (var ev in events)
            {
                using var cmd = conn.CreateCommand();
                cmd.Transaction = tx;

                // INSERT OR REPLACE deletes any row with the same Id and inserts a fresh one.
                // Status keeps the incoming value ("confirmed" when it has none), Updated is the
                // save time, and RawJson is NULL.
                cmd.CommandText = @"INSERT OR REPLACE INTO Events
(Id, CalendarId, Title, Start, End, IsAllDay, Updated, Status,
 EventColorId, Location, RemindersJson, Description, RawJson,
 Recurrence, RecurringEventId, IsMaster, Transparency, Visibility)
VALUES
(@Id, @CalendarId, @Title, @Start, @End, @IsAllDay, @Updated, @Status,
 @EventColorId, @Location, @RemindersJson, @Description, @RawJson,
 @Recurrence, @RecurringEventId, @IsMaster, @Transparency, @Visibility)";

                cmd.Parameters.AddWithValue("@Id", ev.Id);
                cmd.Parameters.AddWithValue("@CalendarId", ev.CalendarId);
                cmd.Parameters.AddWithValue("@Title", ev.Title ?? (object)DBNull.Value);

                // DateTime을 SQLite 인식 가능한 문자열 포맷으로 변환
                cmd.Parameters.AddWithValue("@Start", ev.Start.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@End", ev.End.ToUniversalTime().ToString("o"));
                cmd.Parameters.AddWithValue("@IsAllDay", ev.IsAllDay ? 1 : 0);
                cmd.Parameters.AddWithValue("@Updated", DateTime.Now.ToUniversalTime().ToString("o")); // 동기화 시간은 현재 시간 사용
                cmd.Parameters.AddWithValue("@Status", ev.Status ?? "confirmed");

                // --- Null 가능 속성 처리 (Null-Safe) ---
                cmd.Parameters.AddWithValue("@EventColorId", ev.EventColorId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Location", ev.Location ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RemindersJson",
                    ev.Reminders != null && ev.Reminders.Any()
                        ? System.Text.Json.JsonSerializer.Serialize(ev.Reminders)
                        : (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Description", ev.Description ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RawJson", DBNull.Value);

                // recurrence, isMaster (기본값 0 = false)
                string? recurrenceJoined = ev.Recurrence != null && ev.Recurrence.Count > 0
                    ? string.Join(";", ev.Recurrence)
                    : null;
                cmd.Parameters.AddWithValue("@Recurrence", recurrenceJoined ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@RecurringEventId", ev.RecurringEventId ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@IsMaster", ev.IsMaster ? 1 : 0);
                cmd.Parameters.AddWithValue("@Transparency", ev.Transparency ?? (object)DBNull.Value);
                cmd.Parameters.AddWithValue("@Visibility", ev.Visibility ?? (object)DBNull.Value);

                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }


        // 일정 삭제
        public void Delete(string eventId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Removes only the row with this Id; instances that point to it through
            // RecurringEventId remain.
            cmd.CommandText = @"DELETE FROM Events WHERE Id = @id";
            cmd.Parameters.AddWithValue("@id", eventId);

            cmd.ExecuteNonQuery();
        }

        // 모든 이벤트 삭제
        public void DeleteAll()
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Clears events for every calendar; Calendars rows are not touched.
            cmd.CommandText = @"DELETE FROM Events";

            cmd.ExecuteNonQuery();
        }

        // 반복 일정 인스턴스 삭제 (마스터ID로)
        public void DeleteInstancesByMasterId(string masterId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();

            // Matches RecurringEventId only, so the master row, whose own Id is masterId, stays.
            cmd.CommandText = @"DELETE FROM Events WHERE RecurringEventId = @masterId";
            cmd.Parameters.AddWithValue("@masterId", masterId);

            cmd.ExecuteNonQuery();
        }

        // 같은 Id가 단건(standalone, IsMaster=0, Recurrence 비어 있음)으로
        // 남아 있을 때, 마스터로 새로 수신되면 카드가 중복 표시되므로
        // 이를 정리한다.
        public void RemoveStaleStandaloneReplacedByRecurringMaster(string masterId)
        {
            // A null or empty Id returns without opening a connection.
            if (string.IsNullOrEmpty(masterId)) return;
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Deletes the row only while it is still a plain event under that Id. A row already
            // stored as a master, or one carrying a recurrence string, is kept.
            cmd.CommandText = @"DELETE FROM Events
WHERE Id = @masterId
  AND IsMaster = 0
  AND (Recurrence IS NULL OR Recurrence = '');";
            cmd.Parameters.AddWithValue("@masterId", masterId);
            cmd.ExecuteNonQuery();
        }

        public bool HasAny()
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT 1 FROM Events LIMIT 1";
            // ExecuteScalar returns null when the query yields no row, so a single stored row of
            // any kind makes this true.
            return cmd.ExecuteScalar() != null;
        }

        public void UpdateId(string oldId, string newId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Changes the primary key only. Instances whose RecurringEventId holds oldId keep that
            // value, and if a row already uses newId the Id uniqueness constraint rejects the
            // update.
            cmd.CommandText = "UPDATE Events SET Id = @newId WHERE Id = @oldId";
            cmd.Parameters.AddWithValue("@oldId", oldId);
            cmd.Parameters.AddWithValue("@newId", newId);
            cmd.ExecuteNonQuery();
        }

        public void DeleteByCalendarId(string calendarId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Deletes every event of the calendar, masters and instances alike.
            cmd.CommandText = "DELETE FROM Events WHERE CalendarId = @CalendarId";
            cmd.Parameters.AddWithValue("@CalendarId", calendarId);
            cmd.ExecuteNonQuery();
        }

        public void UpdateStatus(string id, string status)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Setting "cancelled" hides the row from GetAll, GetMasterEvents, the date and range
            // queries, search and the active-instance count.
            cmd.CommandText = "UPDATE Events SET Status = @status WHERE Id = @id";
            cmd.Parameters.AddWithValue("@status", status);
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }

        public int GetActiveInstanceCount(string masterId)
        {
            using var conn = _db.OpenConnection();
            using var cmd = conn.CreateCommand();
            // Counts rows linked to the master that are not cancelled, with no IsMaster filter.
            // COUNT(*) gives 0 when none match, and Convert narrows SQLite's 64-bit result to int.
            cmd.CommandText = @"
            SELECT COUNT(*)
            FROM Events
            WHERE RecurringEventId = @masterId
                AND (Status IS NULL OR Status != 'cancelled')";
            cmd.Parameters.AddWithValue("@masterId", masterId);
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        // ';' 로 이어 붙여 저장된 반복 규칙 문자열을 'RRULE:' / 'RDATE' / 'EXRULE:' / 'EXDATE:'
        //    경계에서 다시 나눠 각 iCal 컴포넌트 목록으로 복원한다.
        private static readonly Regex _icalSplit = new(
            @"(?<=.);(?=(?:RRULE:|RDATE|EXRULE:|EXDATE:))",
            RegexOptions.Compiled);

        /// <summary>
        /// Splits only at a ';' that is followed by a component prefix and is not the first
        /// character, so the ';' inside a rule stays. For example,
        /// "RRULE:FREQ=WEEKLY;BYDAY=MO;EXDATE:X" gives "RRULE:FREQ=WEEKLY;BYDAY=MO" and "EXDATE:X".
        /// RDATE is matched without a colon, and blank pieces are dropped.
        /// </summary>
        private static List<string> SplitICalComponents(string raw)
            => _icalSplit.Split(raw).Where(s => !string.IsNullOrWhiteSpace(s)).ToList();

        /// <summary>
        /// Reads by column ordinal, which works only because every SELECT in this class lists the
        /// same seventeen columns in the same order; reordering one list would shift every field it
        /// fills.
        /// </summary>
        private static CalendarEvent ReadEvent(SqliteDataReader r)
        {
            // DateTime.Parse 사용하여 "yyyy-MM-dd HH:mm" 형식을 변환 시 오류 방지
            string? dbStart = r.IsDBNull(3) ? null : r.GetString(3);
            string? dbEnd = r.IsDBNull(4) ? null : r.GetString(4);
            // A missing Start or End becomes DateTime.MinValue, and a missing Updated becomes
            // default.
            string? dbStamp = r.IsDBNull(6) ? null : r.GetString(6);

            // Id and CalendarId are read without null checks, and a NULL Title becomes a fixed
            // placeholder rather than null. Malformed RemindersJson makes JsonSerializer throw,
            // and the exception propagates out of whichever query is reading.
            var ev = new CalendarEvent
            {
                Id = r.GetString(0),
                CalendarId = r.GetString(1),
                Title = r.IsDBNull(2) ? "(제목 없음)" : r.GetString(2),

                // UTC로 저장된 문자열을 로컬 시간으로 변환
                Start = dbStart != null ? DateTime.Parse(dbStart).ToLocalTime() : DateTime.MinValue,
                End = dbEnd != null ? DateTime.Parse(dbEnd).ToLocalTime() : DateTime.MinValue,

                IsAllDay = r.GetInt32(5) == 1,
                Updated = dbStamp != null ? DateTime.Parse(dbStamp).ToLocalTime() : default,
                Status = r.IsDBNull(7) ? null : r.GetString(7),

                // Null 처리 필요
                EventColorId = r.IsDBNull(8) ? null : r.GetString(8),
                Location = r.IsDBNull(9) ? null : r.GetString(9),

                // JSON 문자열을 C# 객체로 역직렬화
                Reminders = r.IsDBNull(10)
                    ? null
                    : System.Text.Json.JsonSerializer.Deserialize<List<EventReminderItem>>(r.GetString(10)),

                Description = r.IsDBNull(11) ? null : r.GetString(11)
            };

            // 반복 규칙 관련 필드
            if (!r.IsDBNull(12))
            {
                // SQLite에는 전체 raw 반복 규칙 문자열로 저장돼 있다:
                //   - .Recurrence       : 각 iCal 컴포넌트를 List<string> 원소로 복원한 목록.
                //   - .RecurrenceRule   : RecurrenceExpander 가 파싱할 때 쓰는 원본 문자열.
                string? raw = r.GetString(12);
                // An empty string is treated like NULL and leaves both recurrence fields unset.
                if (!string.IsNullOrEmpty(raw))
                {
                    ev.Recurrence = SplitICalComponents(raw);
                    ev.RecurrenceRule = raw;
                }
            }
            if (!r.IsDBNull(13))
            {
                ev.RecurringEventId = r.GetString(13);
            }
            if (!r.IsDBNull(14))
            {
                // Any stored value other than 1 reads as false.
                ev.IsMaster = r.GetInt32(14) == 1;
            }

            // 투명도 및 가시성 (Transparency, Visibility)
            if (!r.IsDBNull(15))
            {
                ev.Transparency = r.GetString(15);
            }
            if (!r.IsDBNull(16))
            {
                ev.Visibility = r.GetString(16);
            }

            return ev;
        }
    }
}
