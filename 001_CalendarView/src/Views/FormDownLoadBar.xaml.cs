using System;
using System.Windows;
using System.Windows.Controls;

namespace CalendarView.Views
{
    /// <summary>
    /// FormDownLoadBar.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class FormDownLoadBar : Window
    {
        public FormDownLoadBar()
        {
            InitializeComponent();
        }

        /// <summary>
        /// 지정된 백분율로 진행률 바를 업데이트합니다.
        /// </summary>
        /// <param name="percent">0에서 100 사이의 백분율</param>
        /// <returns>성공 여부</returns>
        public bool SetProgress(double percent)
        {
            try
            {
                // 0-100 범위 검증
                if (percent < 0) percent = 0;
                // NaN fails both comparisons and is passed on unchanged.
                if (percent > 100) percent = 100;

                // UI 스레드에서 업데이트
                if (!Dispatcher.CheckAccess())
                {
                    // Invoke is synchronous, so the calling thread waits until the UI thread has
                    // applied the clamped value.
                    Dispatcher.Invoke(() =>
                    {
                        this.progressBar.Value = percent;
                        UpdatePercentText();
                    });
                }
                else
                {
                    this.progressBar.Value = percent;
                    UpdatePercentText();
                }

                return true;
            }
            catch
            {
                // Any exception from the update, including one raised through the marshalled call,
                // is reported as false instead of being thrown.
                return false;
            }
        }

        /// <summary>
        /// IsIndeterminate 상태 설정 - 스레드 안전
        /// </summary>
        /// <param name="indeterminate">IsIndeterminate 상태 (true: 진행률 알 수 없음)</param>
        /// <returns>성공 여부</returns>
        public bool SetIndeterminate(bool indeterminate)
        {
            try
            {
                // UI 스레드에서 업데이트
                if (!Dispatcher.CheckAccess())
                {
                    Dispatcher.Invoke(() => progressBar.IsIndeterminate = indeterminate);
                }
                else
                {
                    progressBar.IsIndeterminate = indeterminate;
                }

                // SetDescription marshals by itself, so it is called directly. Leaving the
                // indeterminate state brings the percent text back but does not restore the
                // earlier description.
                if (indeterminate)
                    SetDescription("다운로드 중...");
                else if (!Dispatcher.CheckAccess())
                    Dispatcher.Invoke(() => UpdatePercentText());
                else
                    UpdatePercentText();

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// 설명 텍스트 설정
        /// </summary>
        /// <param name="text">표시할 텍스트</param>
        public void SetDescription(string text)
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => tbDescription.Text = text);
            }
            else
            {
                tbDescription.Text = text;
            }
        }

        private void UpdatePercentText()
        {
            // Math.Round uses banker's rounding by default, so 12.5 shows "12%" and 13.5 shows
            // "14%". Must run on the UI thread.
            tbPercent.Text = $"{Math.Round(progressBar.Value)}%";
        }
    }
}
