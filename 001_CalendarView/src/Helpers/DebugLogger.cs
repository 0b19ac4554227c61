using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Windows.Media;

namespace CalendarView.Helpers;

public enum LogLevel
{
    Info, Success, Warning, Error
}

public class LogEntry
{
    public string? Timestamp { get; set; }
    public string? Message { get; set; }
    public LogLevel Level { get; set; }
    /// <summary>
    /// Hex ARGB strings for binding. Info and any unlisted level show white.
    /// </summary>
    public string Color => Level switch
    {
        LogLevel.Success => "#FF00FF00", // 초록
        LogLevel.Warning => "#FFFFD700", // 노랑
        LogLevel.Error => "#FFFF4500",   // 빨강
        _ => "#FFFFFFFF"                 // 흰색
    };
}

/// <summary>
/// Logs is observable, so a bound list updates when entries are added or removed.
/// </summary>
public static class DebugLogger
{
    // 로그를 담는 컬렉션 (자동 UI 알림 지원)
    public static ObservableCollection<LogEntry> Logs { get; } = new();

    public static void Log(
        string message,
        LogLevel level = LogLevel.Info,
        [CallerMemberName] string memberName = "",
        [CallerFilePath] string sourceFilePath = "",
        [CallerLineNumber] int sourceLineNumber = 0)
    {
        var entry = new LogEntry { Timestamp = DateTime.Now.ToString("HH:mm:ss.fff"), Message = message, Level = level };
        // Callers log from timer and worker threads; the log window syncs its binding on this lock.
        lock (Logs)
        {
            Logs.Add(entry);
        }
    }
}
