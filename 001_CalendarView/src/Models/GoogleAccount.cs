using System;

namespace CalendarView.Models
{
    /// <summary>
    /// 로컬 DB에 저장되는 구글 계정 정보입니다.
    /// OAuth 토큰은 포함하지 않고, 보여주기/식별용 데이터만 둡니다.
    /// </summary>
    public class GoogleAccount
    {
        /// <summary>
        /// Local row key that GoogleAccountRepository.Insert fills in. It is separate from
        /// GoogleUserId.
        /// </summary>
        public int Id { get; set; }

        /// 구글 계정 고유 ID (sub)
        public string GoogleUserId { get; set; }

        /// <summary>
        /// Must not be NULL in the table, because the repository reads it with GetString.
        /// </summary>
        public string Email { get; set; }
        public string DisplayName { get; set; }

        /// 구글 프로필 이미지 URL (아바타용, 없으면 null)
        public string ProfileImageUrl { get; set; }

        public DateTime CreatedAt { get; set; }
        public DateTime LastLoginAt { get; set; }

        /// 현재 연결 상태(활성 계정)
        public bool IsActive { get; set; }
    }
}
