using System;
using System.IO;

namespace Common.Helpers
{
    public static class AppEnvironment
    {
        /// <summary>The app's data folder under the user's local application data.</summary>
        public static string RootFolder { get; } = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CalendarView");

        /// <summary>FileDataStore folder for the OAuth token (key "user").</summary>
        public static string GoogleTokenFolder { get; } = Path.Combine(RootFolder, "GoogleToken");
    }
}
