/*
 * Exercises the repositories on a throwaway SQLite database: event search with expansion of
 * recurring series, calendar upserts that must not overwrite local-only settings, the account
 * service's sign-in and disconnect path across the account, token, event and calendar
 * repositories, and the auto-sync cooldown computed from stored sync state. Each test builds its
 * own TestDatabase, so no rows carry over from one test to the next.
 */
using CalendarView.Helpers;
using CalendarView.Models;
using CalendarView.Services.Google;

namespace CalendarView.Tests;

public class RepositoryTests
{
    [Fact]
    public void Search_expands_a_weekly_series_and_ignores_a_blank_keyword()
    {
        using var t = new TestDatabase();
        // The calendar row must exist before events are upserted into it; the same positional
        // argument order is decoded by the assertion in the upsert test below.
        t.Calendars.Upsert("cal", "Work", null!, "1", "owner", true, false, true);
        var start = DateTime.Today.AddDays(-10).AddHours(12);
        t.Events.Upsert(new CalendarEvent
        {
            Id = "series", CalendarId = "cal", Title = "Team standup", Start = start, End = start.AddMinutes(30),
            Recurrence = new List<string> { "RRULE:FREQ=WEEKLY;COUNT=6" }, IsMaster = true
        });
        // A plain event whose title lacks the keyword, so the search must leave it out.
        t.Events.Upsert(new CalendarEvent { Id = "other", CalendarId = "cal", Title = "Lunch", Start = start, End = start.AddHours(1) });
        // A batch save keeps the server's cancelled status, so that event stays out of the results.
        var tomorrow = DateTime.Today.AddDays(1);
        t.Events.SaveEvents(new[] { new CalendarEvent { Id = "gone", CalendarId = "cal", Title = "Standup (off)", Status = "cancelled", Start = tomorrow, End = tomorrow } });

        // The keyword is upper case while the titles are not, so this only finds the series if
        // matching ignores case.
        var found = t.Events.SearchByTitleOrDescription("STANDUP");

        // Two past occurrences are kept, then the future ones up to COUNT=6.
        Assert.Equal(Enumerable.Range(0, 6).Select(w => start.AddDays(7 * w)), found.Select(e => e.Start));
        Assert.All(found, e => Assert.True(e.IsVirtual && e.RecurringEventId == "series"));
        // An occurrence id is the series id, an underscore and the local start time, so an
        // occurrence at 12:00 ends in T120000.
        Assert.Equal("series_" + start.ToString("yyyyMMddTHHmmss"), found[0].Id);
        // Each occurrence keeps the master's 30-minute length.
        Assert.Equal(TimeSpan.FromMinutes(30), found[0].End - found[0].Start);
        // A keyword of only spaces yields nothing rather than every event.
        Assert.Empty(t.Events.SearchByTitleOrDescription("  "));
    }

    [Fact]
    public void Calendar_upsert_refreshes_server_fields_but_keeps_custom_name_and_visibility()
    {
        using var t = new TestDatabase();
        t.Calendars.Upsert("cal", "Old", null!, "1", "reader", false, true, true);
        // The custom name and the visibility flag are local settings that the next server upsert
        // must leave alone.
        t.Calendars.UpdateCustomName("cal", "Mine");
        t.Calendars.SetVisible("cal", false);

        // The assertion below shows where the arguments land: the second in Summary, the fourth to
        // seventh in CalendarColorId, AccessRole, IsPrimary and IsShared.
        t.Calendars.Upsert("cal", "New", null!, "5", "owner", true, false, true);

        var cal = Assert.Single(t.Calendars.GetAll());
        Assert.Equal(("New", "Mine", "5", "owner", true, false, false),
            (cal.Summary, cal.CustomName, cal.CalendarColorId, cal.AccessRole, cal.IsPrimary, cal.IsShared, cal.IsVisible));
        // GetVisibleStates yields one id and visibility pair per calendar.
        Assert.Equal(("cal", false), Assert.Single(t.Calendars.GetVisibleStates()));
    }

    [Fact]
    public void Account_sign_in_twice_keeps_one_account_and_one_token_and_disconnect_clears_all()
    {
        using var t = new TestDatabase();
        var service = new GoogleAccountService(t.Accounts, t.Tokens, t.Events, t.Calendars);
        var user = new GoogleUserInfo { Sub = "sub-1", Email = "a@example.com", Name = "A" };

        // The same Sub signs in twice with a new name and new tokens, and the second sign-in must
        // update the existing account and token rather than add new ones.
        service.HandleOAuthSuccess(user, new OAuthTokenResult { AccessToken = "t1", RefreshToken = "r1", ExpiresAt = DateTime.UtcNow, Scope = "s" });
        user.Name = "A2";
        service.HandleOAuthSuccess(user, new OAuthTokenResult { AccessToken = "t2", RefreshToken = "r2", ExpiresAt = DateTime.UtcNow, Scope = "s" });

        var account = Assert.Single(t.Accounts.GetAll());
        Assert.Equal(("A2", true), (account.DisplayName, account.IsActive));
        Assert.Equal("t2", t.Tokens.GetByAccountId(account.Id)!.AccessToken);

        t.Calendars.Upsert("cal", "Work", null!, "1", "owner", true, false, true);
        t.Events.Upsert(new CalendarEvent { Id = "e", CalendarId = "cal", Title = "x", Start = DateTime.Today, End = DateTime.Today });
        // Disconnect must remove the account along with every cached calendar and event.
        service.Disconnect();

        Assert.Null(t.Accounts.GetActive());
        Assert.False(t.Events.HasAny());
        Assert.Empty(t.Calendars.GetAll());
    }

    [Fact]
    public void Auto_sync_cooldown_is_zero_before_any_sync_then_the_rest_of_the_interval_after_the_latest()
    {
        using var t = new TestDatabase();
        // With no sync-state rows yet, the cooldown is zero, so an auto-sync may run at once.
        Assert.Equal(TimeSpan.Zero, SyncCooldownHelper.RemainingAfterLatestSync(t.SyncState, SyncCooldownHelper.AutoSyncIntervalMinutes));

        t.SyncState.Upsert("old", "t1", DateTimeOffset.UtcNow.AddMinutes(-40).ToString("o"));
        t.SyncState.Upsert("cal", "t2", DateTimeOffset.UtcNow.AddMinutes(-10).ToString("o"));

        var remaining = SyncCooldownHelper.RemainingAfterLatestSync(t.SyncState, SyncCooldownHelper.AutoSyncIntervalMinutes);
        // Only the latest sync counts: 10 minutes ago against the interval leaves about 20
        // minutes, and the range allows for the time the test takes to run; the 40-minute-old row
        // is ignored.
        Assert.InRange(remaining, TimeSpan.FromMinutes(19.5), TimeSpan.FromMinutes(20));
    }
}
