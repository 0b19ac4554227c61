/*
 * Keeps a WPF window reachable from a system tray icon with Open, reset-position and Exit menu
 * items. Closing the window is cancelled and turned into a hide while IsExit is false, and a toast
 * is shown whenever it is hidden that way. The owner reacts through the Show, Hide and Setup
 * events, which fire after the window has changed. Menu labels follow
 * LanguageService.LanguageChanged until Dispose unsubscribes.
 */
using CalendarView.Services;
using Microsoft.Toolkit.Uwp.Notifications;
using System.Drawing;
using System.Windows;
using System.Windows.Interop;
using Common.Native;
using WinFormsApp = System.Windows.Forms.Application;
using WinFormsContextMenuStrip = System.Windows.Forms.ContextMenuStrip;
using WinFormsNotifyIcon = System.Windows.Forms.NotifyIcon;
using WinFormsToolStripItem = System.Windows.Forms.ToolStripItem;
using WinFormsToolStripMenuItem = System.Windows.Forms.ToolStripMenuItem;
using WinFormsToolStripSeparator = System.Windows.Forms.ToolStripSeparator;
using WpfApp = System.Windows.Application;

namespace CalendarView.Helpers
{
    public class TrayHelper : IDisposable
    {
        private readonly Window _window;
        private readonly WinFormsNotifyIcon _notifyIcon;
        private readonly WinFormsContextMenuStrip _contextMenu;
        private readonly WinFormsToolStripMenuItem _openItem;
        private readonly WinFormsToolStripMenuItem _setupItem;
        private readonly WinFormsToolStripMenuItem _exitItem;

        public event Action? Show;
        public event Action? Hide;
        public event Action? Setup;

        /// <summary>
        /// While false, every window close is cancelled and becomes a hide; only the Exit menu item
        /// sets it here.
        /// </summary>
        public bool IsExit = false;

        public TrayHelper(Window window, string tooltip = "CalendarView")
        {
            _window = window ?? throw new ArgumentNullException(nameof(window));

            _notifyIcon = new WinFormsNotifyIcon
            {
                Icon = SystemIcons.Application,
                Text = tooltip,
                Visible = true
            };

            var loc = LocalizationManager.Instance;

            _openItem = new WinFormsToolStripMenuItem(loc.Tray_Open, null, OnShowClicked);
            _setupItem = new WinFormsToolStripMenuItem(loc.Tray_ResetPosition, null, OnSetupClicked);
            _exitItem = new WinFormsToolStripMenuItem(loc.Tray_Exit, null, OnExitClicked);

            _contextMenu = new WinFormsContextMenuStrip();
            _contextMenu.Items.Add(_openItem);
            _contextMenu.Items.Add(new WinFormsToolStripSeparator());
            _contextMenu.Items.Add(_setupItem);
            _contextMenu.Items.Add(new WinFormsToolStripSeparator());
            _contextMenu.Items.Add(_exitItem);
            _notifyIcon.ContextMenuStrip = _contextMenu;

            _notifyIcon.DoubleClick += (s, e) => DoubleClick();

            // 언어 변경 이벤트 구독
            LanguageService.LanguageChanged += OnLanguageChanged;

            // Hooked once for the window's life; this is the only place a user close is
            // intercepted.
            _window.Closing += (s, e) =>
            {
                if (!IsExit)
                {
                    e.Cancel = true;
                    HideMainWindow();

                    IntPtr hwnd = new WindowInteropHelper(_window).Handle;
                    User32.SetForegroundWindow(hwnd);
                }
            };
        }

        // 언어 변경 처리
        private void OnLanguageChanged()
        {
            var loc = LocalizationManager.Instance;
            _openItem.Text = loc.Tray_Open;
            _setupItem.Text = loc.Tray_ResetPosition;
            _exitItem.Text = loc.Tray_Exit;
        }

        public void HideMainWindow()
        {
            _window.Hide();
            // Re-asserts the tray icon so the hidden window stays reachable.
            _notifyIcon.Visible = true;

            if (!IsExit)
            {
                ShowTrayMoveToast();
            }

            Hide?.Invoke();
        }

        private void ShowTrayMoveToast()
        {
            var loc = LocalizationManager.Instance;

            new ToastContentBuilder()
                .AddText(loc.Tray_Toast_Line1)
                .AddText(loc.Tray_Toast_Line2)
                .AddText(loc.Tray_Toast_Line3)
                .Show();
        }

        public void DoubleClick()
        {
            ShowMainWindow();
            // Shows the window and then calls ShowDesktop, which toggles the desktop each time it
            // runs.
            ShowDesktop();
        }

        public void ShowMainWindow()
        {
            _window.Show();
            _window.WindowState = WindowState.Normal;
            _window.Activate();
            Show?.Invoke();
        }

        public void ShowDesktop()
        {
            // Late-bound COM call to the shell's ToggleDesktop; it relies on the Shell.Application
            // ProgID resolving to a type.
            Type? shellType = Type.GetTypeFromProgID("Shell.Application");
            object? shellObj = Activator.CreateInstance(shellType!);
            shellType!.InvokeMember("ToggleDesktop", System.Reflection.BindingFlags.InvokeMethod, null, shellObj, null);
        }

        private void OnShowClicked(object? sender, EventArgs e)
        {
            ShowMainWindow();
            ShowDesktop();
        }

        private void OnSetupClicked(object? sender, EventArgs e)
        {
            ShowMainWindow();
            // Setup fires only after the window is visible and activated.
            Setup?.Invoke();
        }

        private void OnExitClicked(object? sender, EventArgs e)
        {
            // Set before Shutdown so the Closing handler lets the window close instead of hiding
            // it.
            IsExit = true;
            _notifyIcon.Visible = false;
            _notifyIcon.Dispose();
            WpfApp.Current.Shutdown();
        }

        public void SetIcon(Icon? icon)
        {
            // Null leaves the current icon in place.
            if (icon != null)
            {
                _notifyIcon.Icon = icon;
            }
        }

        public void Dispose()
        {
            LanguageService.LanguageChanged -= OnLanguageChanged; // 구독 해제
            // Disposing removes the icon from the tray.
            _notifyIcon?.Dispose();
        }
    }
}
