/*
 * Defines storage for Google accounts: lookup of the active account or by Google user id, listing,
 * insert, update, and bulk deactivate or delete.
 */
using CalendarView.Models;
using System.Collections.Generic;

namespace CalendarView.Interfaces
{
    public interface IGoogleAccountRepository
    {
        GoogleAccount GetActive();
        GoogleAccount GetByGoogleUserId(string googleUserId);
        IEnumerable<GoogleAccount> GetAll();
        void Insert(GoogleAccount account);
        void Update(GoogleAccount account);
        void DeactivateAll();
        void DeleteAll();
    }
}
