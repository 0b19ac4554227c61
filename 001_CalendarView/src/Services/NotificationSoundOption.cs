/*
 * Lists the notification sound choices: none, the default, or a custom sound.
 */
namespace CalendarView.Services
{
    public enum NotificationSoundOption
    {
        None,
        Default,
        Custom
    }
}
