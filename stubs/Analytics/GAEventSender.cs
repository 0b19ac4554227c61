// Stand-in for the analytics event sender: the analytics service is not rebuilt here, so each
// event is only written to the debug log.
using CalendarView.Helpers;

namespace Common.Helpers
{
    public static class GAEventSender
    {
        public static void SendEvent(string name, string value)
        {
            DebugLogger.Log($"[GA] {name} {value}".TrimEnd());
        }
    }
}
