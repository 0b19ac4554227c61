/*
 * Saves the result of a Google sign-in and undoes it again, using four injected repositories.
 * HandleOAuthSuccess first deactivates every stored account. It then inserts or updates the
 * account for the user's subject id as active, and upserts its token linked to that account's Id.
 * Disconnect deactivates all accounts, tries to delete the token folder on disk, and empties the
 * local event and calendar stores.
 */
using CalendarView.Interfaces;
using CalendarView.Models;
using System;

namespace CalendarView.Services.Google
{
    public class GoogleAccountService
    {
        private readonly IGoogleAccountRepository _accountRepo;
        private readonly IGoogleTokenRepository _tokenRepo;
        private readonly IEventRepository _eventRepo;
        private readonly ICalendarRepository _calRepo;

        public GoogleAccountService(
            IGoogleAccountRepository accountRepo, 
            IGoogleTokenRepository tokenRepo,
            IEventRepository eventRepo,
            ICalendarRepository calRepo)
        {
            _accountRepo = accountRepo;
            _tokenRepo = tokenRepo;
            _eventRepo = eventRepo;
            _calRepo = calRepo;
        }

        /// <summary>
        /// OAuth 인증 성공 후 Account & Token 저장 로직
        /// </summary>
        public void HandleOAuthSuccess(GoogleUserInfo userInfo, OAuthTokenResult tokenResult)
        {
            // 1. 기존 계정 로그아웃 처리 (단일 계정 운영)
            _accountRepo.DeactivateAll();

            // 2. 계정 정보 저장 (UPSERT)
            var account = _accountRepo.GetByGoogleUserId(userInfo.Sub);
            // A new row is built only when no account has this subject id, so signing in again
            // with the same Google user refreshes the existing row instead of adding a second one.
            if (account == null)
            {
                account = new GoogleAccount
                {
                    GoogleUserId = userInfo.Sub,
                    Email = userInfo.Email,
                    DisplayName = userInfo.Name,
                    ProfileImageUrl = userInfo.Picture,
                    CreatedAt = DateTime.UtcNow,
                    LastLoginAt = DateTime.UtcNow,
                    IsActive = true
                };
                _accountRepo.Insert(account);
            }
            else
            {
                account.Email = userInfo.Email;
                account.DisplayName = userInfo.Name;
                account.ProfileImageUrl = userInfo.Picture;
                account.LastLoginAt = DateTime.UtcNow;
                // The row is marked active again here because the DeactivateAll call at the start
                // of this method ran before it was loaded.
                account.IsActive = true;
                _accountRepo.Update(account);
            }

            // 3. OAuth 토큰 정보 저장 (UPSERT)
            var token = new GoogleToken
            {
                AccountId = account.Id,
                AccessToken = tokenResult.AccessToken,
                RefreshToken = tokenResult.RefreshToken,
                ExpiresAt = tokenResult.ExpiresAt,
                Scope = tokenResult.Scope
            };
            // The token is built only after the account is inserted or updated, so it can carry
            // account.Id as its link to that account.
            _tokenRepo.Upsert(token);
        }

        /// <summary>
        /// Google 연동 해제 로직
        /// </summary>
        public void Disconnect()
        {
            // 1. 계정 상태 비활성화
            _accountRepo.DeactivateAll();

            // 2. 토큰 파일 삭제 (보안 강화)
            if (System.IO.Directory.Exists(Common.Helpers.AppEnvironment.GoogleTokenFolder))
            {
                // Any error while deleting the folder is swallowed, so the database cleanup below
                // still runs even if the files are locked or already gone.
                try 
                { 
                    System.IO.Directory.Delete(Common.Helpers.AppEnvironment.GoogleTokenFolder, true); 
                } 
                catch { }
            }

            // 3. 로컬 DB의 Google 관련 이벤트/캘린더 삭제
            _eventRepo.DeleteAll(); // 모든 이벤트를 Google 전용으로 사용하므로 삭제
            _calRepo.DeleteAll();
        }
    }
}
