/*
 * Defines the event store: lookups by id, date, range, recurring master id or search text, and
 * writes that upsert, delete, re-key or change the status of events. The recurring-master methods
 * work on the link between a master event and its instances.
 */
using System.Collections.Generic;
using CalendarView.Models;

public interface IEventRepository
{
    IEnumerable<CalendarEvent> GetAll();
    IEnumerable<CalendarEvent> GetMasterEvents();
    List<CalendarEvent> SearchByTitleOrDescription(string keyword, int take = 20);
    List<CalendarEvent> GetEventsByMasterId(string masterId);
    CalendarEvent GetEventById(string eventId);
    IEnumerable<CalendarEvent> GetEventsByDate(DateTime date);
    IEnumerable<CalendarEvent> GetEventsInRange(DateTime start, DateTime end);
    void Upsert(CalendarEvent ev);
    void DeleteInstancesByMasterId(string masterId);
    void RemoveStaleStandaloneReplacedByRecurringMaster(string masterId);
    void Delete(string eventId);
    void DeleteAll();
    bool HasAny();
    void UpdateId(string oldId, string newId);
    void DeleteByCalendarId(string calendarId);
    void UpdateStatus(string id, string status);
    int GetActiveInstanceCount(string masterId);
}
