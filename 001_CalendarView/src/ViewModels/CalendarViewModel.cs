/*
 * Drives the main calendar window. It builds day cells for the month, week or day view and fills
 * them from the local event store, expanding recurring masters into virtual instances and
 * assigning all-day lanes per week row. It also exposes commands for navigation, search, editing,
 * backgrounds and Google linking. BuildCalendar is the central rebuild: it clears Days and the
 * summary cache before applying events, so anything that changes the period or the calendar set
 * must call it. Forced syncs (with a one-minute cooldown) and a self-re-arming auto-sync timer
 * both end in Refresh.
 */
using CalendarView.Helpers;
using CalendarView.Interfaces;
using CalendarView.Models;
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using CalendarView.Views;
using Common.Helpers;

using RelayCommand = Common.Helpers.RelayCommand;
using Microsoft.Win32;
using System.Diagnostics;
using System.Globalization;

using Common.Helpers.Enums;
using System.Collections.Generic;
using System.Linq;
using CalendarView.Services.Google;
using System.Net;
using CalendarView.Services;

namespace CalendarView.ViewModels;

/// <summary>
/// Change notification goes through Notify and OnPropertyChanged, which do the same thing. Many
/// setters also notify derived properties such as font sizes, banner text or Title. Adding a
/// derived property therefore means adding its Notify to every setter it depends on.
/// </summary>
public class CalendarViewModel : INotifyPropertyChanged, IDisposable
{
    /// <summary>
    /// Per-user Windows Run key. A value named AppName under it makes Windows start the program at
    /// sign-in.
    /// </summary>
    private const string RunRegPath = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string AppName = "CalendarView";

    /// <summary>
    /// Not backed by a field. Every read queries the registry, so the bound checkbox shows changes
    /// made outside the app whenever the binding reads it again.
    /// </summary>
    public bool IsAutoStart
    {
        get => GetAutoStartStatus();
        set { SetAutoStart(value); OnPropertyChanged(nameof(IsAutoStart)); }
    }

    private bool GetAutoStartStatus()
    {
        using var key = Registry.CurrentUser.OpenSubKey(RunRegPath, false);
        // Any value under the name counts as enabled, whatever path it holds. A missing key also
        // reads as disabled.
        return key?.GetValue(AppName) != null;
    }

    private void SetAutoStart(bool enable)
    {
        // Opened writable. If the Run key does not exist, the method returns without creating it,
        // so enabling does nothing in that case.
        using var key = Registry.CurrentUser.OpenSubKey(RunRegPath, true);
        if (key == null) return;

        if (enable)
        {
            string path = Process.GetCurrentProcess().MainModule.FileName;
            // The executable path is wrapped in quotes so that a path containing spaces is read as
            // one command.
            key.SetValue(AppName, $"\"{path}\"");
            DebugLogger.Log("자동 실행 등록 완료", LogLevel.Success);
        }
        else
        {
            // Deletes only when the value exists, because DeleteValue throws for a missing name.
            if (key.GetValue(AppName) != null)
            {
                key.DeleteValue(AppName);
                DebugLogger.Log("자동 실행 해제 완료");
            }
        }
    }

    /// <summary>
    /// Exposes the current sync service, which is null until SetSyncService is called and again
    /// after unlinking, along with the event repository, to callers outside the view model.
    /// </summary>
    public GoogleCalendarSyncService? GetSyncService() => _syncService;

    public IEventRepository GetEventRepository() => _eventRepository;

    private readonly IEventRepository _eventRepository;
    private readonly Func<Task> _connectGoogleAsync;
    /// <summary>
    /// Polls the date once a minute so that Today changes shortly after midnight.
    /// </summary>
    private DispatcherTimer _dateTimer;
    /// <summary>다음 자동 증분 동기화까지의 잔여 초 표시·재예약용</summary>
    private DispatcherTimer _autoSyncTimer;
    /// <summary>강제 동기화 1분 제한 안내 모달의 남은 초 갱신용</summary>
    private DispatcherTimer _syncCooldownModalTimer;
    /// <summary>
    /// Local time at which the forced-sync cooldown ends. The countdown modal reads it on each
    /// tick.
    /// </summary>
    private DateTime _syncCooldownUnlockLocal;
    /// <summary>배너 안내용 다음 자동 동기화 실행 예정(로컬). 타이머 예약 시 설정</summary>
    private DateTime? _nextAutoSyncDueLocal;
    /// <summary>Google→로컬 증분 동기화 주기(분)</summary>
    private const int AutoSyncIntervalMinutes = 30;

    private readonly GoogleAccountService _googleAccountService;
    private readonly IGoogleAccountRepository _accountRepository;
    private readonly GoogleTokenService _googleTokenService;
    private readonly ICalendarRepository _calendarRepository;
    private readonly ISyncStateRepository _syncStateRepo;
    /// <summary>
    /// Nullable and replaceable: set through SetSyncService and cleared on unlink. The sync, edit
    /// and banner paths check it for null together with IsGoogleConnected.
    /// </summary>
    private GoogleCalendarSyncService? _syncService;

    /// <summary>설정에 저장되는 요약 패널 폭(px)</summary>
    public const double SummaryPanelWidthMin = 220;
    /// <summary>
    /// SummaryPanelWidth and ClampSummaryPanelWidth keep the saved panel width within these bounds.
    /// </summary>
    public const double SummaryPanelWidthMax = 480;

    public CalendarViewModel(
        IEventRepository eventRepository,
        Func<Task> connectGoogleAsync,
        GoogleAccountService googleAccountService,
        IGoogleAccountRepository accountRepository,
        GoogleTokenService googleTokenService,
        ICalendarRepository calendarRepository,
        ISyncStateRepository syncStateRepo)
    {
        DebugLogger.Log("CalendarViewModel 생성 시작");

        _eventRepository = eventRepository;
        _connectGoogleAsync = connectGoogleAsync;

        _googleAccountService = googleAccountService;
        _accountRepository = accountRepository;
        _googleTokenService = googleTokenService;
        _calendarRepository = calendarRepository; 
        _syncStateRepo = syncStateRepo;

        // RestoreLoginState runs first so that IsGoogleConnected and GoogleAccount are set before
        // the calendar is built and the last-sync text is shown.
        RestoreLoginState();

        CurrentMonth = DateTime.Today;
        StartDay = WeekStartDay.Sunday;
        Today = DateTime.Today;
        _summaryShowPastEvents = GlobalHelper.mySetting.SummaryShowPastEvents;
        // The stored width is clamped and written back at once. A saved 0, NaN or 900 becomes 300,
        // 300 or 480 in the settings object. No save callback exists yet at this point, so the
        // value is only persisted by a later save.
        _summaryPanelWidth = ClampSummaryPanelWidth(GlobalHelper.mySetting.SummaryPanelWidth);
        GlobalHelper.mySetting.SummaryPanelWidth = _summaryPanelWidth;

        // Search starts hidden with an empty list. SearchCommand and CloseSearchCommand replace
        // the list with a new collection rather than clearing it, so the binding sees a fresh
        // object.
        FilteredEvents = new ObservableCollection<CalendarEvent>();
        IsSearchVisible = false;

        MovePreviousCommand = new RelayCommand(MovePrevious);
        MoveNextCommand = new RelayCommand(MoveNext);
        TodayCommand = new RelayCommand(MoveToday);

        // Linking is delegated to the function passed in by the host; the command only awaits it.
        ConnectGoogleCommand =
            new RelayCommand(async () =>
            {
                await _connectGoogleAsync();
            });
        SearchCommand = new RelayCommand(() =>
        {
            IsSearchVisible = true;
            SearchText = string.Empty;
            FilteredEvents = new ObservableCollection<CalendarEvent>();
        });
        CloseSearchCommand = new RelayCommand(() =>
        {
            IsSearchVisible = false;
            SearchText = string.Empty;
            FilteredEvents = new ObservableCollection<CalendarEvent>();
        });
        DisconnectGoogleCommand = new RelayCommand(async () =>
        {
            var loc = Services.LocalizationManager.Instance;
            // The dialog defaults to No. Any answer other than Yes returns before anything is
            // touched.
            if (MessageBox.Show(
                loc.Msg_ConfirmUnlinkGoogle,
                loc.Msg_ConfirmUnlinkGoogle_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question,
                MessageBoxResult.No) != MessageBoxResult.Yes)
            {
                return;
            }

            try
            {
                global::Common.Helpers.GAEventSender.SendEvent("logout", "");
                DebugLogger.Log("연결 해제 프로세스 시작...");

                // Order matters here. The account service is disconnected and the token deleted
                // before local events, calendars, accounts and sync states are wiped. The sync
                // service's bounds are reset before its reference is dropped. Any exception stops
                // the sequence where it occurs and is only logged.
                _googleAccountService.Disconnect();

                await _googleTokenService.DeleteTokenAsync();
                _eventRepository.DeleteAll();
                _calendarRepository.DeleteAll();
                _accountRepository.DeleteAll();
                _syncStateRepo.DeleteAll();

                if (_syncService != null)
                {
                    _syncService.ResetSyncBounds();
                }


                // With the service gone, the auto-sync timer and banner are stopped and the
                // account and calendar UI state is cleared. Resetting _limitMessageShown lets the
                // five-year range message appear again after relinking. BuildCalendar then redraws
                // the now empty calendar.
                _syncService = null;
                StopAutoSync();
                IsGoogleConnected = false;
                GoogleAccount = null;
                Calendars.Clear();
                _calendarColorMap.Clear();
                LastSyncTime = Services.LocalizationManager.Instance.Sync_NoHistory;

                _limitMessageShown = false;
                BuildCalendar();

                DebugLogger.Log("연결 해제 완료: 모든 데이터가 초기화되었습니다.", LogLevel.Success);
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"연결 해제 중 오류: {ex.Message}", LogLevel.Error);
            }
        });

        // Reads calendar.IsVisible as the state to store: visible removes its Id from the hidden
        // list, and hidden adds it once. Events are reapplied to the existing cells instead of
        // rebuilding them. The summary cache is cleared so the panel recomputes without the hidden
        // calendar.
        ToggleCalendarSelectionCommand =
            new RelayCommand<CalendarView.Models.LocalCalendar>(calendar =>
            {
                if (calendar == null)
                    return;

                var hiddenIds = GlobalHelper.mySetting.HiddenCalendarIds;

                if (calendar.IsVisible)
                {
                    hiddenIds.Remove(calendar.Id);
                }
                else
                {
                    if (!hiddenIds.Contains(calendar.Id))
                    {
                        hiddenIds.Add(calendar.Id);
                    }
                }

                DebugLogger.Log($"[UI] 캘린더 표시 설정 변경: {calendar.Summary} (IsVisible={calendar.IsVisible})");
                _onSaveSettings?.Invoke();
                ApplyEventsToDays();
                _summaryCache = null;
                Notify(nameof(SummaryDayGroups));
            });

        // Add passes no event and the clicked date; Edit ignores null and passes the event with no
        // date. Both go through OpenEditWindow, which requires a linked account.
        AddEventCommand = new RelayCommand<DateTime>(date =>
        {
            OpenEditWindow(null, date);
        });
        EditEventCommand = new RelayCommand<CalendarEvent>(ev =>
        {
            if (ev == null) return;
            OpenEditWindow(ev, null);
        });
        // Builds a Google Calendar web address for the current view. Day and week views use
        // SelectedDate; month view uses the first of CurrentMonth, so month view of March in year
        // Y gives r/month/Y/03/01. When an account email is known it is appended as authuser,
        // escaped for the query string.
        OpenWebCalendarCommand = new RelayCommand(() =>
        {
            try
            {
                string viewType = "month";
                DateTime date = SelectedDate;

                switch (ViewMode)
                {
                    case CalendarViewMode.Day:
                        viewType = "day";
                        date = SelectedDate;
                        break;
                    case CalendarViewMode.Week:
                        viewType = "week";
                        date = SelectedDate; // 주간뷰는 선택 날짜 기준.
                        break;
                    case CalendarViewMode.Month:
                        viewType = "month";
                        date = new DateTime(CurrentMonth.Year, CurrentMonth.Month, 1);
                        break;
                }

                string url = $"https://calendar.google.com/calendar/r/{viewType}/{date.Year}/{date.Month:D2}/{date.Day:D2}";

                // 다중 계정 환경 지원: 현재 로그인된 계정 정보를 URL에 포함
                if (GoogleAccount != null && !string.IsNullOrEmpty(GoogleAccount.Email))
                {
                    url += $"?authuser={Uri.EscapeDataString(GoogleAccount.Email)}";
                }

                Helpers.BrowserLaunchHelper.OpenUrlInNewBrowserTab(url);
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"웹 브라우저 열기 실패: {ex.Message}", LogLevel.Error);
            }
        });

        CloseModalCommand = new RelayCommand(() => { IsModalVisible = false; });

        ChangeBackgroundCommand = new RelayCommand(() =>
        {
            // Picks a file and sets BackgroundImagePath directly. Unlike ExecuteAddCustomImage, it
            // does not add the file to CustomBackgrounds or create a thumbnail.
            var dlg = new OpenFileDialog
            {
                Filter = "이미지 파일|*.jpg;*.jpeg;*.png;*.bmp",
                Title = "CalendarView 배경화면 선택"
            };

            if (dlg.ShowDialog() == true)
                BackgroundImagePath = dlg.FileName;
        });

        ForceIncrementalSyncCommand = new RelayCommand(ExecuteForceSync);

        // The parameter is parsed with ColorConverter, so it must be a color string WPF
        // understands, such as a hex code or a named color. ResetColorCommand sets null to drop
        // the custom color.
        SetColorCommand = new RelayCommand<string>(colorHex =>
        {
            CustomTextColor = new SolidColorBrush((Color)ColorConverter.ConvertFromString(colorHex));
        });

        ResetColorCommand = new RelayCommand(() =>
        {
            CustomTextColor = null;
        });

        AddCustomImageCommand = new RelayCommand(ExecuteAddCustomImage);
        // Apply is enabled only while SelectedBackgroundImage is non-empty.
        ApplyBackgroundCommand = new RelayCommand(ExecuteApplyBackground, CanExecuteApplyBackground);

        // Initialize fills the background lists. LoadCalendars must run before BuildCalendar,
        // because event placement reads each calendar's visibility and each day cell receives the
        // color map built there.
        Initialize();   
        LoadCalendars();

        BuildCalendar();
        UpdateLastSyncDisplay();
        StartDateWatcher();

        // Subscribed here and removed in Dispose. The event is reached through the type, so until
        // Dispose runs it keeps a reference to this instance.
        CalendarView.Services.LanguageService.LanguageChanged += OnLanguageChanged;

        // Alarms start whatever the first view holds; Refresh later swaps the list. The list holds
        // one clone per cell for a multi-day event.
        var alarmEvents = Days.SelectMany(d => d.Events).ToList();
        AlarmService.Start(alarmEvents);
        DebugLogger.Log($"알람 서비스 시작: {alarmEvents.Count}개의 일정 감시 중");

        DebugLogger.Log("CalendarViewModel 생성 완료");
    }

    // 상태 변수
    private bool _limitMessageShown = false;
    /// <summary>
    /// Guards both sync paths. While it is true, a forced sync returns at once and an auto sync is
    /// retried in ten seconds.
    /// </summary>
    private bool _isSyncing;
    /// <summary>
    /// Average luma written by AnalyzeImageBrightnessAndSetTextColor, in the range 0 to 255.
    /// </summary>
    private double _lastImageBrightness;

    public ObservableCollection<LocalCalendar> Calendars { get; } = new();
    private string _lastSyncTime = Services.LocalizationManager.Instance.Sync_NoHistory;
    private bool _dimPastEvents = true;
    /// <summary>
    /// Maps a calendar Id to its color Id. BuildCalendarColorMap replaces the whole dictionary, and
    /// each day cell keeps the instance that was current when it was built. Cells therefore see a
    /// new map only after the next BuildCalendar.
    /// </summary>
    private Dictionary<string, string> _calendarColorMap = new();

    public string LastSyncTime
    {
        get => _lastSyncTime;
        set
        {
            _lastSyncTime = value;
            Notify(nameof(LastSyncTime));
        }
    }

    public ObservableCollection<CalendarDayViewModel> Days { get; } = new ObservableCollection<CalendarDayViewModel>();
    /// <summary>
    /// Changing the flag also notifies the sync button text and the banner, since both show a
    /// syncing state.
    /// </summary>
    public bool IsSyncing
    {
        get => _isSyncing;
        set
        {
            _isSyncing = value;
            OnPropertyChanged(nameof(IsSyncing));
            Notify(nameof(SyncButtonText));
            Notify(nameof(NextAutoSyncBannerText));
        }
    }

    public string SyncButtonText =>
        IsSyncing
            ? Services.LocalizationManager.Instance.SyncButton_Progress
            : Services.LocalizationManager.Instance.SyncButton_Idle;

    /// <summary>다음 자동 동기화 예정 시각·남은 분 또는 잔여 쿨다운(강제 동기화는 타이머와 별개 1분 제한)</summary>
    public string NextAutoSyncBannerText
    {
        // Checks in this order: no service or no link, syncing, a scheduled due time, then a
        // fallback of the latest sync plus thirty minutes. With a last sync 12 minutes ago and no
        // timer, the banner shows a due time 18 minutes from now. The text is computed on each
        // read and only changes on screen when something notifies it.
        get
        {
            var loc = Services.LocalizationManager.Instance;
            if (_syncService == null || !IsGoogleConnected)
                return loc.AutoSyncBanner_NotConnected;
            if (IsSyncing)
                return loc.AutoSyncBanner_Syncing;

            if (_nextAutoSyncDueLocal.HasValue)
            {
                var due = _nextAutoSyncDueLocal.Value;
                var left = due - DateTime.Now;
                // Clamped so that a due time that has just passed shows zero rather than a
                // negative count.
                if (left < TimeSpan.Zero)
                    left = TimeSpan.Zero;
                string localPart = due.ToString("yyyy-MM-dd HH:mm", BannerCulture);
                return string.Format(BannerCulture, loc.AutoSyncBanner_WithSchedule, localPart, FormatAutoSyncRemaining(left));
            }

            var lastUtc = _syncStateRepo.GetLatestLastSyncUtc();
            if (!lastUtc.HasValue)
                return loc.AutoSyncBanner_FirstSyncSoon;

            var lastLocal = lastUtc.Value.ToLocalTime();
            var dueFallback = lastLocal.AddMinutes(AutoSyncIntervalMinutes);
            if (dueFallback <= DateTime.Now)
                return string.Format(BannerCulture, loc.AutoSyncBanner_SoonWithRemaining, FormatAutoSyncRemaining(TimeSpan.Zero));

            var leftFallback = dueFallback - DateTime.Now;
            string localPartFallback = dueFallback.ToString("yyyy-MM-dd HH:mm", BannerCulture);
            return string.Format(BannerCulture, loc.AutoSyncBanner_WithSchedule, localPartFallback, FormatAutoSyncRemaining(leftFallback));
        }
    }

    /// <summary>
    /// These two methods let callers set or clear the banner's due time without touching the timer.
    /// </summary>
    public void SetNextAutoSyncDueForDisplay(DateTime localDue)
    {
        _nextAutoSyncDueLocal = localDue;
        Notify(nameof(NextAutoSyncBannerText));
    }

    public void ClearNextAutoSyncDueForDisplay()
    {
        _nextAutoSyncDueLocal = null;
        Notify(nameof(NextAutoSyncBannerText));
    }

    /// <summary>
    /// Uses the resource culture when one is set, so dates and numbers in the banner follow the
    /// chosen language; otherwise uses the current culture.
    /// </summary>
    private static CultureInfo BannerCulture =>
        Resources.Strings.Strings.Culture ?? CultureInfo.CurrentCulture;

    /// <summary>
    /// Under one minute, the remaining time is shown in whole seconds rounded up; otherwise in
    /// whole minutes rounded up. So 59.2 seconds shows 60 seconds, 61 seconds (1.02 minutes) shows
    /// 2 minutes, and zero shows 0 seconds.
    /// </summary>
    private static string FormatAutoSyncRemaining(TimeSpan left)
    {
        var loc = Services.LocalizationManager.Instance;
        var fmt = BannerCulture;

        if (left < TimeSpan.Zero)
            left = TimeSpan.Zero;

        if (left.TotalMinutes < 1)
        {
            int sec = Math.Max(0, (int)Math.Ceiling(left.TotalSeconds));
            return string.Format(fmt, loc.AutoSyncRemaining_Seconds, sec);
        }

        int min = Math.Max(0, (int)Math.Ceiling(left.TotalMinutes));
        return string.Format(fmt, loc.AutoSyncRemaining_Minutes, min);
    }

    /// <summary>
    /// Set by the host. SummaryPanelWidth and the calendar toggle invoke it to persist settings;
    /// nothing is saved while it is null.
    /// </summary>
    private Action? _onSaveSettings;
    public void SetSaveSettingsCallback(Action callback)
    {
        _onSaveSettings = callback;
    }

    public IReadOnlyDictionary<string, string> CalendarColorMap => _calendarColorMap;


    private CalendarViewMode _viewMode = CalendarViewMode.Month;
    private bool _isModalVisible;

    /// <summary>
    /// Hiding the modal also stops the cooldown countdown, so closing it by hand leaves no timer
    /// running.
    /// </summary>
    public bool IsModalVisible
    {
        get => _isModalVisible;
        set
        {
            _isModalVisible = value;
            if (!value)
                StopSyncCooldownModalCountdown();
            OnPropertyChanged(nameof(IsModalVisible));
        }
    }

    private bool _isEditVisible;
    public bool IsEditVisible
    {
        get => _isEditVisible;
        set { _isEditVisible = value; OnPropertyChanged(nameof(IsEditVisible)); }
    }

    // 검색창 상태
    private bool _isSearchVisible;
    public bool IsSearchVisible
    {
        get => _isSearchVisible;
        set
        {
            _isSearchVisible = value;
            OnPropertyChanged(nameof(IsSearchVisible));
        }
    }



    private string _modalText = "프로그램 기동중입니다..";
    public string ModalText
    {
        get => _modalText;
        set { _modalText = value; OnPropertyChanged(nameof(ModalText)); }
    }


    private double _eventTextSizeLevel = 3;
    public double EventTextSizeLevel
    {
        get => _eventTextSizeLevel;
        set { _eventTextSizeLevel = value; OnPropertyChanged(nameof(EventTextSizeLevel)); }
    }

    private double _totalViewFontSizeLevel = 3;
    public double TotalViewFontSizeLevel
    {
        get => _totalViewFontSizeLevel;
        set { _totalViewFontSizeLevel = value; OnPropertyChanged(nameof(TotalViewFontSizeLevel)); }
    }

    private double _dateTextSizeLevel = 3;

    public double DateTextSizeLevel
    {
        get => _dateTextSizeLevel;
        set
        {
            // Equal values are ignored. A change notifies the three derived font sizes along with
            // the level itself.
            if (_dateTextSizeLevel == value) return;

            _dateTextSizeLevel = value;

            Notify(nameof(DateTextSizeLevel));
            Notify(nameof(SolarDateFontSize));
            Notify(nameof(LunarDateFontSize));
            Notify(nameof(WeekDayFontSize));
        }
    }

    /// <summary>
    /// At the default level 3, the sizes are solar 18, lunar 12 and weekday 15. Each step of the
    /// level adds 2, 1 and 1 respectively.
    /// </summary>
    public double SolarDateFontSize => 12 + (DateTextSizeLevel * 2);
    public double LunarDateFontSize => 9 + (DateTextSizeLevel * 1);
    public double WeekDayFontSize => 12 + (DateTextSizeLevel * 1);   // 요일 헤더 폰트

    private double _backgroundDimAlpha = 200;   // 어둡기를 버리고 밝기로 변경 200~ 255 마우스 휠로 0~55

    public double BackgroundDimAlpha
    {
        get => _backgroundDimAlpha;
        set
        {
            if (_backgroundDimAlpha == value) return;
            _backgroundDimAlpha = value;

            Notify(nameof(BackgroundDimAlpha));
            Notify(nameof(BackgroundDimBrush));
        }
    }

    // 요약 패널 표시 여부 (설정에 저장)
    private bool _isSummaryVisible = true;
    /// <summary>
    /// Writes the new state into the shared settings object but does not invoke the save callback.
    /// </summary>
    public bool IsSummaryVisible
    {
        get => _isSummaryVisible;
        set
        {
            _isSummaryVisible = value;
            GlobalHelper.mySetting.IsTotalViewExpanded = _isSummaryVisible;
            OnPropertyChanged(nameof(IsSummaryVisible));
        }
    }

    /// <summary>true면 지난 일정(종료가 오늘 이전)까지 포함. false면 진행 중·다가오는 일정만(오늘 이후 종료).</summary>
    private bool _summaryShowPastEvents = true;

    /// <summary>
    /// This command and the one below are getter-backed, so each read creates a new command that
    /// flips the current value.
    /// </summary>
    public ICommand ToggleSummaryCommand => new RelayCommand(() => IsSummaryVisible = !IsSummaryVisible);

    public ICommand ToggleSummaryPastEventsCommand => new RelayCommand(() => SummaryShowPastEvents = !SummaryShowPastEvents);

    private int _currentHighlightToken;

    /// <summary>날짜 셀(+)로 요약 열기 + 하이라이트. 2회차 클릭 시 이전 타이머의 해제가 새 하이라이트를 잠깐 끊지 않도록 세션 토큰으로 무시.</summary>
    public ICommand ShowMoreDetailsCommand => new RelayCommand<DateTime>(async date =>
    {
        // Each click takes a new token, and after the 2.5-second wait only the latest click clears
        // the highlight. For clicks on two dates one second apart, the first click's wait ends
        // when the token is already 2, so it returns and the second highlight stays for its full
        // time.
        int sessionToken = ++_currentHighlightToken;
        IsSummaryVisible = true;
        // 2회차부터 배경색이 안 바뀌는 문제: 값이 같으면 OnPropertyChanged가 없어 뷰가 애니메이션을 안 씀 → null로 비운 뒤 짧게 대기 후 설정
        HighlightedDate = null;
        await Task.Delay(10);
        HighlightedDate = date;
        // Lets the view bring the highlighted date into view. It is raised only when something has
        // subscribed.
        RequestScrollToDate?.Invoke(date);

        await Task.Delay(2500);
        if (sessionToken != _currentHighlightToken)
            return;

        HighlightedDate = null;
    });

    /// <summary>
    /// 요약 패널을 열고 해당 날짜를 하이라이트.
    /// </summary>
    public void ShowDailySummary(DateTime date)
    {
        // Opens the panel and sets the highlight without the clear-and-wait step or the timed
        // clear, so the highlight stays until something else changes it.
        if (!IsSummaryVisible) IsSummaryVisible = true;
        HighlightedDate = date;
    }

    public event Action<DateTime>? RequestScrollToDate;

    public DateTime CurrentMonth { get; private set; }
    public WeekStartDay StartDay { get; private set; }

    private DateTime _today;

    public DateTime Today
    {
        get => _today;
        // A different date refreshes each cell's today state; an equal value is ignored.
        private set
        {
            if (_today == value) return;

            _today = value;
            Notify(nameof(Today));
            RefreshDayStates();
        }
    }
    /// <summary>
    /// Week view needs at least seven cells and uses the first and last cell dates. Format strings
    /// come from the localization manager, so patterns and separator follow the language. Any case
    /// not handled returns an empty string, including week view before any cells exist.
    /// </summary>
    public string Title
    {
        get
        {
            var loc = Services.LocalizationManager.Instance;
            var ym = loc.CalendarTitle_YearMonth;
            var mOnly = loc.CalendarTitle_MonthOnly;
            var sep = loc.CalendarTitle_Separator;

            // 주간 뷰일 때: "2026년 1월 ~ 2월" 또는 "2025년 12월 ~ 2026년 1월"
            if (ViewMode == CalendarViewMode.Week && Days.Count >= 7)
            {
                DateTime start = Days.First().Date;
                DateTime end = Days.Last().Date;

                // 시작일과 종료일의 연도가 같을 때
                if (start.Year == end.Year)
                {
                    // 월까지 같으면 하나의 월만 표시
                    if (start.Month == end.Month)
                        return start.ToString(ym);
                    return start.ToString(ym) + sep + end.ToString(mOnly);
                }
                else
                {
                    return start.ToString(ym) + sep + end.ToString(ym);
                }
            }

            if (ViewMode == CalendarViewMode.Month)
                return CurrentMonth.ToString(ym);
            if (ViewMode == CalendarViewMode.Day)
                return SelectedDate.ToString(ym);

            return string.Empty;
        }
    }

    public System.DateTime SelectedDate
    {
        get => _selectedDate;
        // Also notifies SelectedDayOfWeek and Title, which read it. The calendar is not rebuilt
        // here, so navigation methods call BuildCalendar themselves.
        set
        {
            if (_selectedDate == value) return;
            _selectedDate = value;
            Notify(nameof(SelectedDate));
            Notify(nameof(SelectedDayOfWeek));
            Notify(nameof(Title));
        }
    }

    private DateTime? _highlightedDate;
    public DateTime? HighlightedDate
    {
        // The setter raises a change on every assignment, including an assignment of the same
        // value.
        get => _highlightedDate;
        set
        {
            _highlightedDate = value;
            OnPropertyChanged(nameof(HighlightedDate));
        }
    }
    private bool _isGoogleConnected;
    /// <summary>
    /// NeedGoogleLogin is the inverse of this flag and is notified with it.
    /// </summary>
    public bool IsGoogleConnected
    {
        get => _isGoogleConnected;
        set
        {
            if (_isGoogleConnected == value) return;
            _isGoogleConnected = value;
            Notify(nameof(IsGoogleConnected));
            Notify(nameof(NeedGoogleLogin));
        }
    }

    public bool NeedGoogleLogin => !_isGoogleConnected;

    private bool _showLunar;

    public bool ShowLunar
    {
        get => _showLunar;
        set
        {
            if (_showLunar == value) return;
            _showLunar = value;
            Notify(nameof(ShowLunar));
        }
    }

    public bool DimPastEvents
    {
        get => _dimPastEvents;
        set
        {
            if (_dimPastEvents == value) return;
            _dimPastEvents = value;
            Notify(nameof(DimPastEvents));
        }
    }

    private GoogleAccountViewModel _googleAccount;

    public GoogleAccountViewModel GoogleAccount
    {
        get => _googleAccount;
        set
        {
            _googleAccount = value;
            Notify(nameof(GoogleAccount));
        }
    }

    private DateTime _selectedDate = DateTime.Today;

    /// <summary>
    /// Flattens every cell's events and drops null, phantom and blank-title ones. It keeps the
    /// first event per Id, so a multi-day event placed in several cells appears once. A new list is
    /// built on each read.
    /// </summary>
    public IEnumerable<CalendarEvent> AllEvents =>
        Days == null
            ? Enumerable.Empty<CalendarEvent>()
            : Days.SelectMany(d => d.Events)
                  .Where(e => e != null && !e.IsPhantom && !string.IsNullOrWhiteSpace(e.Title))
                  .GroupBy(e => e.Id)
                  .Select(g => g.First())
                  .ToList();

    private string _backgroundImagePath = "background.jpg";
    private SolidColorBrush _calendarShadowColor = Brushes.Black;
    private SolidColorBrush _calendarTextColor = Brushes.White;

    /// <summary>
    /// Black overlay whose alpha is 255 minus BackgroundDimAlpha. The default 200 gives alpha 55,
    /// and 255 gives a fully transparent overlay. The byte cast expects BackgroundDimAlpha to stay
    /// between 0 and 255.
    /// </summary>
    public SolidColorBrush BackgroundDimBrush =>
        new SolidColorBrush(Color.FromArgb(
            (byte)(255 - BackgroundDimAlpha)
            , 0, 0, 0));

    private SolidColorBrush _customTextColor;
    public SolidColorBrush CustomTextColor
    {
        get => _customTextColor;
        set
        {
            _customTextColor = value;
            Notify(nameof(CustomTextColor));
        }
    }

    public ICommand SetColorCommand { get; }
    public ICommand ResetColorCommand { get; }

    public CalendarViewMode ViewMode
    {
        get => _viewMode;
        set
        {
            // Setting the same mode does nothing. Otherwise the reference date is aligned before
            // switching. Going from month to week or day moves SelectedDate to CurrentMonth when
            // they are in different months; going back to month moves CurrentMonth to the first of
            // SelectedDate's month. The new mode is stored before BuildCalendar so the matching
            // cell set is built, and dependents are notified afterward.
            if (_viewMode == value) return;

            // 1. 전환 전 기준 날짜 동기화
            // Month -> Week 또는 Day 전환 시: 월간 기준일이 주간/일간에 없으면 SelectedDate 조정
            if (_viewMode == CalendarViewMode.Month &&
                (value == CalendarViewMode.Day || value == CalendarViewMode.Week))
            {
                if (SelectedDate.Year != CurrentMonth.Year || SelectedDate.Month != CurrentMonth.Month)
                {
                    SelectedDate = CurrentMonth;
                }
            }
            // Week/Day -> Month 전환 시: 월간 유지를 위해 CurrentMonth 동기화
            else if ((_viewMode == CalendarViewMode.Day || _viewMode == CalendarViewMode.Week) &&
                     value == CalendarViewMode.Month)
            {
                if (CurrentMonth.Year != SelectedDate.Year || CurrentMonth.Month != SelectedDate.Month)
                {
                    CurrentMonth = new DateTime(SelectedDate.Year, SelectedDate.Month, 1);
                }
            }

            // 2. 뷰 모드 변경
            _viewMode = value;

            // 3. 화면 갱신
            BuildCalendar();

            Notify(nameof(ViewMode));
            Notify(nameof(ViewModeText));
            Notify(nameof(IsSummaryPastFilterApplicable));
            Notify(nameof(SummaryDayGroups));
        }
    }

    public string ViewModeText => ViewMode switch
    {
        CalendarViewMode.Day => Services.LocalizationManager.Instance.ViewModeText_Day,
        CalendarViewMode.Week => Services.LocalizationManager.Instance.ViewModeText_Week,
        CalendarViewMode.Month => Services.LocalizationManager.Instance.ViewModeText_Month,
        _ => Services.LocalizationManager.Instance.ViewModeText_Month
    };

    /// <summary>선택된 날짜나 이벤트 상세 관련 필드</summary>
    public DayOfWeek SelectedDayOfWeek => (SelectedDate != default ? SelectedDate : DateTime.Today).DayOfWeek;

    private ObservableCollection<CalendarView.Models.CalendarEvent> _filteredEvents;
    public ObservableCollection<CalendarView.Models.CalendarEvent> FilteredEvents
    {
        get => _filteredEvents;
        set
        {
            _filteredEvents = value;
            Notify(nameof(FilteredEvents));
        }
    }

    /// <summary>
    /// Swapping services moves the OnSyncError subscription to the new service and stops the old
    /// auto-sync timer. The new timer is not started here but by ScheduleNextAutoSyncFromLastSync.
    /// Passing null leaves no service and no subscription.
    /// </summary>
    public void SetSyncService(GoogleCalendarSyncService service)
    {
        if (_syncService != null)
        {
            _syncService.OnSyncError -= SyncService_OnSyncError;
            // 서비스가 교체되면 이전 타이머를 중지
            StopAutoSync();
        }
        _syncService = service;
        if (_syncService != null)
        {
            _syncService.OnSyncError += SyncService_OnSyncError;
        }
    }

    /// <summary>
    /// 로컬 Meta(최신 lastSyncUtc) 기준으로 다음 자동 동기화 타이머 예약
    /// </summary>
    public void ScheduleNextAutoSyncFromLastSync()
    {
        // Does nothing without a service or a link. With no sync record, the first auto sync waits
        // the full thirty minutes. Otherwise it waits what remains of thirty minutes after the
        // latest sync, at least one second, so an overdue sync fires almost at once. A latest sync
        // 25 minutes ago gives about 5 minutes.
        if (_syncService == null || !IsGoogleConnected)
            return;

        StopAutoSyncTimerOnly();

        var lastUtc = _syncStateRepo.GetLatestLastSyncUtc();
        TimeSpan delay;
        if (lastUtc == null)
            delay = TimeSpan.FromMinutes(AutoSyncIntervalMinutes);
        else
        {
            delay = SyncCooldownHelper.RemainingAfterLatestSync(_syncStateRepo, AutoSyncIntervalMinutes);
            if (delay < TimeSpan.FromSeconds(1))
                delay = TimeSpan.FromSeconds(1);
        }

        _nextAutoSyncDueLocal = DateTime.Now + delay;
        Notify(nameof(NextAutoSyncBannerText));

        // The tick handler stops and drops this timer before syncing, so each timer fires once;
        // the next one is created after the sync.
        _autoSyncTimer = new DispatcherTimer { Interval = delay };
        _autoSyncTimer.Tick += AutoSyncTimer_OnTick;
        _autoSyncTimer.Start();

        DebugLogger.Log($"⏱️ 다음 자동 동기화 예약: 약 {delay.TotalMinutes:F1}분 후", LogLevel.Info);
    }

    private void SyncService_OnSyncError(string title, string message)
    {
        // Runs through the dispatcher so the modal properties are set on the UI thread wherever
        // the service raises the event. Only the title is placed into the localized failure text.
        Application.Current.Dispatcher.Invoke(() =>
        {
            ModalText = string.Format(Services.LocalizationManager.Instance.Msg_SyncFailedFinal, title);
            IsModalVisible = true;
        });
    }

    public string BackgroundImagePath
    {
        get => _backgroundImagePath;
        set
        {
            _backgroundImagePath = value;
            Notify(nameof(BackgroundImagePath));
        }
    }

    public SolidColorBrush CalendarShadowColor
    {
        get => _calendarShadowColor;
        set { _calendarShadowColor = value; Notify(nameof(CalendarShadowColor)); }
    }

    public SolidColorBrush CalendarTextColor
    {
        get => _calendarTextColor;
        set { _calendarTextColor = value; Notify(nameof(CalendarTextColor)); }
    }

    public ICommand ToggleTextColorCommand =>
        new RelayCommand(() =>
        {
            CalendarTextColor =
                CalendarTextColor.Color == Colors.White
                ? new SolidColorBrush(Color.FromRgb(0, 0, 0))
                : Brushes.White;
        });

    // ---------------- Commands ----------------
    public ICommand MovePreviousCommand { get; }
    public ICommand MoveNextCommand { get; }

    public ICommand ConnectGoogleCommand { get; }
    public ICommand DisconnectGoogleCommand { get; }
    public ICommand TodayCommand { get; }

    // ---------------- Google APIs ----------------
    public ICommand ToggleCalendarSelectionCommand { get; }
    public ICommand AddEventCommand { get; }
    public ICommand EditEventCommand { get; }
    public ICommand ForceIncrementalSyncCommand { get; }
    public ICommand OpenWebCalendarCommand { get; }

    // 검색 관련 커맨드
    public ICommand SearchCommand { get; }
    public ICommand CloseSearchCommand { get; }

    public ICommand CloseModalCommand { get; }

    public ICommand ChangeBackgroundCommand { get; }



    public event PropertyChangedEventHandler PropertyChanged;

    protected void OnPropertyChanged(string propertyName)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));

    #region [ 요약 패널 폭 ]

    private double _summaryPanelWidth = 300;

    /// <summary>요약 패널 폭. 바뀔 때마다 GlobalHelper(setting)에 저장합니다.</summary>
    public double SummaryPanelWidth
    {
        get => _summaryPanelWidth;
        set
        {
            // The value is clamped, then rounded, and changes under half a pixel are ignored, so
            // dragging does not save on every tiny move. For example, 500 becomes 480, and 300.3
            // after 300 rounds to 300 and is ignored.
            double v = Math.Round(Math.Clamp(value, SummaryPanelWidthMin, SummaryPanelWidthMax));
            if (Math.Abs(_summaryPanelWidth - v) < 0.5) return;
            _summaryPanelWidth = v;
            GlobalHelper.mySetting.SummaryPanelWidth = v;
            OnPropertyChanged(nameof(SummaryPanelWidth));
            _onSaveSettings?.Invoke();
        }
    }

    /// <summary>불러온 직후 등, 범위를 벗어나 저장돼 있던 폭을 범위 안으로 맞춥니다(저장하지 않음).</summary>
    public static double ClampSummaryPanelWidth(double w)
    {
        // NaN or non-positive widths fall back to 300; other values are clamped, so infinity
        // becomes 480. Nothing is saved here.
        if (double.IsNaN(w) || w <= 0)
            return 300;
        return Math.Clamp(w, SummaryPanelWidthMin, SummaryPanelWidthMax);
    }
    #endregion

    #region [ 요약 패널 일정 표시 범위(미래만 / 과거 포함) ]

    /// <summary><see langword="true"/>면 종료가 오늘 이전인 지난 일정도 포함하고, <see langword="false"/>면 진행 중·다가오는 일정(오늘 이후 종료)만 보입니다.</summary>
    public bool SummaryShowPastEvents
    {
        get => _summaryShowPastEvents;
        set
        {
            // The value is stored in settings and the summary cache is cleared, so the next read
            // applies the filter. When false, an event ending today still shows, but one that
            // ended yesterday does not.
            if (_summaryShowPastEvents == value)
                return;
            _summaryShowPastEvents = value;
            GlobalHelper.mySetting.SummaryShowPastEvents = value;
            _summaryCache = null;
            OnPropertyChanged(nameof(SummaryShowPastEvents));
            Notify(nameof(SummaryDayGroups));
        }
    }

    /// <summary>
    /// The past-events filter is offered only in month and week views. ViewMode notifies this
    /// property when it changes.
    /// </summary>
    public bool IsSummaryPastFilterApplicable =>
        ViewMode == CalendarViewMode.Month || ViewMode == CalendarViewMode.Week;
    #endregion

    #region [ 검색 ]

    private string _searchText = string.Empty;
    public string SearchText
    {
        get => _searchText;
        set
        {
            // Each change cancels the pending search and creates a new token. Blank text clears
            // the results immediately. Other text waits 300 ms before searching, so several quick
            // keystrokes lead to a single search for the last text.
            if (_searchText != value)
            {
                _searchText = value;
                Notify(nameof(SearchText));

                // 이전 검색 취소
                _searchCts?.Cancel();
                _searchCts = new CancellationTokenSource();

                // 공백이면 즉시 초기화
                if (string.IsNullOrWhiteSpace(value))
                {
                    FilteredEvents = new ObservableCollection<CalendarEvent>();
                    return;
                }

                var ct = _searchCts.Token;
                _ = Task.Run(async () =>
                {
                    try
                    {
                        await Task.Delay(300, ct);
                        await ApplyFilterAsync(ct);
                    }
                    catch (OperationCanceledException) { }
                });
            }
        }
    }
    #endregion

    #region [ 이미지   ]
    private ObservableCollection<string> _defaultBackgrounds;
    public ObservableCollection<string> DefaultBackgrounds
    {
        get => _defaultBackgrounds;
        set
        {
            _defaultBackgrounds = value;
            OnPropertyChanged(nameof(DefaultBackgrounds));
        }
    }

    private ObservableCollection<string> _customBackgrounds;
    public ObservableCollection<string> CustomBackgrounds
    {
        get => _customBackgrounds;
        set
        {
            _customBackgrounds = value;
            OnPropertyChanged(nameof(CustomBackgrounds));
        }
    }

    private string _selectedBackgroundImage;
    public string SelectedBackgroundImage
    {
        get => _selectedBackgroundImage;
        set
        {
            _selectedBackgroundImage = value;
            OnPropertyChanged(nameof(SelectedBackgroundImage));
        }
    }

    public void Initialize()
    {
        // The defaults are pack URIs to images built into the assembly. The custom list starts
        // empty and is not loaded from settings here.
        DefaultBackgrounds = new ObservableCollection<string>
        {
            "pack://application:,,,/CalendarView;component/Resources/Images/bg_01.jpg",
            "pack://application:,,,/CalendarView;component/Resources/Images/bg_02.jpg",
            "pack://application:,,,/CalendarView;component/Resources/Images/bg_03.jpg",
            "pack://application:,,,/CalendarView;component/Resources/Images/bg_04.jpg"
        };

        CustomBackgrounds = new ObservableCollection<string>();
    }
    public ICommand AddCustomImageCommand { get; }
    public ICommand ApplyBackgroundCommand { get; }
    #endregion

    private void ExecuteAddCustomImage()
    {
        var dlg = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "이미지 파일 (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png"
        };

        if (dlg.ShowDialog() == true)
        {
            var path = dlg.FileName;
            // A path already in the list is ignored, which also skips selecting it again. For a
            // new path, the thumbnail is prepared on a worker thread so the dialog handler returns
            // at once.
            if (!CustomBackgrounds.Contains(path))
            {
                CustomBackgrounds.Add(path);
                SelectedBackgroundImage = path;
                _ = Task.Run(() => BackgroundThumbnailCache.EnsureThumbnail(path));
            }
        }
    }

    private bool CanExecuteApplyBackground()
    {
        return !string.IsNullOrEmpty(SelectedBackgroundImage);
    }

    private void ExecuteApplyBackground()
    {
        BackgroundImagePath = SelectedBackgroundImage;
    }

    /// <summary>
    /// Decodes the image 50 pixels wide (height keeps the aspect ratio) and reads the pixels as
    /// four bytes each in blue, green, red order. It then averages the weighted luma 0.299 R +
    /// 0.587 G + 0.114 B. An average of 128 is below 180, giving white text with a black shadow;
    /// 200 gives black text with a white shadow. Any failure is logged and the text falls back to
    /// white.
    /// </summary>
    private void AnalyzeImageBrightnessAndSetTextColor(string imagePath)
    {
        try
        {
            var bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.UriSource = new Uri(imagePath);
            bitmap.DecodePixelWidth = 50; // 50px 폭의 저해상도로 분석
            bitmap.CacheOption = BitmapCacheOption.OnLoad;
            bitmap.EndInit();

            int width = bitmap.PixelWidth;
            int height = bitmap.PixelHeight;
            int stride = width * 4;
            byte[] pixelData = new byte[height * stride];
            bitmap.CopyPixels(pixelData, stride, 0);

            long totalBrightness = 0;
            for (int i = 0; i < pixelData.Length; i += 4)
            {
                byte b = pixelData[i];
                byte g = pixelData[i + 1];
                byte r = pixelData[i + 2];

                // 인간의 시각 특성을 반영한 밝기 공식
                totalBrightness += (long)(0.299 * r + 0.587 * g + 0.114 * b);
            }

            // Divides by the pixel count, not the byte count, because the loop adds one value per
            // four bytes.
            double averageBrightness = (double)totalBrightness / (width * height);

            // 최종 결과값 멤버 변수 저장
            _lastImageBrightness = averageBrightness;

            // 기준값 180 보다 작으면 배경이 어두운 것
            if (averageBrightness < 180)
            {
                CalendarTextColor = Brushes.White;
                CalendarShadowColor = Brushes.Black;
            }
            else
            {
                CalendarTextColor = Brushes.Black;
                CalendarShadowColor = Brushes.White;
            }
        }
        catch (Exception ex)
        {
            DebugLogger.Log($"이미지 분석 실패: {ex.Message}", LogLevel.Error);
            CalendarTextColor = Brushes.White; // 기본값
        }
    }

    private void ShowNotification(string message)
    {
        ModalText = message;
        IsModalVisible = true;
    }

    private void StopSyncCooldownModalCountdown()
    {
        _syncCooldownModalTimer?.Stop();
        _syncCooldownModalTimer = null;
    }

    /// <summary>강제 동기화 1분 제한 시, 마지막 동기화 시각(로컬) 기준으로 남은 초를 실시간 표시</summary>
    private void ShowSyncCooldownModalWithCountdown(DateTime lastSyncLocal)
    {
        // Any earlier countdown is stopped first so only one timer updates the text. The unlock
        // time is one minute after the last sync, with seconds rounded up: a sync 40.3 seconds ago
        // leaves 19.7 seconds and shows 20. Each tick recomputes from the clock instead of
        // decrementing. At zero, the timer stops and the modal closes.
        StopSyncCooldownModalCountdown();
        _syncCooldownUnlockLocal = lastSyncLocal.AddMinutes(1);

        void ApplyRemainingSeconds()
        {
            int sec = (int)Math.Ceiling((_syncCooldownUnlockLocal - DateTime.Now).TotalSeconds);
            ModalText = string.Format(Services.LocalizationManager.Instance.Msg_SyncCooldown, Math.Max(0, sec));
        }

        ApplyRemainingSeconds();
        IsModalVisible = true;

        _syncCooldownModalTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        _syncCooldownModalTimer.Tick += (_, _) =>
        {
            int sec = (int)Math.Ceiling((_syncCooldownUnlockLocal - DateTime.Now).TotalSeconds);
            if (sec <= 0)
            {
                StopSyncCooldownModalCountdown();
                IsModalVisible = false;
                return;
            }
            ModalText = string.Format(Services.LocalizationManager.Instance.Msg_SyncCooldown, sec);
        };
        _syncCooldownModalTimer.Start();
    }

    private async void ExecuteForceSync()
    {
        // As an async void command handler, this method catches every sync exception itself. A
        // click while a sync is running returns at once.
        if (IsSyncing) return;

        var activeAccount = _accountRepository.GetActive();
        if (activeAccount != null)
        {
            var syncState = _syncStateRepo.Get(activeAccount.Email);
            // The active account's LastSyncIso is read as the last sync time. Within 1 minute
            // of it, a countdown modal is shown and no sync runs. If the value is missing or
            // cannot be parsed, the check is skipped.
            if (!string.IsNullOrEmpty(syncState.LastSyncIso))
            {
                if (DateTime.TryParse(syncState.LastSyncIso, out var lastSyncUtc))
                {
                    var lastSyncLocal = lastSyncUtc.ToLocalTime();
                    if ((DateTime.Now - lastSyncLocal).TotalMinutes < 1)
                    {
                        ShowSyncCooldownModalWithCountdown(lastSyncLocal);
                        return;
                    }
                }
            }
        }

        try
        {
            IsSyncing = true; // UI: 스피너 회전 시작
            await Task.Delay(50); // 렌더링 보장

            // Without a sync service, the spinner only turns for a moment. On success, the cells
            // are rebuilt from the local store and the auto-sync timer is re-armed from the new
            // last-sync time, which pushes the next auto sync thirty minutes out.
            if (_syncService != null)
            {
                global::Common.Helpers.GAEventSender.SendEvent("sync_click", "");
                await _syncService.SyncAllAsync();

                Refresh(); // 성공 시 UI 데이터 갱신
                DebugLogger.Log("✅ 강제 동기화 완료", LogLevel.Success);
                ScheduleNextAutoSyncFromLastSync();
            }
        }
        catch (Google.GoogleApiException ex)
                  when (ex.HttpStatusCode == HttpStatusCode.TooManyRequests ||
                        (ex.HttpStatusCode == HttpStatusCode.Forbidden &&
                         ex.Message.Contains("Quota exceeded", StringComparison.OrdinalIgnoreCase)))
        {
            // 429: 요청 한도 초과(분당 할당량 등) → 재시도/타이머 금지, graceful 종료
            DebugLogger.Log("강제 동기화: 할당량 제한 — " + ex.Message, LogLevel.Warning);
            // Quota errors are HTTP 429, or a 403 whose message contains the quota text. They get
            // their own message and no retry. This filtered handler sits before the general
            // GoogleApiException handler so it gets the first chance at them.
            ModalText = Services.LocalizationManager.Instance.Msg_SyncQuotaExceeded;
            IsModalVisible = true;
        }
        catch (Google.GoogleApiException ex)
        {
            DebugLogger.Log("강제 동기화 실패 (Google API): " + ex.Message, LogLevel.Error);
            ModalText = Services.LocalizationManager.Instance.Msg_GoogleConnectFailed + "\n" + ex.Message;
            IsModalVisible = true;
        }
        catch (Exception ex)
        {
            DebugLogger.Log("강제 동기화 실패: " + ex.Message, LogLevel.Error);
            ModalText = Services.LocalizationManager.Instance.Msg_GoogleConnectFailed + "\n" + ex.Message;
            IsModalVisible = true;
        }
        finally
        {
            IsSyncing = false; // UI: 스피너 회전 중지
        }
    }


    /// <summary>
    /// 일정 편집창 오픈
    /// </summary>
    private void OpenEditWindow(CalendarEvent ev, DateTime? date)
    {
        // Search is hidden first in every case. Editing needs both a link and a sync service,
        // which is passed to the edit view model; without them a modal explains and nothing opens.
        IsSearchVisible = false; // 팝업을 열 때 검색창도 숨김
        if (!IsGoogleConnected || _syncService == null)
        {
            ModalText = Services.LocalizationManager.Instance.Msg_EditRequiresGoogle;
            IsModalVisible = true;
            return;
        }

        // 표시 중인 캘린더만 편집창에 전달
        var writableCalendars = Calendars
            .Where(c => c.IsVisible)
            .ToList();

        // Only visible calendars are offered as targets. IsEditVisible stays true while ShowDialog
        // blocks. The Closed handler clears it and refreshes only when the edit view model reports
        // finished work.
        IsEditVisible = true;

        var vm = new EventEditViewModel(_syncService, _eventRepository, writableCalendars, ev, date);
        var window = new EventEditWindow(vm);

        window.Closed += (s, e) =>
        {
            IsEditVisible = false;
            if (vm.IsWorkCompleted)
            {
                DebugLogger.Log("💾 로컬 DB 즉시 반영 완료. 화면을 갱신합니다.");
                Refresh();
            }
        };

        window.Owner = Application.Current.MainWindow;
        window.ShowDialog();
    }



    /// <summary>
    /// Rebuilds Calendars from the repository, marking each one visible unless its Id is in the
    /// saved hidden list; a null list counts as empty. The color map is then built from the same
    /// rows so the two agree.
    /// </summary>
    public void LoadCalendars()
    {
        Calendars.Clear();
        var dbCalendars = _calendarRepository.GetAll();

        var hiddenIds = GlobalHelper.mySetting.HiddenCalendarIds ?? new List<string>();

        foreach (var c in dbCalendars)
        {
            c.IsVisible = !hiddenIds.Contains(c.Id);
            Calendars.Add(c);
        }

        BuildCalendarColorMap(dbCalendars);
    }
    /// <summary>
    /// Changing the first weekday changes GetOffset, so the whole grid is rebuilt.
    /// </summary>
    public void ChangeStartDay(WeekStartDay day)
    {
        StartDay = day;
        BuildCalendar();
    }


    /// <summary>
    /// Full reload after data changes: account state, calendars and colors, cells and events,
    /// last-sync text and summary, then the alarm list. Calendars are loaded before BuildCalendar
    /// so that the new map and visibility apply to the new cells.
    /// </summary>
    public void Refresh()
    {
        DebugLogger.Log("Calendar.Refresh() 호출됨");
        RestoreLoginState();

        LoadCalendars();
        BuildCalendar();
        UpdateLastSyncDisplay();
        Notify(nameof(SummaryDayGroups));

        var list = Days.SelectMany(d => d.Events).ToList();
        CalendarView.Services.AlarmService.UpdateEvents(list);
        DebugLogger.Log($"알람 서비스 갱신 완료: {list.Count}개의 일정 감시 중", LogLevel.Success);
    }

    /// <summary>
    /// Prefers the newest last-sync time across all stored sync states. Only if none exists does it
    /// parse the active account's string as invariant round-trip text. If that is also missing or
    /// unparsable, the localized no-history text is shown. Times are shown as local time with
    /// seconds.
    /// </summary>
    private void UpdateLastSyncDisplay()
    {
        DebugLogger.Log("UpdateLastSyncDisplay: 마지막 동기화 시간 조회 시작");
        var latestUtc = _syncStateRepo.GetLatestLastSyncUtc();
        if (latestUtc != null)
        {
            var latestLocal = latestUtc.Value.ToLocalTime();
            LastSyncTime = latestLocal.ToString("yyyy-MM-dd HH:mm:ss");
            DebugLogger.Log("최종 표시 시간 업데이트(SyncState 전체 중 최신): " + LastSyncTime, LogLevel.Success);
            return;
        }

        var account = _accountRepository.GetActive();
        if (account != null)
        {
            var syncState = _syncStateRepo.Get(account.Email);
            var lastSyncStr = syncState.LastSyncIso;
            if (!string.IsNullOrEmpty(lastSyncStr))
            {
                if (DateTime.TryParse(
                        lastSyncStr,
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.RoundtripKind,
                        out var lastSyncUtc))
                {
                    var lastSyncLocal = lastSyncUtc.ToLocalTime();
                    LastSyncTime = lastSyncLocal.ToString("yyyy-MM-dd HH:mm:ss");
                    DebugLogger.Log("최종 표시 시간 업데이트(주 캘린더 키): " + LastSyncTime, LogLevel.Success);
                    return;
                }
            }
        }

        LastSyncTime = Services.LocalizationManager.Instance.Sync_NoHistory;
    }

    /// <summary>
    /// Looks for the first UNTIL= part after removing the RRULE: prefix. A value containing T must
    /// match yyyyMMdd'T'HHmmss'Z' exactly and is returned as UTC; a bare yyyyMMdd is read as local
    /// midnight. No rule, no UNTIL, or an unparsable value returns null, and the last case also
    /// logs a warning.
    /// </summary>
    public static DateTime? ParseUntilDate(string rrule)
    {
        if (string.IsNullOrEmpty(rrule)) return null;

        // RRULE:FREQ=YEARLY;UNTIL=20271111T145959Z;BYMONTH=11;... 
        // 위와 같은 문자열에서 UNTIL 값을 추출합니다.
        var parts = rrule.Replace("RRULE:", "").Split(';');
        foreach (var part in parts)
        {
            if (part.StartsWith("UNTIL="))
            {
                string dateStr = part.Substring(6);
                try
                {
                    // 형식: 20271111T145959Z 또는 20271111
                    if (dateStr.Contains("T"))
                    {
                        return DateTime.ParseExact(dateStr, "yyyyMMdd'T'HHmmss'Z'",
                                                 CultureInfo.InvariantCulture,
                                                 DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal);
                    }
                    else
                    {
                        return DateTime.ParseExact(dateStr, "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal);
                    }
                }
                catch (Exception ex)
                {
                    DebugLogger.Log($"⚠️ UNTIL 날짜 파싱 실패 ({dateStr}): {ex.Message}", LogLevel.Warning);
                    return null;
                } 
            }
        }
        return null;
    }

    /// <summary>
    /// Stored single events and stored edited instances come from the range query, and masters are
    /// expanded separately. An expanded instance is dropped when the store holds an edited instance
    /// for the same master on the same date. Each cell then gets clones of the overlapping events,
    /// with multi-day fields set per view. Lanes and each cell's visible list are computed last,
    /// after every cell is filled.
    /// </summary>
    private void ApplyEventsToDays()
    {
        int totalProcessed = 0;

        // With an empty grid, the method only logs and returns.
        if (Days == null || Days.Count == 0)
        {
            DebugLogger.Log("표시할 날짜 데이터(Days)가 없습니다.", LogLevel.Warning);
            return;
        }

        var periodStart = Days.First().Date.Date;
        var periodEnd = Days.Last().Date.Date;
        var visibleCalendarIds = Calendars
            .Where(c => c.IsVisible)
            .Select(c => c.Id)
            .ToHashSet();
        // Sort key per calendar: the primary calendar sorts first as 0, others as 1_ plus their
        // summary, and events from an unknown calendar sort last with 2_. ToDictionary requires
        // distinct calendar Ids.
        var calendarOrderMap = Calendars.ToDictionary(
            c => c.Id,
            c => c.IsPrimary ? "0" : "1_" + c.Summary);

        // 1. 단일 이벤트는 모두 가져옴 (IsMaster가 아닌 이벤트로 필터링)
        var allDbEvents = _eventRepository.GetEventsInRange(periodStart, periodEnd)
                                          .Where(e => !e.IsMaster)
                                          .ToList();
        DebugLogger.Log($"DB 로드 완료: {allDbEvents.Count}개 (범위: {periodStart:MM-dd} ~ {periodEnd:MM-dd})");

        // 2. 반복 마스터 이벤트 전개
        var masters = _eventRepository.GetMasterEvents().ToList();
        DebugLogger.Log($"반복 마스터 로드: {masters.Count}개");

        // 범위 내 예외(개별 수정된) 인스턴스의 날짜를 마스터 ID별로 수집
        var exceptions = allDbEvents
            .Where(e => e.RecurringEventId != null)
            .GroupBy(e => e.RecurringEventId)
            .ToDictionary(g => g.Key, g => g.Select(e => e.Start.Date).ToHashSet());

        var masterExpanded = new List<CalendarView.Models.CalendarEvent>();
        foreach (var m in masters)
        {
            // 반복 생성 로직은 유지
            var expanded = ExpandRecurrence(m, periodStart, periodEnd);
            exceptions.TryGetValue(m.Id, out var expList);

            foreach (var childEvent in expanded)
            {
                // 예외 인스턴스가 있으면 가상 이벤트 대신 예외 데이터 사용
                if (expList != null && expList.Contains(childEvent.Start.Date))
                    continue;

                masterExpanded.Add(childEvent);
            }
        }
        DebugLogger.Log($"반복 일정 전개 완료: {masterExpanded.Count}개의 가상 인스턴스 생성");

        // 3. 단일 이벤트 + 전개된 이벤트 합체
        var displayEvents = allDbEvents.Concat(masterExpanded).ToList();

        // 4. 캘린더 표시 로직
        foreach (var day in Days)
        {
            day.Events.Clear();

            // An event lands in a cell when its start date is on or before the cell's date and its
            // end date on or after it, comparing dates only. Events are ordered by start, later
            // end first, calendar order, then title. Each match is cloned so per-cell fields never
            // touch the shared event.
            foreach (var item in displayEvents
                .Where(e => e.Start.Date <= day.Date && e.End.Date >= day.Date)
                // 시작 시각, 종료 시각(늦은 순), 캘린더 순서, 제목 순으로 정렬
                .OrderBy(e => e.Start)
                .ThenByDescending(e => e.End)
                .ThenBy(e => calendarOrderMap.TryGetValue(e.CalendarId, out var order) ? order : "2_")
                .ThenBy(e => e.Title)
                .Select(e => CloneEvent(e))
                .ToList())
            {
                // The visible set is taken once at the start of the method. Events whose calendar
                // is hidden or unknown are not in it and are skipped.
                if (!visibleCalendarIds.Contains(item.CalendarId))
                    continue;

                // Day view has a single cell, so every event is drawn as one start segment and
                // anything spanning several dates is shown as all-day.
                if (ViewMode == CalendarViewMode.Day)
                {
                    item.IsMultiDay = false;
                    item.MultiDayType = MultiDayVisualType.Start;
                    item.DisplayDuration = 1;

                    // 여러 날에 걸친 일정은 일간 뷰에서 '종일'로 표시
                    if (item.Start.Date != item.End.Date)
                        item.IsAllDay = true;
                }
                else
                {

                    // 달력에서 표시할 때만 멀티데이 처리 (원본 객체 수정 방지)
                    item.IsMultiDay = item.Start.Date != item.End.Date;
                    item.MultiDayType = CalculateMultiDayType(item, day.Date);

                    if (item.MultiDayType == MultiDayVisualType.Start)
                    {
                        // DisplayDuration is the number of cells from this day to the earlier of
                        // the event's end and the row's last day, using the row offset (0 for
                        // the week's first day). Example, Sunday start: for an event from
                        // Wednesday to the next Tuesday, on Wednesday the remaining count is 7
                        // and 7 - 3 = 4, giving 4 cells (Wed–Sat). On Sunday a new Start segment
                        // gets min(3, 7) = 3.
                        int totalRemainingDays = (item.End.Date - day.Date).Days + 1;
                        int daysToEndOfWeek = 7 - GetOffset(day.Date.DayOfWeek);
                        item.DisplayDuration = Math.Min(totalRemainingDays, daysToEndOfWeek);
                    }
                    else
                    {
                        item.DisplayDuration = 1;
                    }
                }

                day.Events.Add(item);
                totalProcessed++;
            }
        }

        // 멀티데이는 주 단위로 레인을 재배치해 라운드/세로 래스터도 정렬 우선순위와 맞춤
        AssignAllDayLanesByWeek();

        // Each cell's RefreshVisible runs only after all events and lanes are in place.
        foreach (var d in Days)
            d.RefreshVisible();


        DebugLogger.Log($"Range={periodStart:yyyy-MM-dd}~{periodEnd:yyyy-MM-dd}");
        DebugLogger.Log($"LoadedSingles={allDbEvents.Count}");
        DebugLogger.Log($"[UI 렌더링] 최종 배분 완료. 총 {totalProcessed}개의 항목이 표시됩니다.");
    }

    /// <summary>
    /// Copies the stored fields into a new event, and Recurrence gets its own list so changes
    /// through a clone do not reach the source list. IsMultiDay, MultiDayType, DisplayDuration and
    /// AllDayLane are not copied; the caller sets them.
    /// </summary>
    private CalendarEvent CloneEvent(CalendarEvent source)
    {
        return new CalendarEvent
        {
            Id = source.Id,
            CalendarId = source.CalendarId,
            Title = source.Title,
            Start = source.Start,
            End = source.End,
            IsAllDay = source.IsAllDay,
            EventColorId = source.EventColorId,
            Location = source.Location,
            Description = source.Description,
            Reminders = source.Reminders,
            RecurringEventId = source.RecurringEventId,
            IsMaster = source.IsMaster,
            Transparency = source.Transparency,
            Visibility = source.Visibility,
            // 리스트는 새로 생성하여 원본 훼손 방지
            Recurrence = source.Recurrence != null ? new List<string>(source.Recurrence) : null
        };
    }

    /// <summary>
    /// Turns a master's recurrence lines into virtual instances whose start date falls inside the
    /// range, each keeping the master's time of day and duration. A date is produced at most once
    /// across all lines, so an RDATE on a date the RRULE also yields gives one instance. A master
    /// without recurrence yields nothing.
    /// </summary>
    private IEnumerable<CalendarView.Models.CalendarEvent> ExpandRecurrence(
    CalendarView.Models.CalendarEvent master,
    System.DateTime rangeStart,
    System.DateTime rangeEnd)
    {
        var instances = new List<CalendarView.Models.CalendarEvent>();
        if (master.Recurrence == null || !master.Recurrence.Any())
        {
            return instances;
        }

        // 마스터 일정의 원래 지속 시간
        var duration = master.End - master.Start;

        // 중복 생성 방지를 위한 HashSet (날짜 기준)
        var processedDates = new HashSet<DateTime>();

        // RRULE과 RDATE 문자열을 배열로 조인한 후 re-split하여 
        // RRULE과 RDATE 정보가 같은 줄에 있어도 분리해서 파싱하도록 처리
        var combinedRules = string.Join(";", master.Recurrence);
        // The lines are joined with semicolons, and a newline is inserted before any RRULE, RDATE
        // or EXDATE that follows a semicolon, so rules packed into one string split apart. For
        // example, RRULE:FREQ=WEEKLY;RDATE:X becomes RRULE:FREQ=WEEKLY; and RDATE:X. Parts
        // starting with neither RDATE nor RRULE are passed over.
        var parts = System.Text.RegularExpressions.Regex.Replace(combinedRules, @"(?<=;)(RRULE(?:[:;])|RDATE(?:[:;])|EXDATE(?:[:;]))", "\n$1")
                               .Split(new[] { '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)
                               .Select(r => r.Trim())
                               .ToList();
        foreach (var rule in parts)
        {
            if (string.IsNullOrEmpty(rule)) continue;

            // A. RDATE 처리: 쉼표로 구분된 날짜 리스트를 직접 순회
            if (rule.StartsWith("RDATE", StringComparison.OrdinalIgnoreCase))
            {
                // The date list starts after the first colon; a part with no colon, or nothing
                // after it, adds no dates. Each entry is parsed separately, and one that fails is
                // logged and skipped without stopping the rest.
                int colonIndex = rule.IndexOf(':');
                if (colonIndex > 0 && colonIndex < rule.Length - 1)
                {
                    var dateList = rule.Substring(colonIndex + 1).Split(',');
                    foreach (var dStr in dateList)
                    {
                        try
                        {
                            DateTime rdateDate;
                            var rdateDateStr = dStr.Trim();

                            // RDATE 파싱 - UTC(Z) 또는 로컬 시간 모두 처리
                            if (rdateDateStr.Contains("T"))
                            {
                                // UTC 형식: 20251112T060000Z -> 로컬 시간으로 변환
                                rdateDate = System.DateTime.ParseExact(
                                    rdateDateStr,
                                    "yyyyMMdd'T'HHmmss'Z'",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AdjustToUniversal
                                        | System.Globalization.DateTimeStyles.AssumeUniversal).ToLocalTime();
                            }
                            else
                            {
                                // 로컬 시간 (Z 없음): 20260221 -> 로컬 타임존으로 파싱
                                rdateDate = System.DateTime.ParseExact(
                                    rdateDateStr,
                                    "yyyyMMdd",
                                    System.Globalization.CultureInfo.InvariantCulture,
                                    System.Globalization.DateTimeStyles.AssumeLocal);
                            }

                            // 원본 시간(시분초) 보정
                            var instanceStart = new DateTime(
                                rdateDate.Year,
                                rdateDate.Month,
                                rdateDate.Day,
                                master.Start.Hour,
                                master.Start.Minute,
                                master.Start.Second,
                                master.Start.Kind);

                            // Only the date comes from the RDATE entry; the time of day and Kind
                            // come from the master start. Dates outside the range, or already
                            // produced, are skipped.
                            if (instanceStart.Date >= rangeStart && instanceStart.Date <= rangeEnd)
                            {
                                if (processedDates.Add(instanceStart.Date))
                                {
                                    instances.Add(CreateVirtualInstance(master, instanceStart, duration));
                                    DebugLogger.Log($"[가상 일정 생성 - RDATE] {master.Title} -> {instanceStart:yyyy-MM-dd}");
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            DebugLogger.Log($"RDATE 파싱 실패 ({dStr}): {ex.Message}", LogLevel.Warning);
                        }
                    }
                }
                continue;
            }

            if (!rule.StartsWith("RRULE", StringComparison.OrdinalIgnoreCase))
                continue;

            // UNTIL이 있으면 범위 끝과 비교해 더 이른 쪽을 한계로 사용
            var limit = rangeEnd.Date.AddDays(1).AddTicks(-1);
            // The limit starts at the last tick of the range's final day and moves earlier when
            // UNTIL is earlier. A UTC UNTIL is converted to local time, and a date-only UNTIL
            // covers its whole day. With a range ending on day 30 and UNTIL on day 20, expansion
            // stops at the last tick of day 20.
            var untilMatch = System.Text.RegularExpressions.Regex.Match(rule, @"UNTIL=(\d{8}(?:T\d{6}Z)?)");
            if (untilMatch.Success)
            {
                var untilVal = untilMatch.Groups[1].Value;
                DateTime untilDt;

                if (untilVal.Contains("T"))
                {
                    untilDt = DateTime.ParseExact(
                        untilVal,
                        "yyyyMMdd'T'HHmmss'Z'",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal
                    ).ToLocalTime();
                }
                else
                {
                    untilDt = DateTime.ParseExact(
                        untilVal,
                        "yyyyMMdd",
                        CultureInfo.InvariantCulture,
                        DateTimeStyles.AssumeLocal
                    ).Date.AddDays(1).AddTicks(-1);
                }

                if (untilDt < limit) limit = untilDt;
            }

            // INTERVAL 파싱
            var intervalMatch = System.Text.RegularExpressions.Regex.Match(rule, @"INTERVAL=(\d+)");
            int interval = 1;
            if (intervalMatch.Success)
            {
                interval = int.Parse(intervalMatch.Groups[1].Value);
            }
            // A missing or zero INTERVAL means every period.
            if (interval <= 0) interval = 1;

            // BYMONTHDAY 파싱 (예: BYMONTHDAY=6)
            int? byMonthDay = null;
            // Used only by monthly rules, to pin each later occurrence to that day of the month.
            var bymdMatch = System.Text.RegularExpressions.Regex.Match(rule, @"BYMONTHDAY=(\d+)");
            if (bymdMatch.Success)
                byMonthDay = int.Parse(bymdMatch.Groups[1].Value);

            // 주기 판별
            bool isDaily = rule.IndexOf("FREQ=DAILY", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isWeekly = rule.IndexOf("FREQ=WEEKLY", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isMonthly = rule.IndexOf("FREQ=MONTHLY", StringComparison.OrdinalIgnoreCase) >= 0;
            bool isYearly = rule.IndexOf("FREQ=YEARLY", StringComparison.OrdinalIgnoreCase) >= 0;

            // 시작점 최적화(반복 1씩 증가 방지)
            var current = master.Start;
            if (current < rangeStart)
            {
                if (isDaily)
                {
                    var diff = (rangeStart - current).Days;
                    var steps = diff / interval;
                    if (steps > 0) current = current.AddDays(steps * interval);
                }
                else if (isWeekly)
                {
                    var diff = (rangeStart - current).Days;
                    var steps = diff / (interval * 7);
                    if (steps > 0) current = current.AddDays(steps * interval * 7);
                }
            }

            // Occurrences before the range are stepped over without being added, and the loop ends
            // once the start passes the limit.
            while (current <= limit)
            {
                if (current.Date >= rangeStart)
                {
                    if (processedDates.Add(current.Date))
                    {
                        instances.Add(CreateVirtualInstance(master, current, duration));
                    }
                }

                if (isDaily)
                {
                    current = current.AddDays(interval);
                }
                else if (isWeekly)
                {
                    current = current.AddDays(7 * interval);
                }
                else if (isMonthly)
                {
                    current = current.AddMonths(interval);

                    // AddMonths keeps the day where it can, and BYMONTHDAY then clamps to the
                    // month's length. Day 31 becomes 30 in a 30-day month and 28 or 29 in
                    // February, then returns to 31 in the next month that has it. The first
                    // occurrence is always the master start itself.
                    if (byMonthDay.HasValue)
                    {
                        int dim = DateTime.DaysInMonth(current.Year, current.Month);
                        int day = Math.Min(byMonthDay.Value, dim);
                        current = new DateTime(current.Year, current.Month, day,
                            current.Hour, current.Minute, current.Second, current.Kind);
                    }
                }
                else if (isYearly)
                {
                    current = current.AddYears(interval);
                }
                else
                {
                    break;
                }
            }
        }
        return instances;
    }

    private CalendarView.Models.CalendarEvent CreateVirtualInstance(
    CalendarView.Models.CalendarEvent master,
    System.DateTime current,
    System.TimeSpan duration)
    {
        // The Id is the master Id, an underscore, and the start date as yyyyMMdd, so instances of
        // one master have different Ids and lane grouping by Id keeps them apart. RecurringEventId
        // points back to the master.
        return new CalendarView.Models.CalendarEvent
        {
            Id = $"{master.Id}_{current:yyyyMMdd}",
            CalendarId = master.CalendarId,
            Title = master.Title,
            Start = current,
            End = current + duration,
            IsAllDay = master.IsAllDay,
            EventColorId = master.EventColorId,
            Location = master.Location,
            Description = master.Description,
            Reminders = master.Reminders,
            RecurringEventId = master.Id,
            Recurrence = master.Recurrence,
            IsMaster = false
        };
    }

    /// <summary>
    /// Events drawn in the all-day band: all-day ones and those spanning more than one date.
    /// </summary>
    private static bool IsAllDayLike(CalendarEvent e) => e.IsAllDay || e.IsMultiDay;

    /// <summary>
    /// Splits Days into rows of seven by index. This matches the grid because month and week views
    /// always hold whole weeks; day view forms a single row of one. In each row, all-day-like
    /// events become one segment per Id clipped to the row. Segments are sorted by start, longer
    /// first, then OriginalStart, and each takes the first lane whose last end is before its start.
    /// </summary>
    private void AssignAllDayLanesByWeek()
    {
        var weeks = Days
            .Select((day, idx) => new { day, idx })
            .GroupBy(x => x.idx / 7)
            .Select(g => g.Select(x => x.day).ToList())
            .ToList();

        foreach (var week in weeks)
        {
            if (week.Count == 0)
                continue;

            var weekStart = week.First().Date.Date;
            var weekEnd = week.Last().Date.Date;

            var segments = week
                .SelectMany(d => d.Events)
                .Where(IsAllDayLike)
                .GroupBy(e => e.Id)
                .Select(g =>
                {
                    var e = g.First();
                    var segStart = e.Start.Date < weekStart ? weekStart : e.Start.Date;
                    var segEnd = e.End.Date > weekEnd ? weekEnd : e.End.Date;
                    return new
                    {
                        e.Id,
                        Start = segStart,
                        End = segEnd,
                        OriginalStart = e.Start,
                        Duration = (e.End.Date - e.Start.Date).TotalDays
                    };
                })
                .OrderBy(x => x.Start)
                .ThenByDescending(x => x.Duration)
                .ThenBy(x => x.OriginalStart)
                .ToList();

            var laneEnds = new List<DateTime>();
            var laneById = new Dictionary<string, int>();

            // Greedy lane choice. A Monday–Wednesday event takes lane 0; a Tuesday–Thursday event
            // overlaps it and opens lane 1; a Thursday–Friday event reuses lane 0 because the
            // first ended Wednesday. Every clone of an event in the row then gets the same lane,
            // and all-day-like events without a segment get -1.
            foreach (var seg in segments)
            {
                int lane = -1;
                for (int i = 0; i < laneEnds.Count; i++)
                {
                    if (laneEnds[i] < seg.Start)
                    {
                        lane = i;
                        break;
                    }
                }

                if (lane == -1)
                {
                    lane = laneEnds.Count;
                    laneEnds.Add(seg.End);
                }
                else
                {
                    laneEnds[lane] = seg.End;
                }

                laneById[seg.Id] = lane;
            }

            foreach (var day in week)
            {
                foreach (var e in day.Events.Where(IsAllDayLike))
                {
                    if (laneById.TryGetValue(e.Id, out var lane))
                        e.AllDayLane = lane;
                    else
                        e.AllDayLane = -1;
                }
            }
        }
    }

    /// <summary>
    /// 실제 달력 그리기 메서드
    /// </summary>
    private void BuildCalendar()
    {
        // The summary cache is cleared because it holds references to the old cells. The order is
        // fixed: cells for the view, then events and lanes, then today's state.
        _summaryCache = null;
        Days.Clear();

        switch (ViewMode)
        {
            case CalendarViewMode.Month:
                BuildMonth();
                break;
            case CalendarViewMode.Week:
                BuildWeek();
                break;
            case CalendarViewMode.Day:
                BuildDay();
                break;
        }

        ApplyEventsToDays();
        RefreshDayStates();
    }

    /// <summary>
    /// The grid runs from the first-weekday cell on or before the 1st to the last-weekday cell on
    /// or after the month's end, so it always holds whole weeks. With a Sunday start, a 30-day
    /// month whose 1st is Wednesday gets 3 leading cells and ends on Thursday with 2 trailing
    /// cells, 35 cells in all.
    /// </summary>
    private void BuildMonth()
    {
        var firstDay = new DateTime(CurrentMonth.Year, CurrentMonth.Month, 1);
        var lastDay = firstDay.AddMonths(1).AddDays(-1);
        int startOffset = GetOffset(firstDay.DayOfWeek);
        var startDate = firstDay.AddDays(-startOffset);
        int endOffset = (6 - GetOffset(lastDay.DayOfWeek));
        var endDate = lastDay.AddDays(endOffset);

        // 레이어 겹침 방지 로직 (ZIndex 설정)
        // 다음 주의 날짜가 이전 주의 날짜보다 작은 ZIndex를 갖도록 설정합니다.
        int zIndexBase = 1000;

        // ZIndex falls by one per cell from 1000, so every cell has a higher ZIndex than all cells
        // after it.
        for (DateTime currentDay = startDate; currentDay <= endDate; currentDay = currentDay.AddDays(1))
        {
            var dayVm = new CalendarDayViewModel(_calendarColorMap)
            {
                Date = currentDay,
                IsCurrentMonth = (currentDay.Month == CurrentMonth.Month),

                // 구글 캘린더처럼 아래 주의 버튼이 보이도록 ZIndex 감소
                ZIndex = zIndexBase--
            };

            Days.Add(dayVm);
        }

        Notify(nameof(Title));
    }

    private void BuildWeek()
    {
        // Seven cells starting at the first weekday on or before SelectedDate, or today when it is
        // unset. IsCurrentMonth compares with CurrentMonth, not with SelectedDate.
        DateTime baseDate = SelectedDate != default ? SelectedDate : DateTime.Today;
        int startOffset = GetOffset(baseDate.DayOfWeek);
        var startDate = baseDate.AddDays(-startOffset);
        var endDate = startDate.AddDays(6);

        for (var currentDay = startDate; currentDay <= endDate; currentDay = currentDay.AddDays(1))
        {
            Days.Add(new CalendarDayViewModel(_calendarColorMap)
            {
                Date = currentDay,
                IsCurrentMonth = (currentDay.Month == CurrentMonth.Month)
            });
        }

        Notify(nameof(Title));

    }

    private void BuildDay()
    {
        DateTime selectedDate = SelectedDate != default ? SelectedDate : DateTime.Today;
        // Day 뷰는 선택된 날짜, 또는 오늘 하루만 Days에 추가
        Days.Add(new CalendarDayViewModel(_calendarColorMap)
        {
            Date = selectedDate,
            IsCurrentMonth = (selectedDate.Month == CurrentMonth.Month)
        });


        Notify(nameof(Title));
    }
    /// <summary>
    /// Column index of a weekday within a row. With a Sunday start this is the enum value, Sunday 0
    /// to Saturday 6. With a Monday start it shifts, so Monday is 0, Saturday 5 and Sunday 6.
    /// </summary>
    private int GetOffset(DayOfWeek day)
    {
        if (StartDay == WeekStartDay.Sunday)
            return (int)day;
        else
            return day == DayOfWeek.Sunday ? 6 : (int)day - 1;
    }

    private MultiDayVisualType CalculateMultiDayType(CalendarEvent ev, DateTime day)
    {
        // The row's first day always starts a drawn segment and its last day always ends one, so
        // a bar broken at the row edge starts again on the next row. When both apply, Start
        // wins, which makes a single-day event Start.
        bool isStart = day.Date == ev.Start.Date || GetOffset(day.DayOfWeek) == 0;
        bool isEnd = day.Date == ev.End.Date || GetOffset(day.DayOfWeek) == 6;

        if (isStart) return MultiDayVisualType.Start;
        if (isEnd) return MultiDayVisualType.End;
        return MultiDayVisualType.Middle;
    }

    private void RestoreLoginState()
    {
        // Sets the linked state only when an active account exists. With none, IsGoogleConnected
        // and GoogleAccount are left as they are rather than cleared. The avatar color is derived
        // from the email.
        var activeAccount = _accountRepository.GetActive();

        if (activeAccount == null)
            return;

        DebugLogger.Log($"RestoreLoginState: 계정 복구 성공 ({activeAccount.Email})");

        IsGoogleConnected = true;
        GoogleAccount = new GoogleAccountViewModel
        {
            Email = activeAccount.Email,
            RealName = activeAccount.DisplayName,
            ProfileImageUrl = activeAccount.ProfileImageUrl,
            AvatarColor = Common.Helpers.AvatarColorHelper.Get(activeAccount.Email)
        };
    }


    private void BuildCalendarColorMap(IEnumerable<LocalCalendar>? calendars = null)
    {
        // Without an argument it reads the repository again. Calendars without a color Id are left
        // out, and duplicate Ids would make ToDictionary throw.
        var src = calendars ?? _calendarRepository.GetAll();

        _calendarColorMap = src
            .Where(c => !string.IsNullOrEmpty(c.CalendarColorId))
            .ToDictionary(c => c.Id, c => c.CalendarColorId!);

        Notify(nameof(CalendarColorMap));
    }

    private void RefreshDayStates()
    {
        foreach (var day in Days)
            day.UpdateToday(Today);
    }

    private void StartDateWatcher()
    {
        // Polls every minute instead of scheduling for midnight, so any date change, including one
        // caused by a clock or time-zone change, is picked up within a minute.
        _dateTimer = new DispatcherTimer { Interval = TimeSpan.FromMinutes(1) };
        _dateTimer.Tick += (_, _) =>
        {
            if (DateTime.Today != Today)
                Today = DateTime.Today;
        };
        _dateTimer.Start();
    }

    private void StopAutoSyncTimerOnly()
    {
        // Stops the timer without touching the banner; StopAutoSync also clears the due time and
        // notifies.
        _autoSyncTimer?.Stop();
        _autoSyncTimer = null;
    }

    /// <summary>자동 증분 동기화 타이머·배너 예약을 중지</summary>
    private void StopAutoSync()
    {
        StopAutoSyncTimerOnly();
        _nextAutoSyncDueLocal = null;
        Notify(nameof(NextAutoSyncBannerText));
        DebugLogger.Log("⏹️ 자동 동기화 타이머 정지", LogLevel.Info);
    }

    private CancellationTokenSource? _searchCts;

    private void AutoSyncTimer_OnTick(object? sender, EventArgs e)
    {
        // Stops and drops the timer before starting the async check so it cannot tick again during
        // the sync. The task is not awaited, and ProcessAutoSyncDueAsync arms the next timer
        // itself.
        _autoSyncTimer?.Stop();
        _autoSyncTimer = null;
        _ = ProcessAutoSyncDueAsync();
    }

    private void ScheduleAutoSyncRetry(TimeSpan delay)
    {
        // Replaces any pending timer with a one-shot retry of at least 500 ms, and moves the
        // banner's due time to match.
        StopAutoSyncTimerOnly();

        // 재예약 간격은 최소 500ms
        if (delay < TimeSpan.FromMilliseconds(500))
            delay = TimeSpan.FromMilliseconds(500);

        _autoSyncTimer = new DispatcherTimer { Interval = delay };
        _autoSyncTimer.Tick += (_, _) =>
        {
            _autoSyncTimer?.Stop();
            _autoSyncTimer = null;
            _ = ProcessAutoSyncDueAsync();
        };
        _autoSyncTimer.Start();

        _nextAutoSyncDueLocal = DateTime.Now + delay;
        Notify(nameof(NextAutoSyncBannerText));
    }

    private async Task ProcessAutoSyncDueAsync()
    {
        // Decides what a due tick does. Nothing happens when unlinked. While another sync runs, it
        // retries in ten seconds. If the latest sync is more than two seconds short of thirty
        // minutes ago, as after a forced sync, it waits out the rest. Otherwise it syncs: success
        // schedules from the new last-sync time, and failure retries after a random delay from
        // SyncCooldownHelper.
        if (_syncService == null || !IsGoogleConnected)
            return;

        // 이미 동기화 중이면 잠시 후 재시도
        if (IsSyncing)
        {
            ScheduleAutoSyncRetry(TimeSpan.FromSeconds(10));
            return;
        }

        var remaining = SyncCooldownHelper.RemainingAfterLatestSync(_syncStateRepo, AutoSyncIntervalMinutes);
        if (remaining > TimeSpan.FromSeconds(2))
        {
            ScheduleAutoSyncRetry(remaining);
            return;
        }

        if (await ExecuteAutoSyncCoreAsync())
            ScheduleNextAutoSyncFromLastSync();
        else
            ScheduleAutoSyncRetry(SyncCooldownHelper.RandomSyncRetryDelay(1, 5));
    }

    private async Task<bool> ExecuteAutoSyncCoreAsync()
    {
        // Returns false instead of throwing, so the caller chooses the retry. Refresh goes through
        // the dispatcher so the cells are rebuilt on the UI thread, and IsSyncing is reset in
        // every case.
        if (_syncService == null)
            return false;

        try
        {
            IsSyncing = true;
            DebugLogger.Log("⏰ [AutoSync] 자동 증분 동기화 시작");
            global::Common.Helpers.GAEventSender.SendEvent("sync_auto", "");
            await _syncService.SyncAllAsync();

            Application.Current.Dispatcher.Invoke(Refresh);
            DebugLogger.Log("✅ [AutoSync] 자동 동기화 완료", LogLevel.Success);
            return true;
        }
        catch (Exception ex)
        {
            DebugLogger.Log("❌ [AutoSync] 자동 동기화 실패: " + ex.Message, LogLevel.Error);
            return false;
        }
        finally
        {
            IsSyncing = false;
        }
    }

    private async Task ApplyFilterAsync(CancellationToken ct)
    {
        // Reads SearchText when it runs, after the 300 ms delay, so it searches the latest text.
        // The repository search, capped at 20 results, runs on a worker thread. If the token was
        // cancelled in the meantime, the results are dropped so an older search never replaces a
        // newer one. Results are assigned through the dispatcher.
        var keyword = SearchText;

        if (string.IsNullOrWhiteSpace(keyword))
        {
            Application.Current.Dispatcher.Invoke(() => FilteredEvents = new ObservableCollection<CalendarEvent>());
            return;
        }

        try
        {
            // 목록 조회는 백그라운드에서 수행
            var results = await Task.Run(() => _eventRepository.SearchByTitleOrDescription(keyword, 20), ct);
            ct.ThrowIfCancellationRequested();
            Application.Current.Dispatcher.Invoke(() => FilteredEvents = new ObservableCollection<CalendarEvent>(results));
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            DebugLogger.Log("검색 중 오류 발생: " + ex.Message, LogLevel.Error);
        }
    }

    private void CheckSyncExpansion()
    {
        if (!IsGoogleConnected || _syncService == null)
            return;

        // The focus is CurrentMonth in month view and SelectedDate otherwise. Beyond five years
        // either side of now, the range message shows once until the focus comes back inside.
        // Inside the range, each calendar is asked to extend its sync range to the focus, and
        // those tasks run without being awaited.
        var currentFocus = ViewMode == CalendarViewMode.Month ? CurrentMonth : SelectedDate;

        var maxPast = DateTime.UtcNow.AddYears(-5);
        var maxFuture = DateTime.UtcNow.AddYears(5);

        if (currentFocus < maxPast || currentFocus > maxFuture)
        {
            if (!_limitMessageShown)
            {
                DebugLogger.Log("동기화 최대 범위 도달", LogLevel.Warning);
                ModalText = Services.LocalizationManager.Instance.Msg_FiveYearRange;
                IsModalVisible = true;
                _limitMessageShown = true;
            }
            return;
        }

        _limitMessageShown = false;

        // 캘린더별로 현재 위치까지 동기화 범위 확장 요청
        foreach (var calendar in _calendarRepository.GetAll())
        {
            _ = _syncService.CheckAndExpandSyncRangeAsync(calendar.Id, currentFocus, CancellationToken.None);
        }
    }


    public void MoveToday()
    {
        // Sets both SelectedDate and the first of today's month so every view lands on today, then
        // rebuilds and refreshes the summary.
        SelectedDate = DateTime.Today;
        CurrentMonth = new DateTime(DateTime.Today.Year, DateTime.Today.Month, 1);

        BuildCalendar();
        Notify(nameof(SummaryDayGroups));
    }

    /// <summary>
    /// Steps one month, week or day back depending on the view, rebuilds the grid, then asks for a
    /// wider sync range if the new period needs one. MoveNext mirrors this forward.
    /// </summary>
    public void MovePrevious()
    {
        GetSummaryMonthKey();
        if (ViewMode == CalendarViewMode.Month)
        {
            CurrentMonth = CurrentMonth.AddMonths(-1);
        }
        else if (ViewMode == CalendarViewMode.Week)
        {
            SelectedDate = SelectedDate.AddDays(-7);
        }
        else
        {
            SelectedDate = SelectedDate.AddDays(-1);
        }

        BuildCalendar();
        CheckSyncExpansion();
        Notify(nameof(SummaryDayGroups));
    }

    public void MoveNext()
    {
        GetSummaryMonthKey();

        if (ViewMode == CalendarViewMode.Month)
        {
            CurrentMonth = CurrentMonth.AddMonths(1);
        }
        else if (ViewMode == CalendarViewMode.Week)
        {
            SelectedDate = SelectedDate.AddDays(7);
        }
        else
        {
            SelectedDate = SelectedDate.AddDays(1);
        }

        BuildCalendar();
        CheckSyncExpansion();
        Notify(nameof(SummaryDayGroups));
    }
    /// <summary>
    /// 현재 뷰 기준 연월 키(yyyy * 100 + MM)
    /// </summary>
    private int GetSummaryMonthKey()
    {
        if (ViewMode == CalendarViewMode.Month)
            return CurrentMonth.Year * 100 + CurrentMonth.Month;

        var baseDate = SelectedDate != default ? SelectedDate.Date : DateTime.Today;
        return baseDate.Year * 100 + baseDate.Month;
    }

    // 요약 패널용 그룹: 스토리보드 방식 - 각 셀이 자신의 일정만 표시
    private List<SummaryDayGroup>? _summaryCache = null;

    /// <summary>
    /// 요약 패널에 표시할 Days 정보.
    /// Days/Events가 변경되면 _summaryCache를 null로 만들어 다음 접근 시 새로 계산.
    /// OnPropertyChanged(nameof(SummaryDayGroups))를 호출하면 WPF가 getter를 재호출해 최신 데이터를 갱신.
    /// </summary>
    public IEnumerable<SummaryDayGroup> SummaryDayGroups
    {
        // Computed once and cached until a rebuild, a calendar toggle, a past-filter change or a
        // language change clears _summaryCache. Events come from the cells, optionally limited to
        // those ending today or later. They are deduplicated by title, start and end, then grouped
        // by start date. An event starting before the first cell has no matching cell, so its
        // group's DayVm is null.
        get
        {
            // 캐시가 있으면 반환
            if (_summaryCache != null)
                return _summaryCache;

            if (Days == null)
                return Enumerable.Empty<SummaryDayGroup>();

            // Day.Date -> CalendarDayViewModel 매핑 (빠른 조회용)
            var dayLookup = Days.ToDictionary(d => d.Date.Date);

            // 현재 뷰의 모든 이벤트 (문자열 공백 및 이벤트 필터링)
            IEnumerable<CalendarEvent> allEvents = Days
                .SelectMany(d => d.Events)
                .Where(e => e != null && !string.IsNullOrWhiteSpace(e.Title));

            if (!_summaryShowPastEvents)
            {
                var today = DateTime.Today;
                allEvents = allEvents.Where(e => e.End.Date >= today);
            }

            // 같은 일정이 여러 날에 중복 배치된 경우 중복 제거
            var uniqueEvents = allEvents
                .GroupBy(e => new { e.Title, e.Start, e.End })
                .Select(g => g.First());

            var items = uniqueEvents
                .GroupBy(e => e.Start.Date)
                .Select(dayGroup =>
                {
                    // Shows the start as MM-dd (ddd), then appends ~ and the latest end date when
                    // any event in the group ends on a later date than its start.
                    string dateText = $"{dayGroup.Key:MM-dd (ddd)}";

                    // 요일 표시가 타임존에 의해 밀리지 않도록 날짜 기반 포맷 사용
                    // 멀티데이의 경우 종료 시간을 날짜만으로 비교
                    if (dayGroup.Max(e => e.End.Date) > dayGroup.Key)
                    {
                        dateText += $" ~ {dayGroup.Max(e => e.End.Date):MM-dd}";
                    }

                    // 해당 날짜의 DayViewModel 조회
                    dayLookup.TryGetValue(dayGroup.Key, out var dayVm);

                    return new SummaryDayGroup
                    {
                        Date = dayGroup.Key,
                        DateText = dateText,
                        Events = dayGroup.OrderBy(e => e.Start).ToList(),
                        DayVm = dayVm
                    };
                })
                .OrderBy(g => g.Date);

            // 캐시 저장
            _summaryCache = items.ToList();
            return _summaryCache;
        }
    }

    /// <summary>
    /// 요약 그룹 정보. 한 날짜에 해당하는 일정들을 묶어 표현하며, DayVm으로 셀 렌더링 재사용.
    /// </summary>
    public class SummaryDayGroup
    {
        // 해당 날짜(Date)
        public DateTime Date { get; set; }
        // 화면에 표시할 날짜 문자열(MM-dd, 요일, 종료일 포함)
        public string DateText { get; set; }
        // 해당 날짜의 요약 이벤트 리스트
        public List<CalendarEvent> Events { get; set; }
        // 셀 렌더링 재사용용 ViewModel
        public CalendarDayViewModel DayVm { get; set; }
    }

    /// <summary>
    /// 배경 밝기에 따른 색상 자동 조정은 하지 않고 수동 설정을 유지합니다.
    /// </summary>
    private void UpdateColorsByBrightnessAndDim()
    {
    }

    #region [ 기타   ]
    public void Dispose()
    {
        // Stops the date, cooldown and auto-sync timers, cancels and disposes the search token,
        // and unsubscribes from language changes.
        _dateTimer?.Stop();
        StopSyncCooldownModalCountdown();
        StopAutoSync();
        _searchCts?.Cancel();   // 검색 쓰레드 취소
        _searchCts?.Dispose();
        Services.LanguageService.LanguageChanged -= OnLanguageChanged;
    }

    /// <summary>
    /// 언어 변경 시 뷰에 바인딩된 문자열 갱신
    /// </summary>
    private void OnLanguageChanged()
    {
        // Rebuilds the cells and re-notifies every property whose text comes from the localization
        // manager, so bindings read the new strings.
        _summaryCache = null;
        BuildCalendar();
        Notify(nameof(SummaryDayGroups));
        Notify(nameof(Title));
        Notify(nameof(ViewModeText));
        Notify(nameof(SyncButtonText));
        Notify(nameof(NextAutoSyncBannerText));
    }

    /// <summary>
    /// Same as OnPropertyChanged; both are used across the class.
    /// </summary>
    private void Notify(string name)
    => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    /// <summary>
    /// Entry points for outside callers: this one rebuilds only the color map, the next rebuilds
    /// the cells. A new color map reaches the cells only after the next rebuild.
    /// </summary>
    public void BuildCalendarColorMapFromRepository()
        => BuildCalendarColorMap();

    public void RefreshCalendar()
        => BuildCalendar();
    #endregion
}
