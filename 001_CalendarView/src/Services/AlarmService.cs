/*
 * Polls a static list of calendar events every 30 seconds on the WPF dispatcher and shows a toast
 * when the current minute equals an event's start minute, or its start minus a popup reminder's
 * minutes. Start installs the list and creates the timer once, and UpdateEvents later swaps the
 * list. Each tick truncates times to the minute, builds display text, and passes it to
 * CheckAndNotify, which suppresses repeats through a shared key set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Threading;
using System.Windows;
using CalendarView.Models;
using CalendarView.Helpers;

namespace CalendarView.Services
{
    public class AlarmService
    {
        private static DispatcherTimer? _timer;
        private static List<CalendarEvent>? _allEvents;
        /// <summary>
        /// Holds keys of event id, label and minute; with 30-second ticks a minute usually gets two
        /// ticks, and this set stops the second toast.
        /// </summary>
        private static HashSet<string> _notifiedIds = new HashSet<string>();

        public static void Start(List<CalendarEvent>? events)
        {
            _allEvents = events;

            // 서비스 시작 시 감시 대상 개수 로그 출력
            DebugLogger.Log($"[AlarmService] 시작 - 감시 대상: {events?.Count ?? 0}개");

            // Later calls to Start only replace the list, so a single timer keeps ticking.
            if (_timer == null)
            {
                _timer = new DispatcherTimer();
                // 30초마다 체크
                _timer.Interval = TimeSpan.FromSeconds(30);
                _timer.Tick += Timer_Tick;
                _timer.Start();
            }
        }

        private static void Timer_Tick(object? sender, EventArgs e)
        {
            if (_allEvents == null || !_allEvents.Any()) return;

            // 초 단위를 내 버려 분 단위로 현재 시간을 고정
            var now = DateTime.Now;
            // Dropping seconds lets exact equality work: 14:05:37 becomes 14:05:00 and matches an
            // event starting at 14:05.
            var currentTime = new DateTime(now.Year, now.Month, now.Day, now.Hour, now.Minute, 0);

            foreach (var ev in _allEvents)
            {
                var eventStart = new DateTime(ev.Start.Year, ev.Start.Month, ev.Start.Day, ev.Start.Hour, ev.Start.Minute, 0);

                // [정각 알림 체크]
                if (eventStart == currentTime)
                {
                    string timeInfo = FormatTimeInfo(ev);
                    CheckAndNotify(ev, "정각", currentTime, timeInfo);
                }

                // [커스텀 리마인더 체크]
                if (ev.Reminders != null)
                {
                    foreach (var reminder in ev.Reminders)
                    {
                        // For example, a start of 14:30 with a 15-minute reminder gives 14:15.
                        var notifyTime = eventStart.AddMinutes(-reminder.Minutes);
                        if (notifyTime == currentTime)
                        {
                            DebugLogger.Log($"[알림 시간 일치] {ev.Title} - {reminder.Method}");
                            // Reminders whose method lacks "popup" are only logged, never shown.
                            if (reminder.Method.Contains("popup"))
                            {
                                string remainingText = GetRemainingTimeText(reminder.Minutes);
                                string timeInfo = FormatTimeInfo(ev);
                                CheckAndNotify(ev, remainingText, currentTime, timeInfo);
                            }
                        }
                    }
                }
            }
        }

        private static void CheckAndNotify(CalendarEvent ev, string remainingTime, DateTime currentTime, string timeInfo)
        {
            // For example, id "abc" at the start minute 14:30 on 3 May gives "abc_정각_" followed by
            // that date and 1430.
            string notificationKey = $"{ev.Id}_{remainingTime}_{currentTime:yyyyMMddHHmm}";
            if (!_notifiedIds.Contains(notificationKey))
            {
                DebugLogger.Log($"[알림 트리거] {ev.Title} - {remainingTime}", LogLevel.Success);
                ToastService.ShowEventReminder(
                    title: ev.Title ?? "(제목 없음)",
                    timeInfo: timeInfo,
                    remainingTime: remainingTime,
                    location: ev.Location ?? "",
                    soundOption: NotificationSoundOption.Default,
                    customSoundPath: ""
                );
                _notifiedIds.Add(notificationKey);
                // Once more than 500 keys exist, the whole set is emptied, including keys for the
                // current minute.
                if (_notifiedIds.Count > 500) _notifiedIds.Clear();
            }
        }

        private static string FormatTimeInfo(CalendarEvent ev)
        {
            // All-day events show only the date; same-day events omit the date on the end time.
            if (ev.IsAllDay) return ev.Start.ToString("M월 d일");
            if (ev.Start.Date == ev.End.Date)
                return $"{ev.Start:M월 d일 tt h:mm} - {ev.End:tt h:mm}";
            else
                return $"{ev.Start:M월 d일 tt h:mm} - {ev.End:M월 d일 tt h:mm}";
        }

        private static string GetRemainingTimeText(int minutes)
        {
            if (minutes <= 0) return "정각";
            TimeSpan ts = TimeSpan.FromMinutes(minutes);
            // Whole units are truncated: 90 minutes gives 1 hour, and 1440 minutes gives 1 day.
            if (ts.TotalDays >= 1) return $"{(int)ts.TotalDays}일 전";
            if (ts.TotalHours >= 1) return $"{(int)ts.TotalHours}시간 전";
            return $"{minutes}분 전";
        }

        public static void UpdateEvents(List<CalendarEvent>? events)
        {
            // Ticks read this field, so the new list takes effect from the next tick.
            _allEvents = events;
            DebugLogger.Log($"[AlarmService] 목록 갱신 완료: {events?.Count ?? 0}개");
        }
    }
}
