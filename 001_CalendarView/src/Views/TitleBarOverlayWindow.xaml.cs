using System.Windows;

namespace CalendarView.Views
{
    public partial class TitleBarOverlayWindow : Window
    {
        private readonly MainWindow _owner;

        public TitleBarOverlayWindow(MainWindow owner)
        {
            InitializeComponent();
            _owner = owner;
            DataContext = owner;
        }

        public void UpdatePosition()
        {
            // Right edge sits 8 px inside the owner's; owner Left 100, Width 800 gives 772.
            Left = _owner.Left + _owner.Width - Width - 8;
            Top = _owner.Top + 8;
        }

        // Closing the owner hides it to the tray (TrayHelper turns the close into a hide).
        private void CloseButton_Click(object sender, RoutedEventArgs e) => _owner.Close();
    }
}
