/*
 * Shows the shared DebugLogger.Logs entries in a window placed near the screen's top-left corner.
 * It exports all entries to a fixed UTF-8 file in the temp folder and opens that file in Notepad,
 * or clears the list. Closing only hides the window while it has a visible owner, so the same
 * instance can be shown again. The constructor turns on collection synchronization before
 * InitializeComponent, so bindings created from the XAML already use that lock.
 */
using CalendarView.Helpers;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Windows;

namespace CalendarView.Views
{
    public partial class DebugLogWindow : Window
    {
        public DebugLogWindow()
        {
            // Entries arrive from other threads under this lock (DebugLogger.Log).
            System.Windows.Data.BindingOperations.EnableCollectionSynchronization(DebugLogger.Logs, DebugLogger.Logs);
            InitializeComponent();
            // 디버깅을 위해 가급적 화면 왼쪽 상단에 배치 (메인창이랑 겹치면 안보이므로)
            this.WindowStartupLocation = WindowStartupLocation.Manual;
            this.Left = 10;
            this.Top = 10;
        }

        private void CopyAllLogs_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                var sb = new System.Text.StringBuilder();
                // Loops over a copied list instead of the live collection.
                foreach (var log in DebugLogger.Logs.ToList())
                {
                    sb.AppendLine($"[{log.Timestamp}] {log.Message}");
                }

                string tempFile = System.IO.Path.Combine(
                    System.IO.Path.GetTempPath(), "CalenView_DebugLog.txt");
                // Each export overwrites the same file, so only the latest export is kept.
                File.WriteAllText(tempFile, sb.ToString(), System.Text.Encoding.UTF8);

                Process.Start(new ProcessStartInfo
                {
                    FileName = "notepad.exe",
                    Arguments = tempFile,
                    UseShellExecute = true
                });

                // This entry is added after the file is written, so it shows up only in a later
                // export.
                DebugLogger.Log("로그를 메모장으로 열었습니다. 메모장에서 복사해 주세요.", LogLevel.Success);
            }
            catch (Exception ex)
            {
                MessageBox.Show("메모장을 열 수 없습니다: " + ex.Message);
            }
        }

        private void ClearLogs_Click(object sender, RoutedEventArgs e)
        {
            DebugLogger.Logs.Clear();
            // Because the log runs after Clear, the emptied list starts again with this one entry.
            DebugLogger.Log("로그 기록이 초기화되었습니다.", LogLevel.Info);
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // X 버튼 클릭 시 종료하지 않고 숨김 (메인창이 보일 때만)
            if (this.Owner != null && this.Owner.IsVisible)
            {
                // When the owner is missing or hidden, the normal close path below runs instead.
                e.Cancel = true;
                this.Hide();
            }
            else
            {
                base.OnClosing(e);
            }
        }
    }
}
