namespace Common.Helpers.Enums
{
    /// <summary>
    /// Where a cell sits on a multi-day bar; None for an event drawn in one cell.
    /// </summary>
    public enum MultiDayVisualType
    {
        None,
        Start,
        Middle,
        End
    }
}
