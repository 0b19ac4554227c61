/*
 * Defines the calendar-list store: upserting calendar metadata, renaming, changing visibility,
 * reading visibility states or all calendars, and deleting one or all.
 */
using System.Collections.Generic;
using CalendarView.Models;

namespace CalendarView.Interfaces
{
    public interface ICalendarRepository
    {
        void Upsert(
            string id,
            string summary,
            string customName,
            string colorId,
            string accessRole,
            bool isPrimary,
            bool isShared,
            bool isVisible);
        void UpdateCustomName(string id, string customName);
        void UpdateSelection(string id, bool isVisible);
        void SetVisible(string id, bool isVisible);
        IEnumerable<(string Id, bool IsVisible)> GetVisibleStates();
        IEnumerable<LocalCalendar> GetAll();
        void DeleteAll();
        void Delete(string id);
    }
}
