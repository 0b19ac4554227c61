/*
 * Backs the event editor dialog. It loads an existing CalendarEvent, or defaults for a new one,
 * into bindable properties. For timed events it keeps start and end ordered as the user types. On
 * save it turns the form back into a CalendarEvent and writes it through
 * GoogleCalendarSyncService, and for recurring series also into the local repository. Time text is
 * held in the "tt h:mm" format, which setters normalize through FormatTimeInput and
 * CombineDateAndTime reads back. Confirmations run through an in-view dialog whose commands
 * complete a TaskCompletionSource that SaveAsync and DeleteAsync await.
 */
using CalendarView.Helpers;
using CalendarView.Models;
using CalendarView.Services;
using CalendarView.Services.Google;
using Common.Helpers;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Input;
using System.Windows.Media;
using static Common.Helpers.GoogleColorHelper;

namespace CalendarView.ViewModels
{
    /// <summary>
    /// Implements INotifyPropertyChanged so the bound window refreshes. Most setters raise their
    /// own name, and a few also raise dependent names such as WeeklyRecurrenceText or IsReadOnly.
    /// </summary>
    public class EventEditViewModel : INotifyPropertyChanged
    {
        private readonly GoogleCalendarSyncService _syncService;
        private readonly IEventRepository _eventRepo;
        /// <summary>
        /// Null for a new event. When set, it is the event as loaded: the baseline for HasChanges
        /// and the source of the id, calendar and recurring anchor that save and delete act on.
        /// </summary>
        private readonly CalendarEvent? _originalEvent;
        /// <summary>
        /// Raised after a successful save or delete, and also when an edit has no changes. A
        /// cancelled confirmation or a sync call that returns nothing leaves the window open.
        /// </summary>
        public event Action? RequestClose;
        public ICommand SaveCommand { get; }
        public ICommand DeleteCommand { get; }
        // 커스텀 다이얼로그 제어 속성
        private bool _isDialogVisible;
        public bool IsDialogVisible
        {
            get => _isDialogVisible;
            set { _isDialogVisible = value; OnPropertyChanged(); }
        }

        private string _dialogMessage;
        public string DialogMessage
        {
            get => _dialogMessage;
            set { _dialogMessage = value; OnPropertyChanged(); }
        }

        private bool _isConfirmMode;
        public bool IsConfirmMode
        {
            get => _isConfirmMode;
            set { _isConfirmMode = value; OnPropertyChanged(); }
        }
        /// <summary>
        /// Each of the three commands hides the dialog and completes the pending task. Yes and Ok
        /// give true and No gives false, so alerts and confirmations share one awaitable field.
        /// </summary>
        public ICommand DialogYesCommand { get; }
        public ICommand DialogNoCommand { get; }
        public ICommand DialogOkCommand { get; }

        // 비동기 다이얼로그 제어를 위한 TaskCompletionSource 필드
        private TaskCompletionSource<bool>? _dialogTcs;



        // 읽기 전용 여부 판단 
        public bool IsEditMode => _originalEvent != null;
        /// <summary>
        /// Set to true only when a sync call returns a result or delete reports success. It is
        /// never reset, so the caller can read it after the window closes.
        /// </summary>
        public bool IsWorkCompleted { get; private set; } = false; 

        /// <summary>
        /// Example: AccessRole "Reader" lowers to "reader", matches neither "writer" nor "owner",
        /// and is read-only. A null AccessRole fails both tests too. A writable calendar is still
        /// read-only when its id carries the contacts or holiday marker.
        /// </summary>
        public bool IsReadOnly
        {
            get
            {
                if (SelectedCalendar == null) return true; // 캘린더가 없으면 읽기 전용으로 간주
                
                // 쓰기 권한이 없거나, 연락처/공휴일 일정인 경우 읽기 전용
                 if ((SelectedCalendar.AccessRole?.ToLower() != "writer" &&
                   SelectedCalendar.AccessRole?.ToLower() != "owner") ||
                   SelectedCalendar.Id.Contains("addressbook#contacts") ||
                   SelectedCalendar.Id.Contains("holiday@group.v.calendar.google.com"))
                    return true;

                return false;
            }
        }
        // 제어용 편의 속성
        public bool IsEditable => !IsReadOnly;
        /// <summary>
        /// Delete needs both a loaded event and a writable calendar. It is re-raised from the
        /// SelectedCalendar setter because it depends on IsReadOnly.
        /// </summary>
        public bool CanDelete => IsEditMode && IsEditable;

        private string _title = "";
        public string Title
        {
            get => _title;
            set { _title = value; OnPropertyChanged(nameof(Title)); }
        }

        public string WindowTitle { get; private set; } = "";
        private DateTime _startDate = DateTime.Today;
        private DateTime _endDate = DateTime.Today;
        /// <summary>
        /// Starts true, so while the constructor assigns dates AdjustTimeBounds returns early until
        /// IsAllDay receives its real value.
        /// </summary>
        private bool _isAllDay = true;
        private string _startTimeText = "";
        private string _endTimeText = "";


        public DateTime StartDate
        {
            get => _startDate;
            set
            {
                // The equality check keeps a repeated assignment from re-running AdjustTimeBounds
                // and re-raising notifications.
                if (_startDate != value)
                {
                    _startDate = value;
                    OnPropertyChanged(nameof(StartDate));
                    OnPropertyChanged(nameof(WeeklyRecurrenceText));
                    AdjustTimeBounds(true); // StartTime이 EndTime보다 커지면 조정
                }
            }
        }
       
         public DateTime EndDate
        {
            get => _endDate;
            set
            {
                if (_endDate != value)
                {
                    _endDate = value;
                    OnPropertyChanged(nameof(EndDate));
                    AdjustTimeBounds(false); // EndTime이 StartTime보다 작아지면 조정
                }
            }
        }

        public string StartTimeText
        {
            get => _startTimeText;
            set
            {
                // FormatTimeInput falls back to the current text, so blank or unparseable input
                // yields the same string. The check below then makes it a no-op with no
                // notification.
                var formatted = FormatTimeInput(value, _startTimeText);
                if (_startTimeText != formatted)
                {
                    _startTimeText = formatted;
                    OnPropertyChanged(nameof(StartTimeText));
                    AdjustTimeBounds(true); // StartTime이 EndTime보다 커지면 조정
                }
            }
        }

        public string EndTimeText
        {
            get => _endTimeText;
            set
            {
                var formatted = FormatTimeInput(value, _endTimeText);
                if (_endTimeText != formatted)
                {
                    _endTimeText = formatted;
                    OnPropertyChanged(nameof(EndTimeText));
                    AdjustTimeBounds(false); // EndTime이 StartTime보다 작아지면 조정
                }
            }
        }
        private bool _isAdjustingTime = false;

        /// <summary>
        /// If the combined end is earlier than the combined start, the side the user did not touch
        /// is moved to match the side they changed. Example: start changed to 2:00 PM while end is
        /// 1:00 PM on the same day, so end becomes that date at 2:00 PM. All-day events skip this,
        /// since only dates count.
        /// </summary>
        private void AdjustTimeBounds(bool isStartChanged)
        {
            if (_isAdjustingTime || IsAllDay) return;
            // The flag is set before the corrective assignments because those setters call back
            // into this method. The nested calls return at once instead of adjusting again.
            _isAdjustingTime = true;

            // Time text that does not parse counts as midnight of its date here, through
            // CombineDateAndTime.
            var start = CombineDateAndTime(StartDate, StartTimeText);
            var end = CombineDateAndTime(EndDate, EndTimeText);

            if (end < start)
            {
                if (isStartChanged)
                {
                    // 시작을 뒤로 밀었으면, 종료도 시작 시각으로
                    EndDate = start.Date;
                    EndTimeText = start.ToString("tt h:mm");
                }
                else
                {
                    // 종료를 앞으로 당겼으면, 시작도 종료 시각으로
                    StartDate = end.Date;
                    StartTimeText = end.ToString("tt h:mm");
                }
            }
            _isAdjustingTime = false;
        }
        /// <summary>
        /// Pushes the flag into every existing reminder so each switches between minute-based and
        /// day-based unit choices. Reminders created later get it from AddReminderCommand or
        /// FromMinutes.
        /// </summary>
        public bool IsAllDay
        {
            get => _isAllDay;
            set
            {
                if (_isAllDay != value)
                {
                    _isAllDay = value;
                    OnPropertyChanged(nameof(IsAllDay));
                    // 리마인더 단위 콤보박스 연동
                    foreach (var r in Reminders) r.IsAllDay = value;
                }
            }
        }
        private string _location = "";
        public string Location
        {
            get => _location;
            set { _location = value; OnPropertyChanged(nameof(Location)); }
        }

        private string _description = "";
        public string Description
        {
            get => _description;
            set { _description = value; OnPropertyChanged(nameof(Description)); }
        }

        private int _selectedRecurrenceIndex = 0;
        // The rules read from the database and the index they showed as.
        private List<string>? _storedRecurrence;
        /// <summary>
        /// Compared with SelectedRecurrenceIndex at save time. While they match, the stored rules
        /// are written back unchanged.
        /// </summary>
        private int _storedRecurrenceIndex;
        public int SelectedRecurrenceIndex
        {
            get => _selectedRecurrenceIndex;
            set { _selectedRecurrenceIndex = value; OnPropertyChanged(nameof(SelectedRecurrenceIndex)); }
        }

        /// <summary>
        /// Example: StartDate on a Wednesday with a language starting with "ko" gives "매주 " plus
        /// the day name in CurrentUICulture. Any other language gives "Every " plus that same
        /// culture's day name.
        /// </summary>
        public string WeeklyRecurrenceText
        {
            get
            {
                // 현재 UI 문화권(언어 설정)에 맞춰서 "Monday", "수요일" 등을 가져옵니다.
                var culture = CultureInfo.CurrentUICulture;
                string dayName = StartDate.ToString("dddd", culture);

                // 한국어면 "매주 수요일", 그 외에는 "Every Wednesday"를 반환합니다.
                if (LanguageService.CurrentLanguage.StartsWith("ko"))
                {
                    return $"매주 {dayName}";
                }
                return $"Every {dayName}";
            }
        }

        /// <summary>
        /// New events override this default to 0 in the constructor.
        /// </summary>
        private int _transparencyIndex = 1; // 0: 한가함(transparent), 1: 바쁨(opaque)
        private int _visibilityIndex = 0;   // 0: default, 1: public, 2: private
        // 캘린더 목록
        public ObservableCollection<LocalCalendar> Calendars { get; }

        private LocalCalendar? _selectedCalendar;
        /// <summary>
        /// Setting it rebuilds the color list, because the first color option takes its brush from
        /// this calendar. It also re-raises the permission-derived properties. There is no equality
        /// check, so reassigning the same calendar still rebuilds.
        /// </summary>
        public LocalCalendar? SelectedCalendar
        {
            get => _selectedCalendar;
            set
            {
                _selectedCalendar = value;
                OnPropertyChanged(nameof(SelectedCalendar));
                InitializeColorsFromHelper();
                OnPropertiesChanged(nameof(IsReadOnly), nameof(IsEditable), nameof(CanDelete));
            }
        }
        /// <summary>
        /// The entry at index 0 is the calendar-default option with a null Id; the rest come from
        /// EventColors.
        /// </summary>
        public ObservableCollection<EventColorOption> ColorOptions { get; } = new();
        private EventColorOption? _selectedColorOption;
        public EventColorOption? SelectedColorOption
        {
            get => _selectedColorOption;
            set { _selectedColorOption = value; OnPropertyChanged(nameof(SelectedColorOption)); }
        }
        public ObservableCollection<string> TimeOptions { get; } = new();

        public ObservableCollection<ReminderItemViewModel> Reminders { get; } = new();

        /// <summary>
        /// The limit of five is checked again inside AddReminderCommand, so the command adds
        /// nothing at five even if invoked.
        /// </summary>
        public bool CanAddReminder => Reminders.Count < 5;
        
        public ICommand AddReminderCommand { get; }
        public ICommand RemoveReminderCommand { get; }

       
        public int SelectedTransparencyIndex
        {
            get => _transparencyIndex;
            set { _transparencyIndex = value; OnPropertyChanged(nameof(SelectedTransparencyIndex)); }
        }
      
        public ObservableCollection<string> TransparencyOptions { get; } = new();
        public ObservableCollection<string> VisibilityOptions { get; } = new();

        public int SelectedVisibilityIndex
        {
            get => _visibilityIndex;
            set { _visibilityIndex = value; OnPropertyChanged(nameof(SelectedVisibilityIndex)); }
        }

        /// <summary>
        /// The selected indices are plain ints, so refilling these lists in the same order keeps
        /// each selection on the same meaning in the new language. SaveAsync depends on this order:
        /// transparency 0 is free, and visibility 0, 1, 2 are default, public, private.
        /// </summary>
        private void RebuildLocalizedOptions()
        {
            var loc = LocalizationManager.Instance;

            // 1. 바쁨/한가함 (Transparency) 리스트 갱신
            TransparencyOptions.Clear();
            TransparencyOptions.Add(loc.Transp_Free);  // 한가함 (transparent)
            TransparencyOptions.Add(loc.Transp_Busy);  // 바쁨 (opaque)

            // 2. 공개/비공개 (Visibility) 리스트 갱신
            VisibilityOptions.Clear();
            VisibilityOptions.Add(loc.Visibility_Default);
            VisibilityOptions.Add(loc.Visibility_Public);
            VisibilityOptions.Add(loc.Visibility_Private);

            // 3. 기존에 추가되어 있던 알림(Reminder)들의 번역도 새로고침
            foreach (var rem in Reminders)
            {
                rem.RebuildLocalizedOptions();
            }
        }

        // 언어가 바뀔 때마다 호출될 메서드 (창이 닫히면 EventEditWindow가 해제)
        internal void OnLanguageChanged()
        {
            RebuildLocalizedOptions();
        }

        /// <summary>
        /// Commands are created before any reminder, so every reminder receives
        /// RemoveReminderCommand. SelectedCalendar is chosen before the loaded color is matched, so
        /// the match runs against the final color list. SaveCommand and DeleteCommand are assigned
        /// last.
        /// </summary>
        public EventEditViewModel(
              GoogleCalendarSyncService syncService,
              IEventRepository eventRepo,
              IEnumerable<LocalCalendar> calendars,
              CalendarEvent? editEvent = null,
              DateTime? defaultDate = null)
        {
            _syncService = syncService;
            _eventRepo = eventRepo;
            _originalEvent = editEvent;
            Calendars = new ObservableCollection<LocalCalendar>(calendars);

            RebuildLocalizedOptions();
            LanguageService.LanguageChanged += OnLanguageChanged;

            GenerateTimeOptions();
            // With no calendar selected yet, this first build gives the default entry a gray
            // brush. The SelectedCalendar assignment below rebuilds it.
            InitializeColorsFromHelper();

            // 알림 콤보박스 초기화 로직
            // Commands ------------------------------------------
            RemoveReminderCommand = new RelayCommand<ReminderItemViewModel>(rem =>
            {
                // Raising CanAddReminder after a removal re-enables adding once the count drops
                // below five.
                Reminders.Remove(rem);
                OnPropertyChanged(nameof(CanAddReminder));
            });

            AddReminderCommand = new RelayCommand(() =>
            {
                if (Reminders.Count >= 5) return;

                Reminders.Add(new ReminderItemViewModel
                {
                    SelectedMethodIndex = 0, // 알림(Popup) 기본
                    TimeValue = IsAllDay ? 1 : 10, // 하루종일 → 1일 전, 일반 → 10분 전
                    SelectedUnitIndex = 0, // 분 단위
                    SelectedAllDayUnitIndex = 0, // 당일/1일 전
                    SelectedTimeText = DateTime.Today.AddHours(9).ToString("tt h:mm"), // 오전 9시
                    RemoveCommand = RemoveReminderCommand,
                    IsAllDay = IsAllDay
                });
                OnPropertyChanged(nameof(CanAddReminder));
            });

            // 커스텀 다이얼로그 버튼 커맨드 초기화
            DialogYesCommand = new RelayCommand(() =>
            {
                IsDialogVisible = false;
                _dialogTcs?.TrySetResult(true);
            });

            DialogNoCommand = new RelayCommand(() =>
            {
                IsDialogVisible = false;
                _dialogTcs?.TrySetResult(false);
            });

            DialogOkCommand = new RelayCommand(() =>
            {
                IsDialogVisible = false;
                _dialogTcs?.TrySetResult(true);
            });

            // 초기값 
            SelectedCalendar = Calendars.FirstOrDefault(c => c.IsPrimary) ?? Calendars.FirstOrDefault();

            // IsAllDay is assigned after the dates, so the date assignments skip time adjustment.
            // For a timed event, EndTimeText is still empty when StartTimeText lands, so
            // AdjustTimeBounds may briefly set the end to the start. The EndTimeText assignment
            // that follows then writes the loaded end.
            if (IsEditMode && editEvent != null)
            {
                SelectedTransparencyIndex = editEvent.Transparency == "transparent" ? 0 : 1;
                SelectedVisibilityIndex = editEvent.Visibility switch
                {
                    "public" => 1,
                    "private" => 2,
                    _ => 0
                };
                WindowTitle = "일정 수정";
                Title = editEvent.Title;
                StartDate = editEvent.Start.Date;
                EndDate = editEvent.End.Date;
                IsAllDay = editEvent.IsAllDay;
                Location = editEvent.Location ?? "";
                Description = editEvent.Description ?? "";

                StartTimeText = editEvent.Start.ToString("tt h:mm");
                // For all-day events the end text is the start plus one hour, which gives the time
                // fields a one-hour span if all-day is switched off.
                EndTimeText = IsAllDay ? editEvent.Start.AddHours(1).ToString("tt h:mm") : editEvent.End.ToString("tt h:mm");

                // Reminders 복원
                if (editEvent.Reminders != null)
                {
                    foreach (var reminder in editEvent.Reminders)
                        Reminders.Add(ReminderItemViewModel.FromMinutes(reminder.Method, reminder.Minutes, RemoveReminderCommand, IsAllDay));
                }

                // The loaded calendar replaces the default chosen above; if it is not in the list,
                // the default stays. Reassigning rebuilds ColorOptions before the color lookup
                // below.
                var cal = Calendars.FirstOrDefault(c => c.Id == editEvent.CalendarId);
                if (cal != null) SelectedCalendar = cal;
                // A color id not found in the list falls back to the first entry, the calendar
                // default.
                SelectedColorOption = ColorOptions.FirstOrDefault(c => c.Id == editEvent.EventColorId)
                                      ?? ColorOptions.FirstOrDefault(); // 기본색 폴백

                // 반복 규칙 (DB RecurringEventId 포함 원점 추적)
                SetRecurrenceFromDb(editEvent);
            }
            else
            {
                // New events start as free (transparent) with default visibility.
                SelectedTransparencyIndex = 0;
                SelectedVisibilityIndex = 0;
                WindowTitle = "새 일정 만들기";
                StartDate = defaultDate ?? DateTime.Today;
                EndDate = StartDate; // 종료일도 일단 시작일과 맞춤
                IsAllDay = true; // 기본은 하루종일
                // Example: at 10:07 the start text becomes 10:15 and the end 11:15. These only
                // matter once all-day is turned off, because all-day saves use dates alone.
                StartTimeText = RoundUpTo15Minutes(DateTime.Now).ToString("tt h:mm");
                EndTimeText = RoundUpTo15Minutes(DateTime.Now).AddHours(1).ToString("tt h:mm");
                // Selects the calendar-default entry, which is the one whose Id is null.
                SelectedColorOption = ColorOptions.FirstOrDefault(c => c.Id == null);

                // 새 일정일 때만 알림 기본값 1개 넣기
                Reminders.Add(new ReminderItemViewModel { 
                    SelectedMethodIndex = 0, 
                    TimeValue = 1,
                    SelectedAllDayUnitIndex = 0, 
                    SelectedTimeText = DateTime.Today.AddHours(9).ToString("tt h:mm"), 
                    RemoveCommand = RemoveReminderCommand,
                    IsAllDay = true

                });
            }
            // 커맨드
            SaveCommand = new RelayCommand(SaveAsync);
            DeleteCommand = new RelayCommand(DeleteAsync);
        }
        // =====================================================
        private string FormatTimeInput(string? input, string fallback)
        {
            // Example: "9" becomes 9:00 AM today and "24" wraps to midnight. Other text goes
            // through DateTime.TryParse and is reformatted. Blank or unparseable input returns the
            // fallback, which callers pass as the current value.
            if (string.IsNullOrWhiteSpace(input))
                return fallback;

            // Whole numbers from 0 to 24 are read as an hour on the clock. Negative numbers or
            // values above 24 go on to the date parse.
            if (int.TryParse(input, out int hour) && hour >= 0 && hour <= 24)
            {
                if (hour == 24) hour = 0;
                return DateTime.Today.AddHours(hour).ToString("tt h:mm");
            }

            if (DateTime.TryParse(input, out var parsedTime))
                return parsedTime.ToString("tt h:mm");

            return fallback;
        }

        // ---------- 저장 메서드 (CalendarEvent 전용) ----------
        private async void SaveAsync()
        {
            // Nothing is written for a read-only or missing calendar, and the window stays open.
            if (IsReadOnly || SelectedCalendar == null) return;

            if (string.IsNullOrWhiteSpace(Title))
                Title = "(제목 없음)";

            // 1. 저장 시점의 최종 시간 계산
            var start = IsAllDay ? StartDate.Date : CombineDateAndTime(StartDate, StartTimeText);
            var end = IsAllDay ? EndDate.Date : CombineDateAndTime(EndDate, EndTimeText);

            // A timed end that is not after the start is clamped to the start, giving a
            // zero-length event.
            if (!IsAllDay && end <= start) end = start;

            // Every editable field is copied from the form. Reminder method index 1 maps to email
            // and any other index to popup, and the minutes come from each reminder's own
            // conversion.
            var targetEvent = new CalendarEvent
            {
                // 1. 기존 식별자들
                Id = IsEditMode ? _originalEvent.Id : null,
                CalendarId = SelectedCalendar.Id,
                Title = Title,
                Start = start,
                End = end,
                IsAllDay = IsAllDay,

                // 2. 색상 및 기본 정보
                EventColorId = SelectedColorOption?.Id,
                Location = Location,
                Description = Description,

                // 3. 알림 정보
                Reminders = Reminders.Select(r => new EventReminderItem
                {
                    Method = r.SelectedMethodIndex == 1 ? "email" : "popup",
                    Minutes = r.GetTotalMinutes()
                }).ToList(),

                // 4. 참석자 제외 추가 옵션 (구글 규격 변환)
                // 투명도: "바쁨(opaque)" 또는 "한가함(transparent)"
                Transparency = SelectedTransparencyIndex == 0 ? "transparent" : "opaque",

                // 공개 상태: "기본값(default)", "공개(public)", "비공개(private)"
                Visibility = SelectedVisibilityIndex switch
                {
                    1 => "public",
                    2 => "private",
                    _ => "default"
                },
                Recurrence = GetRecurrenceRuleFromIndex(),

                // 구글에서 지워진 앵커(RecurringEventId)가 DB에 남지 않도록 항상 동기화
                RecurringEventId = IsEditMode ? _originalEvent?.RecurringEventId : null,

            };


            // 마스터 판별: Recurrence 규칙이 있는 경우 마스터로 간주
            targetEvent.IsMaster = targetEvent.Recurrence != null && targetEvent.Recurrence.Any();
          
            // For edits, HasChanges compares the built event with the loaded one. When nothing
            // differs, the window closes without any sync call.
            if (IsEditMode)
            {
                if (!HasChanges(targetEvent, _originalEvent))
                {
                    DebugLogger.Log("변경 내용 없음 저장 안함");
                    RequestClose?.Invoke();
                    return;
                }
                string finalId = _originalEvent.Id;
                // The event counts as part of a series if it is a master, has its own rules, or
                // points to a master through RecurringEventId. Any of these makes the edit apply
                // to the whole series.
                if (_originalEvent.IsMaster || (_originalEvent.Recurrence != null && _originalEvent.Recurrence.Any()) || !string.IsNullOrEmpty(_originalEvent.RecurringEventId))
                {

                    if (!await ShowConfirmAsync("모든 일정이 변경됩니다.\n\n계속 하시겠습니까?"))
                        return;
                    // Example: an instance whose RecurringEventId is "m1" saves under "m1", so the
                    // master is updated. A master with no anchor keeps its own id.
                    finalId = string.IsNullOrEmpty(_originalEvent.RecurringEventId) ? _originalEvent.Id : _originalEvent.RecurringEventId;

                    targetEvent.Id = finalId;
                    targetEvent.IsMaster = true;

                    // 마스터 일정의 원래 시작/종료 시간을 유지
                    var masterEvent = _eventRepo.GetEventById(finalId);
                    // The master's stored start and end replace the form's dates, so dates shown
                    // while editing one instance do not move the whole series.
                    if (masterEvent != null)
                    {
                        targetEvent.Start = masterEvent.Start;
                        targetEvent.End = masterEvent.End;
                    }
                    
                    // The master is written locally first. Then each stored child receives the
                    // shared title, color, description, location and reminders, while its own
                    // start and end are left as they are.
                    _eventRepo.Upsert(targetEvent);
                    
                    // DB의 모든 자식들 규칙만 동기화
                    var children = _eventRepo.GetEventsByMasterId(finalId);
                    foreach (var child in children)
                    {
                        child.Title = targetEvent.Title;
                        child.EventColorId = targetEvent.EventColorId;
                        child.Description = targetEvent.Description;
                        child.Location = targetEvent.Location;
                        child.Reminders = targetEvent.Reminders;
                        child.RecurringEventId = finalId;
                        child.IsMaster = false;
                        _eventRepo.Upsert(child);
                    }
                }

                // 캘린더 이동 시에만 원본 삭제 (DB는 UPSERT가 알아서 처리함)
                // The original goes only once the copy is queued, so a failed insert loses nothing.
                if (_originalEvent.CalendarId != SelectedCalendar.Id)
                {
                    // The id is cleared so the copy is sent as a new event for the destination
                    // calendar.
                    targetEvent.Id = null;
                    var insertedEvent = await _syncService.InsertEventAsync(SelectedCalendar.Id, targetEvent);
                    if (insertedEvent != null)
                    {
                        // The delete uses finalId and the old calendar, so for a series the master
                        // is removed only after the copy exists.
                        await _syncService.DeleteEventAsync(_originalEvent.CalendarId, finalId);
                        IsWorkCompleted = true;
                    }
                }
                else
                {
                    // Same calendar: the event is updated in place under finalId, which for a
                    // series is the master.
                    var updatedEvent = await _syncService.UpdateEventAsync(SelectedCalendar.Id, finalId, targetEvent);
                    if (updatedEvent != null) IsWorkCompleted = true;
                }
            }
            else
            {
                // 신규
                var insertedEvent = await _syncService.InsertEventAsync(SelectedCalendar.Id, targetEvent);
                if (insertedEvent != null) IsWorkCompleted = true;
            }

            // IsWorkCompleted is still false here when a sync call returned null, and the window
            // then stays open with the form intact.
            if (IsWorkCompleted)
            {
                RequestClose?.Invoke();
            }
        }


        // ---------- 삭제 ----------
        private async void DeleteAsync()
        {
            // An instance of a series is deleted through its master id after the series-wide
            // confirmation, which removes the whole series. A standalone event, or a master
            // without an anchor, is deleted by its own id.
            if (_originalEvent == null || !IsEditMode) return;

            string targetId = _originalEvent.Id;
            if (!string.IsNullOrEmpty(_originalEvent.RecurringEventId))
            {
                if (!await ShowConfirmAsync("모든 반복 일정을 삭제합니다.\n\n계속 하시겠습니까?")) return;
                targetId = _originalEvent.RecurringEventId;
            }
            else
            {
                if (!await ShowConfirmAsync("일정을 삭제하시겠습니까?")) return;
            }

            // The delete targets the calendar the event was loaded from, not the one currently
            // selected in the form.
            var success = await _syncService.DeleteEventAsync(_originalEvent.CalendarId, targetId);
            if (success)
            {
                IsWorkCompleted = true;
                RequestClose?.Invoke();
            }
        }
        // ---------- 변경 여부 판단 ----------
        private bool HasChanges(CalendarEvent current, CalendarEvent original)
        {
            // Fields are compared one by one, returning at the first difference. Null and empty
            // text count as equal.
            if (original == null) return true;

            // 1. 텍스트, 날짜, 장소 등 기본값 비교
            if (current.CalendarId != original.CalendarId) return true;
            if ((current.Title ?? "") != (original.Title ?? "")) return true;
            if (current.Start != original.Start) return true;
            if (current.End != original.End) return true;
            if (current.IsAllDay != original.IsAllDay) return true;
            if (current.EventColorId != original.EventColorId) return true;
            if ((current.Location ?? "") != (original.Location ?? "")) return true;
            if ((current.Description ?? "") != (original.Description ?? "")) return true;

            // 2.  투명도(Transparency): "" 와 "opaque" 는 같은 값으로 취급
            string currTransp = string.IsNullOrEmpty(current.Transparency) ? "opaque" : current.Transparency;
            string origTransp = string.IsNullOrEmpty(original.Transparency) ? "opaque" : original.Transparency;
            if (currTransp != origTransp) return true;

            // 3. 공개 상태(Visibility): "" 와 "default" 는 같은 값으로 취급
            string currVis = string.IsNullOrEmpty(current.Visibility) ? "default" : current.Visibility;
            string origVis = string.IsNullOrEmpty(original.Visibility) ? "default" : original.Visibility;
            if (currVis != origVis) return true;

            // 4. 리마인더(Reminders) 비교
            // null 을 빈 리스트(new List...)로 강제 치환하여 NullReferenceException 차단
            var currReminders = current.Reminders ?? new List<EventReminderItem>();
            var origReminders = original.Reminders ?? new List<EventReminderItem>();

            // A different reminder count is a change before any sorting is needed.
            if (currReminders.Count != origReminders.Count) return true;

            // 순서가 바뀌어도 변경 안함으로 판정할 수 있으므로(ex: 5분,15분 vs 15분,5분) 정렬 후 비교
            var sortedCurrReminders = currReminders
                .OrderBy(r => r.Minutes)
                .ThenBy(r => r.Method)
                .ToList();
            var sortedOrigReminders = origReminders
                .OrderBy(r => r.Minutes)
                .ThenBy(r => r.Method)
                .ToList();

            for (int i = 0; i < sortedCurrReminders.Count; i++)
            {
                if (sortedCurrReminders[i].Method != sortedOrigReminders[i].Method ||
                    sortedCurrReminders[i].Minutes != sortedOrigReminders[i].Minutes)
                    return true;
            }

            // 5. 반복 규칙(Recurrence) 비교
            // null 을 빈 리스트(new List...)로 강제 치환
            var currRec = current.Recurrence ?? new List<string>();
            var origRec = original.Recurrence ?? new List<string>();

            // string.Join 동작 시 null 이어도 에러나지 않지만, 방어적으로 빈 리스트 처리
            string currRecStr = string.Join(";", currRec);
            string origRecStr = string.Join(";", origRec);
            if (currRecStr != origRecStr) return true;

            return false; // 아무것도 안 바뀌었으므로 변경사항 없음
        }
        // ---------- 반복 초기화 로직 ----------
        private void SetRecurrenceFromDb(CalendarEvent editEvent)
        {
            // 1. 기본값으로 초기화 (null-safe)
            SelectedRecurrenceIndex = 0;

            // 2. CalendarEvent 객체에 이미 규칙이 있는 경우 (마스터 일정)
            List<string>? rrules = editEvent.Recurrence;

            // 3. 규칙이 없고 RecurringEventId(마스터 키)가 있는 경우 (우리가 보완한 인스턴스)
            if (rrules == null || !rrules.Any())
            {
                // An instance stores no rules of its own, so the master's rules are read from the
                // repository to show the series frequency.
                if (!string.IsNullOrEmpty(editEvent.RecurringEventId))
                {
                    var masterEvent = _eventRepo.GetEventById(editEvent.RecurringEventId);
                    if (masterEvent != null)
                    {
                        rrules = masterEvent.Recurrence;
                    }
                }
            }

            // 4. 최종적으로 규칙을 찾아냈다면 UI 인덱스 설정
            if (rrules != null && rrules.Any())
            {
                // Only the first rule is inspected, and matching ignores case. Example: a list
                // starting with "RRULE:FREQ=WEEKLY;BYDAY=MO" selects index 2. A rule with none of
                // the four frequencies leaves index 0.
                var rule = rrules.First().ToUpperInvariant();

                if (rule.Contains("FREQ=DAILY")) SelectedRecurrenceIndex = 1;
                else if (rule.Contains("FREQ=WEEKLY")) SelectedRecurrenceIndex = 2;
                else if (rule.Contains("FREQ=MONTHLY")) SelectedRecurrenceIndex = 3;
                else if (rule.Contains("FREQ=YEARLY")) SelectedRecurrenceIndex = 4;
                // The rules are stored even when the index stays 0. GetRecurrenceRuleFromIndex
                // returns null at index 0 before it looks at them.
                _storedRecurrence = rrules;
                _storedRecurrenceIndex = SelectedRecurrenceIndex;
            }
        }

        /// <summary>
        /// Indices 1 to 4 map to daily, weekly, monthly and yearly, and any other value returns
        /// null. The stored rules are returned as a new list, so the saved event does not share the
        /// list held here.
        /// </summary>
        private List<string>? GetRecurrenceRuleFromIndex()
        {
            // A null result makes SaveAsync set IsMaster to false.
            if (SelectedRecurrenceIndex <= 0) return null; // "반복 없음"
            // While the frequency is unchanged the stored rules are kept whole, so an end date,
            // count, interval or exception is not dropped by an edit of another field.
            if (_storedRecurrence != null && SelectedRecurrenceIndex == _storedRecurrenceIndex)
                return new List<string>(_storedRecurrence);

            // 요일 매핑 테이블 (DayOfWeek -> BYDAY 형식)
            var dayMap = new Dictionary<DayOfWeek, string>
                {
                    { DayOfWeek.Sunday, "SU" },
                    { DayOfWeek.Monday, "MO" },
                    { DayOfWeek.Tuesday, "TU" },
                    { DayOfWeek.Wednesday, "WE" },
                    { DayOfWeek.Thursday, "TH" },
                    { DayOfWeek.Friday, "FR" },
                    { DayOfWeek.Saturday, "SA" }
                };

            // Example: index 2 with StartDate on a Wednesday gives "RRULE:FREQ=WEEKLY;BYDAY=WE".
            // The day follows StartDate at save time.
            string rule = SelectedRecurrenceIndex switch
            {
                1 => "RRULE:FREQ=DAILY",
                // 시작일(StartDate)의 요일에 맞춰 BYDAY를 실시간 자동 생성
                2 => $"RRULE:FREQ=WEEKLY;BYDAY={dayMap[StartDate.DayOfWeek]}",
                3 => "RRULE:FREQ=MONTHLY",
                4 => "RRULE:FREQ=YEARLY",
                _ => ""
            };

            return string.IsNullOrEmpty(rule) ? null : new List<string> { rule };
        }
        // ---------- 색상 관련 ----------
        private void InitializeColorsFromHelper()
        {
            //  Save the PreviousId, clean up the list, add the default color, add the event color, and finally attempt to restore the previously selected color using the saved ID.
            // 컬렉션이 대체되기 전에 이전 선택 ID 저장
            var prevId = SelectedColorOption?.Id;
           
            ColorOptions.Clear();

            // The default entry uses the selected calendar's brush, which is why the list is
            // rebuilt on each calendar change.
            ColorOptions.Add(new EventColorOption
            {
                Id = null,
                Name = "캘린더 기본색",
                Brush = GetCalendarBrush()
            });

            // Keys missing from this table get a generic label built from the key itself.
            Dictionary<string, string> colorNames = new Dictionary<string, string>
            {
                { "1", "라벤더" }, { "2", "세이지" }, { "3", "포도" }, { "4", "홍학" },
                { "5", "바나나" }, { "6", "귤" }, { "7", "공작" }, { "8", "흑연" },
                { "9", "블루베리" }, { "10", "바질" }, { "11", "토마토" }
            };

            foreach (var kvp in EventColors)
            {
                ColorOptions.Add(new EventColorOption
                {
                    Id = kvp.Key,
                    Name = colorNames.GetValueOrDefault(kvp.Key, $"색상 {kvp.Key}"),
                    Brush = new SolidColorBrush(kvp.Value)
                });
            }

            // 새 컬렉션에서 이전에 선택됐던 ID와 일치하는 옵션을 찾아 다시 선택
            SelectedColorOption = ColorOptions.FirstOrDefault(c => c.Id == prevId)
                                  ?? ColorOptions.First();
        }

        private SolidColorBrush GetCalendarBrush()
        {
            // Sources are tried in turn. A color id starting with "#" is parsed directly;
            // otherwise the id is looked up in CalendarColors. Gray is used for a missing
            // calendar, a missing color id or an unknown id.
            if (SelectedCalendar?.CalendarColorId == null) return Brushes.Gray;

            if (SelectedCalendar.CalendarColorId.StartsWith("#"))
            {
                return new SolidColorBrush((Color)ColorConverter.ConvertFromString(SelectedCalendar.CalendarColorId));
            }

            if (CalendarColors.TryGetValue(SelectedCalendar.CalendarColorId, out var color))
            {
                return new SolidColorBrush(color);
            }

            return Brushes.Gray;
        }

        // ---------- 시간 옵션 ----------
        private void GenerateTimeOptions()
        {
            // Example: 96 steps of 15 minutes cover 12:00 AM through 11:45 PM, each in the same
            // format as the time text fields.
            TimeOptions.Clear();
            var current = DateTime.Today;
            // 하루(24시간) = 1440분. 15분 간격으로 자릅니다.
            for (int i = 0; i < 96; i++)
            {
                TimeOptions.Add(current.ToString("tt h:mm"));
                current = current.AddMinutes(15);
            }
        }

        private DateTime RoundUpTo15Minutes(DateTime dt)
        {
            TimeSpan interval = TimeSpan.FromMinutes(15);
            // Adding one tick less than the interval before integer division rounds up. Example:
            // 10:07 becomes 10:15, while exactly 10:15:00 stays 10:15. Kind is kept from the
            // input.
            return new DateTime((dt.Ticks + interval.Ticks - 1) / interval.Ticks * interval.Ticks, dt.Kind);
        }
        // 정확한 DateTime 생성
        private DateTime CombineDateAndTime(DateTime date, string? timeText)
        {
            // Only the time of day is taken from the parse and its date part is discarded. Text
            // that fails to parse yields midnight of the given date.
            if (!DateTime.TryParse(timeText, out var time))
                return date.Date;

            return date.Date + time.TimeOfDay;
        }
        // ---------- INotifyPropertyChanged ----------
        protected void OnPropertyChanged([CallerMemberName] string name = "")
            => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

        /// <summary>
        /// Raises PropertyChanged once per name, in the order given.
        /// </summary>
        protected void OnPropertiesChanged(params string[] names)
            => Array.ForEach(names, OnPropertyChanged);

        public event PropertyChangedEventHandler? PropertyChanged;

        // ── 비동기 다이얼로그 호출 메서드 ──
        public Task<bool> ShowConfirmAsync(string message)
        {
            // The returned task completes only when Yes or No is pressed, so callers can await it
            // in place of a modal box. The dialog fields and the new source are all set within
            // this call, before any button can act.
            DialogMessage = message;
            IsConfirmMode = true;
            IsDialogVisible = true;
            _dialogTcs = new TaskCompletionSource<bool>();
            return _dialogTcs.Task;
        }

        public Task ShowAlertAsync(string message)
        {
            // Same pattern with IsConfirmMode false, so only Ok applies. The bool result is hidden
            // behind the non-generic Task.
            DialogMessage = message;
            IsConfirmMode = false;
            IsDialogVisible = true;
            _dialogTcs = new TaskCompletionSource<bool>();
            return _dialogTcs.Task;
        }


    }
}
