/*
 * Opens a URL through the shell so Windows hands it to its registered handler; blank input is
 * ignored.
 */
using System.Diagnostics;

namespace CalendarView.Helpers;

/// <summary>
/// 기본 브라우저로 URL을 연다.
/// </summary>
public static class BrowserLaunchHelper
{
    public static void OpenUrlInNewBrowserTab(string url)
    {
        if (string.IsNullOrWhiteSpace(url))
            return;
        Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
    }
}
