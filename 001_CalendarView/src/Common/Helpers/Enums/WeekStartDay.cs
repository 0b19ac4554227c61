/*
 * The weekday that opens each week row; MainWindow maps Monday to index 1.
 */
namespace Common.Helpers.Enums
{
    public enum WeekStartDay
    {
        Sunday,
        Monday
    }
}
