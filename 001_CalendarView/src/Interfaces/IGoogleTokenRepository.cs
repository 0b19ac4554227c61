/*
 * Defines token storage keyed by account id: read, insert-or-update, and delete.
 */
using CalendarView.Models;

namespace CalendarView.Interfaces
{
    public interface IGoogleTokenRepository
    {
        GoogleToken GetByAccountId(int accountId);
        void Upsert(GoogleToken token);
        void DeleteByAccountId(int accountId);
    }
}
