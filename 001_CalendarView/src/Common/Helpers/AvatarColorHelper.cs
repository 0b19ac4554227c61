using System.Linq;
using System.Windows.Media;

namespace Common.Helpers
{
    public static class AvatarColorHelper
    {
        /// <summary>
        /// Picks a palette colour from the address's characters, so one address always gets the
        /// same colour.
        /// </summary>
        public static Brush Get(string email)
        {
            var palette = GoogleColorHelper.EventColors.Values.ToList();
            int sum = (email ?? "").Sum(c => (int)c);
            return new SolidColorBrush(palette[sum % palette.Count]);
        }
    }
}
