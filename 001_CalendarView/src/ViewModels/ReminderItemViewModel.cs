/*
 * A view model for one reminder row of an event editor, holding a delivery method index, a lead
 * time with its unit, and for all-day events a time of day. TimeValue is clamped to a four-week
 * ceiling whenever it or a unit index changes, using the all-day unit list when IsAllDay is set.
 * GetTotalMinutes turns these fields into minutes before the event, and FromMinutes rebuilds them
 * from such a count. Option labels come from LocalizationManager, and every setter raises
 * PropertyChanged for binding.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Input;
using CalendarView.Services;

namespace CalendarView.ViewModels;

public class ReminderItemViewModel : INotifyPropertyChanged
{
    private int _selectedMethodIndex = 0;
    public int SelectedMethodIndex
    {
        get => _selectedMethodIndex;
        set { _selectedMethodIndex = value; OnPropertyChanged(nameof(SelectedMethodIndex)); }
    }

    public ObservableCollection<string> Methods { get; } = new ObservableCollection<string>();

    private int _selectedUnitIndex = 0;
    public int SelectedUnitIndex
    {
        get => _selectedUnitIndex;
        set 
        { 
            _selectedUnitIndex = value; 
            OnPropertyChanged(nameof(SelectedUnitIndex));
            // The TimeValue setter clamps again, using whichever unit index matches IsAllDay, so
            // the value ends within the bound of the current unit.
            TimeValue = EnforceBounds(TimeValue, _selectedUnitIndex);
        }
    }

    private int _selectedAllDayUnitIndex = 0; // 0 = days, 1 = weeks
    public int SelectedAllDayUnitIndex
    {
        get => _selectedAllDayUnitIndex;
        set 
        { 
            _selectedAllDayUnitIndex = value; 
            OnPropertyChanged(nameof(SelectedAllDayUnitIndex));
            TimeValue = EnforceBounds(TimeValue, _selectedAllDayUnitIndex);
        }
    }

    public ObservableCollection<string> Units { get; } = new ObservableCollection<string>();
    public ObservableCollection<string> AllDayUnits { get; } = new ObservableCollection<string>();

    private int _timeValue = 10;
    public int TimeValue
    {
        get => _timeValue;
        set 
        { 
            // In timed mode with minutes selected, setting 50000 stores 40320.
            _timeValue = EnforceBounds(value, IsAllDay ? SelectedAllDayUnitIndex : SelectedUnitIndex);
            OnPropertyChanged(nameof(TimeValue));
        }
    }

    private bool _isAllDay;
    public bool IsAllDay
    {
        get => _isAllDay;
        set { _isAllDay = value; OnPropertyChanged(nameof(IsAllDay)); }
    }

    /// <summary>
    /// The order of each Add fixes what an index means: method 0 is alert and 1 is email, as
    /// FromMinutes assumes, and units 0 to 3 are minutes, hours, days and weeks, as EnforceBounds
    /// and GetTotalMinutes assume. Clearing leaves the selected indexes untouched.
    /// </summary>
    public void RebuildLocalizedOptions()
    {
        var lm = LocalizationManager.Instance;
        Methods.Clear();
        Methods.Add(lm.EventEdit_Method_Alert);
        Methods.Add(lm.EventEdit_Method_Email);

        Units.Clear();
        Units.Add(lm.EventEdit_Unit_Min);
        Units.Add(lm.EventEdit_Unit_Hour);
        Units.Add(lm.EventEdit_Unit_Day);
        Units.Add(lm.EventEdit_Unit_Week);

        AllDayUnits.Clear();
        AllDayUnits.Add(lm.EventEdit_AllDayUnit_Day);
        AllDayUnits.Add(lm.EventEdit_AllDayUnit_Week);
    }

    private string _lastValidTime;
    private string _selectedTimeText;
    public string SelectedTimeText
    {
        get => _selectedTimeText;
        set 
        { 
            // Text that cannot be read as a time is replaced by the last accepted value, so the
            // field always holds formatted text.
            _selectedTimeText = FormatTimeInput(value, _lastValidTime);
            _lastValidTime = _selectedTimeText;
            OnPropertyChanged(nameof(SelectedTimeText)); 
        }
    }

    public ObservableCollection<string> TimeOptions { get; } = new ObservableCollection<string>();

    public ICommand RemoveCommand { get; set; }

    public ReminderItemViewModel()
    {
        // The default alert time is 9:00 AM today.
        _lastValidTime = DateTime.Today.AddHours(9).ToString("tt h:mm");
        _selectedTimeText = _lastValidTime;
        RebuildLocalizedOptions();
        
        DateTime baseTime = DateTime.Today;
        // There are 96 entries, one for each quarter hour from midnight to 23:45.
        for (int i = 0; i < 96; i++)
        {
            TimeOptions.Add(baseTime.ToString("tt h:mm"));
            baseTime = baseTime.AddMinutes(15);
        }
    }

    /// <summary>
    /// Negative values become 0. The bound 672 is 28 × 24 hours, and 40320 is 28 × 1440 minutes.
    /// </summary>
    private int EnforceBounds(int value, int unitIdx)
    {
        if (value < 0) return 0;

        if (IsAllDay)
        {
            // AllDay maximum should be 28 days or 4 weeks (1 month)
            if (unitIdx == 1) return Math.Min(value, 4); // Weeks
            return Math.Min(value, 28); // Days
        }
        else
        {
            switch(unitIdx)
            {
                case 3: return Math.Min(value, 4);   // Weeks (Max 4 weeks / 1 month)
                case 2: return Math.Min(value, 28);  // Days (Max 4 weeks)
                case 1: return Math.Min(value, 672); // Hours (Max 4 weeks)
                default: return Math.Min(value, 40320); // Minutes (Max 4 weeks)
            }
        }
    }

    private string FormatTimeInput(string input, string fallback)
    {
        // Null or blank input keeps the fallback.
        if (string.IsNullOrWhiteSpace(input)) return fallback;
        
        // 1. Pure numbers 0-24
        if (int.TryParse(input, out int hr))
        {
            if (hr >= 0 && hr <= 24)
            {
                // A bare integer is read as an hour, so "13" gives 1 PM. An integer outside 0 to
                // 24 falls through to DateTime parsing.
                if (hr == 24) hr = 0; // Standardize 24 goes to 12AM
                return DateTime.Today.AddHours(hr).ToString("tt h:mm");
            }
            // If out of basic bounds, continue checking other things below or return fallback
        }
        
        // 2. Standard DateTime parsing (handles "12 AM", "9:30", etc.)
        if (DateTime.TryParse(input, out DateTime dt))
        {
            // Only the time-of-day part of the parsed value is kept. Parsing and formatting use
            // the current culture.
            return dt.ToString("tt h:mm");
        }
        
        return fallback;
    }

    public int GetTotalMinutes()
    {
        if (IsAllDay)
        {
            // For all-day events, the result counts minutes from the alert time, some days
            // earlier, to the event's midnight start. For example, 1 day at 9:00 AM gives 1440 −
            // 540 = 900. An unreadable time counts as 9 AM.
            int days = SelectedAllDayUnitIndex == 1 ? TimeValue * 7 : TimeValue;
            if (!DateTime.TryParse(SelectedTimeText, out DateTime alertTime)) {
                alertTime = DateTime.Today.AddHours(9);
            }
            int alertMins = alertTime.Hour * 60 + alertTime.Minute;
            return (days * 24 * 60) - alertMins;
        }
        else
        {
            switch (SelectedUnitIndex)
            {
                case 1: return TimeValue * 60;
                case 2: return TimeValue * 24 * 60;
                case 3: return TimeValue * 7 * 24 * 60;
                default: return TimeValue;
            }
        }
    }

    public static ReminderItemViewModel FromMinutes(string method, int totalMinutes, ICommand removeCommand, bool isAllDay)
    {
        // IsAllDay is set in the initializer before TimeValue is assigned, so the clamps below use
        // the all-day bounds.
        var item = new ReminderItemViewModel 
        { 
            SelectedMethodIndex = method == "email" ? 1 : 0,
            RemoveCommand = removeCommand,
            IsAllDay = isAllDay
        };

        if (isAllDay)
        {
            // Rounding up finds the day whose alert time lands at or before the event. For
            // example, 900 gives ceil(0.625) = 1 day and alertMins = 1440 − 900 = 540, which is
            // 9:00 AM. A count of −540 gives 0 days with an alert time of 9:00 AM.
            int daysBefore = (int)Math.Ceiling(totalMinutes / (24.0 * 60.0));
            if (daysBefore < 0) daysBefore = 0;
            int alertMins = (daysBefore * 1440) - totalMinutes;
            if (alertMins < 0) {
                daysBefore = 0;
                alertMins = -totalMinutes;
            }

            // Whole weeks are shown in weeks, so 14 days becomes 2 weeks.
            if (daysBefore > 0 && daysBefore % 7 == 0) {
                item.TimeValue = daysBefore / 7;
                item.SelectedAllDayUnitIndex = 1; // Weeks
            } else {
                item.TimeValue = daysBefore;
                item.SelectedAllDayUnitIndex = 0; // Days
            }

            // Format alert time
            DateTime alertTime = DateTime.Today.AddMinutes(alertMins);
            // The text passes through the SelectedTimeText setter and is parsed again there.
            item.SelectedTimeText = alertTime.ToString("tt h:mm");
        }
        else
        {
            // The largest unit that divides the count evenly is chosen, so 2880 becomes 2 days and
            // 90 stays 90 minutes. Zero and negative counts take the minutes branch, where
            // negatives clamp to 0.
            if (totalMinutes > 0 && totalMinutes % 10080 == 0) { item.TimeValue = totalMinutes / 10080; item.SelectedUnitIndex = 3; }
            else if (totalMinutes > 0 && totalMinutes % 1440 == 0) { item.TimeValue = totalMinutes / 1440; item.SelectedUnitIndex = 2; }
            else if (totalMinutes > 0 && totalMinutes % 60 == 0) { item.TimeValue = totalMinutes / 60; item.SelectedUnitIndex = 1; }
            else { item.TimeValue = totalMinutes; item.SelectedUnitIndex = 0; }
        }
        return item;
    }

    public event PropertyChangedEventHandler PropertyChanged;
    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
