// Stand-in for Google.Apis.Calendar.v3 (not the real library): the data types the project uses.
#nullable disable
using Newtonsoft.Json;

namespace Google.Apis.Calendar.v3.Data;

public class Event
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string Description { get; set; }
    public string Location { get; set; }
    public string ColorId { get; set; }
    public IList<string> Recurrence { get; set; }
    public string RecurringEventId { get; set; }
    public string Status { get; set; }
    public string Transparency { get; set; }
    public string Visibility { get; set; }
    public EventDateTime Start { get; set; }
    public EventDateTime End { get; set; }
    public DateTime? Updated { get; set; }
    public RemindersData Reminders { get; set; }

    public class RemindersData
    {
        public bool? UseDefault { get; set; }
        public IList<EventReminder> Overrides { get; set; }
    }
}

public class EventReminder
{
    public string Method { get; set; }
    public int? Minutes { get; set; }
}

public class EventDateTime
{
    private DateTimeOffset? _value;

    // yyyy-MM-dd, for all-day events.
    public string Date { get; set; }

    // DateTime and DateTimeDateTimeOffset are two views of one value (kept in the file as "dateTime").
    // A local or unspecified DateTime takes the machine's local offset.
    [JsonIgnore]
    public DateTime? DateTime
    {
        get => _value?.LocalDateTime;
        set => _value = value.HasValue ? new DateTimeOffset(value.Value) : null;
    }

    [JsonProperty("dateTime")]
    public DateTimeOffset? DateTimeDateTimeOffset
    {
        get => _value;
        set => _value = value;
    }

    public string TimeZone { get; set; }
}

public class Events
{
    public IList<Event> Items { get; set; }
    public string NextPageToken { get; set; }
    public string NextSyncToken { get; set; }
}

public class CalendarList
{
    public IList<CalendarListEntry> Items { get; set; }
}

public class CalendarListEntry
{
    public string Id { get; set; }
    public string Summary { get; set; }
    public string ColorId { get; set; }
    public string AccessRole { get; set; }
    public bool? Primary { get; set; }
}
