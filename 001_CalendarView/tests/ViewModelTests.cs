/*
 * Tests view-model logic without a UI: converting reminder minutes to and from value, unit and
 * time-of-day choices, fitting a day cell's events to its measured height with phantom lanes and a
 * more badge, and switching lunar text and localized strings with the language.
 */
using CalendarView.Models;
using CalendarView.Services;
using CalendarView.ViewModels;

namespace CalendarView.Tests;

public class ViewModelTests
{
    [Theory]
    [InlineData(900, true, 1, 0, 540)]     // one day before at 9:00
    [InlineData(20160, true, 2, 1, 0)]    // two weeks before at 0:00
    [InlineData(120, false, 2, 1, -1)]    // two hours
    [InlineData(20160, false, 2, 3, -1)]  // two weeks
    [InlineData(45, false, 45, 0, -1)]    // minutes
    public void Reminder_minutes_round_trip(int minutes, bool allDay, int value, int unit, int alertMinuteOfDay)
    {
        // The method named email is expected at index 1.
        var item = ReminderItemViewModel.FromMinutes("email", minutes, null!, allDay);

        Assert.Equal(1, item.SelectedMethodIndex);
        Assert.Equal(value, item.TimeValue);
        Assert.Equal(unit, allDay ? item.SelectedAllDayUnitIndex : item.SelectedUnitIndex);
        if (allDay)
            Assert.Equal(DateTime.Today.AddMinutes(alertMinuteOfDay).ToString("tt h:mm"), item.SelectedTimeText);
        Assert.Equal(minutes, item.GetTotalMinutes());
    }

    [Fact]
    public void Day_cell_fits_events_to_its_height_with_more_badge_and_phantom_lanes()
    {
        var day = new CalendarDayViewModel(new Dictionary<string, string>()) { Date = DateTime.Today };
        // An all-day event in lane 1 leaves lane 0 to a phantom; timed events fill what is left.
        day.Events.Add(new CalendarEvent { Id = "all", Title = "Trip", IsAllDay = true, AllDayLane = 1, Start = DateTime.Today, End = DateTime.Today });
        for (int i = 0; i < 4; i++)
            day.Events.Add(new CalendarEvent { Id = "t" + i, Title = "T" + i, Start = DateTime.Today.AddHours(9 + i), End = DateTime.Today.AddHours(10 + i) });

        Assert.Empty(day.VisibleEvents);   // nothing shows before the cell is measured
        // Before measuring, all five events count as hidden.
        Assert.Equal(5, day.MoreCount);

        day.UpdateVisibleItemCount(130, 3);   // (130 - 32 - 16) / 24 = 3 slots with the badge

        var visible = day.VisibleEvents.ToList();
        // The three slots go to the phantom for lane 0, the all-day event and t0, leaving t1 to t3
        // hidden, so MoreCount is 3; the phantom takes a slot but is never counted.
        Assert.Equal(3, visible.Count);
        Assert.True(visible[0].IsPhantom);
        Assert.Equal(new[] { "all", "t0" }, visible.Skip(1).Select(e => e.Id));
        Assert.True(day.HasMore);
        Assert.Equal(3, day.MoreCount);

        day.UpdateVisibleItemCount(130, 1);   // smaller text, same height: (130 - 32) / 18 = 5 slots
        // The five slots hold the phantom, the all-day event and t0 to t2, leaving only t3 hidden.
        Assert.Equal((5, 1), (day.VisibleEvents.Count(), day.MoreCount));

        day.UpdateVisibleItemCount(300, 3);   // room for every event
        // Six items are the phantom plus all five events.
        Assert.Equal(6, day.VisibleEvents.Count());
        Assert.False(day.HasMore);

        // Replacing an item in Events must refresh VisibleEvents by itself, without another
        // measuring call.
        day.Events[1] = new CalendarEvent { Id = "t9", Title = "New", Start = DateTime.Today.AddHours(8), End = DateTime.Today.AddHours(9) };
        Assert.Contains(day.VisibleEvents, e => e.Id == "t9");
    }

    [Fact]
    public void Lunar_text_and_strings_follow_the_language()
    {
        // 2026-02-17 is the first day of the first lunar month.
        var day = new CalendarDayViewModel { Date = new DateTime(2026, 2, 17) };
        var loc = LocalizationManager.Instance;
        var changed = new List<string?>();
        // LocalizationManager is a shared instance, so this handler counts each notification
        // raised by a language change.
        loc.PropertyChanged += (_, e) => changed.Add(e.PropertyName);
        try
        {
            LanguageService.ChangeLanguage("ko-KR");
            var korean = (day.LunarText, loc.SyncButton_Idle);
            LanguageService.ChangeLanguage("en-US");
            var english = (day.LunarText, loc.SyncButton_Idle);

            Assert.Equal(("음 1.1", "동기화"), korean);
            Assert.Equal(("L 1/1", "Sync"), english);
            // Each change of language raises exactly one notification.
            Assert.Equal(2, changed.Count);
        }
        finally
        {
            // The shared manager is set back to Korean so that other tests start from the same
            // language.
            LanguageService.ChangeLanguage("ko-KR");
        }
    }
}
