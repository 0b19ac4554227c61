/*
 * View model for one calendar day cell: it exposes the date, a today flag and the Korean lunar
 * date, and fits the day's events into the cell's measured height. UpdateVisibleItemCount turns a
 * height and a text-size level into a slot count. UpdateVisibleEventsAndMoreCount then puts
 * all-day and multi-day events in their fixed lanes, fills gaps below the highest used lane with
 * phantom entries, and puts timed events by start time into the slots left over. Whatever does not
 * fit becomes the +N count. Any change to Events reruns this path through OnEventsChanged.
 */
using CalendarView.Models;
using Common.Helpers.Enums;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows.Media;

namespace CalendarView.ViewModels
{
    public class CalendarDayViewModel : INotifyPropertyChanged
    {
        // 표준 음력-양력 변환기 사용
        private static readonly KoreanLunisolarCalendar LunarCalendar = new KoreanLunisolarCalendar();

        // 캐싱용 변수
        private int _maxVisibleCount = -1;
        private List<CalendarEvent> _visibleEventsCache = new List<CalendarEvent>();
        /// <summary>
        /// -1 stops the first UpdateVisibleItemCount call from returning early, even when the
        /// height and size level already match.
        /// </summary>
        private int _lastEventCount = -1;

        public int ZIndex { get; set; }

        public ObservableCollection<CalendarEvent> Events { get; } = new();
        public DateTime Date { get; init; }
        public bool IsCurrentMonth { get; init; }
        private bool _isToday;

        public bool IsToday
        {
            get => _isToday;
            private set
            {
                if (_isToday == value) return;
                _isToday = value;
                Notify(nameof(IsToday));
            }
        }

        public bool IsDayView { get; set; }

        public int Day => Date.Day;
        public DayOfWeek DayOfWeek => Date.DayOfWeek;


        /// <summary>
        /// In a year with a leap month, the leap month and every later month are reported one
        /// lower. For example, when GetLeapMonth returns 5, raw months 5 and 6 show as 4 and 5, so
        /// the leap month shares its number with the month before it.
        /// </summary>
        public int LunarMonth
        {
            get
            {
                int year = LunarCalendar.GetYear(Date);
                int rawLunarMonth = LunarCalendar.GetMonth(Date);
                int leapMonth = LunarCalendar.GetLeapMonth(year);

                if (leapMonth > 0)
                {
                    if (rawLunarMonth == leapMonth) return rawLunarMonth - 1;
                    else if (rawLunarMonth > leapMonth) return rawLunarMonth - 1;
                }

                return rawLunarMonth;
            }
        }

        public int LunarDay => LunarCalendar.GetDayOfMonth(Date);

        public string LunarText
        {
            get
            {
                return string.Format(Resources.Strings.Strings.Lunar_Format, LunarMonth, LunarDay);
            }
        }

        /// <summary>
        /// Stays -1 until the first measurement. UpdateVisibleEventsAndMoreCount clamps it to 0.
        /// </summary>
        public int MaxVisibleCount => _maxVisibleCount;
        public IEnumerable<CalendarEvent> VisibleEvents => _visibleEventsCache;

        /// <summary>
        /// 셀 우측 상단에 표시될 '+N' 값입니다.
        /// </summary>
        public int MoreCount => _moreCount;
        public bool HasMore => MoreCount > 0;

        /// <summary>
        /// Null when the parameterless constructor is used. Both colour lookups check for this
        /// before use.
        /// </summary>
        private readonly IReadOnlyDictionary<string, string> _calendarColorMap;
        private double _lastAvailableHeight = 0;
        private double _lastSizeLevel = -1;
        private int _moreCount = 0;

        public CalendarDayViewModel()
        {
            // The map-taking constructor chains here through this(), so both constructors
            // subscribe to Events.
            Events.CollectionChanged += OnEventsChanged;
        }

        public CalendarDayViewModel(IReadOnlyDictionary<string, string> calendarColorMap) : this()
        {
            _calendarColorMap = calendarColorMap;
        }

        public void UpdateToday(DateTime today)
        {
            // Only the date parts are compared. The setter raises a change only when the value
            // actually flips.
            IsToday = Date.Date == today.Date;
        }

        /// <summary>
        /// 외부(공용 화면 종료 등)에서 일정을 다시 정렬할 때 호출
        /// </summary>
        public void RefreshVisible()
        {
            UpdateVisibleEventsAndMoreCount();
        }

        /// <summary>
        /// The first early return needs height, size level and event count all unchanged. The
        /// second one only skips the rebuild when the computed slot count and the event count both
        /// stay the same.
        /// </summary>
        public void UpdateVisibleItemCount(double availableHeight, double sizeLevel)
        {
            // 1px 이상 높이 차이, 글자 크기 단계 또는 일정 수 변경 시에만 갱신
            if (Math.Abs(_lastAvailableHeight - availableHeight) < 1.0 && _lastSizeLevel == sizeLevel && _lastEventCount == Events.Count)
                return;

            _lastAvailableHeight = availableHeight;
            _lastSizeLevel = sizeLevel;

            // 설정 창 바(Header)가 침범하지 못하도록 상단 여유 공간 확보 (약 32px)
            double topMargin = 32.0;
            double safeHeight = Math.Max(0, availableHeight - topMargin);

            double itemHeight;
            switch (sizeLevel)
            {
                case 1: itemHeight = 18; break; // 아주 작음
                case 2: itemHeight = 20; break; // 작음
                case 3: itemHeight = 24; break; // 보통
                case 4: itemHeight = 26; break; // 크게
                case 5: itemHeight = 32; break; // 아주 크게
                default: itemHeight = 22; break;
            }

            // Example at size level 3 (24px items): a height of 130 gives safeHeight 98, so 4
            // items fit without the chip and 82/24 = 3 fit with it.
            int maxFitEssential = (int)(safeHeight / itemHeight);
            
            // '더보기(+N)' 칩 공간을 포함하여 안전하게 계산
            int maxFitWithMore = (int)(Math.Max(0, safeHeight - 16.0) / itemHeight);

            // If every event fits without the +N chip, the larger count is used. Otherwise 16px is
            // reserved for the chip. In the example above, 4 events get 4 slots, but 5 events get
            // 3.
            int newMax = Events.Count <= maxFitEssential ? maxFitEssential : maxFitWithMore;

            if (_maxVisibleCount == newMax && _lastEventCount == Events.Count) return;

            _maxVisibleCount = newMax;
            _lastEventCount = Events.Count;
            Notify(nameof(MaxVisibleCount));
            UpdateVisibleEventsAndMoreCount();
        }

        private void UpdateVisibleEventsAndMoreCount()
        {
            if (Events == null) return;

            int maxLanesToShow = Math.Max(0, _maxVisibleCount);

            // With no room but some events, every event is hidden and counted in +N.
            if (maxLanesToShow == 0 && Events.Count > 0)
            {
                _visibleEventsCache = new List<CalendarEvent>();
                _moreCount = Events.Count;
                NotifyUI();
                return;
            }

            // All-day-like events keep their Events order. Only timed events are sorted by Start.
            var allDayEvents = Events.Where(IsAllDayLike).ToList();
            var timedEvents = Events.Where(e => !IsAllDayLike(e)).OrderBy(e => e.Start).ToList();

            // 고정 레인 배정: 표시 범위 밖 레인(미배정 -1 포함)은 숨김(+N)으로 집계
            var map = new CalendarEvent[maxLanesToShow];
            int hiddenCount = 0;
            int maxAssignedLane = -1;

            foreach (var ev in allDayEvents)
            {
                // A lane of -1 or at or beyond the slot count counts as hidden instead of being
                // shown.
                if (ev.AllDayLane >= 0 && ev.AllDayLane < maxLanesToShow)
                {
                    map[ev.AllDayLane] = ev;
                    if (ev.AllDayLane > maxAssignedLane) maxAssignedLane = ev.AllDayLane;
                }
                else
                {
                    hiddenCount++;
                }
            }

            // 행간 정렬(Alignment): 일정이 있는 레인 중 비어있는 곳은 Phantom으로 채움
            for (int i = 0; i <= maxAssignedLane; i++)
            {
                if (map[i] == null)
                {
                    // The id joins the day's ticks and the lane index, so each placeholder differs
                    // from those in other lanes and cells.
                    map[i] = new CalendarEvent { IsPhantom = true, Id = "P_" + Date.Ticks + "_" + i };
                }
            }

            // 남은 슬롯에 타임 일정 폴백
            int timedIdx = 0;
            // Every slot up to the highest assigned lane is already filled, so timed events only
            // go after it. Example: with 4 slots and an all-day event in lane 1, lane 0 becomes a
            // phantom and timed events take lanes 2 and 3.
            for (int i = 0; i < maxLanesToShow; i++)
            {
                if (map[i] == null)
                {
                    if (timedIdx >= timedEvents.Count) break;
                    map[i] = timedEvents[timedIdx++];
                }
            }

            // Timed events that found no slot are added to the hidden count.
            hiddenCount += (timedEvents.Count - timedIdx);
            // Unused trailing slots stay null and are dropped here.
            _visibleEventsCache = map.Where(x => x != null).ToList();
            _moreCount = hiddenCount;
            // Recording the count makes a later UpdateVisibleItemCount call with the same height
            // and level return early.
            _lastEventCount = Events.Count;
            NotifyUI();
        }

        private void NotifyUI()
        {
            Notify(nameof(VisibleEvents));
            Notify(nameof(MoreCount));
            Notify(nameof(HasMore));
        }

        /// <summary>
        /// Multi-day events count as all-day events, so they use fixed lanes instead of
        /// time-ordered fallback slots.
        /// </summary>
        private static bool IsAllDayLike(CalendarEvent e) => e.IsAllDay || e.IsMultiDay;

        private void OnEventsChanged(object? s, NotifyCollectionChangedEventArgs e)
        {
            // Until a height has been measured there is nothing to fit against, so only the lists
            // and the badge are rebuilt. After that the refit always runs, since a replaced or
            // moved event leaves the count unchanged.
            if (_lastAvailableHeight > 0)
            {
                _lastEventCount = -1;
                UpdateVisibleItemCount(_lastAvailableHeight, _lastSizeLevel);
            }
            else
            {
                UpdateVisibleEventsAndMoreCount();
            }
        }

        /// <summary>
        /// An event's own colour id takes priority over its calendar's colour. Any exception during
        /// lookup falls through to the transparent brush.
        /// </summary>
        public Brush GetEventColor(CalendarEvent ev)
        {
            try
            {
                if (!string.IsNullOrWhiteSpace(ev.EventColorId))
                {
                    return Common.Helpers.GoogleColorHelper.GetEventBrush(ev.EventColorId);
                }

                if (_calendarColorMap != null && _calendarColorMap.TryGetValue(ev.CalendarId, out var calColor))
                {
                    return Common.Helpers.GoogleColorHelper.GetCalendarBrush(calColor);
                }
            }
            catch { }
            return Brushes.Transparent;
        }

        /// <summary>
        /// Same map lookup as GetEventColor, but without the exception guard.
        /// </summary>
        public Brush GetCalendarColor(string calendarId)
        {
            if (_calendarColorMap != null && _calendarColorMap.TryGetValue(calendarId, out var color))
            {
                return Common.Helpers.GoogleColorHelper.GetCalendarBrush(color);
            }
            return Brushes.Transparent;
        }

        /// <summary>
        /// Start is tested before End, so a segment that begins and ends on this date, or any
        /// Sunday cell, gets Start. A Saturday cell gets End unless the event starts that day.
        /// </summary>
        public MultiDayVisualType GetMultiDayType(CalendarEvent ev)
        {
            if (ev.Start.Date == Date || Date.DayOfWeek == DayOfWeek.Sunday)
                return MultiDayVisualType.Start;

            if (ev.End.Date == Date || Date.DayOfWeek == DayOfWeek.Saturday)
                return MultiDayVisualType.End;

            return MultiDayVisualType.Middle;
        }

        public event PropertyChangedEventHandler? PropertyChanged;
        /// <summary>
        /// All property notifications go through here, including the three sent together by
        /// NotifyUI.
        /// </summary>
        private void Notify(string name) => PropertyChanged?.Invoke(this, new(name));
    }
}
