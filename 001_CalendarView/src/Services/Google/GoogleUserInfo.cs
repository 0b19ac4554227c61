/*
 * Plain data holders for Google sign-in: the user's profile fields and an OAuth token set.
 * ExpiresAt is an absolute time, not a lifetime.
 */
using System;

namespace CalendarView.Services.Google
{
    /// <summary>The signed-in user's profile, as the ID token's claims give it.</summary>
    public class GoogleUserInfo
    {
        public string Sub { get; set; } = "";
        public string Email { get; set; } = "";
        public string Name { get; set; } = "";
        public string? Picture { get; set; }
    }

    public class OAuthTokenResult
    {
        public string AccessToken { get; set; } = "";
        public string RefreshToken { get; set; } = "";
        public DateTime ExpiresAt { get; set; }
        public string Scope { get; set; } = "";
    }
}
