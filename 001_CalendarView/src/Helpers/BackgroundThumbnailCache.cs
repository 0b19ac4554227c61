/*
 * Builds fixed-width JPEG thumbnails of background images and caches them under the temp folder,
 * so views decode a small file instead of the original. The cache file name is a hash of the
 * source's full path, last-write time and length, so editing or replacing the source produces a
 * new name and the old thumbnail is left unused. EnsureThumbnail validates the path, returns an
 * existing file at once, and otherwise encodes under a per-name lock with a second existence
 * check. TryDeleteThumbnailForSource rebuilds the same name, so it only finds the thumbnail while
 * the source still has that timestamp and size.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Media.Imaging;

namespace CalendarView.Helpers;

/// <summary>
/// 로컬(또는 네트워크) 배경 원본에서 고정 폭 JPEG 썸네일을 만들고 %TEMP%에 캐시합니다.
/// 갤러리·그리드는 이 파일만 디코드하면 되므로 메모리·파일 핸들 부담이 줄어듭니다.
/// </summary>
public static class BackgroundThumbnailCache
{
    /// <summary>갤러리·배경 그리드와 맞춘 썸네일 픽셀 폭(비율 유지).</summary>
    public const int ThumbnailDecodeWidth = 200;

    /// <summary>
    /// One lock object per cache file name, so concurrent requests for the same source encode only
    /// once; entries are added and never removed.
    /// </summary>
    private static readonly ConcurrentDictionary<string, object> Locks = new();

    public static string CacheDirectory =>
        Path.Combine(Path.GetTempPath(), "CalendarView", "BackgroundThumbs");

    /// <summary>썸네일 파일 경로. <c>pack:</c>·없는 파일·실패 시 null.</summary>
    public static string? EnsureThumbnail(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return null;
        // pack: URIs point into application resources rather than files on disk, so they never get
        // a thumbnail.
        if (sourcePath.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
            return null;

        string fullPath;
        try { fullPath = Path.GetFullPath(sourcePath); }
        catch { return null; }

        if (!File.Exists(fullPath))
            return null;

        DateTime utc;
        long len;
        try
        {
            utc = File.GetLastWriteTimeUtc(fullPath);
            len = new FileInfo(fullPath).Length;
        }
        catch { return null; }

        string key = BuildCacheFileName(fullPath, utc, len);
        string destPath = Path.Combine(CacheDirectory, key);
        // Fast path without taking any lock.
        if (File.Exists(destPath))
            return destPath;

        object gate = Locks.GetOrAdd(key, _ => new object());
        lock (gate)
        {
            // Checked again inside the lock because another thread may have finished the same
            // thumbnail while this one waited.
            if (File.Exists(destPath))
                return destPath;

            try
            {
                Directory.CreateDirectory(CacheDirectory);
                // Blocks the caller until encoding finishes; any failure, including directory
                // creation, yields null.
                WriteThumbnailJpegAsync(fullPath, destPath).GetAwaiter().GetResult();
            }
            catch
            {
                return null;
            }
        }

        return File.Exists(destPath) ? destPath : null;
    }

    /// <summary>원본 경로와 동일한 규칙으로 저장된 썸네일 파일을 삭제합니다.</summary>
    public static void TryDeleteThumbnailForSource(string? sourcePath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath))
            return;
        if (sourcePath.StartsWith("pack:", StringComparison.OrdinalIgnoreCase))
            return;

        string fullPath;
        try { fullPath = Path.GetFullPath(sourcePath); }
        catch { return; }

        if (!File.Exists(fullPath))
            return;

        DateTime utc;
        long len;
        try
        {
            utc = File.GetLastWriteTimeUtc(fullPath);
            len = new FileInfo(fullPath).Length;
        }
        catch { return; }

        string key = BuildCacheFileName(fullPath, utc, len);
        string destPath = Path.Combine(CacheDirectory, key);
        try
        {
            if (File.Exists(destPath))
                File.Delete(destPath);
        }
        catch { /* 잠금 등은 앱 정리·임시 폴더에 맡김 */ }
    }

    private static string BuildCacheFileName(string fullPath, DateTime lastWriteUtc, long length)
    {
        // Null separators keep the fields from running together, so a change in any one of path,
        // tick count or byte length gives a different hash.
        string material = $"{fullPath}\0{lastWriteUtc.Ticks}\0{length}";
        byte[] bytes = Encoding.UTF8.GetBytes(material);
        Span<byte> hash = stackalloc byte[32];
        SHA256.HashData(bytes, hash);
        // Only the first 16 of the 32 hash bytes are kept, giving 32 hex characters plus ".jpg".
        return Convert.ToHexString(hash[..16]) + ".jpg";
    }

    private static async Task WriteThumbnailJpegAsync(string sourcePath, string destPath)
    {
        // The encoder writes to a side file that is moved into place only when complete, so
        // readers never see a half-written JPEG.
        string tmp = destPath + ".tmp";
        try
        {
            await Task.Run(() =>
            {
                var img = new BitmapImage();
                img.BeginInit();
                // OnLoad reads the whole image during EndInit, so the source file is not held open
                // after this method returns.
                img.CacheOption = BitmapCacheOption.OnLoad;
                // Only the width is set, so the height scales to keep the aspect ratio.
                img.DecodePixelWidth = ThumbnailDecodeWidth;
                img.UriSource = new Uri(sourcePath);
                img.EndInit();
                img.Freeze();

                var enc = new JpegBitmapEncoder { QualityLevel = 85 };
                enc.Frames.Add(BitmapFrame.Create(img));
                using var fs = new FileStream(tmp, FileMode.Create, FileAccess.Write, FileShare.None);
                enc.Save(fs);
            }).ConfigureAwait(false);

            if (File.Exists(destPath))
            {
                try { File.Delete(destPath); }
                catch { /* 사용 중이면 Move 덮어쓰기에 맡김 */ }
            }

            File.Move(tmp, destPath, overwrite: true);
        }
        catch
        {
            try
            {
                if (File.Exists(tmp))
                    File.Delete(tmp);
            }
            catch { /* ignore */ }

            // Rethrows after removing the temp file so EnsureThumbnail catches it and returns
            // null.
            throw;
        }
    }
}
