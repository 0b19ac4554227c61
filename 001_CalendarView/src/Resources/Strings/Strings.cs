using System.Globalization;
using System.Resources;

namespace CalendarView.Resources.Strings
{
    /// <summary>
    /// Strongly typed access to Strings.resx, written in the shape ResXFileCodeGenerator produces
    /// (the SDK does not generate it on Linux). Korean is the neutral language; en-US comes from
    /// the satellite assembly.
    /// </summary>
    internal class Strings
    {
        private static ResourceManager? _resourceMan;
        private static CultureInfo? _resourceCulture;

        internal Strings()
        {
        }

        /// <summary>The manager over the embedded CalendarView.Resources.Strings.Strings.resources.</summary>
        public static ResourceManager ResourceManager
        {
            get
            {
                if (_resourceMan is null)
                {
                    _resourceMan = new ResourceManager("CalendarView.Resources.Strings.Strings", typeof(Strings).Assembly);
                }
                return _resourceMan;
            }
        }

        /// <summary>The culture lookups use; null means the current UI culture.</summary>
        public static CultureInfo? Culture
        {
            get => _resourceCulture;
            set => _resourceCulture = value;
        }

        /// <summary>Lunar date label; {0} is the lunar month, {1} the lunar day.</summary>
        public static string Lunar_Format =>
            ResourceManager.GetString(nameof(Lunar_Format), _resourceCulture) ?? nameof(Lunar_Format);
    }
}
