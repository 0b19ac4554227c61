/*
 * Code-behind for a settings user control: it builds its XAML layout, then writes a debug log line
 * at construction and whenever the refresh-calendars element is pressed.
 */
using System.Windows.Controls;
using CalendarView.Helpers;

namespace CalendarView.Views
{
    public partial class CalendarSettingsView : UserControl
    {
        public CalendarSettingsView()
        {
            // This must run first so the XAML-defined elements and their event hookups exist
            // before any other constructor code.
            InitializeComponent();

            // 최초 진입 시 서비스 유무 상관없이 무조건 로그 출력
            DebugLogger.Log("[UI] CalendarSettingsView 초기화됨");
        }

        private void RefreshCalendars_MouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            DebugLogger.Log("[UI] 사용자가 캘린더 새로고침을 클릭했습니다.");
        }
    }
}
