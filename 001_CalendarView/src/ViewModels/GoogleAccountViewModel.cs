using System;
using System.Security.Cryptography;
using System.Windows.Media;

namespace CalendarView.ViewModels
{
    public class GoogleAccountViewModel
    {
        public string Email { get; init; } = null!;
        /// <summary>
        /// Without a real name, DisplayName is the part of Email before '@'. Initial takes its
        /// first two characters unchanged, so "sora" gives "so".
        /// </summary>
        public string? RealName { get; init; }
        public string? ProfileImageUrl { get; init; }

        // 화면에 보여줄 이름 (실명이 없으면 이메일 아이디 사용)
        public string DisplayName => string.IsNullOrWhiteSpace(RealName) ? Email.Split('@')[0] : RealName;

        // 프로필 사진 미등록 시 2글자 이니셜 (예: "SO")
        public string Initial => DisplayName.Length > 1 ? DisplayName.Substring(0, 2) : DisplayName;

        // 계정별 아바타 색상
        public Brush AvatarColor { get; init; } = null!;
    }
}
