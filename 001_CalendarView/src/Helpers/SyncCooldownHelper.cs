/*
 * Works out sync timing: the time left in an interval since the latest recorded sync, or a random
 * whole-minute retry delay.
 */
using CalendarView.Interfaces;

namespace CalendarView.Helpers;

public static class SyncCooldownHelper
{
    public const double AutoSyncIntervalMinutes = 30;

    public static TimeSpan RemainingAfterLatestSync(
        ISyncStateRepository syncRepo,
        double intervalMinutes)
    {
        var latestUtc = syncRepo.GetLatestLastSyncUtc();
        if (latestUtc == null)
            return TimeSpan.Zero;

        var lastLocal = latestUtc.Value.ToLocalTime();
        var elapsed = DateTime.Now - lastLocal;
        var interval = TimeSpan.FromMinutes(intervalMinutes);

        if (elapsed >= interval)
            return TimeSpan.Zero;

        // Example: interval 30 minutes, last sync 12 minutes ago, returns 18 minutes.
        return interval - elapsed;
    }
    public static TimeSpan RandomSyncRetryDelay(int minMinutes = 1, int maxMinutes = 5)
    {
        if (maxMinutes < minMinutes)
            (minMinutes, maxMinutes) = (maxMinutes, minMinutes);

        // Next excludes its upper bound, hence the +1; the defaults give 1 to 5 minutes inclusive.
        int m = Random.Shared.Next(minMinutes, maxMinutes + 1);
        return TimeSpan.FromMinutes(m);
    }
}
