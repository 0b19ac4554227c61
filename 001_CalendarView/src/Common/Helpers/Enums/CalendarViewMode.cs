/*
 * The three layouts the calendar can show: month, week or day.
 */
namespace Common.Helpers.Enums
{
    public enum CalendarViewMode
    {
        Month,
        Week,
        Day
    }
}
