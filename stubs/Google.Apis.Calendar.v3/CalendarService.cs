// Stand-in for Google.Apis.Calendar.v3 (not the real library): the client, answering from a local JSON file.
#nullable disable
using System.Globalization;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Google.Apis.Services;

namespace Google.Apis.Calendar.v3;

public class CalendarService
{
    private const string DefaultFileName = "google-calendar-stand-in.json";

    // The store file is Initializer.BaseUri when set, else google-calendar-stand-in.json beside the executable.
    public CalendarService(BaseClientService.Initializer initializer)
    {
        var path = string.IsNullOrEmpty(initializer?.BaseUri)
            ? Path.Combine(AppContext.BaseDirectory, DefaultFileName)
            : initializer.BaseUri;
        var store = new Store(path);
        CalendarList = new CalendarListResource(store);
        Events = new EventsResource(store);
    }

    public CalendarListResource CalendarList { get; }
    public EventsResource Events { get; }

    public static class Scope
    {
        public const string Calendar = "https://www.googleapis.com/auth/calendar";
    }
}

// A request that completes synchronously; failures come back as a faulted task.
public class StandInRequest<T>
{
    private readonly Func<T> _run;

    internal StandInRequest(Func<T> run = null) => _run = run;

    internal virtual T Run() => _run();

    public Task<T> ExecuteAsync(CancellationToken cancellationToken = default)
    {
        if (cancellationToken.IsCancellationRequested) return Task.FromCanceled<T>(cancellationToken);
        try { return Task.FromResult(Run()); }
        catch (Exception ex) { return Task.FromException<T>(ex); }
    }
}

public sealed class CalendarListResource
{
    private readonly Store _store;

    internal CalendarListResource(Store store) => _store = store;

    public StandInRequest<Data.CalendarList> List() => new(() => _store.Use(false, f =>
        new Data.CalendarList { Items = f.Calendars.Select(Store.Copy<CalendarListEntry>).ToList() }));
}

public sealed class EventsResource
{
    private readonly Store _store;

    internal EventsResource(Store store) => _store = store;

    public ListRequest List(string calendarId) => new(_store, calendarId);

    public StandInRequest<Event> Insert(Event body, string calendarId) => new(() => _store.Use(true, f =>
    {
        var calendar = Store.Writable(f, calendarId);
        var e = Store.Copy<StoredEvent>(body ?? new Event());
        // The stub always assigns a fresh id and sets status to confirmed, whereas the real
        // service keeps a valid id supplied in the body.
        e.Id = Guid.NewGuid().ToString("N");
        e.Status = "confirmed";
        Store.Touch(f, e);
        calendar.Events.Add(e);
        return Store.Copy<Event>(e);
    }));

    public StandInRequest<Event> Update(Event body, string calendarId, string eventId) => new(() => _store.Use(true, f =>
    {
        var calendar = Store.Writable(f, calendarId);
        var old = Store.Live(calendar, eventId);
        var e = Store.Copy<StoredEvent>(body ?? new Event());
        e.Id = eventId;
        e.Status ??= "confirmed";
        e.RecurringEventId ??= old.RecurringEventId;
        Store.Touch(f, e);
        calendar.Events[calendar.Events.IndexOf(old)] = e;
        return Store.Copy<Event>(e);
    }));

    public StandInRequest<string> Delete(string calendarId, string eventId) => new(() => _store.Use(true, f =>
    {
        var e = Store.Live(Store.Writable(f, calendarId), eventId);
        e.Status = "cancelled";
        Store.Touch(f, e);
        return "";
    }));

    public StandInRequest<Event> Get(string calendarId, string eventId) => new(() => _store.Use(false, f =>
        Store.Copy<Event>(Store.Live(Store.Calendar(f, calendarId), eventId))));

    public sealed class ListRequest : StandInRequest<Data.Events>
    {
        private readonly Store _store;
        private readonly string _calendarId;

        internal ListRequest(Store store, string calendarId)
        {
            _store = store;
            _calendarId = calendarId;
        }

        public bool? ShowDeleted { get; set; }
        // Accepted; series are always returned unexpanded.
        public bool? SingleEvents { get; set; }
        public int? MaxResults { get; set; }
        public string PageToken { get; set; }
        public DateTimeOffset? TimeMinDateTimeOffset { get; set; }
        public DateTimeOffset? TimeMaxDateTimeOffset { get; set; }
        public string SyncToken { get; set; }

        internal override Data.Events Run() => _store.Use(false, f =>
        {
            var calendar = Store.Calendar(f, _calendarId);
            List<StoredEvent> all;
            if (!string.IsNullOrEmpty(SyncToken))
            {
                // Changes since the token, cancelled included, no time window.
                if (!long.TryParse(SyncToken, NumberStyles.None, CultureInfo.InvariantCulture, out var since) || since > f.Change)
                    throw Store.Error(HttpStatusCode.Gone, "Gone: sync token is no longer valid, a full sync is required");
                all = calendar.Events.Where(e => e.Change > since).ToList();
            }
            else
            {
                all = calendar.Events
                    .Where(e => (ShowDeleted == true || e.Status != "cancelled")
                        && Store.InWindow(e, TimeMinDateTimeOffset, TimeMaxDateTimeOffset))
                    .ToList();
            }

            int offset = 0;
            if (!string.IsNullOrEmpty(PageToken) && !int.TryParse(PageToken, NumberStyles.None, CultureInfo.InvariantCulture, out offset))
                throw Store.Error(HttpStatusCode.BadRequest, "Bad Request: invalid page token");
            int size = Math.Clamp(MaxResults ?? 250, 1, 2500);
            bool more = all.Count - offset > size;
            return new Data.Events
            {
                Items = all.Skip(offset).Take(size).Select(Store.Copy<Event>).ToList(),
                NextPageToken = more ? (offset + size).ToString(CultureInfo.InvariantCulture) : null,
                NextSyncToken = more ? null : f.Change.ToString(CultureInfo.InvariantCulture),
            };
        });
    }
}
