/*
 * Builds clipboard history entries from copied text or images. Each payload is written to a cache
 * file named from its content hash, and a small in-memory summary is kept for display. CreateText
 * saves the full text as a .txt file and keeps at most its first 500 characters. CreateImage saves
 * a PNG and keeps a 128-pixel thumbnail. Both accept a precomputed hash so a caller that has
 * already hashed the content skips a second hash, and ObservableObject change notifications keep
 * bound views updated.
 */
using PrisaTo.Properties;
using PrisaTo.Common;
using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Globalization;
using System.IO;
using System.Windows.Media.Imaging;

namespace PrisaTo.Models
{
    public partial class ClipboardData : ObservableObject
    {
        /// <summary>
        /// Starts as Unknown until one of the factory methods sets Text or Image; IsText and
        /// IsImage both read this value.
        /// </summary>
        [ObservableProperty]
        ClipboardData.Type clipboardType = ClipboardData.Type.Unknown;

        [ObservableProperty]
        string? _text;
        [ObservableProperty]
        BitmapSource? _thumbnail; // 128
        [ObservableProperty]
        string? _filePath;
        [ObservableProperty]
        string? _hash;
        [ObservableProperty]
        DateTime _timestamp;
        [ObservableProperty]
        bool _isFavorite = false;

        /// <summary>
        /// File and Unknown entries make both IsText and IsImage false.
        /// </summary>
        public bool IsText => ClipboardType == Type.Text;
        public bool IsImage => ClipboardType == Type.Image;

        public string DisplayTimestamp
        {
            get
            {
                // The ko-KR culture fixes month and day names to Korean whatever the machine
                // culture is; only the format pattern comes from resources.
                var krCulture = new System.Globalization.CultureInfo("ko-KR");
                return this.Timestamp.ToString(Resources.TimeStamp, krCulture);
            }
        }

        public string DisplayTooltip
        {
            get
            {
                // Null or whitespace-only text gives an empty tooltip, which is always the case
                // for image entries because they never set Text.
                if (!string.IsNullOrWhiteSpace(this.Text))
                    return this.Text;
                else
                    return "";
            }
        }

        public enum Type
        {
            Text,
            Image,
            File,
            Unknown
        }


        /// <summary>
        /// 텍스트로부터 ClipboardData 생성
        /// </summary>
        /// <param name="text">클립보드 텍스트</param>
        /// <returns>ClipboardData 인스턴스</returns>
        public static ClipboardData CreateText(string text, string? precomputedHash = null)
        {
            // Rejects null, empty and whitespace-only text before any hashing or file writing
            // happens.
            if (string.IsNullOrWhiteSpace(text))
                throw new ArgumentException("Text is Empty.", nameof(text));

            // 해시 계산 (precomputed된 값이 있으면 사용)
            string hash = precomputedHash ?? PathHelper.GetTextHash(text);
            if (hash == null)
                throw new InvalidOperationException("Failed to create hash.");

            // 파일명 생성
            string base64HashFileName = PathHelper.ToFileNameSafeBase64Hash(hash);
            // Base64 output can contain '/', which a file name cannot hold, so the hash is
            // converted to a file-name-safe form first.
            string? filePath = PathHelper.GenerateCachePath(base64HashFileName, "txt");
            if (filePath == null)
                throw new InvalidOperationException("Failed to create file path.");
            // Forces a .txt extension whatever extension GenerateCachePath returned.
            filePath = Path.ChangeExtension(filePath, ".txt");

            // 텍스트 파일 저장
            File.WriteAllText(filePath, text);

            // 메타데이터 텍스트 (최대 500자)
            string metaData = text.Length <= 500 ? text : text[..500];

            // Text keeps only the 500-character preview; for example, a 1,200-character copy keeps
            // characters 0–499, and the full text is read from FilePath.
            return new ClipboardData
            {
                ClipboardType = Type.Text,
                Text = metaData,
                FilePath = filePath,
                Hash = hash,
                Timestamp = DateTime.Now
            };
        }

        /// <summary>
        /// 이미지로부터 ClipboardData 생성
        /// </summary>
        /// <param name="image">클립보드 이미지</param>
        /// <returns>ClipboardData 인스턴스</returns>
        public static ClipboardData? CreateImage(BitmapSource image, string? precomputedHash = null)
        {
            if (image == null)
                throw new ArgumentNullException(nameof(image));

            // 해시 계산 (precomputed된 값이 있으면 사용)
            string hash = precomputedHash ?? ImageHelper.GetPixelHash(image);
            if (hash == null)
                throw new InvalidOperationException("Failed to create hash.");

            // 파일명 생성
            string base64HashFileName = PathHelper.ToFileNameSafeBase64Hash(hash);
            // The same hash-to-file-name steps as CreateText, but with a png extension.
            string? filePath = PathHelper.GenerateCachePath(base64HashFileName, "png");
            if (filePath == null)
                throw new InvalidOperationException("Failed to create file path.");

            // PNG 파일 저장
            using (var fileStream = new FileStream(filePath, FileMode.Create, FileAccess.Write))
            {
                // The frame is created before the size check because its PixelWidth and
                // PixelHeight are needed for the limit.
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(image));
                BitmapFrame frame = encoder.Frames[0];
                int pixelCount = frame.PixelWidth * frame.PixelHeight;
                // The limit is 4,194,304 pixels. A 2048x2048 image has exactly that many and
                // passes, while a 2049x2048 image exceeds it.
                if (pixelCount > 4096 * 1024) // Max pixel count = 4096 * 1024
                {
                    Logger.LogInformation($"png file size exceeds limit: {pixelCount} bytes (max {4096 * 1024} bytes)");
                    // The caller must handle null, which means the image was not cached; the empty
                    // file just created is removed.
                    fileStream.Dispose();
                    File.Delete(filePath);
                    return null;
                }
                // Encoding happens only after the check passes, so an oversized image never writes
                // PNG data.
                encoder.Save(fileStream);
            }

            // 썸네일 생성 (128x128)
            var thumbnail = ImageHelper.ConvertBitmapSourceToThumbnail(image, 128);
            // If the thumbnail fails, the exception leaves the PNG that was just saved in the
            // cache.
            if (thumbnail == null)
                throw new InvalidOperationException("Failed to create thumbnail.");

            // Image entries leave Text null and carry the thumbnail for display instead.
            return new ClipboardData
            {
                ClipboardType = Type.Image,
                FilePath = filePath,
                Hash = hash,
                Thumbnail = thumbnail,
                Timestamp = DateTime.Now
            };
        }
    }
}
