#nullable disable
using Common.Helpers.Enums;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Text.Json.Serialization;

namespace CalendarView.Models
{
    /// <summary>
    /// Only IsGroupHovered raises PropertyChanged, so bindings are not refreshed when any other
    /// property changes.
    /// </summary>
    public class CalendarEvent : INotifyPropertyChanged
    {
        private bool _isGroupHovered;
        public event PropertyChangedEventHandler? PropertyChanged;
        private void Notify(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        // 연결된 구글 캘린더에서 온 실제 일정인지 나타냄 (병합 판단용)
        public bool IsGoogleConnected { get; private set; }

        public bool IsGroupHovered
        {
            get => _isGroupHovered;
            set { if (_isGroupHovered == value) return; _isGroupHovered = value; Notify(nameof(IsGroupHovered)); }
        }

        public string Id { get; set; }
        public string CalendarId { get; set; }
        public DateTime Start { get; set; }
        public DateTime End { get; set; }

        public string Title { get; set; }
        public bool IsAllDay { get; set; }

        // 구글 캘린더 ColorId (1~11)
        // 구글 API의 colorId가 여기에 들어감
        public string EventColorId { get; set; }

        // 구글 API: "confirmed", "tentative", "cancelled"
        public string Status { get; set; }

        // 마지막 수정 시각
        public DateTime Updated { get; set; }

        public MultiDayVisualType MultiDayType { get; set; }

        /// <summary>
        /// The all-day check comes first, so an all-day multi-day event shows only its title. The
        /// "tt h:mm" format follows the current culture.
        /// </summary>
        public string DisplayTitle
        {
            get
            {
                // 1. 종일 일정 처리
                if (IsAllDay)
                {
                    return Title;
                }

                // 2. 다일차 일정 처리 (숫자가 아닌 클래스명 'None'으로 비교)
                if (IsMultiDay && MultiDayType == MultiDayVisualType.None)
                {
                    // 예: "오후 3:00 교육" 형태로 반환
                    return $"{Start:tt h:mm} {Title}";
                }

                // 3. 일반적인 1일 일정
                return Title;
            }
        }

        public bool IsMultiDay { get; set; }
        
        public int AllDayLane { get; set; } = -1;
        public int DisplayDuration { get; set; } = 1;

        public string? Location { get; set; }

        public List<EventReminderItem>? Reminders { get; set; }

        // 일정 반복
        /// 마스터 일정의 전체 규칙 (예: RRULE:FREQ=WEEKLY)
        public List<string>? Recurrence { get; set; }

        /// 가상 일정에서 실제 '마스터'를 가리키는 ID
        public string? RecurringEventId { get; set; }

        /// 반복 원본 여부 (이 일정이 마스터인지 판단)
        public bool IsMaster { get; set; }

        public string? Description { get; set; }

        public bool IsPhantom { get; set; }

        // ICS 스타일 반복 규칙 문자열
        public string? RecurrenceRule { get; set; }

        // 반복 여부 판별용 프로퍼티
        public bool IsRecurring => !string.IsNullOrEmpty(RecurrenceRule);

        /// 구글 투명도(transparency): opaque=바쁨, transparent=비움
        public string? Transparency { get; set; }

        /// 구글 공개 범위(visibility)
        public string? Visibility { get; set; }

        // 구글 가상 일정(instances) 여부 판단
        public bool IsVirtual { get; set; }

        /// <summary>
        /// Compares End's date with the local today, so an event ending at any time today is not
        /// past. JsonIgnore keeps it out of serialized JSON.
        /// </summary>
        [JsonIgnore]
        public bool IsPastEvent => End.Date < DateTime.Today;

    }

    public class EventReminderItem
    {
        public int Minutes { get; set; }
        public string Method { get; set; } = "popup";
    }
}
