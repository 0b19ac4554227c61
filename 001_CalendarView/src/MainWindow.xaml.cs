/*
 * Hosts the calendar window. Construction loads settings, opens the local database and wires the
 * repositories into one CalendarViewModel. It then copies saved settings into the view model, and
 * SaveOption copies them back. On load the window shows its title-bar overlay, starts a Google
 * sync when an account is stored, and may run a silent update check. The view model drives the
 * window through property changes and scroll requests, while click, size and drag handlers push
 * input into it. Static converters feed colours, highlights and font sizes to the bindings.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using CalendarView.Helpers;
using CalendarView.Infrastructure;
using CalendarView.Models;
using CalendarView.Repositories;
using CalendarView.Services;
using CalendarView.Services.Google;
using CalendarView.ViewModels;
using CalendarView.Views;
using Common.Helpers;
using Common.Helpers.Enums;
using Common.Native;
using Google.Apis.Calendar.v3;

namespace CalendarView
{
    public partial class MainWindow : Window
    {
        /// <summary>An event chip's background: values are the event and its day cell.</summary>
        public static readonly IMultiValueConverter EventBrushConverter = new EventBrushMultiConverter();

        /// <summary>A summary group's background: values are its date and Calendar.HighlightedDate.</summary>
        public static readonly IMultiValueConverter HighlightBrushConverter = new HighlightBrushMultiConverter();

        /// <summary>A size level (1–5) to a font size: ConverterParameter + level * 1.5.</summary>
        public static readonly IValueConverter LevelToFontSizeConverter = new LevelToFontSize();

        private readonly EventRepository _eventRepo;
        private readonly CalendarRepository _calRepo;
        private readonly SyncStateRepository _syncRepo;
        private readonly GoogleAccountRepository _accountRepo;
        private readonly TitleBarOverlayWindow _overlay;
        private readonly TrayHelper _trayHelper;
        /// <summary>
        /// Replaced on every successful connect or startup sync; the old instance is disposed
        /// first, and OnClosed disposes the last one.
        /// </summary>
        private GoogleCalendarSyncService? _syncService;
        /// <summary>
        /// Non-null only while a debug log window is open; that window's Closed handler clears it.
        /// </summary>
        private DebugLogWindow? _debugLogWindow;

        public CalendarViewModel Calendar { get; }

        public MainWindow()
        {
            // Settings load first, because the language, window bounds and view options below all
            // read GlobalHelper.mySetting.
            GlobalHelper.LoadSetting();
            try
            {
                // A language that fails to apply is only logged, and startup continues in whatever
                // language is current.
                LanguageService.ChangeLanguage(GlobalHelper.mySetting.Language);
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"언어 설정 적용 실패: {ex.Message}", LogLevel.Warning);
            }

            InitializeComponent();

            // One database file serves every repository. Initialize runs before any repository or
            // the view model can read through it.
            var db = new LocalDatabase(Path.Combine(AppEnvironment.RootFolder, "calendar.db"));
            db.Initialize();
            _eventRepo = new EventRepository(db);
            _calRepo = new CalendarRepository(db);
            _syncRepo = new SyncStateRepository(db);
            _accountRepo = new GoogleAccountRepository(db);
            var tokenRepo = new GoogleTokenRepository(db);
            var accountService = new GoogleAccountService(_accountRepo, tokenRepo, _eventRepo, _calRepo);

            // ConnectGoogleAsync is handed in as a callback, so a connect started from the view
            // model runs the sync setup and error modal below.
            Calendar = new CalendarViewModel(
                _eventRepo, ConnectGoogleAsync, accountService, _accountRepo, new GoogleTokenService(), _calRepo, _syncRepo);
            Calendar.SetSaveSettingsCallback(SaveOption);
            ApplySettings();

            // These handlers attach after ApplySettings, so a start-day change made there raises
            // nothing here. The explicit UpdateWeekdayHeader call below builds the first header
            // instead.
            Calendar.PropertyChanged += Calendar_PropertyChanged;
            Calendar.RequestScrollToDate += ScrollSummaryToDate;
            // Bindings resolve against the window itself: they reach the view model through
            // Calendar and the converters through the static fields.
            DataContext = this;
            UpdateWeekdayHeader();

            // The overlay follows the window's moves and resizes. It is only shown from Loaded,
            // once it can be owned.
            _overlay = new TitleBarOverlayWindow(this);
            LocationChanged += (_, _) => _overlay.UpdatePosition();
            SizeChanged += (_, _) => _overlay.UpdatePosition();

            // Tray actions: Setup puts the window back at default bounds, and Hide and Show take
            // the overlay along with the window.
            _trayHelper = new TrayHelper(this);
            _trayHelper.Setup += ResetWindowBounds;
            _trayHelper.Hide += () => _overlay.Hide();
            _trayHelper.Show += ShowOverlay;

            Loaded += MainWindow_Loaded;
        }

        private void ApplySettings()
        {
            var s = GlobalHelper.mySetting;
            // Stored bounds are applied as they are. ResetWindowBounds, reached from the tray, is
            // the way back to the defaults.
            Left = s.WindowLeft;
            Top = s.WindowTop;
            Width = s.WindowWidth;
            Height = s.WindowHeight;
            // The settings slider runs 0.2–1; a window at 0 could never be found again.
            Opacity = Math.Clamp(s.OpacityValue, 0.2, 1.0);

            // An empty path keeps the view model's own background. Custom paths are appended to
            // whatever list the view model already holds.
            if (!string.IsNullOrEmpty(s.BackgroundImagePath))
                Calendar.BackgroundImagePath = s.BackgroundImagePath;
            foreach (var path in s.CustomBackgrounds ?? new List<string>())
                Calendar.CustomBackgrounds.Add(path);

            // The dim alpha is clamped to a byte's range, 0–255.
            Calendar.BackgroundDimAlpha = Math.Clamp(s.BackgroundDimAlpha, 0, 255);
            Calendar.CalendarTextColor = new SolidColorBrush(s.CalendarTextColor);
            Calendar.CalendarShadowColor = new SolidColorBrush(s.CalendarShadowColor);
            Calendar.DateTextSizeLevel = s.DateTextSizeLevel;
            Calendar.EventTextSizeLevel = s.EventTextSizeLevel;
            Calendar.TotalViewFontSizeLevel = s.TotalViewFontSizeLevel;
            Calendar.IsSummaryVisible = s.IsTotalViewExpanded;
            Calendar.ShowLunar = s.ShowLunar;
            Calendar.DimPastEvents = s.DimPastEvents;
            Calendar.IsAutoStart = s.AutoStart;
            // The view model starts on Sunday; rebuilding for the same day would only repeat the work.
            if (s.StartDay != Calendar.StartDay)
                Calendar.ChangeStartDay(s.StartDay);
        }

        public void SaveOption()
        {
            var s = GlobalHelper.mySetting;
            // Bounds are saved only in the Normal state, so a maximised or minimised window keeps
            // its last normal bounds for the next start.
            if (WindowState == WindowState.Normal)
            {
                s.WindowLeft = Left;
                s.WindowTop = Top;
                s.WindowWidth = Width;
                s.WindowHeight = Height;
            }

            s.OpacityValue = Opacity;
            s.BackgroundImagePath = Calendar.BackgroundImagePath;
            s.CustomBackgrounds = Calendar.CustomBackgrounds.ToList();
            s.BackgroundDimAlpha = Calendar.BackgroundDimAlpha;
            s.CalendarTextColor = Calendar.CalendarTextColor.Color;
            s.CalendarShadowColor = Calendar.CalendarShadowColor.Color;
            s.DateTextSizeLevel = Calendar.DateTextSizeLevel;
            s.EventTextSizeLevel = Calendar.EventTextSizeLevel;
            s.TotalViewFontSizeLevel = Calendar.TotalViewFontSizeLevel;
            s.IsTotalViewExpanded = Calendar.IsSummaryVisible;
            s.SummaryPanelWidth = Calendar.SummaryPanelWidth;
            s.ShowLunar = Calendar.ShowLunar;
            s.DimPastEvents = Calendar.DimPastEvents;
            s.AutoStart = Calendar.IsAutoStart;
            s.StartDay = Calendar.StartDay;
            s.Language = LanguageService.CurrentLanguage;

            // A failed save is logged and swallowed, because this runs from OnClosed and after the
            // options dialog, where an exception has nowhere to go.
            try
            {
                GlobalHelper.SaveSetting();
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"설정 저장 실패: {ex.Message}", LogLevel.Error);
            }
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            // A desktop calendar stays visible while Aero Peek shows the desktop.
            int excluded = 1;
            // The HWND exists only from OnSourceInitialized on, so the DWM attribute is set here.
            // The int 1 is the BOOL true that the attribute expects.
            DwmApi.DwmSetWindowAttribute(
                new WindowInteropHelper(this).Handle, DwmApi.DWMWA_EXCLUDED_FROM_PEEK, ref excluded, sizeof(int));
        }

        /// <summary>
        /// An async void event handler that nothing awaits, so every failure of the startup sync
        /// must be caught and logged here.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            // Owner can only be set once this window has been shown.
            _overlay.Owner = this;
            ShowOverlay();

            try
            {
                // Startup sync runs only for a stored active account. A null from TryCreateAsync
                // skips it quietly, with no modal, unlike ConnectGoogleAsync.
                if (_accountRepo.GetActive() != null)
                {
                    var service = await GoogleCalendarServiceFactory.TryCreateAsync(_accountRepo, _calRepo);
                    if (service != null)
                        await StartSyncAsync(service);
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"시작 동기화 실패: {ex.Message}", LogLevel.Error);
            }

            // Fire-and-forget silent check: its failures only reach the log, and a declined update
            // is not offered again within a day.
            if (GlobalHelper.mySetting.AutoUpdate)
                _ = CheckNewVersion(this, true, false);
        }

        /// <summary>
        /// The view model's connect callback. Any path that does not reach a sync ends in the
        /// modal. A null service shows the plain message; an exception adds its text on a second
        /// line.
        /// </summary>
        private async Task ConnectGoogleAsync()
        {
            string? detail = null;
            try
            {
                var service = await GoogleCalendarServiceFactory.ConnectAsync(_accountRepo, _calRepo);
                if (service != null)
                {
                    await StartSyncAsync(service);
                    return;
                }
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"Google 연결 실패: {ex.Message}", LogLevel.Error);
                detail = ex.Message;
            }

            var message = LocalizationManager.Instance.Msg_GoogleConnectFailed;
            Calendar.ModalText = detail == null ? message : message + "\n" + detail;
            Calendar.IsModalVisible = true;
        }

        private async Task StartSyncAsync(CalendarService service)
        {
            // Only one sync service lives at a time; the old one is disposed before the view model
            // receives the new one.
            _syncService?.Dispose();
            _syncService = new GoogleCalendarSyncService(service, _calRepo, _eventRepo, _syncRepo, _accountRepo);
            Calendar.SetSyncService(_syncService);

            // IsSyncing is cleared in finally, so a failed sync never leaves the view in its
            // syncing state.
            Calendar.IsSyncing = true;
            try
            {
                await _syncService.SyncAllAsync();
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"동기화 실패: {ex.Message}", LogLevel.Error);
            }
            finally
            {
                Calendar.IsSyncing = false;
            }

            // Refresh and the next auto-sync are scheduled even after a failed sync, so the view
            // still shows what the local database holds.
            Calendar.Refresh();
            Calendar.ScheduleNextAutoSyncFromLastSync();
        }

        protected override void OnClosed(EventArgs e)
        {
            // The tray cancels every close but Exit's, so this is the real end.
            SaveOption();
            // SaveOption has already read the bounds and view model state. Only after that are the
            // view model, the sync service and the tray disposed.
            Calendar.Dispose();
            _syncService?.Dispose();
            _trayHelper.Dispose();
            try
            {
                _overlay.Close();
            }
            catch (InvalidOperationException)
            {
                // Already closing together with its owner.
            }

            base.OnClosed(e);
        }

        private void ShowOverlay()
        {
            _overlay.Show();
            _overlay.UpdatePosition();
        }

        private void ResetWindowBounds()
        {
            // A fresh MySetting carries the default bounds. The state goes to Normal first, so the
            // bounds apply to the restored window.
            var defaults = new MySetting();
            WindowState = WindowState.Normal;
            Left = defaults.WindowLeft;
            Top = defaults.WindowTop;
            Width = defaults.WindowWidth;
            Height = defaults.WindowHeight;
        }

        private void Calendar_PropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            // Title is raised on every rebuild: view mode, moves and the week's start day.
            if (e.PropertyName is nameof(CalendarViewModel.Title) or nameof(CalendarViewModel.ViewMode))
                UpdateWeekdayHeader();
        }

        private void UpdateWeekdayHeader()
        {
            // The current UI culture's names (ko-KR: 일 … 토); the getter copies the array, so once.
            var dayNames = CultureInfo.CurrentUICulture.DateTimeFormat.AbbreviatedDayNames;
            // Day view shows a single name. DayOfWeek counts from Sunday = 0, the same order
            // AbbreviatedDayNames uses.
            if (Calendar.ViewMode == CalendarViewMode.Day)
            {
                WeekdayHeader.ItemsSource = new[] { dayNames[(int)Calendar.SelectedDayOfWeek] };
                return;
            }

            // A Monday start rotates the names by one: i = 6 gives (1 + 6) % 7 = 0, so Sunday ends
            // the row.
            int first = Calendar.StartDay == WeekStartDay.Monday ? 1 : 0;
            WeekdayHeader.ItemsSource = Enumerable.Range(0, 7).Select(i => dayNames[(first + i) % 7]).ToArray();
        }

        private void ScrollSummaryToDate(DateTime date)
        {
            // Groups are keyed by start date, so a day without its own group goes to the one before it.
            var groups = SummaryItems.Items.OfType<CalendarViewModel.SummaryDayGroup>().ToList();
            // Example: with groups on the 3rd and the 7th, the 5th scrolls to the group of the
            // 3rd. A date before every group scrolls nowhere. The fallback takes the last earlier
            // group in item order.
            var target = groups.FirstOrDefault(g => g.Date.Date == date.Date)
                         ?? groups.LastOrDefault(g => g.Date.Date < date.Date);
            if (target == null) return;

            // The panel may have just been opened; its containers exist only after layout.
            Dispatcher.InvokeAsync(() =>
            {
                // DispatcherPriority.Loaded runs after layout. An item that still has no container
                // yields null and is not scrolled to.
                if (SummaryItems.ItemContainerGenerator.ContainerFromItem(target) is FrameworkElement container)
                    container.BringIntoView();
            }, DispatcherPriority.Loaded);
        }

        private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // DragMove throws unless the left button is down, so it is called only while it is
            // pressed.
            if (e.ButtonState == MouseButtonState.Pressed)
                DragMove();
        }

        private void ViewMode_Click(object sender, RoutedEventArgs e)
        {
            // A button's Tag must name a CalendarViewMode, such as "Week"; any other tag or sender
            // is ignored.
            if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse(tag, out CalendarViewMode mode))
                Calendar.ViewMode = mode;
        }

        private void Settings_Click(object sender, RoutedEventArgs e)
        {
            // ShowDialog blocks until the options close. The calendar is then rebuilt and every
            // setting saved once, whatever was changed.
            var options = new OptionsWindow(Calendar) { Owner = this };
            options.ShowDialog();
            // New cells refit themselves to the chosen text size on their first SizeChanged.
            Calendar.RefreshCalendar();
            SaveOption();
        }

        private void DebugLog_Click(object sender, RoutedEventArgs e)
        {
            // One debug window at a time. A closed WPF window cannot be shown again, so Closed
            // drops it and the next click builds a new one.
            if (_debugLogWindow == null)
            {
                _debugLogWindow = new DebugLogWindow { Owner = this };
                _debugLogWindow.Closed += (_, _) => _debugLogWindow = null;
            }

            _debugLogWindow.Show();
            _debugLogWindow.Activate();
        }

        private void DayCell_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The first click of a double click also sets SelectedDate, since it arrives with
            // ClickCount 1. Clicks past the second do nothing.
            if (sender is not FrameworkElement { DataContext: CalendarDayViewModel day }) return;
            // A click chooses the day Week and Day views open on; a double click adds an event.
            if (e.ClickCount == 1)
                Calendar.SelectedDate = day.Date;
            else if (e.ClickCount == 2)
                Calendar.AddEventCommand.Execute(day.Date);
        }

        private void DayCell_SizeChanged(object sender, SizeChangedEventArgs e)
        {
            // The cell's height decides how many events it shows; nothing shows before this runs.
            if (sender is FrameworkElement { DataContext: CalendarDayViewModel day })
                day.UpdateVisibleItemCount(e.NewSize.Height, Calendar.EventTextSizeLevel);
        }

        private void SearchResult_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Runs EditEventCommand with the clicked search result's event, on button release.
            if (sender is ListBoxItem { DataContext: CalendarEvent ev })
                Calendar.EditEventCommand.Execute(ev);
        }

        /// <summary>
        /// Reads the update feed ({"version", "url"}) and offers a newer version. True when one was
        /// found, whether or not it was installed, and when a failed check has already shown its
        /// error (so the caller does not report "up to date" as well).
        /// </summary>
        public static async Task<bool> CheckNewVersion(Window owner, bool silent, bool isManual)
        {
            // Returns false when up to date, when either version is not a whole number, or when a
            // silent check fails.
            try
            {
                // One HttpClient serves both the feed request and the installer download; it is
                // disposed when the method returns.
                using var http = new HttpClient();
                string json = await http.GetStringAsync(GlobalHelper.mySetting.UpdateUrl);
                using var feed = JsonDocument.Parse(json);
                string version = feed.RootElement.GetProperty("version").GetString() ?? "";
                string url = feed.RootElement.GetProperty("url").GetString() ?? "";

                // Versions compare as integers. A feed version 105 against a program version 104
                // is offered; 104, or a non-numeric string, is not.
                if (!long.TryParse(version, out long feedVersion)
                    || !long.TryParse(GlobalHelper.ProgramVersion, out long currentVersion)
                    || feedVersion <= currentVersion)
                    return false;

                // A declined update is not offered again by the silent check until the next day.
                if (silent && !isManual && DateTime.Now < GlobalHelper.mySetting.UpdateProhibitionPeriod)
                    return true;

                var answer = MessageBox.Show(owner, $"새 버전({version})이 있습니다. 지금 업데이트할까요?", "업데이트",
                    MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (answer != MessageBoxResult.Yes)
                {
                    // Declining pushes the period a day ahead and saves it at once. Only the
                    // silent, non-manual check honours that period.
                    GlobalHelper.mySetting.UpdateProhibitionPeriod = DateTime.Now.AddDays(1);
                    GlobalHelper.SaveSetting();
                    return true;
                }

                // The installer keeps the URL's last path segment as its name in the temp folder:
                // ".../setup.exe" becomes setup.exe there. File.Create overwrites a file already
                // there.
                string fileName = Path.GetFileName(new Uri(url).LocalPath);
                string installerPath = Path.Combine(Path.GetTempPath(), fileName);
                var bar = new FormDownLoadBar { Owner = owner };
                bar.Show();
                try
                {
                    // A failed download still closes the bar and then reaches the outer catch, so
                    // Updater.exe is never started.
                    await DownloadAsync(http, url, installerPath, bar);
                }
                finally
                {
                    bar.Close();
                }

                // Updater.exe beside the app receives "appupdate", the installer path, this
                // executable's path and an empty fourth argument. ArgumentList quotes each one
                // separately.
                var start = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "Updater.exe"));
                start.ArgumentList.Add("appupdate");
                start.ArgumentList.Add(installerPath);
                start.ArgumentList.Add(Environment.ProcessPath ?? "");
                start.ArgumentList.Add("");
                Process.Start(start);

                // Shutting down is a real exit, not a move to the tray.
                if (Application.Current.MainWindow is MainWindow main)
                    main._trayHelper.IsExit = true;
                Application.Current.Shutdown();
                return true;
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"업데이트 확인 실패: {ex.Message}", LogLevel.Error);
                if (!silent)
                    MessageBox.Show(owner, ex.Message, "업데이트 확인");
                // A silent failure returns false, the same as "up to date", since no error was
                // shown; a visible one returns true after its message box.
                return !silent;
            }
        }

        /// <summary>
        /// Streams the response to disk in 81,920-byte chunks. ResponseHeadersRead lets copying
        /// start before the body has fully arrived. A non-success status throws before the file is
        /// created.
        /// </summary>
        private static async Task DownloadAsync(HttpClient http, string url, string path, FormDownLoadBar bar)
        {
            using var response = await http.GetAsync(url, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long? length = response.Content.Headers.ContentLength;
            // A missing or zero Content-Length gives no percentage, so the bar switches to
            // indeterminate.
            if (length is not > 0)
                bar.SetIndeterminate(true);

            await using var source = await response.Content.ReadAsStreamAsync();
            await using var target = File.Create(path);
            var buffer = new byte[81920];
            long received = 0;
            int read;
            while ((read = await source.ReadAsync(buffer)) > 0)
            {
                await target.WriteAsync(buffer.AsMemory(0, read));
                received += read;
                // Progress is a percentage of the announced length: 40,960 of 163,840 bytes gives
                // 25.
                if (length > 0)
                    bar.SetProgress(received * 100.0 / length.Value);
            }
        }

        private sealed class EventBrushMultiConverter : IMultiValueConverter
        {
            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                // Any other shape, such as a binding whose values are not yet set, falls back to
                // transparent. Otherwise the day cell decides the event's colour.
                if (values.Length == 2 && values[0] is CalendarEvent ev && values[1] is CalendarDayViewModel day)
                    return day.GetEventColor(ev);
                return Brushes.Transparent;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
        }

        private sealed class HighlightBrushMultiConverter : IMultiValueConverter
        {
            /// <summary>
            /// One brush instance serves every highlighted group.
            /// </summary>
            private static readonly Brush Highlight = new SolidColorBrush(Color.FromArgb(0x60, 0xFF, 0xD7, 0x00));

            public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
            {
                // Only the calendar dates are compared, so any time of day on the highlighted date
                // matches.
                if (values.Length == 2 && values[0] is DateTime date && values[1] is DateTime highlighted
                    && date.Date == highlighted.Date)
                    return Highlight;
                return Brushes.Transparent;
            }

            public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
        }

        private sealed class LevelToFontSize : IValueConverter
        {
            public object Convert(object value, Type targetType, object parameter, CultureInfo culture)
            {
                // Only a boxed double is read as the level; anything else counts as level 3. The
                // parameter parses with the invariant culture. With no parameter the base is 9, so
                // the fallback gives 9 + 3 * 1.5 = 13.5; ConverterParameter "10" at level 2 gives
                // 13.
                double level = value is double d ? d : 3;
                double baseSize = double.TryParse(parameter as string, NumberStyles.Float, CultureInfo.InvariantCulture, out var b) ? b : 9;
                return baseSize + level * 1.5;
            }

            public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
                => throw new NotSupportedException();
        }
    }
}
