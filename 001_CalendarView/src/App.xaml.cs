using System;
using System.Windows;
using System.Windows.Navigation;

namespace CalendarView
{
    public partial class App : Application
    {
        private bool _exitAtOnce;

        protected override void OnStartup(StartupEventArgs e)
        {
            // The browser's return link after sign-in starts a second copy, which has nothing to do.
            if (e.Args.Length > 0 && e.Args[0].StartsWith("calendarview://", StringComparison.OrdinalIgnoreCase))
            {
                _exitAtOnce = true;
                Shutdown();
                return;
            }

            base.OnStartup(e);
        }

        /// <summary>
        /// StartupUri is still loaded after OnStartup even when Shutdown was called there; cancelling
        /// this first navigation keeps MainWindow from being built at all.
        /// </summary>
        protected override void OnNavigating(NavigatingCancelEventArgs e)
        {
            if (_exitAtOnce)
                e.Cancel = true;

            base.OnNavigating(e);
        }
    }
}
