/*
 * Drives GoogleCalendarSyncService against the stub CalendarService, which reads and writes a JSON
 * file in the test database's folder. The constructor seeds that file with a primary owner
 * calendar and a shared reader calendar; tests then edit the file directly or call the stub's
 * resources to simulate changes made on the server between SyncAllAsync calls. Writes go through
 * the service's queue, whose pending tasks, retry counts and temp-to-real id map live in the
 * sync-state repository, and failures are reported through OnSyncError. Every test starts with a
 * full sync, so later passes run on the stored sync token.
 */
using CalendarView.Helpers;
using CalendarView.Models;
using CalendarView.Services.Google;
using Google;
using Google.Apis.Calendar.v3;
using Google.Apis.Services;
using Newtonsoft.Json.Linq;

namespace CalendarView.Tests;

/// <summary>The sync service on a temp database against the Google Calendar stand-in's file.</summary>
public sealed class SyncTests : IDisposable
{
    private const string Primary = "me@example.com";
    /// <summary>
    /// Seeded with the reader role, so the stub refuses writes to it; it is also the calendar the
    /// first test removes.
    /// </summary>
    private const string Team = "team@group.calendar.google.com";
    private readonly TestDatabase _t = new();
    private readonly string _serverFile;
    private readonly CalendarService _server;
    private readonly GoogleCalendarSyncService _sync;

    public SyncTests()
    {
        // Keeping the server file inside the test folder means TestDatabase.Dispose deletes it
        // too.
        _serverFile = Path.Combine(_t.Folder, "server.json");
        // Both times are local, so the offsets written to the file are the machine's own and read
        // back as the same local times.
        var tomorrow9 = new DateTimeOffset(DateTime.Today.AddDays(1).AddHours(9));
        var lastWeek8 = new DateTimeOffset(DateTime.Today.AddDays(-7).AddHours(8));
        var store = new JObject
        {
            ["calendars"] = new JArray(
                Calendar(Primary, "owner", true,
                    Event("timed", "Dentist", Timed(tomorrow9), Timed(tomorrow9.AddHours(1))),
                    Event("allday", "Trip", Day(DateTime.Today.AddDays(2)), Day(DateTime.Today.AddDays(3))),
                    Event("series", "Standup", Timed(lastWeek8), Timed(lastWeek8.AddMinutes(15)), "RRULE:FREQ=WEEKLY")),
                Calendar(Team, "reader", false,
                    Event("teamev", "Review", Timed(tomorrow9), Timed(tomorrow9.AddHours(2)))))
        };
        File.WriteAllText(_serverFile, store.ToString());
        // The stub takes BaseUri as the path of its JSON store.
        _server = new CalendarService(new BaseClientService.Initializer { BaseUri = _serverFile });
        _sync = new GoogleCalendarSyncService(_server, _t.Calendars, _t.Events, _t.SyncState, _t.Accounts);
    }

    public void Dispose()
    {
        // The sync service is disposed before the folder holding the database and the server file
        // is deleted.
        _sync.Dispose();
        _t.Dispose();
    }

    private static JObject Calendar(string id, string role, bool primary, params JObject[] events) =>
        new() { ["id"] = id, ["summary"] = id, ["colorId"] = "1", ["accessRole"] = role, ["primary"] = primary, ["events"] = new JArray(events) };

    private static JObject Event(string id, string title, JObject start, JObject end, string? rule = null)
    {
        var e = new JObject { ["id"] = id, ["summary"] = title, ["status"] = "confirmed", ["start"] = start, ["end"] = end };
        if (rule != null) e["recurrence"] = new JArray(rule);
        return e;
    }

    private static JObject Timed(DateTimeOffset at) => new() { ["dateTime"] = at.ToString("o") };
    private static JObject Day(DateTime date) => new() { ["date"] = date.ToString("yyyy-MM-dd") };

    [Fact]
    public async Task Sync_down_mirrors_the_server_then_applies_edits_deletes_and_removed_calendars()
    {
        await _sync.SyncAllAsync();

        var calendars = _t.Calendars.GetAll().ToDictionary(c => c.Id);
        Assert.Equal((true, false), (calendars[Primary].IsPrimary, calendars[Primary].IsShared));
        Assert.True(calendars[Team].IsShared);
        Assert.Equal(DateTime.Today.AddDays(1).AddHours(9), _t.Events.GetEventById("timed")!.Start);
        var trip = _t.Events.GetEventById("allday")!;
        // The trip is stored from day 2 to day 3 on the server, so a local End of day 2 means the
        // exclusive end was moved back one day.
        Assert.Equal((true, DateTime.Today.AddDays(2)), (trip.IsAllDay, trip.End));   // Google's end is exclusive
        var series = _t.Events.GetEventById("series")!;
        Assert.Equal((true, "RRULE:FREQ=WEEKLY"), (series.IsMaster, series.RecurrenceRule));
        // A completed full sync leaves a sync token, which makes the next pass incremental.
        Assert.NotNull(_t.SyncState.Get(Primary).SyncToken);
        // The active account's email equals the primary calendar's id.
        Assert.Equal("me@example.com", _t.Accounts.GetActive()!.Email);

        // Changes made on the server arrive through the sync token.
        var dentist = await _server.Events.Get(Primary, "timed").ExecuteAsync();
        dentist.Summary = "Dentist (moved)";
        await _server.Events.Update(dentist, Primary, "timed").ExecuteAsync();
        await _server.Events.Delete(Primary, "allday").ExecuteAsync();
        // One occurrence of the series, stored locally only as its master, is cancelled.
        var store = JObject.Parse(File.ReadAllText(_serverFile));
        // The stub lists, for a sync token, only events whose change number is above it, so the
        // new row needs the bumped store counter as its own change number.
        var change = (long)store["change"]! + 1;
        store["change"] = change;
        ((JArray)store["calendars"]![0]!["events"]!).Add(new JObject
            { ["id"] = "series_20260101T000000Z", ["recurringEventId"] = "series", ["status"] = "cancelled", ["change"] = change });
        File.WriteAllText(_serverFile, store.ToString());
        await _sync.SyncAllAsync();

        Assert.Equal("Dentist (moved)", _t.Events.GetEventById("timed")!.Title);
        Assert.Null(_t.Events.GetEventById("allday"));
        // Cancelling one occurrence must not delete the stored master.
        Assert.NotNull(_t.Events.GetEventById("series"));

        // A calendar gone from the server goes locally with its events.
        store = JObject.Parse(File.ReadAllText(_serverFile));
        ((JArray)store["calendars"]!).RemoveAt(1);
        File.WriteAllText(_serverFile, store.ToString());
        // The team calendar is no longer in the stub's calendar list, so the next sync drops it.
        await _sync.SyncAllAsync();

        Assert.Equal(new[] { Primary }, _t.Calendars.GetAll().Select(c => c.Id));
        Assert.Null(_t.Events.GetEventById("teamev"));
    }

    [Fact]
    public async Task Queue_pushes_an_insert_then_an_update_and_a_delete_through_the_temp_id()
    {
        await _sync.SyncAllAsync();
        var start = DateTime.Today.AddDays(3).AddHours(14);
        // The insert hands back a temp id at once and pushes the event in the same call, as the
        // empty queue below shows.
        var created = await _sync.InsertEventAsync(Primary, new CalendarEvent { Title = "Call", Start = start, End = start.AddHours(1) });

        Assert.StartsWith("TEMP-", created.Id);
        Assert.Empty(_t.SyncState.GetPendingTasks());
        // The sync-state repository maps the temp id to the id the server assigned.
        var realId = _t.SyncState.GetRealIdByTempId(created.Id);
        Assert.Equal("Call", (await _server.Events.Get(Primary, realId).ExecuteAsync()).Summary);
        // The local row is stored under the real id; no row remains under the temp id.
        Assert.Null(_t.Events.GetEventById(created.Id));
        Assert.Equal(start, _t.Events.GetEventById(realId)!.Start);

        var edit = new CalendarEvent { Id = created.Id, CalendarId = Primary, Title = "Call (long)", Start = start, End = start.AddHours(2) };
        // An update addressed by the temp id is resolved to the real id before it is sent.
        Assert.Equal(realId, (await _sync.UpdateEventAsync(Primary, created.Id, edit)).Id);
        Assert.Empty(_t.SyncState.GetPendingTasks());
        var onServer = await _server.Events.Get(Primary, realId).ExecuteAsync();
        // The server keeps an offset, so its end is converted to local time before it is compared.
        Assert.Equal(("Call (long)", start.AddHours(2)), (onServer.Summary, onServer.End.DateTimeDateTimeOffset!.Value.LocalDateTime));

        Assert.True(await _sync.DeleteEventAsync(Primary, created.Id));
        Assert.Empty(_t.SyncState.GetPendingTasks());
        Assert.Null(_t.Events.GetEventById(realId));
        // The stub answers a Get for a deleted event with a NotFound error.
        var gone = await Assert.ThrowsAsync<GoogleApiException>(() => _server.Events.Get(Primary, realId).ExecuteAsync());
        Assert.Equal(System.Net.HttpStatusCode.NotFound, gone.HttpStatusCode);
    }

    [Fact]
    public async Task An_update_the_server_does_not_know_is_tried_three_times_then_dropped_with_an_error()
    {
        await _sync.SyncAllAsync();
        var errors = new List<string>();
        _sync.OnSyncError += (title, _) => errors.Add(title);
        var start = DateTime.Today.AddHours(10);

        // No event with this id exists on the server, so this first try and the two queue passes
        // below each fail, leaving a retry count of 3 with no error reported yet.
        await _sync.UpdateEventAsync(Primary, "unknown", new CalendarEvent { Id = "unknown", CalendarId = Primary, Title = "Lost", Start = start, End = start });
        await _sync.ProcessQueueAsync();
        await _sync.ProcessQueueAsync();

        Assert.Equal(3, Assert.Single(_t.SyncState.GetPendingTasks()).RetryCount);
        Assert.Empty(errors);

        // On the next pass the task is removed and its title is reported through OnSyncError.
        await _sync.ProcessQueueAsync();
        Assert.Empty(_t.SyncState.GetPendingTasks());
        Assert.Equal(new[] { "Lost" }, errors);
    }

    [Fact]
    public async Task A_write_the_server_refuses_is_counted_and_dropped_so_later_tasks_go_through()
    {
        await _sync.SyncAllAsync();
        var errors = new List<string>();
        _sync.OnSyncError += (title, _) => errors.Add(title);
        var start = DateTime.Today.AddHours(10);

        // Team is a reader calendar: the server answers 403, which is no rate limit.
        await _sync.InsertEventAsync(Team, new CalendarEvent { Title = "Refused", Start = start, End = start });   // try 1
        await _sync.InsertEventAsync(Primary, new CalendarEvent { Title = "Next", Start = start, End = start });   // try 2, Next waits
        await _sync.ProcessQueueAsync();                                                                        // try 3
        // Both tasks are still queued: the refused insert, tried three times, and Next, which
        // waits behind it.
        Assert.Equal(2, _t.SyncState.GetPendingTasks().Count());

        // This pass drops the refused insert, after which Next is sent and the queue empties.
        await _sync.ProcessQueueAsync();
        Assert.Empty(_t.SyncState.GetPendingTasks());
        Assert.Equal(new[] { "Refused" }, errors);
    }

    [Fact]
    public async Task A_sync_cancelled_during_an_incremental_pass_is_reported_to_the_caller()
    {
        await _sync.SyncAllAsync();
        using var cts = new CancellationTokenSource();
        // A second sync runs on the stored token, so the first log entry containing INCREMENTAL
        // marks the start of that pass, and cancelling there tests cancellation in the middle of
        // it.
        System.Collections.Specialized.NotifyCollectionChangedEventHandler cancelOnIncremental = (_, e) =>
        {
            if (((LogEntry)e.NewItems![0]!).Message!.Contains("INCREMENTAL")) cts.Cancel();
        };
        DebugLogger.Logs.CollectionChanged += cancelOnIncremental;
        try
        {
            // ThrowsAnyAsync also accepts TaskCanceledException, which derives from
            // OperationCanceledException.
            await Assert.ThrowsAnyAsync<OperationCanceledException>(() => _sync.SyncAllAsync(cts.Token));
        }
        finally
        {
            // DebugLogger.Logs is static, so the handler must be detached or it would go on
            // cancelling after this test ends.
            DebugLogger.Logs.CollectionChanged -= cancelOnIncremental;
        }
    }
}
