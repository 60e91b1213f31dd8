/*
 * Fingerprints images with SHA-256, returned as 44-character Base64, and decodes streams or files
 * into frozen WPF bitmaps. Decoders use OnLoad caching so pixels are read before the stream or
 * file closes, then Freeze so the result can cross threads.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Windows.Media.Imaging;

namespace PrisaTo.Common;

public static class ImageHelper
{
    /// <summary>
    /// Hashes the PNG re-encoding rather than the raw pixels; null gives an empty string.
    /// </summary>
    public static string GetPngSourceHash(BitmapSource? bitmapSource)
    {
        if (bitmapSource is null)
        {
            return string.Empty;
        }
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmapSource));

        using (var ms = new MemoryStream())
        {
            encoder.Save(ms);
            var pngBytes = ms.ToArray();
            using (var sha256 = SHA256.Create())
            {
                var hashBytes = sha256.ComputeHash(pngBytes);
                return Convert.ToBase64String(hashBytes);
            }
        }
    }

    /// <summary>
    /// Reads from the stream's current position to its end and leaves it there, so callers rewind
    /// as needed.
    /// </summary>
    public static string GetMemoryStreamHash(MemoryStream ms)
    {
        using (var sha256 = SHA256.Create())
        {
            var hashBytes = sha256.ComputeHash(ms);
            return Convert.ToBase64String(hashBytes);
        }
    }

    public static string GetPixelHash(BitmapSource bitmap)
    {

        // A 100×50 Bgra32 image has 32/8 = 4 bytes per pixel, a 400-byte stride and a 20,000-byte
        // buffer; only pixel bytes are hashed.
        int stride = bitmap.PixelWidth * (bitmap.Format.BitsPerPixel / 8);
        byte[] pixelData = new byte[bitmap.PixelHeight * stride];
        bitmap.CopyPixels(pixelData, stride, 0);

        using (var sha256 = SHA256.Create())
        {
            byte[] hash = sha256.ComputeHash(pixelData);
            return Convert.ToBase64String(hash);
        }
    }

    /// <summary>
    /// A stream that does not decode yields null.
    /// </summary>
    public static BitmapImage? ConvertMemoryStreamToThumbnail(MemoryStream ms)
    {
        try
        {
            var bitmapImage = new BitmapImage();
            bitmapImage.BeginInit();
            bitmapImage.DecodePixelWidth = 128; // width 크기 지정 (비율 유지)
            bitmapImage.CacheOption = BitmapCacheOption.OnLoad; // 메모리 캐시에 완전히 로드
            bitmapImage.StreamSource = ms;
            bitmapImage.EndInit();
            bitmapImage.Freeze();
            return bitmapImage;
        }
        catch (Exception ex)
        {
            Logger.LogError($@"failed to convert thumbnail : {ex.GetType().Name} - {ex.Message}");
            return null;
        }
    }

    public static BitmapSource? ConvertBitmapSourceToThumbnail(BitmapSource source, int thumbSize = 128)
    {
        try
        {
            if (source == null)
                throw new ArgumentNullException(nameof(source));

            // This freezes the caller's object as well.
            if (source.CanFreeze && !source.IsFrozen)
                source.Freeze(); // Freeze the source for thread safety

            using (var stream = new MemoryStream())
            {
                // Save BitmapSource to stream as PNG
                var frame = BitmapFrame.Create(source);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(frame);
                encoder.Save(stream);

                // Save leaves the position at the end; the decoder needs it rewound.
                stream.Seek(0, SeekOrigin.Begin);

                // Decode stream as a scaled BitmapImage
                var bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // A 1920×1080 source at thumbSize 128 decodes to 128×72.
                bitmapImage.DecodePixelWidth = thumbSize; // width 크기 지정 (비율 유지)
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                // OnLoad makes EndInit read the stream here, before the using block disposes it.
                bitmapImage.EndInit();
                bitmapImage.Freeze();

                return bitmapImage;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to convert BitmapSource to thumbnail: {ex.Message}");
        }
        return null;
    }

    /// <summary>
    /// There is no catch here, so a missing or undecodable file throws to the caller;
    /// FileShare.ReadWrite allows opening a file another process holds open for writing.
    /// </summary>
    public static BitmapSource LoadBitmapSource(string filePath)
    {
        using (var fs = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
        {
            var image = new BitmapImage();
            image.BeginInit();
            image.CacheOption = BitmapCacheOption.OnLoad; // 스트림 닫아도 이미지 유지
            image.StreamSource = fs;
            image.EndInit();
            image.Freeze(); // UI 스레드 안전성 + 파일 잠금 해제

            return image;
        }
    }

    /// <summary>
    /// The stream stays the caller's; once this returns it can be disposed without affecting the
    /// image, and a decode failure yields null.
    /// </summary>
    public static BitmapImage? CreateBitmapImage(MemoryStream stream)
    {
        try
        {
            BitmapImage bitmap = new BitmapImage();
            bitmap.BeginInit();
            bitmap.CacheOption = BitmapCacheOption.OnLoad; // 핵심: 메모리에 캐싱
            bitmap.StreamSource = stream;
            bitmap.EndInit();
            bitmap.Freeze(); // UI 스레드 안전
            return bitmap;
        }
        catch (Exception ex)
        {
            Logger.LogError($@"Failed to create BitmapImage: {ex.Message}", ex);
            return null;
        }
    }
}
