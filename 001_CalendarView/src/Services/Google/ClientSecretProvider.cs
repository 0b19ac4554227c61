using System;
using System.IO;
using System.Text;
using System.Security.Cryptography;

namespace CalendarView.Services.Google
{
    public static class ClientSecretProvider
    {
        // AppSecrets.cs 파일에는 개인키가 들어가므로 소스 코드를 직접 노출하지 않고 암호화된 문자열만 포함합니다.
        // 복호화 키는 프로젝트 전용으로 고정합니다.
        
        private static readonly byte[] Key = Encoding.UTF8.GetBytes("REPLACE_WITH_32_BYTE_SECRET_KEY!");
        /// <summary>
        /// AES-256 needs a 32-byte Key and a 16-byte IV. Other lengths make the setters below
        /// throw.
        /// </summary>
        private static readonly byte[] IV = Encoding.UTF8.GetBytes("REPLACE_IV_16B__");

        // AppSecrets.cs를 AES-256-CBC로 암호화한 결과물 (Base64)
        private static readonly string EncryptedSecret = "<ENCRYPTED_CLIENT_SECRET_BASE64>";

        /// <summary>
        /// 런타임에 복호화된 클라이언트 시크릿 스트림을 메모리 상에서 생성하여 반환합니다.
        /// </summary>
        public static Stream GetSecretStream()
        {
            // Throws FormatException if EncryptedSecret is not valid Base64.
            byte[] cipherBytes = Convert.FromBase64String(EncryptedSecret);

            // Aes.Create defaults to CBC with PKCS7 padding. A wrong key or IV usually fails with
            // CryptographicException during ReadToEnd.
            using (Aes aes = Aes.Create())
            {
                aes.Key = Key;
                aes.IV = IV;

                using (MemoryStream ms = new MemoryStream(cipherBytes))
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Read))
                using (StreamReader reader = new StreamReader(cs))
                {
                    // Returns a new stream positioned at 0, which the caller owns and disposes.
                    string decryptedJson = reader.ReadToEnd();
                    // 메모리 스트림 반환
                    return new MemoryStream(Encoding.UTF8.GetBytes(decryptedJson));
                }
            }
        }
    }
}
