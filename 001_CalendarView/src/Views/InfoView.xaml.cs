using CalendarView.Helpers; // BrowserLaunchHelper
using CalendarView.Services; // LanguageService, LocalizationManager
using System;
using System.Collections.Generic;
using System.IO; // Path 사용
using System.Linq;
using System.Reflection;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input; // 키보드 필드 감지
using System.Diagnostics;

namespace CalendarView.Views
{
    public partial class InfoView : UserControl
    {
        public InfoView()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 각 Info 카드의 "열기" 버튼 클릭 핸들러.
        /// 버튼의 Tag에 지정된 URL을 기본 브라우저로 엽니다.
        /// </summary>
        private void OnLinkClick(object sender, RoutedEventArgs e)
        {
            // A button without a Tag does nothing.
            if (sender is Button btn && btn.Tag != null)
            {
                try
                {
                    BrowserLaunchHelper.OpenUrlInNewBrowserTab(btn.Tag.ToString());
                }
                catch (Exception ex)
                {
                    MessageBox.Show("페이지를 열 수 없습니다: " + ex.Message);
                }
            }
        }

        private void OnCopyEmailClick(object sender, RoutedEventArgs e)
        {
            string email = "support@help.example";
            try
            {
                // The clipboard can be held by another process, so this may throw.
                Clipboard.SetText(email);
                MessageBox.Show("이메일 주소가 클립보드에 복사되었습니다.", "알림", MessageBoxButton.OK, MessageBoxImage.Information);
            }
            catch (Exception ex)
            {
                MessageBox.Show("복사 실패: " + ex.Message);
            }
        }

        /// <summary>
        /// 설치 폴더(우선)와 실행 폴더(폴백)를 기준으로 언어별 사용자 설명서를 기본 브라우저로 엽니다.
        /// 부서/배포 환경에서 파일이 없을 때 실패가 나지 않도록 후보 경로를 순차 확인합니다.
        /// </summary>
        public static void OpenUserGuide()
        {
            try
            {
                // Any language not starting with "ko" gets the English guide, e.g. "ko-KR" gives
                // ko and "ja-JP" gives en.
                string fileName = LanguageService.CurrentLanguage.StartsWith("ko", StringComparison.OrdinalIgnoreCase)
                    ? "UserGuide.ko.html"
                    : "UserGuide.en.html";

                string? path = ResolveUserGuidePath(fileName);
                if (string.IsNullOrEmpty(path) || !File.Exists(path))
                {
                    MessageBox.Show(LocalizationManager.Instance.InfoGuide_OpenFailed, LocalizationManager.Instance.Info_AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return;
                }

                // UseShellExecute must be true on .NET 8 so the HTML file opens in its associated
                // browser instead of being run as a program.
                Process.Start(new ProcessStartInfo { FileName = path, UseShellExecute = true });
            }
            catch (Exception ex)
            {
                MessageBox.Show(LocalizationManager.Instance.InfoGuide_OpenFailed + Environment.NewLine + ex.Message,
                    LocalizationManager.Instance.Info_AppDisplayName, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>사용자 설명서(html) 후보 경로를 순서대로 검증해 실제 존재하는 파일 경로를 반환합니다.</summary>
        private static string? ResolveUserGuidePath(string fileName)
        {
            var candidates = new List<string?>
            {
                AppContext.BaseDirectory
            };

            // Location can be empty when the app is published as a single file, so this candidate
            // is then skipped.
            string assemblyPath = Assembly.GetExecutingAssembly().Location;
            if (!string.IsNullOrEmpty(assemblyPath))
            {
                string? execFolder = Path.GetDirectoryName(assemblyPath);
                if (!string.IsNullOrEmpty(execFolder))
                {
                    candidates.Add(execFolder);
                }
            }

            // Base directory is tried before the assembly folder, and the first existing file
            // wins. Duplicate folders are compared case-insensitively, as Windows paths are.
            foreach (string? baseFolder in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (string.IsNullOrEmpty(baseFolder)) continue;
                string path = Path.Combine(baseFolder, "Resources", "Help", fileName);
                if (File.Exists(path)) return path;
            }

            return null;
        }

        private async void OnCheckUpdateClick(object sender, System.Windows.RoutedEventArgs e)
        {
            var window = Window.GetWindow(this);
            if (window != null)
            {
                // Holding Shift while clicking marks the check as manual.
                bool isManual = (Keyboard.Modifiers & ModifierKeys.Shift) == ModifierKeys.Shift;
                bool foundUpdate = await MainWindow.CheckNewVersion(window, false, isManual);
                // Up to date is reported only when no update was found and no error was shown.
                // With no host window, nothing is shown.
                if (!foundUpdate)
                {
                    MessageBox.Show("최신 버전입니다.", "업데이트 확인");
                }
            }
        }
    }
}
