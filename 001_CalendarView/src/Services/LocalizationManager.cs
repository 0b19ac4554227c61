/*
 * Exposes every UI string as a read-only property of one shared instance, so XAML can bind to
 * LocalizationManager.Instance. Each getter looks its text up in the Strings resources each time
 * it is read, with no caching. When LanguageService reports a change, one PropertyChanged with an
 * empty name makes every binding read again in the new culture.
 */
using System.ComponentModel;
using CalendarView.Resources.Strings;

namespace CalendarView.Services
{
    /// <summary>
    /// UI strings in the current language, read from Strings.resx with Strings.Culture.
    /// </summary>
    public class LocalizationManager : INotifyPropertyChanged
    {
        /// <summary>
        /// The only instance. The private constructor prevents others, so the LanguageChanged
        /// subscription is made once and lasts as long as the process.
        /// </summary>
        public static LocalizationManager Instance { get; } = new();

        public event PropertyChangedEventHandler? PropertyChanged;

        private LocalizationManager()
        {
            // An empty name tells bindings that every property changed.
            LanguageService.LanguageChanged += () => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
        }

        // A missing key shows its own name instead of an empty text.
        private static string Get(string key) => Strings.ResourceManager.GetString(key, Strings.Culture) ?? key;

        /// <summary>
        /// Each key is the property's own name through nameof, so renaming a property renames the
        /// key it reads. Until the resx entry is renamed too, the bare name shows.
        /// </summary>
        public string AutoSyncBanner_FirstSyncSoon => Get(nameof(AutoSyncBanner_FirstSyncSoon));
        public string AutoSyncBanner_NotConnected => Get(nameof(AutoSyncBanner_NotConnected));
        public string AutoSyncBanner_SoonWithRemaining => Get(nameof(AutoSyncBanner_SoonWithRemaining));
        public string AutoSyncBanner_Syncing => Get(nameof(AutoSyncBanner_Syncing));
        public string AutoSyncBanner_WithSchedule => Get(nameof(AutoSyncBanner_WithSchedule));
        public string AutoSyncRemaining_Minutes => Get(nameof(AutoSyncRemaining_Minutes));
        public string AutoSyncRemaining_Seconds => Get(nameof(AutoSyncRemaining_Seconds));
        /// <summary>
        /// Strings are read fresh on each access. Code that keeps a returned string holds the old
        /// language after a switch; only bound properties update themselves.
        /// </summary>
        public string CalendarTitle_MonthOnly => Get(nameof(CalendarTitle_MonthOnly));
        public string CalendarTitle_Separator => Get(nameof(CalendarTitle_Separator));
        public string CalendarTitle_YearMonth => Get(nameof(CalendarTitle_YearMonth));
        public string EventEdit_AllDayUnit_Day => Get(nameof(EventEdit_AllDayUnit_Day));
        public string EventEdit_AllDayUnit_Week => Get(nameof(EventEdit_AllDayUnit_Week));
        public string EventEdit_Method_Alert => Get(nameof(EventEdit_Method_Alert));
        public string EventEdit_Method_Email => Get(nameof(EventEdit_Method_Email));
        public string EventEdit_Unit_Day => Get(nameof(EventEdit_Unit_Day));
        public string EventEdit_Unit_Hour => Get(nameof(EventEdit_Unit_Hour));
        public string EventEdit_Unit_Min => Get(nameof(EventEdit_Unit_Min));
        public string EventEdit_Unit_Week => Get(nameof(EventEdit_Unit_Week));
        public string InfoGuide_OpenFailed => Get(nameof(InfoGuide_OpenFailed));
        public string Info_AppDisplayName => Get(nameof(Info_AppDisplayName));
        /// <summary>
        /// When Strings.Culture is null the ResourceManager uses the current UI culture. A culture
        /// without an entry falls back to the neutral resources before the key name is returned.
        /// </summary>
        public string Modal_Title => Get(nameof(Modal_Title));
        public string Msg_ConfirmUnlinkGoogle => Get(nameof(Msg_ConfirmUnlinkGoogle));
        public string Msg_ConfirmUnlinkGoogle_Title => Get(nameof(Msg_ConfirmUnlinkGoogle_Title));
        public string Msg_CustomBg_RemoveAll_Body => Get(nameof(Msg_CustomBg_RemoveAll_Body));
        public string Msg_CustomBg_RemoveAll_Title => Get(nameof(Msg_CustomBg_RemoveAll_Title));
        public string Msg_CustomBg_RemoveBlocked_Body => Get(nameof(Msg_CustomBg_RemoveBlocked_Body));
        public string Msg_CustomBg_RemoveBlocked_Title => Get(nameof(Msg_CustomBg_RemoveBlocked_Title));
        public string Msg_CustomBg_RemoveOne_Body => Get(nameof(Msg_CustomBg_RemoveOne_Body));
        public string Msg_CustomBg_RemoveOne_Title => Get(nameof(Msg_CustomBg_RemoveOne_Title));
        public string Msg_CustomBg_SelectFirst => Get(nameof(Msg_CustomBg_SelectFirst));
        public string Msg_EditRequiresGoogle => Get(nameof(Msg_EditRequiresGoogle));
        public string Msg_FiveYearRange => Get(nameof(Msg_FiveYearRange));
        /// <summary>
        /// MainWindow shows this in its modal when connecting to Google fails, followed by the
        /// exception text on a second line when there is one.
        /// </summary>
        public string Msg_GoogleConnectFailed => Get(nameof(Msg_GoogleConnectFailed));
        public string Msg_GoogleScopeIncomplete_Body => Get(nameof(Msg_GoogleScopeIncomplete_Body));
        public string Msg_SyncCooldown => Get(nameof(Msg_SyncCooldown));
        public string Msg_SyncFailedFinal => Get(nameof(Msg_SyncFailedFinal));
        public string Msg_SyncQuotaExceeded => Get(nameof(Msg_SyncQuotaExceeded));
        public string SyncButton_Idle => Get(nameof(SyncButton_Idle));
        public string SyncButton_Progress => Get(nameof(SyncButton_Progress));
        public string Sync_NoHistory => Get(nameof(Sync_NoHistory));
        public string Toast_Dismiss_Btn => Get(nameof(Toast_Dismiss_Btn));
        public string Toast_Snooze_15min => Get(nameof(Toast_Snooze_15min));
        public string Toast_Snooze_1hr => Get(nameof(Toast_Snooze_1hr));
        public string Toast_Snooze_5min => Get(nameof(Toast_Snooze_5min));
        public string Toast_Snooze_Btn => Get(nameof(Toast_Snooze_Btn));
        /// <summary>
        /// Like every property here, this returns only the text for its key; it holds no state of
        /// its own.
        /// </summary>
        public string Transp_Busy => Get(nameof(Transp_Busy));
        public string Transp_Free => Get(nameof(Transp_Free));
        public string Tray_Exit => Get(nameof(Tray_Exit));
        public string Tray_Open => Get(nameof(Tray_Open));
        public string Tray_ResetPosition => Get(nameof(Tray_ResetPosition));
        public string Tray_Toast_Line1 => Get(nameof(Tray_Toast_Line1));
        public string Tray_Toast_Line2 => Get(nameof(Tray_Toast_Line2));
        public string Tray_Toast_Line3 => Get(nameof(Tray_Toast_Line3));
        /// <summary>
        /// ViewModeText_ keys follow the CalendarViewMode names, but nothing here maps a mode to
        /// its text.
        /// </summary>
        public string ViewModeText_Day => Get(nameof(ViewModeText_Day));
        public string ViewModeText_Month => Get(nameof(ViewModeText_Month));
        public string ViewModeText_Week => Get(nameof(ViewModeText_Week));
        /// <summary>
        /// Visibility_ and Transp_ texts are fetched by name only; any mapping from event values to
        /// them is made by their callers.
        /// </summary>
        public string Visibility_Default => Get(nameof(Visibility_Default));
        public string Visibility_Private => Get(nameof(Visibility_Private));
        public string Visibility_Public => Get(nameof(Visibility_Public));
    }
}
