using System.ComponentModel;

namespace CalendarView.Models;

/// <summary>
/// 구글 캘린더 한 개의 기본 정보와 보기/숨김 상태를 나타내는 클래스.
/// </summary>
public sealed class LocalCalendar : INotifyPropertyChanged
{
    private string? _customName;

    /// <summary>
    /// Must be set when the object is created; null! only silences the nullable warning.
    /// </summary>
    public string Id { get; init; } = null!;
    public string? Summary { get; init; }

    /// <summary>
    /// Google Calendar API가 제공하는 액세스 권한 레벨.
    /// 값: freeBusyReader | reader | writer | owner
    /// </summary>
    public string? AccessRole { get; set; }

    /// <summary>
    /// 캘린더 색상 식별자. Google Calendar API가 제공하는 숫자형 colorId 문자열.
    /// </summary>
    public string? CalendarColorId { get; init; }

    /// <summary>주 캘린더 여부.</summary>
    public bool IsPrimary { get; init; }

    /// <summary>공유 캘린더 여부.</summary>
    public bool IsShared { get; init; }

    /// <summary>사용자가 지정한 커스텀 표시 이름. 비워두면 원본 Summary를 사용합니다.</summary>
    public string? CustomName
    {
        get => _customName;
        set
        {
            // Assigning the same value raises no events.
            if (_customName == value) return;
            _customName = value;
            OnPropertyChanged(nameof(CustomName));
            // DisplayName is computed from CustomName, so its bindings refresh only if it is
            // announced here too. A blank or whitespace-only name still falls back to Summary.
            OnPropertyChanged(nameof(DisplayName));
        }
    }

    /// <summary>실제 화면에 표시할 이름 (CustomName 우선, 없으면 Summary).</summary>
    public string DisplayName => !string.IsNullOrWhiteSpace(CustomName) ? CustomName! : Summary ?? "이름 없는 캘린더";

    /// <summary>
    /// New calendars start shown until hidden.
    /// </summary>
    private bool _isVisible = true;

    public bool IsVisible
    {
        get => _isVisible;
        set
        {
            if (_isVisible == value) return;
            _isVisible = value;
            OnPropertyChanged(nameof(IsVisible));
        }
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    private void OnPropertyChanged(string name) =>
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
