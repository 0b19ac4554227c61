/*
 * Turns Google Calendar colorId strings into WPF brushes. Static initializers build two fixed
 * palettes by numbering hex strings from "1" upward. GetEventBrush and GetCalendarBrush look a
 * colorId up in one of them. Each call returns a new SolidColorBrush, or the shared
 * Brushes.Transparent when the palette lacks that id.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows.Media;

namespace Common.Helpers
{
    /// <summary>
    /// Google Calendar's colour palettes, keyed by the colorId strings the API uses.
    /// </summary>
    public static class GoogleColorHelper
    {
        // Event colours 1–11: Lavender, Sage, Grape, Flamingo, Banana, Tangerine, Peacock,
        // Graphite, Blueberry, Basil, Tomato.
        public static readonly Dictionary<string, Color> EventColors = ToPalette(
            "#7986CB", "#33B679", "#8E24AA", "#E67C73", "#F6BF26", "#F4511E",
            "#039BE5", "#616161", "#3F51B5", "#0B8043", "#D50000");

        /// <summary>
        /// Calendar colours use their own numbering: the 24 entries get ids "1" to "24". The same
        /// id therefore names different colours here and in EventColors.
        /// </summary>
        public static readonly Dictionary<string, Color> CalendarColors = ToPalette(
            "#AC725E", "#D06B64", "#F83A22", "#FA573C", "#FF7537", "#FFAD46",
            "#42D692", "#16A765", "#7BD148", "#B3DC6C", "#FBE983", "#FAD165",
            "#92E1C0", "#9FE1E7", "#9FC6E7", "#4986E7", "#9A9CFF", "#B99AFF",
            "#C2C2C2", "#CABDBF", "#CCA6AC", "#F691B2", "#CD74E6", "#A47AE2");

        public static Brush GetEventBrush(string colorId) => ToBrush(EventColors, colorId);

        public static Brush GetCalendarBrush(string colorId) => ToBrush(CalendarColors, colorId);

        /// <summary>
        /// An id outside the palette gives Brushes.Transparent instead of throwing. Examples are
        /// "12" for event colours, or "" for a calendar the repository stored without a colour id.
        /// </summary>
        private static Brush ToBrush(Dictionary<string, Color> palette, string colorId) =>
            palette.TryGetValue(colorId, out var color) ? new SolidColorBrush(color) : Brushes.Transparent;

        /// <summary>
        /// Ids come from position, not from the data: the first hex string gets "1" and the third
        /// gets "3". Inserting or reordering an entry changes the colour of every later id.
        /// </summary>
        private static Dictionary<string, Color> ToPalette(params string[] hex) =>
            hex.Select((h, i) => (Id: (i + 1).ToString(), Color: (Color)ColorConverter.ConvertFromString(h)))
               .ToDictionary(x => x.Id, x => x.Color);

        public class EventColorOption
        {
            /// <summary>Null stands for the calendar's own colour.</summary>
            public string? Id { get; set; }
            public string Name { get; set; } = "";
            public Brush Brush { get; set; } = Brushes.Transparent;
        }
    }
}
