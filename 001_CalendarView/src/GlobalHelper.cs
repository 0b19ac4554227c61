using System;
using System.IO;
using System.Text.Json;
using Common.Helpers;

namespace CalendarView
{
    public static class GlobalHelper
    {
        /// <summary>Digits only; MySetting.Version shows it with a dot after the eighth.</summary>
        public const string ProgramVersion = "2026121401";

        public static MySetting mySetting = new MySetting();

        private static string SettingPath => Path.Combine(AppEnvironment.RootFolder, "setting.json");

        /// <summary>
        /// A missing or unreadable file leaves the defaults.
        /// </summary>
        public static void LoadSetting()
        {
            try
            {
                if (File.Exists(SettingPath))
                    mySetting = JsonSerializer.Deserialize<MySetting>(File.ReadAllText(SettingPath)) ?? new MySetting();
            }
            catch (Exception ex)
            {
                Helpers.DebugLogger.Log($"설정 파일 읽기 실패: {ex.Message}", Helpers.LogLevel.Error);
            }
        }

        public static void SaveSetting()
        {
            Directory.CreateDirectory(AppEnvironment.RootFolder);
            File.WriteAllText(SettingPath, JsonSerializer.Serialize(mySetting, new JsonSerializerOptions { WriteIndented = true }));
        }
    }

    /// <summary>An entry of MySetting.PatchNotes; nothing reads its contents yet.</summary>
    public class PatchNote
    {
    }
}
