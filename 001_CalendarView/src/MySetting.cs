/*
 * Holds the calendar window's user settings as an object that raises PropertyChanged whenever a
 * value really changes, so bound UI can follow edits. Most properties store through SetProperty,
 * which compares the old and new value, stores the new one and notifies only on a difference.
 * Clone makes a separate copy by serializing to JSON and back, so a member reaches the copy only
 * if System.Text.Json can both write and read it. PatchNotes is skipped by the serializer, and
 * Version has no setter, so the copy gets a fresh empty collection and its own initial version
 * string.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using System.Text.Json;
using System.Windows.Input;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using Common.Helpers.Enums;

namespace CalendarView
{
    public class MySetting : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler? PropertyChanged;

        protected void OnPropertyChanged([CallerMemberName] string? propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// CallerMemberName fills propertyName with the calling setter's name, such as
        /// "WindowLeft", and that name is passed on explicitly. If it were not passed on,
        /// OnPropertyChanged would report "SetProperty" instead.
        /// </summary>
        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string? propertyName = null)
        {
            // Equal values return false with no event. For the List<string> properties the default
            // comparer compares references, so assigning the same list instance raises nothing.
            // Adding or removing items in place raises nothing either.
            if (EqualityComparer<T>.Default.Equals(storage, value)) return false;
            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }

        public MySetting Clone()
        {
            var json = JsonSerializer.Serialize(this);
            // An object serialized from this instance deserializes to a non-null MySetting, which
            // is what the null-forgiving operator relies on.
            return JsonSerializer.Deserialize<MySetting>(json)!;
        }

        private double _windowLeft = 100;
        public double WindowLeft { get => _windowLeft; set => SetProperty(ref _windowLeft, value); }

        private double _windowTop = 100;
        public double WindowTop { get => _windowTop; set => SetProperty(ref _windowTop, value); }

        private double _windowWidth = 1200;
        public double WindowWidth { get => _windowWidth; set => SetProperty(ref _windowWidth, value); }

        private double _windowHeight = 800;
        public double WindowHeight { get => _windowHeight; set => SetProperty(ref _windowHeight, value); }

        private double _windowOpacity = 100;
        public double WindowOpacity { get => _windowOpacity; set => SetProperty(ref _windowOpacity, value); }

        private string _windowState = "Normal";
        public string WindowState { get => _windowState; set => SetProperty(ref _windowState, value); }

        private int _windowHandle;
        public int WindowHandle { get => _windowHandle; set => SetProperty(ref _windowHandle, value); }

        private string _theme = "Light";
        public string Theme { get => _theme; set => SetProperty(ref _theme, value); }

        private bool _windowSnap;
        public bool WindowSnap { get => _windowSnap; set => SetProperty(ref _windowSnap, value); }

        private bool _windowTopMost;
        public bool WindowTopMost { get => _windowTopMost; set => SetProperty(ref _windowTopMost, value); }

        private string _backgroundImagePath = string.Empty;
        public string BackgroundImagePath { get => _backgroundImagePath; set => SetProperty(ref _backgroundImagePath, value); }

        private List<string> _customBackgrounds = new List<string>();
        public List<string> CustomBackgrounds { get => _customBackgrounds; set => SetProperty(ref _customBackgrounds, value); }

        private double _backgroundDimAlpha = 179;
        public double BackgroundDimAlpha { get => _backgroundDimAlpha; set => SetProperty(ref _backgroundDimAlpha, value); }

        private Color _calendarTextColor = Colors.White;
        public Color CalendarTextColor { get => _calendarTextColor; set => SetProperty(ref _calendarTextColor, value); }

        private Color _calendarShadowColor = Colors.Black;
        public Color CalendarShadowColor { get => _calendarShadowColor; set => SetProperty(ref _calendarShadowColor, value); }

        private double _dateTextSizeLevel = 3;
        public double DateTextSizeLevel { get => _dateTextSizeLevel; set => SetProperty(ref _dateTextSizeLevel, value); }

        private double _eventTextSizeLevel = 3;
        public double EventTextSizeLevel { get => _eventTextSizeLevel; set => SetProperty(ref _eventTextSizeLevel, value); }

        private double _totalViewFontSizeLevel = 3;
        public double TotalViewFontSizeLevel { get => _totalViewFontSizeLevel; set => SetProperty(ref _totalViewFontSizeLevel, value); }

        private double _opacityValue = 0.8;
        public double OpacityValue { get => _opacityValue; set => SetProperty(ref _opacityValue, value); }

        private bool _isWindowPinned = true;
        public bool IsWindowPinned { get => _isWindowPinned; set => SetProperty(ref _isWindowPinned, value); }

        private bool _isTotalViewExpanded = true;
        public bool IsTotalViewExpanded { get => _isTotalViewExpanded; set => SetProperty(ref _isTotalViewExpanded, value); }

        private bool _summaryShowPastEvents = true;
        public bool SummaryShowPastEvents { get => _summaryShowPastEvents; set => SetProperty(ref _summaryShowPastEvents, value); }

        private double _summaryPanelWidth = 300;
        public double SummaryPanelWidth { get => _summaryPanelWidth; set => SetProperty(ref _summaryPanelWidth, value); }

        /// <summary>
        /// These auto-properties bypass SetProperty, so changing them raises no PropertyChanged.
        /// BgScale starts at 1.0 while the offsets start at 0.
        /// </summary>
        public double BgLeft { get; set; }
        public double BgTop { get; set; }
        public double BgScale { get; set; } = 1.0;

        private bool _useAutoStart = true;
        public bool AutoStart 
        { 
            get => _useAutoStart; 
            set => SetProperty(ref _useAutoStart, value); 
        }

        private bool _useAutoUpdate = true;
        public bool AutoUpdate 
        { 
            get => _useAutoUpdate; 
            set => SetProperty(ref _useAutoUpdate, value); 
        }

        private string _updateUrl = "http://localhost:8080/version.json";
        public string UpdateUrl { get => _updateUrl; set => SetProperty(ref _updateUrl, value); }

        /// <summary>
        /// The setter writes the field directly, so no change notification is raised. Until it is
        /// assigned, the value is DateTime.MinValue.
        /// </summary>
        private DateTime _updateProhibitionPeriod;
        public DateTime UpdateProhibitionPeriod
        {
            get => _updateProhibitionPeriod;
            set => _updateProhibitionPeriod = value;
        }

        private bool _firstRun = true;
        public bool FirstRun 
        { 
            get => _firstRun; 
            set => SetProperty(ref _firstRun, value); 
        }

        /// <summary>
        /// The field is set from GlobalHelper.ProgramVersion when the object is constructed.
        /// Version has no setter, so a version value in loaded JSON never replaces it.
        /// </summary>
        private string _version = GlobalHelper.ProgramVersion;
        public string Version
        {
            get
            {
                // Strings that are null, empty or shorter than 8 characters come back unchanged.
                // Longer strings get a dot after the eighth character: "ABCDEFGH12" becomes
                // "ABCDEFGH.12". A string of exactly 8 characters gets a trailing dot, so
                // "ABCDEFGH" becomes "ABCDEFGH.".
                if (string.IsNullOrEmpty(_version) || _version.Length < 8)
                    return _version;
                try
                {
                    var part1 = _version.Substring(0, 8);
                    var part2 = _version.Length > 8 ? _version.Substring(8) : "";
                    return part1 + "." + part2;
                }
                catch { return _version; }
            }
        }

        /// <summary>
        /// JsonIgnore keeps the notes out of saved JSON and out of Clone's copy. The property is
        /// get-only, so callers fill the existing collection instead of replacing it.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore]
        public ObservableCollection<PatchNote> PatchNotes { get; } = new ObservableCollection<PatchNote>();

        private bool _useAppHotkey = true;
        public bool UseAppHotkey { get => _useAppHotkey; set => SetProperty(ref _useAppHotkey, value); }

        private Key _appKey = Key.OemComma;
        public Key AppKey { get => _appKey; set => SetProperty(ref _appKey, value); }

        /// <summary>
        /// The flags combine, so the default hotkey needs both Control and Alt held together with
        /// AppKey.
        /// </summary>
        private ModifierKeys _appModifiers = ModifierKeys.Control | ModifierKeys.Alt;
        public ModifierKeys AppModifiers { get => _appModifiers; set => SetProperty(ref _appModifiers, value); }

        /// <summary>
        /// The list is replaced only through the setter. Edits made in place are not announced, for
        /// the same reason given at the equality check in SetProperty.
        /// </summary>
        private List<string> _hiddenCalendarIds = new List<string>();
        public List<string> HiddenCalendarIds { get => _hiddenCalendarIds; set => SetProperty(ref _hiddenCalendarIds, value); }

        private string _language = "ko-KR";
        public string Language { get => _language; set => SetProperty(ref _language, value); }

        private bool _showLunar = true;
        public bool ShowLunar { get => _showLunar; set => SetProperty(ref _showLunar, value); }

        private bool _dimPastEvents = true;
        public bool DimPastEvents { get => _dimPastEvents; set => SetProperty(ref _dimPastEvents, value); }

        /// <summary>
        /// StartDay defaults to Sunday, and it is stored as a WeekStartDay enum value rather than a
        /// string, unlike Theme and Language.
        /// </summary>
        private WeekStartDay _startDay = WeekStartDay.Sunday;
        public WeekStartDay StartDay { get => _startDay; set => SetProperty(ref _startDay, value); }
    }
}
