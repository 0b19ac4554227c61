/*
 * Keeps a local calendar store in step with Google Calendar in both directions. SyncAllAsync
 * mirrors the calendar list and then syncs each calendar's events, either as a full listing inside
 * a stored date window or incrementally from a sync token; both paths feed ApplyEvents. Local
 * edits are applied to the local store first and queued as SyncTask rows. ProcessQueueAsync then
 * sends the queued tasks one at a time in queue order. A five-minute timer, a one-shot backoff
 * timer and every local edit can start a pass. Per-calendar date windows are kept in a JSON file
 * next to the executable and widen as the user browses toward their edges.
 */
using System;
using System.Net;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Google;
using Google.Apis.Calendar.v3;
using Google.Apis.Calendar.v3.Data;
using Newtonsoft.Json;
using CalendarView.Interfaces;
using CalendarView.Models;
using CalendarView.Helpers;
using CalendarView.Infrastructure.Mappers;

namespace CalendarView.Services.Google
{
    public sealed class GoogleCalendarSyncService : IDisposable
    {
        private static int _apiCallCount = 0; // 전역 API 호출 카운터
        private readonly CalendarService _service;
        private readonly ICalendarRepository _calRepo;
        private readonly IEventRepository _eventRepo;
        private readonly ISyncStateRepository _syncRepo;
        private readonly IGoogleAccountRepository _accountRepo;
        /// <summary>
        /// Fires every five minutes and keeps repeating, because AutoReset is left at its default.
        /// </summary>
        private readonly System.Timers.Timer _queueTimer;
        /// <summary>
        /// One-shot timer, armed only by ScheduleWriteQueueBackoff after a pass stops on a failed
        /// task.
        /// </summary>
        private readonly System.Timers.Timer _writeBackoffTimer;
        /// <summary>
        /// Is 0 while idle and 1 while a queue pass runs. It is set with Interlocked.Exchange in
        /// ProcessQueueAsync and cleared in its finally block.
        /// </summary>
        private int _isProcessingQueue;
        // 캘린더별 독립적인 동기화 범위 저장소
        private readonly string _boundsFilePath = System.IO.Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "sync_bounds.json");
        /// <summary>
        /// Maps a calendar id to its date window. LoadSyncBounds replaces the whole map, GetBounds
        /// adds entries lazily, and the map is written to disk only when
        /// CheckAndExpandSyncRangeAsync widens a window.
        /// </summary>
        private Dictionary<string, SyncBounds> _calendarBounds = new();

        public event Action? OnDataChanged;
        /// <summary>
        /// Raised with the event title and a message when a task is dropped after three counted
        /// failures.
        /// </summary>
        public event Action<string, string>? OnSyncError;
        /// <summary>
        /// Holds the series ids whose master fetch is in flight, so a feed with many instances of
        /// one series starts only one FetchAndSaveMasterAsync. Each entry is removed in that
        /// method's finally block.
        /// </summary>
        private readonly HashSet<string> _fetchingMasterIds = new();

        public GoogleCalendarSyncService(CalendarService service, ICalendarRepository calRepo, IEventRepository eventRepo, ISyncStateRepository syncRepo, IGoogleAccountRepository accountRepo)
        {
            _service = service; 
            _calRepo = calRepo; 
            _eventRepo = eventRepo; 
            _syncRepo = syncRepo;
            _accountRepo = accountRepo;
            
            LoadSyncBounds();

            _queueTimer = new System.Timers.Timer(TimeSpan.FromMinutes(5).TotalMilliseconds);
            // Elapsed runs on a pool thread and the returned task is discarded, so the pass runs
            // detached. ProcessQueueAsync catches per-task errors itself.
            _queueTimer.Elapsed += (s, e) => _ = ProcessQueueAsync();
            _queueTimer.Start();

            _writeBackoffTimer = new System.Timers.Timer(TimeSpan.FromSeconds(30).TotalMilliseconds)
            {
                AutoReset = false
            };
            // With AutoReset false this fires once per ScheduleWriteQueueBackoff call. The Stop
            // leaves it disarmed until the next call.
            _writeBackoffTimer.Elapsed += (_, _) =>
            {
                _writeBackoffTimer.Stop();
                _ = ProcessQueueAsync();
            };
        }

        public void Dispose() 
        { 
            _queueTimer.Stop(); 
            _queueTimer.Dispose();
            _writeBackoffTimer.Stop();
            _writeBackoffTimer.Dispose();
        }

        /// <summary>
        /// 지정한 지연(최소 1초) 후 쓰기 큐 처리를 한 번 다시 실행하도록 예약함.
        /// </summary>
        private void ScheduleWriteQueueBackoff(TimeSpan delay)
        {
            // Short delays are raised to the floor, e.g. 200 ms becomes 1 s.
            if (delay < TimeSpan.FromSeconds(1))
                delay = TimeSpan.FromSeconds(1);
            // Stopping before restarting resets the countdown, so calls never stack and the latest
            // delay wins. For example, a 30 s request followed by a 5 min request leaves a single
            // pass 5 min after the second call.
            _writeBackoffTimer.Stop();
            _writeBackoffTimer.Interval = delay.TotalMilliseconds;
            _writeBackoffTimer.Start();
        }

        /// <summary>
        /// Runs in a fixed order: account info, calendar upserts, pruning of local calendars
        /// missing on the server, then event sync for each calendar. Any exception is logged and
        /// rethrown, so one failing calendar stops the calendars after it.
        /// </summary>
        public async Task SyncAllAsync(CancellationToken ct = default)
        {
            DebugLogger.Log("🚀 [Sync] 동기화 엔진 가동 시작");
            try
            {
                var list = await _service.CalendarList.List().ExecuteAsync(ct);
                // An empty or missing list returns before pruning, so local calendars are kept
                // rather than all deleted.
                if (list.Items == null || list.Items.Count == 0) return;

                await SyncActiveAccountInfo(list.Items);

                var activeAccount = _accountRepo.GetActive();
                var activeGoogleIds = new HashSet<string>();

                foreach (var gcal in list.Items)
                {
                    activeGoogleIds.Add(gcal.Id);
                    // Only the primary calendar takes the active account's display name as its
                    // custom name; every other calendar gets null.
                    string? customName = (gcal.Primary == true && activeAccount != null) ? activeAccount.DisplayName : null;
                    DebugLogger.Log($"📅 캘린더 발견: {gcal.Summary} (ID: {gcal.Id})");
                    // Any access role other than "owner" marks the calendar as shared.
                    _calRepo.Upsert(gcal.Id, gcal.Summary, customName, gcal.ColorId, gcal.AccessRole, gcal.Primary ?? false, isShared: (gcal.AccessRole != "owner"), true);
                }

                // Snapshotted with ToList before rows are deleted in the loop.
                var localCals = _calRepo.GetAll().ToList();
                foreach (var localCal in localCals)
                {
                    if (!activeGoogleIds.Contains(localCal.Id))
                    {
                        DebugLogger.Log($"🗑️ 서버에서 삭제된 캘린더 로컬 정리: {localCal.Summary}", LogLevel.Info);
                        // Removes the calendar row, all of its events and its stored sync token.
                        _calRepo.Delete(localCal.Id); _eventRepo.DeleteByCalendarId(localCal.Id); _syncRepo.Delete(localCal.Id);
                    }
                }

                foreach (var gcal in list.Items)
                {
                    var (syncToken, _) = _syncRepo.Get(gcal.Id);
                    // HasAny checks the whole event store, not this calendar. An empty event table
                    // therefore forces a full sync of every calendar even when tokens exist.
                    bool isFullSyncNeeded = string.IsNullOrWhiteSpace(syncToken) || !_eventRepo.HasAny();

                    DebugLogger.Log($"🔍 [{gcal.Summary}] 동기화 모드: {(isFullSyncNeeded ? "전체(FULL)" : "증분(INCREMENTAL)")}");

                    if (isFullSyncNeeded)
                    {
                        // The old token is cleared first; FullSyncCalendarAsync stores a fresh one
                        // when its listing finishes.
                        _syncRepo.Delete(gcal.Id);
                        var bounds = GetBounds(gcal.Id);
                        await FullSyncCalendarAsync(gcal.Id, bounds.Min, bounds.Max, ct);
                    }
                    else
                    {
                        await IncrementalSyncCalendarAsync(gcal.Id, syncToken, ct);
                    }
                }

                DebugLogger.Log("✅ [Sync] 모든 동기화 작업이 성공적으로 끝났습니다.", LogLevel.Success);
            }
            catch (OperationCanceledException) { DebugLogger.Log("⚠️ [Sync] 동기화가 취소되었습니다.", LogLevel.Warning); throw; }
            catch (Exception ex) { DebugLogger.Log($"❌ [Sync] 동기화 중 치명적 에러: {ex.Message}", LogLevel.Error); throw; }
        }

        /// <summary>
        /// Drains the queue head by head. A successful task is removed and the loop continues; a
        /// false result or any exception stops the pass and leaves the task at the head. A task
        /// whose retry count has reached three is discarded on the next pass and reported through
        /// OnSyncError.
        /// </summary>
        public async Task ProcessQueueAsync()
        {
            // Taken atomically, so the periodic timer, the backoff timer (both on pool threads) and
            // the fire-and-forget calls after each local edit never run overlapping passes.
            if (Interlocked.Exchange(ref _isProcessingQueue, 1) == 1) return;
            try
            {
                while (true) 
                {
                    // A task leaves the queue only on success or when it is dropped. A failing
                    // head therefore blocks every later task until it succeeds or reaches the
                    // retry limit.
                    var task = _syncRepo.GetNextTask();
                    if (task == null) break;

                    // For example, a task refused three times (count 0→1→2→3) is discarded at the
                    // start of the next pass, without a fourth attempt.
                    if (task.RetryCount >= 3)
                    {
                        var evtData = string.IsNullOrEmpty(task.JsonData) ? null : JsonConvert.DeserializeObject<CalendarEvent>(task.JsonData);
                        string title = evtData?.Title ?? "이름 없는 일정";
                        _syncRepo.RemoveTask(task.Id);
                        DebugLogger.Log($"[Sync] '{title}' 동기화 3회 실패: 큐에서 영구 삭제됨", LogLevel.Error);
                        OnSyncError?.Invoke(title, "동기화에 최종 실패");
                        continue;
                    }

                    try
                    {
                        // ExecuteTaskAsync returns false only for an unknown operation string.
                        // That counts a retry, so such a task is dropped on the pass after its
                        // third attempt.
                        if (await ExecuteTaskAsync(task)) 
                        { 
                            _syncRepo.RemoveTask(task.Id); 
                            DebugLogger.Log($"[Sync] 전송 성공: {task.Operation}", LogLevel.Success); 
                        }
                        else 
                        { 
                            _syncRepo.IncrementRetry(task.Id); 
                            break; 
                        }
                    }
                    catch (GoogleApiException gex) when (gex.HttpStatusCode == System.Net.HttpStatusCode.TooManyRequests
                        || (gex.HttpStatusCode == System.Net.HttpStatusCode.Forbidden
                            && gex.Error?.Errors?.Any(e => e.Reason is "rateLimitExceeded" or "userRateLimitExceeded") == true))
                    {
                        // Covers 429, or a 403 whose reasons name a rate limit. The retry count
                        // stays unchanged and the same task is retried after 30 s.
                        DebugLogger.Log("🚫 할당량 초과(Rate Limit). 쓰기 큐 짧은 간격 재시도 예약(재시도 카운트 유지).", LogLevel.Warning);
                        ScheduleWriteQueueBackoff(TimeSpan.FromSeconds(30));
                        break;
                    }
                    catch (GoogleApiException gex) when (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound || gex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                    {
                        // A missing or gone target counts toward the three-attempt limit and waits
                        // five minutes. A task aimed at a deleted event is therefore dropped after
                        // three such failures.
                        _syncRepo.IncrementRetry(task.Id);
                        DebugLogger.Log($"⚠️ 서버에 대상 데이터 없음 (재시도 {task.RetryCount + 1}/3 예약): {gex.Message}", LogLevel.Warning);
                        ScheduleWriteQueueBackoff(TimeSpan.FromMinutes(5));
                        break;
                    }
                    catch (Exception ex)
                    {
                        // A request the server refuses (any other 4xx, e.g. 400 or a 403 that is no
                        // rate limit) counts toward the three-attempt limit; other failures
                        // (network, 5xx) keep the count. Either way the pass stops, so queued
                        // operations are never sent out of order.
                        bool refused = ex is GoogleApiException { HttpStatusCode: >= HttpStatusCode.BadRequest and < HttpStatusCode.InternalServerError };
                        if (refused) _syncRepo.IncrementRetry(task.Id);
                        DebugLogger.Log((refused ? "⚠️ 서버 거부(재시도 카운트 증가): " : "☁️ 전송 지연(일시 오류, 카운트 유지): ") + ex.Message, LogLevel.Warning);
                        ScheduleWriteQueueBackoff(TimeSpan.FromMinutes(5));
                        break;
                    }
                }
            }
            finally { Volatile.Write(ref _isProcessingQueue, 0); }
        }

        /// <summary>
        /// Returns true when the task is finished, which also covers INSERT or UPDATE with an empty
        /// payload; such tasks are simply removed. Google API errors propagate to
        /// ProcessQueueAsync, which decides between retry and drop.
        /// </summary>
        private async Task<bool> ExecuteTaskAsync(SyncTask task)
        {
            var localEvent = string.IsNullOrEmpty(task.JsonData) ? null : JsonConvert.DeserializeObject<CalendarEvent>(task.JsonData);
            switch (task.Operation)
            {
                case "INSERT":
                    if (localEvent == null) return true; 
                    var insertBody = GoogleEventMapper.ToGoogleEvent(localEvent);
                    LogApiCall("Worker-INSERT", $"Title: {localEvent.Title}");
                    var gInserted = await _service.Events.Insert(insertBody, task.CalendarId).ExecuteAsync();
                    // The order matters. The temp-to-real mapping is stored first, so later
                    // UpdateEventAsync or DeleteEventAsync calls made with the TEMP id can be
                    // redirected. Next, instances keyed to the temp id are dropped, the local row
                    // is renamed, and queued tasks are rewritten to the real id. Example: with
                    // INSERT TEMP-x and UPDATE TEMP-x queued, once the server returns "abc" the
                    // UPDATE is sent to "abc".
                    _syncRepo.UpsertTempIdMap(task.LocalId, gInserted.Id);
                    _eventRepo.DeleteInstancesByMasterId(task.LocalId);
                    _eventRepo.UpdateId(task.LocalId, gInserted.Id);
                    _syncRepo.UpdateQueueLocalId(task.LocalId, gInserted.Id);
                    return true;
                case "UPDATE":
                    if (localEvent == null) return true;
                    var updateBody = GoogleEventMapper.ToGoogleEvent(localEvent);
                    // Events.Update replaces the whole server resource. If the mapped body of a
                    // master lost its rules, the local Recurrence is copied back so the series is
                    // not sent without recurrence.
                    if (localEvent.IsMaster)
                    {
                        if (updateBody.Recurrence == null || updateBody.Recurrence.Count == 0)
                        {
                            if (localEvent.Recurrence != null && localEvent.Recurrence.Count > 0)
                            {
                                updateBody.Recurrence = new List<string>(localEvent.Recurrence);
                            }
                        }
                    }
                    LogApiCall("Worker-UPDATE", $"ID: {task.LocalId}");
                    try
                    {
                        var updated = await _service.Events.Update(updateBody, task.CalendarId, task.LocalId).ExecuteAsync();
                        // The server's copy is mapped and stored locally. An id containing '_' is
                        // handled as one instance of a series; any other id is handled as a
                        // standalone or master event.
                        var updatedLocal = GoogleEventMapper.Map(updated, task.CalendarId);
                        // 수정 성공 시 RecurringEventId를 보호하며 업데이트
                        if (!task.LocalId.Contains("_"))
                        {
                            updatedLocal.IsMaster = localEvent.IsMaster;
                            _eventRepo.Upsert(updatedLocal);
                            DebugLogger.Log($"[Sync] Master Updated (Optimistic): {updatedLocal.Title}", LogLevel.Info);
                        }
                        else
                        {
                            // An instance is never stored as a master, and its series link is
                            // taken from the local snapshot instead of the mapped server copy.
                            updatedLocal.IsMaster = false;
                            updatedLocal.RecurringEventId = localEvent.RecurringEventId;
                            _eventRepo.Upsert(updatedLocal);
                            DebugLogger.Log($"[Sync] Instance Updated (Optimistic): {updatedLocal.Id}", LogLevel.Info);
                        }
                    }
                    catch (GoogleApiException gex)
                    {
                        // 404, 410은 삭제 로직을 타지 않고 그대로 예외를 던져서 큐 대기(Retry)하도록 처리
                        if (gex.HttpStatusCode == System.Net.HttpStatusCode.NotFound || gex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
                        {
                            DebugLogger.Log($"⚠️ 서버에 대상 일정이 없음 (ID: {task.LocalId}). 재시도 카운트 정책으로 처리합니다.", LogLevel.Warning);
                        }
                        // Every Google error is rethrown; a 404 or 410 only adds a log line first.
                        throw;
                    }
                    return true;
                case "DELETE":
                    LogApiCall("Worker-DELETE", $"ID: {task.LocalId}");
                    // For DELETE, JsonData carries only the title used in failure messages.
                    await _service.Events.Delete(task.CalendarId, task.LocalId).ExecuteAsync(); return true;
                default: return false;
            }
        }

        /// <summary>
        /// Lists events in the window with SingleEvents false, so a recurring series arrives as its
        /// master. Deleted items are left out. Pages of up to 2500 are fetched until no page token
        /// remains, and each page is applied as soon as it arrives.
        /// </summary>
        private async Task FullSyncCalendarAsync(string calendarId, DateTime timeMin, DateTime timeMax, CancellationToken ct)
        {
            string? pageToken = null;
            string? nextSyncToken = null;
            int totalSaved = 0;
            try
            {
                Events? feed;
                do
                {
                    var req = _service.Events.List(calendarId);
                    req.ShowDeleted = false; req.SingleEvents = false; req.MaxResults = 2500;
                    req.PageToken = pageToken;
                    req.TimeMinDateTimeOffset = timeMin;
                    req.TimeMaxDateTimeOffset = timeMax;
                    LogApiCall("FullSyncCalendar", $"ID: {calendarId}");
                    feed = await req.ExecuteAsync(ct);
                    if (feed.Items != null) 
                    { 
                        ApplyEvents(calendarId, feed.Items); 
                        totalSaved += feed.Items.Count; 
                    }
                    pageToken = feed.NextPageToken;
                    // Only the final page carries NextSyncToken, so the last non-null value is
                    // kept.
                    nextSyncToken = feed.NextSyncToken ?? nextSyncToken;
                } while (!string.IsNullOrEmpty(pageToken));

                // Stored with an ISO 8601 round-trip timestamp. If no page carried a token, null
                // is stored and the next SyncAllAsync picks full sync again.
                _syncRepo.Upsert(calendarId, nextSyncToken, DateTimeOffset.UtcNow.ToString("o"));
                DebugLogger.Log($"✨ [{calendarId}] 전체 동기화 완료 (이벤트 {totalSaved}개)", LogLevel.Success);
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
            {
                // A 410 restarts the full listing using the calendar's stored bounds instead of
                // the timeMin and timeMax passed in.
                DebugLogger.Log($"🔄 [{calendarId}] 싱크 토큰 만료. 전체 동기화로 전환합니다.", LogLevel.Warning);
                _syncRepo.Delete(calendarId); 
                var bounds = GetBounds(calendarId);
                await FullSyncCalendarAsync(calendarId, bounds.Min, bounds.Max, ct);
            }
        }

        /// <summary>
        /// ShowDeleted makes removals arrive as items with status "cancelled", and SingleEvents
        /// makes series arrive as individual instances. The same syncToken is sent on every page
        /// together with the page token.
        /// </summary>
        private async Task IncrementalSyncCalendarAsync(string calendarId, string syncToken, CancellationToken ct)
        {
            try 
            {
                string? pageToken = null;
                string? nextSyncToken = null;
                int totalSaved = 0;
                Events feed;
                do
                {
                    LogApiCall("IncrementalSyncCalendar", $"ID: {calendarId}");
                    var req = _service.Events.List(calendarId);
                    req.ShowDeleted = true; req.SingleEvents = true; req.MaxResults = 2500; req.SyncToken = syncToken;
                    req.PageToken = pageToken;
                    feed = await req.ExecuteAsync(ct);
                    if (feed.Items != null && feed.Items.Count > 0) 
                    { 
                        ApplyEvents(calendarId, feed.Items); 
                        totalSaved += feed.Items.Count; 
                    }
                    pageToken = feed.NextPageToken;
                    nextSyncToken = feed.NextSyncToken ?? nextSyncToken;
                } while (!string.IsNullOrEmpty(pageToken));
                _syncRepo.Upsert(calendarId, nextSyncToken, DateTimeOffset.UtcNow.ToString("o"));
                DebugLogger.Log($"⚡ [{calendarId}] 증분 동기화 완료 (변경 {totalSaved}개 반영)", LogLevel.Success);
            }
            catch (GoogleApiException ex) when (ex.HttpStatusCode == System.Net.HttpStatusCode.Gone)
            {
                // An expired token is dropped and the calendar is relisted in full over its stored
                // window.
                DebugLogger.Log($"🔄 [{calendarId}] 싱크 토큰 만료. 전체 동기화로 전환합니다.", LogLevel.Warning);
                _syncRepo.Delete(calendarId); 
                var bounds = GetBounds(calendarId);
                await FullSyncCalendarAsync(calendarId, bounds.Min, bounds.Max, ct);
            }
            catch (Exception ex) { DebugLogger.Log($"❌ [{calendarId}] 증분 동기화 에러: {ex.Message}", LogLevel.Error); throw; }
        }

        /// <summary>
        /// Writes one page of server items into the local store. Items with a pending local task
        /// are skipped, standalone cancellations are deleted at once, and cancelled instances are
        /// grouped by series id for a check after the loop. Every other item is upserted, and a
        /// missing series master is fetched in the background.
        /// </summary>
        private void ApplyEvents(string calendarId, IList<Event>? items)
        {
            if (items == null) return;
            // Taken once per page. Server items whose id matches a queued task are skipped, so
            // unsent local edits are not overwritten by the server copy.
            var pendingIds = _syncRepo.GetPendingTasks().Select(t => t.LocalId).ToHashSet();
            var parentIdsToDelete = new HashSet<string>();

            foreach (var item in items)
            {
                if (item == null || string.IsNullOrWhiteSpace(item.Id)) continue;
                if (pendingIds.Contains(item.Id))
                {
                    DebugLogger.Log($"🛡️ 동기화 대기 중인 항목 서버 덮어쓰기 방어: {item.Summary}");
                    continue;
                }

                // The status is recorded before any delete. An id without '_' is removed at once;
                // an instance is only noted, and its series is judged after all items are applied.
                if (item.Status == "cancelled")
                {
                    _eventRepo.UpdateStatus(item.Id, item.Status!);
                    if (item.Id.Contains("_"))
                    {
                        // The series id is the part before the first underscore, e.g. "abc_xyz"
                        // gives "abc".
                        var parentId = item.Id.Split('_')[0];
                        parentIdsToDelete.Add(parentId);
                        DebugLogger.Log($"★ 반복일정 삭제 예약: {item.Id}");
                    }
                    else
                    {
                        _eventRepo.Delete(item.Id);
                        DebugLogger.Log($"★ 단일일정 삭제: {item.Id}");
                    }
                    continue;
                }

                var ev = GoogleEventMapper.Map(item, calendarId);

                // 반복 일정 인스턴스인 경우 상위 마스터 정보가 없으면 가져옴
                if (!string.IsNullOrEmpty(ev.RecurringEventId))
                {
                    _eventRepo.RemoveStaleStandaloneReplacedByRecurringMaster(ev.RecurringEventId!);
                    // The fetch is started only when no local master exists and none is already in
                    // flight. It is not awaited, so the instance is stored now and the master
                    // arrives later.
                    if (!_fetchingMasterIds.Contains(ev.RecurringEventId!) 
                        && _eventRepo.GetEventById(ev.RecurringEventId!) == null)
                    {
                        _fetchingMasterIds.Add(ev.RecurringEventId!);
                        _ = FetchAndSaveMasterAsync(calendarId, ev.RecurringEventId!);
                    }
                }

                _eventRepo.Upsert(ev);
            }

            // 인스턴스 삭제 처리 후, 남은 유효 인스턴스가 있는지 확인하여 마스터 삭제 여부 결정
            foreach (var pId in parentIdsToDelete)
            {
                // The master and its instances are removed only when it had local instances and
                // none is still active; a series stored only as its master keeps it.
                int remainingInstances = _eventRepo.GetActiveInstanceCount(pId);
                if (remainingInstances == 0 && _eventRepo.GetEventsByMasterId(pId).Count > 0)
                {
                    // The master row goes first, then every local row keyed to it as its series.
                    _eventRepo.Delete(pId);
                    _eventRepo.DeleteInstancesByMasterId(pId);
                    DebugLogger.Log($"[Sync] 유효 자식 없음: 마스터 {pId} 및 하위 데이터 완전 삭제 완료", LogLevel.Warning);
                }
                else
                {
                    DebugLogger.Log($"[Sync] 마스터 유지: {pId} (남은 자식 {remainingInstances}개)", LogLevel.Info);
                }
            }
        }

        /// <summary>
        /// Runs detached from ApplyEvents and marks the fetched event as a master. Failures are
        /// only logged. The finally block frees the id, so a later page can try again if the master
        /// is still missing.
        /// </summary>
        private async Task FetchAndSaveMasterAsync(string calendarId, string masterId)
        {
            try
            {
                // GetEventAsync already returns null on any failure, so a failed lookup usually
                // just skips the save.
                var master = await GetEventAsync(calendarId, masterId);
                if (master != null)
                {
                    var masterLocal = GoogleEventMapper.Map(master, calendarId);
                    masterLocal.IsMaster = true;
                    _eventRepo.Upsert(masterLocal);
                    DebugLogger.Log($"🔗 마스터 정보 동기화 완료: {masterLocal.Title}", LogLevel.Info);
                }
            }
            catch (Exception ex) 
            { 
                DebugLogger.Log($"⚠️ 마스터 동기화 실패 ({masterId}): {ex.Message}", LogLevel.Warning); 
            }
            finally
            {
                _fetchingMasterIds.Remove(masterId);
            }
        }

        /// <summary>
        /// Treats the primary calendar's id as both the Google user id and the email. An existing
        /// account gets its login time refreshed and is marked active; otherwise a new account is
        /// inserted. Errors are logged and swallowed so calendar sync continues.
        /// </summary>
        private async Task SyncActiveAccountInfo(IList<CalendarListEntry> items)
        {
            try
            {
                var primary = items.FirstOrDefault(x => x.Primary == true);
                if (primary != null)
                {
                    var account = _accountRepo.GetByGoogleUserId(primary.Id);
                    if (account != null)
                    {
                        account.LastLoginAt = DateTime.UtcNow; account.IsActive = true;
                        _accountRepo.Update(account);
                        DebugLogger.Log($"👤 계정 접속 정보 갱신: {account.Email}", LogLevel.Info);
                    }
                    else
                    {
                        var newAccount = new GoogleAccount { GoogleUserId = primary.Id, Email = primary.Id, DisplayName = primary.Summary, CreatedAt = DateTime.UtcNow, LastLoginAt = DateTime.UtcNow, IsActive = true };
                        _accountRepo.Insert(newAccount);
                        DebugLogger.Log($"👤 신규 계정 등록: {newAccount.Email}", LogLevel.Success);
                    }
                }
            }
            catch (Exception ex) { DebugLogger.Log($"⚠️ 계정 정보 저장 실패: {ex.Message}", LogLevel.Warning); }
        }

        /// <summary>
        /// Widens at most one side of the window per call, by one year, and never beyond five years
        /// either side of today. Example: with Max two years ahead, viewing a month 22 months ahead
        /// is past Max minus 3 months (21 months), so Max moves to three years ahead and the
        /// calendar is relisted in full.
        /// </summary>
        public async Task CheckAndExpandSyncRangeAsync(string calendarId, DateTime visibleMonth, CancellationToken ct = default)
        {
            var bounds = GetBounds(calendarId);
            var now = DateTime.UtcNow.Date;
            var absoluteMin = now.AddYears(-5);
            var absoluteMax = now.AddYears(5);
            var target = visibleMonth.Date;
            bool triggered = false;

            DateTime newMinTarget = bounds.Min.Date;
            DateTime newMaxTarget = bounds.Max.Date;

            // The upper edge is checked first, so a target near both edges of a narrow window
            // widens only Max.
            if (target >= bounds.Max.AddMonths(-3).Date)
            {
                if (bounds.Max < absoluteMax)
                {
                    newMaxTarget = bounds.Max.AddYears(1).Date;
                    if (newMaxTarget > absoluteMax) newMaxTarget = absoluteMax;
                    triggered = true;
                }
            }
            else if (target <= bounds.Min.AddMonths(3).Date)
            {
                if (bounds.Min > absoluteMin)
                {
                    newMinTarget = bounds.Min.AddYears(-1).Date;
                    if (newMinTarget < absoluteMin) newMinTarget = absoluteMin;
                    triggered = true;
                }
            }

            // bounds is the dictionary entry itself, so setting Min and Max updates the map that
            // SaveSyncBounds writes. The token is then cleared and the entire widened window is
            // relisted, not only the new slice.
            if (triggered)
            {
                bounds.Min = newMinTarget;
                bounds.Max = newMaxTarget;
                SaveSyncBounds();
                DebugLogger.Log($"🔄 [{calendarId}] 동기화 범위 확장: {newMinTarget:yyyy-MM-dd} ~ {newMaxTarget:yyyy-MM-dd}");
                _syncRepo.Delete(calendarId);
                await FullSyncCalendarAsync(calendarId, bounds.Min, bounds.Max, ct);
            }
        }

        /// <summary>
        /// Later GetBounds calls recreate default windows of two years either side of the current
        /// time.
        /// </summary>
        public void ResetSyncBounds()
        {
            try
            {
                _calendarBounds?.Clear();
                if (File.Exists(_boundsFilePath)) 
                {
                    File.Delete(_boundsFilePath);
                    DebugLogger.Log("🧹 연동 해제: 동기화 범위 파일(sync_bounds.json)을 삭제했습니다.");
                }
            }
            catch (Exception ex) { DebugLogger.Log($"⚠️ 동기화 범위 초기화 실패: {ex.Message}", LogLevel.Error); }
        }

        /// <summary>
        /// Stores the event locally under a TEMP- id, marks it as a master when it has recurrence
        /// rules, queues an INSERT snapshot and starts a pass without awaiting. It returns only the
        /// temp id. The body has no await, so it completes synchronously, and on any exception it
        /// logs and returns null.
        /// </summary>
        public async Task<Event> InsertEventAsync(string calendarId, CalendarEvent localEvent)
        {
            try
            {
                DebugLogger.Log($"Recurrence 저장 값: {string.Join(",", localEvent.Recurrence ?? new List<string>())}");
                localEvent.Id = "TEMP-" + Guid.NewGuid().ToString();
                localEvent.CalendarId = calendarId;
                localEvent.IsMaster = localEvent.Recurrence != null && localEvent.Recurrence.Count > 0;
                _eventRepo.Upsert(localEvent);
                DebugLogger.Log($"[Check 1] 생성 요청 - Title: {localEvent.Title}, RecurrenceCount: {localEvent.Recurrence?.Count ?? 0}, IsMaster: {localEvent.IsMaster}");
                _syncRepo.AddToQueue(new SyncTask { Operation = "INSERT", CalendarId = calendarId, LocalId = localEvent.Id,
                    JsonData = JsonConvert.SerializeObject(localEvent) });
                DebugLogger.Log($"[Queue] 추가 요청 등록 완료: {localEvent.Title}");
                _ = ProcessQueueAsync();
                return new Event { Id = localEvent.Id };
            }
            catch (Exception ex) { DebugLogger.Log($"❌ InsertEventAsync 오류: {ex.Message}", LogLevel.Error); return null!; }
        }

        public async Task<Event> UpdateEventAsync(string calendarId, string eventId, CalendarEvent localEvent)
        {
            try
            {
                var targetId = eventId;
                // Once the INSERT has succeeded, the temp id maps to a real id: the temp row is
                // removed and the edit is aimed at the real id. While the INSERT is still queued,
                // the TEMP id stays and is rewritten when the insert completes.
                if (eventId.StartsWith("TEMP-"))
                {
                    var realId = _syncRepo.GetRealIdByTempId(eventId);
                    if (!string.IsNullOrEmpty(realId))
                    {
                        targetId = realId;
                        localEvent.Id = realId;
                        _eventRepo.Delete(eventId);
                        DebugLogger.Log($"🔄 TEMP:{eventId} → REAL ID:{realId} 치환 완료");
                    }
                }
                // The local row is written under the real id when a mapping was found, before the
                // UPDATE is queued.
                _eventRepo.Upsert(localEvent);
                _syncRepo.AddToQueue(new SyncTask { Operation = "UPDATE", CalendarId = calendarId, LocalId = targetId,
                    JsonData = JsonConvert.SerializeObject(localEvent) });
                DebugLogger.Log($"[Queue] 수정 요청 등록 완료: {localEvent.Title}");
                _ = ProcessQueueAsync();
                return new Event { Id = targetId };
            }
            catch (Exception ex) { DebugLogger.Log($"❌ UpdateEventAsync 오류: {ex.Message}", LogLevel.Error); return null!; }
        }

        public async Task<bool> DeleteEventAsync(string calendarId, string eventId)
        {
            try
            {
                // Same TEMP-to-real redirect as in UpdateEventAsync.
                if (eventId.StartsWith("TEMP-"))
                {
                    var realId = _syncRepo.GetRealIdByTempId(eventId);
                    if (!string.IsNullOrEmpty(realId)) { eventId = realId; DebugLogger.Log($"🔄 DELETE: TEMP → REAL ID 치환 완료"); }
                }
                var eventTitle = _eventRepo.GetEventById(eventId)?.Title ?? "이름 없는 일정";
                // Only the title is serialized; the queue uses it for failure messages.
                var localEvent = new CalendarEvent { Title = eventTitle };
                // The event and every row keyed to it as a series are removed locally before the
                // DELETE is queued.
                _eventRepo.Delete(eventId); _eventRepo.DeleteInstancesByMasterId(eventId);
                _syncRepo.AddToQueue(new SyncTask { Operation = "DELETE", CalendarId = calendarId, LocalId = eventId,
                    JsonData = JsonConvert.SerializeObject(localEvent) });
                DebugLogger.Log($"[Queue] 삭제 요청 등록 완료: {eventTitle}({eventId})");
                _ = ProcessQueueAsync(); return true;
            }
            catch (Exception) { return false; }
        }

        /// <summary>
        /// Creates a window of two years either side of the current UTC time, time of day included.
        /// It is added to the map but not saved to disk. Callers receive the stored object itself.
        /// </summary>
        private SyncBounds GetBounds(string calendarId)
        {
            if (!_calendarBounds.ContainsKey(calendarId))
                _calendarBounds[calendarId] = new SyncBounds { Min = DateTime.UtcNow.AddYears(-2), Max = DateTime.UtcNow.AddYears(2) };
            return _calendarBounds[calendarId];
        }

        /// <summary>
        /// A missing file, unreadable text or null result leaves an empty map.
        /// </summary>
        private void LoadSyncBounds()
        {
            try {
                if (File.Exists(_boundsFilePath)) {
                    var dict = JsonConvert.DeserializeObject<Dictionary<string, SyncBounds>>(File.ReadAllText(_boundsFilePath));
                    if (dict != null) { _calendarBounds = dict; return; }
                }
            } catch { }
            _calendarBounds = new Dictionary<string, SyncBounds>();
        }

        private void SaveSyncBounds()
        {
            // Rewrites the file with the whole map each time, indented.
            try { File.WriteAllText(_boundsFilePath, JsonConvert.SerializeObject(_calendarBounds, Formatting.Indented)); }
            catch (Exception ex) { DebugLogger.Log($"동기화 범위 저장 실패: {ex.Message}", LogLevel.Error); }
        }

        /// <summary>
        /// Any failure is logged and yields null, so callers cannot tell a missing event from a
        /// failed call.
        /// </summary>
        public async Task<Event?> GetEventAsync(string calendarId, string eventId)
        {
            try { LogApiCall("GetEvent", $"ID: {eventId}"); return await _service.Events.Get(calendarId, eventId).ExecuteAsync(); }
            catch (Exception ex) { DebugLogger.Log($"[Sync] 일정 조회 실패: {ex.Message}", LogLevel.Error); return null; }
        }

        private class SyncBounds { public DateTime Min { get; set; } public DateTime Max { get; set; } }

        private void LogApiCall(string methodName, string details = "")
        {
            // The counter is static, so calls from every instance share one sequence of numbers in
            // the log.
            _apiCallCount++;
            DebugLogger.Log($"📡 [API CALL #{_apiCallCount}] {methodName} | {details}", LogLevel.Warning);
        }
    }
}
