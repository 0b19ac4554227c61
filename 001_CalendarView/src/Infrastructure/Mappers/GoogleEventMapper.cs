/*
 * Converts between Google Calendar API Event objects and local CalendarEvent records. Map turns
 * Google's exclusive all-day end date into an inclusive last day and marks events with recurrence
 * rules as masters. ToGoogleEvent reverses that by adding the day back, omits recurrence for
 * instance ids, fills default transparency and visibility, always sends explicit reminder
 * overrides, and labels timed events with the Asia/Seoul zone. Colour values may be Google colour
 * ids or colour strings, which are matched back to an id.
 */
using CalendarView.Models;
using Google.Apis.Calendar.v3.Data;

namespace CalendarView.Infrastructure.Mappers
{
    public static class GoogleEventMapper
    {
        public static CalendarEvent Map(Event googleEvent, string calendarId)
        {
            var start = ParseDate(googleEvent.Start);
            var end = ParseDate(googleEvent.End);
            // All-day events carry a Date string in Start rather than a date-time.
            bool isAllDay = googleEvent.Start.Date != null;

            List<EventReminderItem>? reminders = null;
            if (googleEvent.Reminders?.Overrides != null)
            {
                // A reminder with no minutes becomes 0.
                reminders = googleEvent.Reminders.Overrides
                    .Select(r => new EventReminderItem { Method = r.Method, Minutes = r.Minutes ?? 0 })
                    .ToList();
            }

            if (isAllDay)
            {
                // End date is exclusive in Google API typically, but we move by -1 for logic
                end = end.AddDays(-1);
            }

            // 반복 정보 확인 (디버그 로그)
            if (googleEvent.Recurrence != null && googleEvent.Recurrence.Any())
            {
                Helpers.DebugLogger.Log($"[Mapper] ID: {googleEvent.Summary}, 반복규칙 발견: {string.Join(";", googleEvent.Recurrence)}");
            }

            return new CalendarEvent
            {
                Id = googleEvent.Id,
                CalendarId = calendarId,
                Title = googleEvent.Summary ?? "(제목 없음)",
                Start = start,
                End = end,
                IsAllDay = isAllDay,
                Updated = googleEvent.Updated ?? DateTime.MinValue,
                Status = googleEvent.Status,
                EventColorId = googleEvent.ColorId,
                Location = googleEvent.Location,

                Reminders = reminders,
                Description = googleEvent.Description,

                Recurrence = googleEvent.Recurrence?.ToList(),
                RecurringEventId = googleEvent.RecurringEventId,
                Transparency = googleEvent.Transparency,
                Visibility = googleEvent.Visibility,

                IsMaster = googleEvent.Recurrence != null && googleEvent.Recurrence.Any()
            };
        }

        // Input/Output 모두 Google ID
        public static string? GetGoogleColorId(string inputColor)
        {
            // Null or empty gives null, so Google applies its default colour.
            if (string.IsNullOrEmpty(inputColor)) return null;
            // Kept apart so WPF's colour types are loaded only when there is a colour to match.
            return MatchGoogleColorId(inputColor);
        }

        private static string? MatchGoogleColorId(string inputColor)
        {

            // 1. 이미 구글 ColorId("1".."11")인 경우 그대로 반환
            if (Common.Helpers.GoogleColorHelper.EventColors.ContainsKey(inputColor))
            {
                return inputColor;
            }

            // 2. Hex Code인 경우 구글 ID로 역변환 시도
            try
            {
                // ConvertFromString throws on text it cannot parse; the catch turns that into
                // null.
                var inputColorObj = (System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(inputColor);
                var match = Common.Helpers.GoogleColorHelper.EventColors
                    .FirstOrDefault(x => x.Value == inputColorObj);

                // FirstOrDefault returns the default pair when no colour matches exactly, so
                // comparing with default detects no match.
                if (!match.Equals(default(System.Collections.Generic.KeyValuePair<string, System.Windows.Media.Color>)))
                    return match.Key;
            }
            catch { }

            return null; // 변환 실패 시 null (구글 기본값 적용됨)
        }

        // CalendarEvent -> Event. 마스터 일정 수정 시 반복 규칙(RRULE)이 날아가지 않도록 그대로 보냄
        public static Event? ToGoogleEvent(CalendarEvent local)
        {
            if (local == null) return null;

            // 만약 사용자가 "매주"라고 입력해서 이 리스트에 "RRULE:FREQ=WEEKLY"가 들어가 있다면 그대로 보냄.
            IList<string>? recurrenceList = local.Recurrence;

            // instance 일정(_날짜 포함)인 경우 Recurrence를 보내지 않음 (400 에러 방지)
            if (!string.IsNullOrEmpty(local.Id) && local.Id.Contains("_") && !local.Id.StartsWith("TEMP"))
            {
                recurrenceList = null;
            }

            var googleEvent = new Event
            {
                Summary = local.Title,
                Description = local.Description,
                Location = local.Location,
                ColorId = GetGoogleColorId(local.EventColorId),

                // 로컬에서 만든 반복 규칙(List<string>)을 그대로 보냅니다.
                Recurrence = recurrenceList,

                // 구글에서 누락되지 않도록 기본값을 채워 보냄
                Transparency = string.IsNullOrEmpty(local.Transparency) ? "opaque" : local.Transparency,
                Visibility = string.IsNullOrEmpty(local.Visibility) ? "default" : local.Visibility
            };

            // 2. 알림 리스트 변환
            if (local.Reminders != null && local.Reminders.Any())
            {
                googleEvent.Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                    Overrides = local.Reminders
                        .Select(r => new EventReminder
                        {
                            Method = r.Method,
                            Minutes = r.Minutes
                        })
                        .ToList()
                };
            }
            else
            {
                // With no local reminders, an empty override list with UseDefault false is sent,
                // so the event ends up with no reminders instead of the calendar defaults.
                googleEvent.Reminders = new Event.RemindersData
                {
                    UseDefault = false,
                    Overrides = new List<EventReminder>()
                };
            }

            // 3. 날짜/시간 변환
            if (local.IsAllDay)
            {
                googleEvent.Start = new EventDateTime { Date = local.Start.ToString("yyyy-MM-dd") };
                // One day is added because Google treats the all-day end date as exclusive.
                googleEvent.End = new EventDateTime { Date = local.End.AddDays(1).ToString("yyyy-MM-dd") };
            }
            else
            {
                // Timed events are always labelled Asia/Seoul, whatever the DateTime's kind.
                googleEvent.Start = new EventDateTime { DateTime = local.Start, TimeZone = "Asia/Seoul" };
                googleEvent.End = new EventDateTime { DateTime = local.End, TimeZone = "Asia/Seoul" };
            }

            return googleEvent;
        }

        private static DateTime ParseDate(EventDateTime edt)
        {
            if (edt == null) return DateTime.MinValue;
            // Date form is checked first; a date-time is converted to local time.
            if (!string.IsNullOrEmpty(edt.Date)) return DateTime.Parse(edt.Date);
            if (edt.DateTimeDateTimeOffset.HasValue) return edt.DateTimeDateTimeOffset.Value.LocalDateTime;
            // Neither form present gives DateTime.MinValue.
            return DateTime.MinValue;
        }
    }
}
