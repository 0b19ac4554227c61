// Stand-in for Google.Apis.Calendar.v3 (not the real library): the JSON file that plays the server.
#nullable disable
using System.Globalization;
using System.Net;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Serialization;

namespace Google.Apis.Calendar.v3;

internal sealed class StoreFile
{
    // Last change number handed out; sync tokens are these numbers.
    public long Change { get; set; }
    public List<StoredCalendar> Calendars { get; set; } = new();
}

internal sealed class StoredCalendar : CalendarListEntry
{
    [JsonProperty(Order = 1)]
    public List<StoredEvent> Events { get; set; } = new();
}

internal sealed class StoredEvent : Event
{
    // File-wide change number of the last write to this event.
    [JsonProperty(Order = 1)]
    public long Change { get; set; }
}

internal sealed class Store
{
    private static readonly object _lock = new();
    private static readonly JsonSerializerSettings _settings = new()
    {
        ContractResolver = new CamelCasePropertyNamesContractResolver(),
        NullValueHandling = NullValueHandling.Ignore,
        Formatting = Formatting.Indented,
    };
    private readonly string _path;

    public Store(string path) => _path = path;

    // Reads the file (missing = empty), runs the action, and saves only if it asked to write and did not throw.
    public T Use<T>(bool write, Func<StoreFile, T> action)
    {
        lock (_lock)
        {
            var file = File.Exists(_path)
                ? JsonConvert.DeserializeObject<StoreFile>(File.ReadAllText(_path), _settings) ?? new StoreFile()
                : new StoreFile();
            var result = action(file);
            if (write) File.WriteAllText(_path, JsonConvert.SerializeObject(file, _settings));
            return result;
        }
    }

    // Deep copy through JSON; members the target type lacks are dropped.
    public static T Copy<T>(object source) =>
        JsonConvert.DeserializeObject<T>(JsonConvert.SerializeObject(source, _settings), _settings);

    public static GoogleApiException Error(HttpStatusCode code, string message) =>
        new("calendar", message) { HttpStatusCode = code };

    public static StoredCalendar Calendar(StoreFile file, string id) =>
        file.Calendars.FirstOrDefault(c => c.Id == id) ?? throw Error(HttpStatusCode.NotFound, $"Not Found: calendar {id}");

    // Writes need more than read access, as on the real server (403 otherwise).
    public static StoredCalendar Writable(StoreFile file, string id)
    {
        var calendar = Calendar(file, id);
        if (calendar.AccessRole is "reader" or "freeBusyReader")
            throw Error(HttpStatusCode.Forbidden, $"Forbidden: no write access to calendar {id}");
        return calendar;
    }

    // An event that exists and is not cancelled.
    public static StoredEvent Live(StoredCalendar calendar, string id) =>
        calendar.Events.FirstOrDefault(e => e.Id == id && e.Status != "cancelled")
        ?? throw Error(HttpStatusCode.NotFound, $"Not Found: event {id}");

    public static void Touch(StoreFile file, StoredEvent e)
    {
        e.Updated = DateTime.UtcNow;
        e.Change = ++file.Change;
    }

    // Overlap with [min, max); a series (has Recurrence) counts by its first start only,
    // kept when that start is before max, since later occurrences may fall in the window.
    public static bool InWindow(Event e, DateTimeOffset? min, DateTimeOffset? max)
    {
        var start = Point(e.Start);
        if (start == null) return true;
        if (max != null && start >= max) return false;
        if (e.Recurrence?.Count > 0) return true;
        var end = Point(e.End) ?? start;
        return min == null || end > min;
    }

    private static DateTimeOffset? Point(EventDateTime d)
    {
        if (d == null) return null;
        if (string.IsNullOrEmpty(d.Date)) return d.DateTimeDateTimeOffset;
        return new DateTimeOffset(DateTime.ParseExact(d.Date, "yyyy-MM-dd", CultureInfo.InvariantCulture));
    }
}
