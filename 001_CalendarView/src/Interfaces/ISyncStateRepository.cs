/*
 * Defines persistence for calendar sync: a sync token and last-sync ISO timestamp per calendar id,
 * a queue of sync tasks with retry counts, and a map from temporary ids to real ids.
 */
using CalendarView.Models;
using System;
using System.Collections.Generic;

namespace CalendarView.Interfaces
{
    public interface ISyncStateRepository
    {
        (string SyncToken, string LastSyncIso) Get(string calendarId);
        DateTime? GetLatestLastSyncUtc();
        void Upsert(string calendarId, string syncToken, string lastSyncIso);
        void Delete(string calendarId);
        void DeleteAll();
        void AddToQueue(SyncTask task);
        SyncTask GetNextTask();
        IEnumerable<SyncTask> GetPendingTasks();
        void RemoveTask(int id);
        void IncrementRetry(int id);
        void UpdateQueueLocalId(string oldId, string newId);
        void UpsertTempIdMap(string tempId, string realId);
        string GetRealIdByTempId(string tempId);
    }
}
