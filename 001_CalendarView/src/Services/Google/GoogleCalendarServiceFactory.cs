using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Google.Apis.Auth.OAuth2;
using Google.Apis.Auth.OAuth2.Responses;
using Google.Apis.Calendar.v3;
using Google.Apis.Http;
using Google.Apis.Services;
using Google.Apis.Util.Store;
using CalendarView.Helpers;
using CalendarView.Interfaces;
using CalendarView.Models;
using Common.Helpers;
using Microsoft.Win32;

namespace CalendarView.Services.Google
{
    public static class GoogleCalendarServiceFactory
    {
        /// <summary>
        /// Full read/write calendar scope plus the OpenID scopes; openid, email and profile are
        /// what make Google return the IdToken whose payload is read after sign-in.
        /// </summary>
        private static readonly string[] Scopes = new[]
        {
            CalendarService.Scope.Calendar,
            "openid",
            "email",
            "profile"
        };

        /// <summary>
        /// OAuth 응답에 캘린더 전체 권한 스코프가 포함됐는지 검사합니다.
        /// 사용자가 창에서 체크를 해제한 경우 등 부분 승인을 걸러냅니다.
        /// </summary>
        private static bool HasFullCalendarScope(string grantedScope)
        {
            // A null or blank scope string counts as not granted, which leads the caller into
            // revoke-and-delete cleanup.
            if (string.IsNullOrWhiteSpace(grantedScope))
            {
                return false;
            }

            // The granted scope is a space-separated list, so each entry is compared whole and
            // ordinally; a grant holding only a narrower calendar scope, such as the read-only
            // one, does not match because no prefix matching is done.
            foreach (var scope in grantedScope.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (string.Equals(scope, CalendarService.Scope.Calendar, StringComparison.Ordinal))
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// 액세스 토큰 폐기를 시도합니다. 실패해도 예외를 던지지 않습니다.
        /// </summary>
        private static async Task TryRevokeAccessTokenAsync(string accessToken)
        {
            // With no access token there is nothing to send, so revocation is skipped.
            if (string.IsNullOrEmpty(accessToken))
            {
                return;
            }

            try
            {
                // Posts the token as the form field "token" to Google's revoke endpoint; a
                // non-success status is only logged and does not stop cleanup.
                using (var client = new HttpClient())
                using (var content = new FormUrlEncodedContent(new Dictionary<string, string>
                {
                    ["token"] = accessToken,
                }))
                using (var response = await client.PostAsync(
                    "https://oauth2.googleapis.com/revoke",
                    content))
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        DebugLogger.Log(
                            $"토큰 폐기 HTTP {(int)response.StatusCode}",
                            LogLevel.Warning);
                    }
                }
            }
            catch (Exception revokeEx)
            {
                // Network or other errors are swallowed so the caller still goes on to delete the
                // local token and throw.
                DebugLogger.Log(
                    $"토큰 폐기 HTTP 실패(무시): {revokeEx.Message}",
                    LogLevel.Warning);
            }
        }

        /// <summary>
        /// Order matters: check the scope, revoke remotely, delete locally, then throw, so a
        /// partial grant is never cached and the next AuthorizeAsync call has no stored token and
        /// must prompt again.
        /// </summary>
        private static async Task EnsureFullCalendarScopeOrCleanupAsync(
            UserCredential credential,
            IDataStore dataStore)
        {
            var granted = credential.Token.Scope;
            if (HasFullCalendarScope(granted))
            {
                return;
            }

            DebugLogger.Log(
                "OAuth 스코프 부족 " +
                $"(승인된 스코프: {granted ?? "(없음)"})",
                LogLevel.Warning);

            await TryRevokeAccessTokenAsync(credential.Token.AccessToken);

            try
            {
                // The key "user" must match the one passed to AuthorizeAsync and GetAsync, or the
                // cached token would survive.
                await dataStore
                    .DeleteAsync<TokenResponse>("user");
            }
            catch (Exception storeEx)
            {
                DebugLogger.Log(
                    $"로컬 토큰 삭제 실패: {storeEx.Message}",
                    LogLevel.Warning);
            }

            // Thrown even after cleanup so no service is built; TryCreateAsync maps it to null,
            // while ConnectAsync passes it on.
            throw new GoogleOAuthInsufficientScopeException(
                LocalizationManager.Instance.Msg_GoogleScopeIncomplete_Body);
        }

        // 자동 연결 시도
        public static async Task<CalendarService?> TryCreateAsync(
            IGoogleAccountRepository accountRepo, 
            ICalendarRepository calRepo)
        {
            DebugLogger.Log("자동 연결 시도...", LogLevel.Info);
            try
            {
                return await CreateInternalAsync(accountRepo, calRepo);
            }
            catch (GoogleOAuthInsufficientScopeException ex)
            {
                DebugLogger.Log("OAuth 권한 부족: " + ex.Message, LogLevel.Warning);
                return null;
            }
            catch (Exception ex)
            {
                DebugLogger.Log("오류: " + ex.Message, LogLevel.Error);
                return null;
            }
        }

        // 수동 연결
        public static async Task<CalendarService?> ConnectAsync(
            IGoogleAccountRepository accountRepo, 
            ICalendarRepository calRepo)
        {
            DebugLogger.Log("사용자 요청 연동 시작", LogLevel.Info);
            // No catch here, so the scope exception and any authorization or I/O error propagate
            // to the caller.
            return await CreateInternalAsync(accountRepo, calRepo);
        }

        private static void RegisterCustomProtocol()
        {
            try
            {
                // Any failure, including a null MainModule, lands in the catch below and is only
                // logged; connecting continues.
                string exePath = Process.GetCurrentProcess().MainModule!.FileName;

                // Written under HKCU\Software\Classes on every connect, so the command always
                // points at the current executable; the empty "URL Protocol" value marks the key
                // as a URL scheme, and %1 passes the opened URL as a quoted argument.
                using (RegistryKey key = Registry.CurrentUser.CreateSubKey(@"Software\Classes\calendarview"))
                {
                    key.SetValue("", "URL:CalendarView Protocol");
                    key.SetValue("URL Protocol", "");

                    using (RegistryKey cmdKey = key.CreateSubKey(@"shell\open\command"))
                    {
                        cmdKey.SetValue("", $"\"{exePath}\" \"%1\"");
                    }
                }
                DebugLogger.Log("✅ 커스텀 프로토콜(calendarview://) 등록 완료", LogLevel.Success);
            }
            catch (Exception ex)
            {
                DebugLogger.Log($"⚠️ 프로토콜 등록 실패: {ex.Message}", LogLevel.Error);
            }
        }

        // 내부 구현
        private static async Task<CalendarService?> CreateInternalAsync(
            IGoogleAccountRepository accountRepo,
            ICalendarRepository calRepo)
        {
            DebugLogger.Log("Google 라이브러리 인증 시작...");

            if (!Directory.Exists(AppEnvironment.RootFolder))
                Directory.CreateDirectory(AppEnvironment.RootFolder);

            if (!Directory.Exists(AppEnvironment.GoogleTokenFolder))
                Directory.CreateDirectory(AppEnvironment.GoogleTokenFolder);

            RegisterCustomProtocol();

            // The second argument true makes the folder a full path instead of a name under the
            // user's application-data folder.
            var dataStore = new FileDataStore(AppEnvironment.GoogleTokenFolder, true);

            // Read before authorization so the token afterwards can be compared with it to tell
            // whether a new token was issued.
            var storedToken = await dataStore.GetAsync<TokenResponse>("user");
            string? oldAccessToken = storedToken?.AccessToken;

            using (var stream = ClientSecretProvider.GetSecretStream())
            {
                var codeReceiver = new LocalServerCodeReceiver(
                    "<html><head><meta charset='utf-8'><title>인증 완료</title></head><body style='font-family: -apple-system, sans-serif; text-align: center; padding-top: 100px; background-color: #f3f4f6; color: #1f2937;'>" +
                    "  <div style='display: inline-block; background: white; padding: 40px; border-radius: 16px; box-shadow: 0 10px 15px -3px rgba(0,0,0,0.1); max-width: 400px;'>" +
                    "    <div style='font-size: 48px; margin-bottom: 20px;'>✅</div>" +
                    "    <h1 style='color: #111827; font-size: 22px; margin-bottom: 12px; font-weight: bold;'>인증에 성공했습니다!</h1>" +
                    "    <p style='font-size: 16px; margin-bottom: 8px;'>성공적으로 로그인되었습니다.</p>" +
                    "    <p style='color: #3b82f6; font-size: 15px; font-weight: 600; margin-bottom: 15px;'>이제 이 브라우저 창을 닫아주세요.</p>" +
                    "    <hr style='border: 0; border-top: 1px solid #e5e7eb; margin-bottom: 20px;'>" +
                    "    <p style='color: #6b7280; font-size: 13px;'>캘린더 뷰 앱으로 돌아가시면<br>곧바로 동기화된 일정을 확인하실 수 있습니다.</p>" +
                    "  </div>" +
                    "  <script>" +
                    "    (function() {" +
                    "      // 1. 커스텀 프로토콜 호출 (앱 활성화 시도)\n" +
                    "      var iframe = document.createElement('iframe');" +
                    "      iframe.style.display = 'none';" +
                    "      iframe.src = 'calendarview://auth-success';" +
                    "      document.body.appendChild(iframe);" +
                    "      " +
                    "      // 2. 백업 이동 시도\n" +
                    "      setTimeout(function() { window.location.href = 'calendarview://auth-success'; }, 500);" +
                    "      " +
                    "      // 3. 브라우저 탭 타이틀 변경 (사용자 주의 환기)\n" +
                    "      document.title = '인증 완료 - 창을 닫아주세요';" +
                    "    })();" +
                    "  </script>" +
                    "</body></html>"
                );

                // Uses the stored "user" token from dataStore when one exists and otherwise opens
                // the browser; CancellationToken.None means the wait for consent cannot be
                // cancelled here.
                var credential = await GoogleWebAuthorizationBroker.AuthorizeAsync(
                    GoogleClientSecrets
                        .FromStream(stream)
                        .Secrets,
                    Scopes,
                    "user",
                    CancellationToken.None,
                    dataStore,
                    codeReceiver);

                // Runs before any database update or service creation, so an incomplete grant
                // changes no local records.
                await EnsureFullCalendarScopeOrCleanupAsync(
                    credential,
                    dataStore);

                // For example, stored "A" and current "A" skip the update; no stored token, or a
                // refreshed "B", trigger the profile and calendar refresh.
                if (oldAccessToken == null || oldAccessToken != credential.Token.AccessToken)
                {
                    DebugLogger.Log("새로운 토큰 발급/갱신 감지. 프로필 및 캘린더 정보를 업데이트합니다.");
                    
                    // Without an ID token no profile is available, so the records are left
                    // untouched but the service is still created.
                    if (!string.IsNullOrEmpty(credential.Token.IdToken))
                    {
                        try
                        {
                            // A failed signature validation throws into the catch below, so the
                            // records are skipped without failing the connection.
                            var payload = await global::Google.Apis.Auth.GoogleJsonWebSignature
                                .ValidateAsync(credential.Token.IdToken);
                            DebugLogger.Log($"★Google Profile Loaded: {payload.Name} ({payload.Email})", LogLevel.Success);
                            
                            // Account DB 업데이트
                            var account = accountRepo.GetByGoogleUserId(payload.Subject);
                            // Accounts are keyed by the token's Subject; an existing account gets
                            // a new name, picture and login time, but its stored Email is not
                            // changed.
                            if (account == null)
                            {
                                account = new GoogleAccount
                                {
                                    GoogleUserId = payload.Subject,
                                    Email = payload.Email,
                                    DisplayName = payload.Name,
                                    ProfileImageUrl = payload.Picture,
                                    CreatedAt = DateTime.UtcNow,
                                    LastLoginAt = DateTime.UtcNow,
                                    IsActive = true
                                };
                                accountRepo.Insert(account);
                            }
                            else
                            {
                                account.DisplayName = payload.Name;
                                account.ProfileImageUrl = payload.Picture;
                                account.LastLoginAt = DateTime.UtcNow;
                                accountRepo.Update(account);
                            }

                            // Calendar DB 이름 업데이트 (Primary 캘린더 대상)
                            // 여기서는 계정(이메일)과 캘린더 Summary가 같고 IsPrimary인 항목을 찾음
                            var cal = calRepo.GetAll().FirstOrDefault(c => c.Summary == payload.Email && c.IsPrimary);
                            if (cal != null)
                            {
                                calRepo.UpdateCustomName(cal.Id, payload.Name);
                                DebugLogger.Log($"메인 캘린더 표시 이름을 '{payload.Name}'으로 변경했습니다.", LogLevel.Info);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Database and validation errors are logged and swallowed; the caller
                            // still receives a working CalendarService.
                            DebugLogger.Log($"데이터 업데이트 실패: {ex.Message}", LogLevel.Error);
                        }
                    }
                }
                else
                {
                    DebugLogger.Log("기존 토큰 사용. 업데이트 생략.");
                }

                // 스코프 확인됨 — 이제 CalendarService 생성
                DebugLogger.Log("CalendarService 객체 생성 완료");

                // The credential, as HttpClientInitializer, adds the access token to each request
                // and refreshes it when needed.
                return new CalendarService(
                    new BaseClientService.Initializer
                    {
                        HttpClientInitializer = credential,
                        ApplicationName = "CalendarView"
                    });
            }
        }
    }
}
