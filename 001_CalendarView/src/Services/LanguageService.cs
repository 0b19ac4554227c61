using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using CalendarView.Resources.Strings;

namespace CalendarView.Services
{
    /// <summary>
    /// 앱 실행 중 언어를 즉시 변경하는 정적 서비스
    /// </summary>
    public static class LanguageService
    {
        /// <summary>지원 언어 목록: (cultureName, displayName)</summary>
        public static IReadOnlyList<(string Culture, string DisplayName)> SupportedLanguages { get; } =
            new[]
            {
                ("ko-KR", "한국어"),
                ("en-US", "English"),
            };

        /// <summary>현재 적용된 UI 언어 코드 (예: "ko-KR")</summary>
        public static string CurrentLanguage => CultureInfo.CurrentUICulture.Name;

        /// <summary>언어 변경 시 발생하는 이벤트 (ViewModel 구독용)</summary>
        public static event Action? LanguageChanged;

        /// <summary>
        /// 런타임 중 언어를 변경합니다.
        /// 스레드 컬처 + Strings.Culture 설정을 한 번에 수행합니다.
        /// </summary>
        public static void ChangeLanguage(string cultureName)
        {
            // If this throws, nothing below runs and the culture stays as it was. Handlers are
            // raised last, so they read the new culture.
            var culture = new CultureInfo(cultureName);

            // 스레드 컬처 즉시 변경
            CultureInfo.CurrentCulture = culture;
            // Only the calling thread changes here.
            CultureInfo.CurrentUICulture = culture;

            // 앱 도메인 기본값 변경 (이후 생성되는 모든 스레드에 적용)
            CultureInfo.DefaultThreadCurrentCulture = culture;
            // These apply only to threads started after this call.
            CultureInfo.DefaultThreadCurrentUICulture = culture;

            // Strings.Culture 명시적 설정 (C# 코드 비하인드 참조용)
            Strings.Culture = culture;

            // 언어 변경 알림
            LanguageChanged?.Invoke();
        }
    }
}
