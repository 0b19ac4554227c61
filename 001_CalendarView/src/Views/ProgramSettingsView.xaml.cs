/*
 * Code-behind for a settings panel that handles the UI language, the first day of the week, the
 * text and shadow colors, and two background image lists: a default list and a user list. The
 * control shares the main window's DataContext, and most handlers reach its Calendar object
 * through dynamic binding. Selecting an item in either list only sets SelectedBackgroundImage as a
 * preview. Apply or a double-click copies that preview into BackgroundImagePath. Every remove path
 * refuses the applied background and deletes the cached thumbnail before removing the path from
 * CustomBackgrounds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Common.Helpers.Enums;
using Drawing = System.Drawing;
using Media = System.Windows.Media;
using WinForms = System.Windows.Forms;

namespace CalendarView.Views
{
    public partial class ProgramSettingsView : UserControl
    {
        /// <summary>UI 언어 콤보가 코드에서 초기 세팅되는 동안에는 SelectionChanged로 변경을 잡지 않음</summary>
        private bool _languageComboInitialized;

        public ProgramSettingsView()
        {
            InitializeComponent();

            // MainWindow의 DataContext 설정 (테마 바인딩을 위해)
            if (Application.Current.MainWindow != null)
            {
                // The DataContext is copied once, here. If no main window exists yet, the control
                // keeps whatever DataContext WPF lets it inherit, and the handlers below that test
                // for MainWindow or Calendar simply return.
                this.DataContext = Application.Current.MainWindow.DataContext;
            }

            // Both syncs run each time the panel becomes visible. Nothing runs when it is hidden.
            this.IsVisibleChanged += (_, _) =>
            {
                if (IsVisible) SyncLanguageCombo();
                // StartDay raises no PropertyChanged, so the box is read from it on each show.
                if (IsVisible && DataContext is MainWindow mw)
                    MondayStartCheckBox.IsChecked = mw.Calendar.StartDay == WeekStartDay.Monday;
            };
        }

        private void MondayStartCheckBox_Click(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is not MainWindow mainWindow) return;
            // Only an explicit true maps to Monday, so an unchecked or indeterminate (null) box
            // both give Sunday.
            mainWindow.Calendar.ChangeStartDay(MondayStartCheckBox.IsChecked == true
                ? WeekStartDay.Monday
                : WeekStartDay.Sunday);
        }

        private void SyncLanguageCombo()
        {
            // Setting SelectedItem below raises SelectionChanged. Clearing the flag first keeps
            // that call from re-applying the language and calling SaveOption.
            _languageComboInitialized = false;
            string current = Services.LanguageService.CurrentLanguage;
            foreach (object obj in LanguageComboBox.Items)
            {
                // Matches on the item's Tag text. For example, if the current language is "en",
                // the item tagged "en" is selected. If no Tag matches, the previous selection is
                // left unchanged.
                if (obj is ComboBoxItem item && item.Tag?.ToString() == current)
                {
                    LanguageComboBox.SelectedItem = item;
                    break;
                }
            }
            _languageComboInitialized = true;
        }

        private void LanguageComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (!_languageComboInitialized) return;

            // Items whose Tag is not a string are ignored here, even though SyncLanguageCombo
            // could still match them through ToString.
            if (LanguageComboBox.SelectedItem is ComboBoxItem item &&
                item.Tag is string tag)
            {
                Services.LanguageService.ChangeLanguage(tag);
                if (Application.Current.MainWindow is MainWindow mw)
                {
                    // The option is saved through Application.Current.MainWindow, not through this
                    // control's DataContext.
                    mw.SaveOption();
                }
            }
        }

        private void OnAddCustomImageClick(object sender, RoutedEventArgs e)
        {
            dynamic? viewModel = this.DataContext;
            // Calendar is resolved at runtime, so any DataContext that exposes it works. A null
            // DataContext or a null Calendar ends the handler here.
            if (viewModel?.Calendar == null) return;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = "배경 이미지 추가 (다중 선택 가능)",
                Filter = "이미지 파일 (*.jpg;*.jpeg;*.png)|*.jpg;*.jpeg;*.png",
                Multiselect = true
            };

            if (openFileDialog.ShowDialog() == true)
            {
                string[] filenames = openFileDialog.FileNames;
                string? lastAdded = null;

                // Paths already in the list are skipped. For example, picking a, b and c when b is
                // already present adds a and c, and c becomes the selected, scrolled-to item. If
                // every pick is a duplicate, the selection stays as it was.
                foreach (string filename in filenames)
                {
                    if (!viewModel.Calendar.CustomBackgrounds.Contains(filename))
                    {
                        viewModel.Calendar.CustomBackgrounds.Add(filename);
                        lastAdded = filename;
                    }
                }

                if (lastAdded != null)
                {
                    viewModel.Calendar.SelectedBackgroundImage = lastAdded;
                    // The list items are the path strings themselves, so the path can be passed
                    // directly to ScrollIntoView.
                    CustomListBox.ScrollIntoView(lastAdded);
                }
            }
        }

        private void OnApplyBackgroundClick(object sender, RoutedEventArgs e)
        {
            dynamic? viewModel = this.DataContext;

            // 선택된 배경을 실제 배경 경로에 적용
            if (viewModel != null && viewModel.Calendar.SelectedBackgroundImage != null)
            {
                // This handler, also reached by a double-click, is the only place here that turns
                // the preview into the applied background.
                viewModel.Calendar.BackgroundImagePath = viewModel.Calendar.SelectedBackgroundImage;
            }
        }

        /// <summary>
        /// 기본 배경 리스트에서 선택하면 커스텀 리스트 선택을 해제하고 배경화면에 적용합니다.
        /// </summary>
        private void DefaultListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // Clearing this list from CustomListBox_SelectionChanged raises this event with no
            // added items. The check stops that from feeding back, so the two lists do not keep
            // clearing each other.
            if (e.AddedItems.Count > 0)
            {
                // 커스텀 리스트의 선택을 해제하여 하이라이트를 제거합니다.
                CustomListBox.SelectedIndex = -1;

                dynamic? viewModel = this.DataContext;
                if (viewModel?.Calendar != null)
                {
                    // A non-string item yields null, which clears the preview.
                    viewModel.Calendar.SelectedBackgroundImage = e.AddedItems[0] as string;
                }
            }
        }

        /// <summary>
        /// 마우스 휠 스크롤을 캘린더 전체 스크롤뷰어로 전달합니다.
        /// </summary>
        private void CustomListBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
        {
            if (RootScrollViewer == null) return;

            // Marking the event handled keeps the list's own scroller from consuming the wheel, so
            // the outer viewer moves instead.
            e.Handled = true;

            double newOffset = RootScrollViewer.VerticalOffset - e.Delta;

            // The offset is clamped to the scrollable range. For example, offset 300 with Delta
            // 120 gives 180, while offset 50 with Delta 120 gives -70, which is clamped to 0.
            newOffset = Math.Max(0, Math.Min(newOffset, RootScrollViewer.ScrollableHeight));
            RootScrollViewer.ScrollToVerticalOffset(newOffset);
        }

        /// <summary>
        /// 사용자 배경 목록 선택 시 배경화면에 적용합니다.
        /// </summary>
        private void CustomListBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            if (e.AddedItems.Count > 0)
            {
                DefaultListBox.SelectedIndex = -1;

                dynamic? viewModel = this.DataContext;
                if (viewModel?.Calendar != null)
                {
                    viewModel.Calendar.SelectedBackgroundImage = e.AddedItems[0] as string;
                }
            }
        }

        private void OnRemoveCustomImageClick(object sender, RoutedEventArgs e)
        {
            if (sender is not MenuItem menuItem) return;

            // The path comes from the menu item's Tag, not from the list selection, so an item
            // that is not selected can still be removed.
            string? filepath = menuItem.Tag as string;
            if (string.IsNullOrEmpty(filepath)) return;

            dynamic? viewModel = this.DataContext;
            if (viewModel?.Calendar?.CustomBackgrounds == null) return;

            // 현재 적용된 배경이면 삭제 불가
            if (filepath == viewModel.Calendar.BackgroundImagePath)
            {
                System.Windows.MessageBox.Show(
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveBlocked_Body,
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveBlocked_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (System.Windows.MessageBox.Show(
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveOne_Body,
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveOne_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // The cached thumbnail for the source is removed before the path leaves the
                // collection.
                Helpers.BackgroundThumbnailCache.TryDeleteThumbnailForSource(filepath);
                viewModel.Calendar.CustomBackgrounds.Remove(filepath);

                // 삭제한 이미지가 미리보기로 선택되어 있었다면 선택 해제
                if (viewModel.Calendar.SelectedBackgroundImage == filepath)
                {
                    viewModel.Calendar.SelectedBackgroundImage = null;
                    // The list selection is reset only when the removed path was also the current
                    // preview.
                    CustomListBox.SelectedIndex = -1;
                }
            }
        }

        private void OnClearCustomImagesClick(object sender, RoutedEventArgs e)
        {
            // Unlike the dynamic handlers, this one requires a MainWindow DataContext. It also
            // returns silently when the list is already empty.
            if (this.DataContext is not MainWindow mainWindow || mainWindow.Calendar?.CustomBackgrounds == null || mainWindow.Calendar.CustomBackgrounds.Count == 0)
                return;

            // 확인창
            if (System.Windows.MessageBox.Show(
                Services.LocalizationManager.Instance.Msg_CustomBg_RemoveAll_Body,
                Services.LocalizationManager.Instance.Msg_CustomBg_RemoveAll_Title,
                MessageBoxButton.YesNo,
                MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                // 사용자 이미지들과 캐시를 모두 삭제 (현재 적용된 배경은 단건 삭제처럼 유지)
                foreach (string imagePath in mainWindow.Calendar.CustomBackgrounds.ToList())
                {
                    // The applied background is kept. For example, with three items, one of them
                    // applied, a single item remains afterwards.
                    if (imagePath == mainWindow.Calendar.BackgroundImagePath) continue;
                    Helpers.BackgroundThumbnailCache.TryDeleteThumbnailForSource(imagePath);
                    mainWindow.Calendar.CustomBackgrounds.Remove(imagePath);
                }

                // The preview is cleared even when it pointed at the kept, applied image.
                mainWindow.Calendar.SelectedBackgroundImage = null;
                
                // 선택 해제
                CustomListBox.SelectedIndex = -1;
            }
        }

        private void OnListBoxDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // 더블클릭된 요소가 아이템인지 확인 (빈 영역 클릭 제외)
            DependencyObject? clickedObject = (DependencyObject?)e.OriginalSource;
            // Walks up the visual tree from the clicked element until it reaches a ListBoxItem.
            // Clicks on empty space or chrome reach null and do nothing.
            while (clickedObject != null && clickedObject is not ListBoxItem)
            {
                clickedObject = System.Windows.Media.VisualTreeHelper.GetParent(clickedObject);
            }

            if (clickedObject is ListBoxItem)
            {
                // Null arguments are acceptable here because OnApplyBackgroundClick reads neither.
                // The first click of the double-click has already set the preview through
                // SelectionChanged.
                OnApplyBackgroundClick(null!, null!);
            }
        }

        private void OnBaseColorChangeClick(object sender, RoutedEventArgs e)
        {
            dynamic? viewModel = this.DataContext;
            if (viewModel?.Calendar == null) return;

            WinForms.ColorDialog colorDialog = new WinForms.ColorDialog();
            // 현재 Brush 색상을 초기값으로 설정
            var rawColor = viewModel.Calendar.CalendarTextColor.Color;
            // WPF and WinForms colors are separate types, so the A, R, G and B channels are copied
            // one by one in each direction.
            colorDialog.Color = Drawing.Color.FromArgb(rawColor.A, rawColor.R, rawColor.G, rawColor.B);

            if (colorDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                var newColor = colorDialog.Color;
                // A new brush is assigned instead of editing the old one, so the change goes
                // through the CalendarTextColor setter.
                viewModel.Calendar.CalendarTextColor = new SolidColorBrush(
                    Media.Color.FromArgb(newColor.A, newColor.R, newColor.G, newColor.B)
                );
            }
        }

        private void OnShadowColorChangeClick(object sender, RoutedEventArgs e)
        {
            dynamic? viewModel = this.DataContext;
            if (viewModel?.Calendar == null) return;

            WinForms.ColorDialog colorDialog = new WinForms.ColorDialog();
            // Follows the same round trip as OnBaseColorChangeClick, but for CalendarShadowColor.
            var rawColor = viewModel.Calendar.CalendarShadowColor.Color;
            colorDialog.Color = Drawing.Color.FromArgb(rawColor.A, rawColor.R, rawColor.G, rawColor.B);

            if (colorDialog.ShowDialog() == WinForms.DialogResult.OK)
            {
                var newColor = colorDialog.Color;
                viewModel.Calendar.CalendarShadowColor = new SolidColorBrush(
                    Media.Color.FromArgb(newColor.A, newColor.R, newColor.G, newColor.B)
                );
            }
        }

        private void CustomListBox_KeyDown(object sender, System.Windows.Input.KeyEventArgs e)
        {
            // Delete 키로 선택 항목 삭제
            if (e.Key == System.Windows.Input.Key.Delete)
            {
                // Only the Delete key is acted on, and the event is not marked handled.
                DeleteSelectedImage();
            }
        }

        private void OnDeleteSelectedCustomImageClick(object sender, RoutedEventArgs e)
        {
            DeleteSelectedImage();
        }

        /// <summary>
        /// 현재 선택된 사용자 이미지를 삭제합니다. (Delete 키 또는 삭제 버튼)
        /// </summary>
        private void DeleteSelectedImage()
        {
            dynamic? viewModel = this.DataContext;
            if (viewModel?.Calendar == null) return;

            // Selecting in the default list clears this list, so with a default image chosen there
            // is nothing to delete and the message is shown.
            string? selectedCustomImage = CustomListBox.SelectedItem as string;
            if (string.IsNullOrEmpty(selectedCustomImage))
            {
                System.Windows.MessageBox.Show(
                    Services.LocalizationManager.Instance.Msg_CustomBg_SelectFirst,
                    Services.LocalizationManager.Instance.Modal_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);
                return;
            }

            // 현재 적용된 배경이면 삭제 불가
            if (selectedCustomImage == viewModel.Calendar.BackgroundImagePath)
            {
                System.Windows.MessageBox.Show(
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveBlocked_Body,
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveBlocked_Title,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            if (System.Windows.MessageBox.Show(
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveOne_Body,
                    Services.LocalizationManager.Instance.Msg_CustomBg_RemoveOne_Title,
                    MessageBoxButton.YesNo,
                    MessageBoxImage.Question) == MessageBoxResult.Yes)
            {
                Helpers.BackgroundThumbnailCache.TryDeleteThumbnailForSource(selectedCustomImage);
                viewModel.Calendar.CustomBackgrounds.Remove(selectedCustomImage);

                // 선택 상태를 초기화하여 제목이 중복 표시되거나 이전 이미지가 유지되는 현상 방지
                CustomListBox.SelectedItem = null;
                // As in OnRemoveCustomImageClick, a later Apply cannot set the removed path.
                if (viewModel.Calendar.SelectedBackgroundImage == selectedCustomImage)
                    viewModel.Calendar.SelectedBackgroundImage = null;
            }
        }
    }
}
