/*
 * Settings window that shows one of three pages in ContentHost, chosen by MenuList. A fourth menu
 * item opens the user guide instead of changing the page. Pages are built on first use and cached,
 * so each keeps its state across switches. The selection handler records the last real page. After
 * opening the guide, it sets the selection back to that page and uses a one-shot flag to swallow
 * the re-entrant event. Page changes fade the old content out and the new content in.
 */
using CalendarView.Helpers;
using CalendarView.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Animation;

namespace CalendarView.Views
{
    public partial class OptionsWindow : Window
    {
        private int _lastRealTabIndex; // 사용자 가이드 항목 클릭 시 복원용
        private bool _suppressMenuSelectionChanged; // 강제 복원 시 재진입 방지
        public bool IsGoogleConnected { get; }

        private readonly UserControl[] _tabPages = new UserControl[3];

        public OptionsWindow(CalendarViewModel calendarViewModel, int defaultTabIndex = 0)
        {
            try
            {
                InitializeComponent();
                DebugLogger.Log("OptionsWindow: UI 초기화 성공");

                MenuList.SelectedIndex = defaultTabIndex;
                // Read once here and not refreshed while the window is open.
                IsGoogleConnected = calendarViewModel.IsGoogleConnected;
                this.DataContext = calendarViewModel;

                ContentHost.Content = GetOrCreateTabPage(0);
            }
            catch (Exception ex)
            {
                // Errors are logged and not rethrown, so the caller still gets the window even if
                // setup stopped partway.
                DebugLogger.Log($"OptionsWindow 생성 중 오류: {ex.Message}", LogLevel.Error);
                if (ex.InnerException != null)
                    DebugLogger.Log($"Inner Exception: {ex.InnerException.Message}", LogLevel.Error);
            }
        }

        private UserControl GetOrCreateTabPage(int index)
        {
            // Valid indices are 0 to 2. Index 3, the guide item, is handled by the selection
            // handler before it gets here.
            if (index < 0 || index >= _tabPages.Length) throw new ArgumentOutOfRangeException(nameof(index));

            // ??= builds a page only when its slot is still null, so later calls return the cached
            // instance.
            return _tabPages[index] ??= index switch
            {
                0 => new CalendarSettingsView(),
                1 => new ProgramSettingsView(),
                2 => new InfoView(),
                _ => throw new ArgumentOutOfRangeException(nameof(index))
            };
        }

        private void MenuList_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The flag is reset by the first event that sees it, so it swallows exactly one
            // change.
            if (_suppressMenuSelectionChanged) { _suppressMenuSelectionChanged = false; return; }
            // SelectedIndex is -1 when nothing is selected.
            if (MenuList.SelectedIndex < 0) return;

            // 3번(사용자 가이드) → 도움말 창 별도 오픈, 패널 전환 없음
            if (MenuList.SelectedIndex == 3)
            {
                InfoView.OpenUserGuide();
                _suppressMenuSelectionChanged = true;
                // Example: on page 1 the user picks the guide item (3). The guide opens, the
                // selection returns to 1, and the handler swallows that change, so page 1 stays
                // without a fade.
                MenuList.SelectedIndex = _lastRealTabIndex;
                return;
            }

            _lastRealTabIndex = MenuList.SelectedIndex;
            var newContent = GetOrCreateTabPage(MenuList.SelectedIndex);

            DebugLogger.Log($"설정 메뉴 이동: {MenuList.SelectedIndex}");

            FadeTransition(newContent);
        }

        private void TitleBar_MouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
            // Any exception from DragMove is ignored.
            try { DragMove(); } catch { }
        }

        private void TitleCloseButton_Click(object sender, RoutedEventArgs e)
        {
            Close();
        }

        private void FadeTransition(UserControl newContent)
        {
            // The old content fades out in 120 ms. Only when that finishes is it swapped, and the
            // new content fades in over 180 ms.
            var fadeOut = new DoubleAnimation(1, 0, TimeSpan.FromMilliseconds(120));
            fadeOut.Completed += (_, _) =>
            {
                ContentHost.Content = newContent;

                var fadeIn = new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(180));
                ContentHost.BeginAnimation(OpacityProperty, fadeIn);
            };

            ContentHost.BeginAnimation(OpacityProperty, fadeOut);
        }
    }
}
