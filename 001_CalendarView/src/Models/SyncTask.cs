/*
 * One queued sync operation, matching a SyncQueue row: operation, target calendar, local event id,
 * optional JSON payload, creation time and retry count.
 */
namespace CalendarView.Models
{
    public class SyncTask
    {
        public int Id { get; set; }
        public string Operation { get; set; } // "Create", "Update", "Delete"
        public string CalendarId { get; set; }
        public string LocalId { get; set; }
        public string? JsonData { get; set; }
        public DateTime CreatedAt { get; set; }
        public int RetryCount { get; set; }
    }
}
