using System;
using System.Windows;
using System.Windows.Input;
using CalendarView.ViewModels;

namespace CalendarView.Views
{
    public partial class EventEditWindow : Window
    {
        public EventEditWindow(EventEditViewModel vm)
        {
            InitializeComponent();
            DataContext = vm;

            // VM 닫기 요청 시 창 닫기
            vm.RequestClose += () => Close();
            // The language event is static: without this every closed editor stays alive on it.
            Closed += (_, _) => Services.LanguageService.LanguageChanged -= vm.OnLanguageChanged;

            // 로드된 후 제목 TextBox에 포커스 (수정/조회 콤보 변경 시에는 포커스 이동 안 함)
            Loaded += (_, _) =>
            {
                // Only a new event that can be edited gets automatic focus on the title.
                if (vm != null && !vm.IsEditMode && vm.IsEditable)
                {
                    // Deferred at Input priority so the focus call runs after the current Loaded
                    // processing and is not overridden by later layout or focus handling.
                    Dispatcher.BeginInvoke(new Action(() =>
                    {
                        TitleTextBox.Focus();
                        // Places the caret at the end of any prefilled title; a null Text gives
                        // index 0.
                        TitleTextBox.CaretIndex = TitleTextBox.Text?.Length ?? 0;
                    }), System.Windows.Threading.DispatcherPriority.Input);
                }
            };
        }

        private void NumberOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
        {
            // Matches any run of non-digit characters; marking the event handled drops that input.
            var regex = new System.Text.RegularExpressions.Regex("[^0-9]+");
            e.Handled = regex.IsMatch(e.Text);
        }

        private void TimeComboBox_KeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Enter && sender is System.Windows.Controls.ComboBox cb)
            {
                // Enter 키로 결정 시 바인딩 소스 업데이트
                var binding = cb.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty);
                binding?.UpdateSource();
                // Reading back after writing lets the box show the value the source ended up
                // holding, in case the source changed or rejected the typed text.
                binding?.UpdateTarget();
                // The inner text box exists only in an editable ComboBox template; otherwise this
                // is null and nothing is selected.
                var textBox = cb.Template.FindName("PART_EditableTextBox", cb) as System.Windows.Controls.TextBox;
                textBox?.SelectAll();
            }
        }

        private void TimeComboBox_LostFocus(object sender, KeyboardFocusChangedEventArgs e)
        {
            // 포커스가 다른 컨트롤로 이동할 때 바인딩 소스 업데이트
            if (sender is System.Windows.Controls.ComboBox cb)
            {
                var binding = cb.GetBindingExpression(System.Windows.Controls.ComboBox.TextProperty);
                binding?.UpdateSource();
                binding?.UpdateTarget();
            }
        }
        private void Window_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // The borderless window can only be moved by dragging its body.
            if (e.LeftButton != MouseButtonState.Pressed) return;
            // DragMove throws if the button is no longer down; that case is ignored.
            try { DragMove(); } catch { }
        }
    }
}
