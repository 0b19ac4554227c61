using System;

namespace CalendarView.Models
{
    /// <summary>
    /// 구글 OAuth 토큰을 로컬에 저장하기 위한 모델입니다.
    /// Access Token(만료 시간이 있는 임시 열쇠)과 Refresh Token(영구적인 재발급용 열쇠)을 관리합니다.
    /// </summary>
    public class GoogleToken
    {
        // 로컬 DB에서의 고유 식별자입니다.
        public int Id { get; set; }

        // 토큰이 어떤 구글 계정에 속하는지 연결하기 위한 키입니다.
        // 나중에 계정이 2개 이상으로 늘어날 때를 대비한 설계입니다.
        public int AccountId { get; set; }

        /// <summary>
        /// 실제 구글 API에 접근할 때 사용하는 단기 열쇠입니다.
        /// 보통 1시간 정도 유효합니다.
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// Access Token이 만료되었을 때, 새 Token을 부탁하기 위해 쓰는 영구적인 열쇠입니다.
        /// 이 토큰은 절대 외부에 노출되거나 권한 범위를 줄여서는 안 됩니다.
        /// </summary>
        public string RefreshToken { get; set; }

        /// <summary>
        /// Access Token의 만료 일시입니다.
        /// 이 시간이 지났다면 Refresh Token을 사용하여 갱신해야 합니다.
        /// </summary>
        public DateTime ExpiresAt { get; set; }

        /// <summary>
        /// 이 토큰이 부여받은 권한 범위입니다.
        /// (예: 읽기 전용인지, 수정 권한까지 있는지 판별할 때 사용)
        /// </summary>
        public string Scope { get; set; }
    }
}
