using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace PrisaTo.Common;

/// <summary>
/// Folders under AppPaths.APP_DATA_DIR, and cache file names of the form
/// "{file-name-safe hash}_{yyyyMMddHHmmssfff}.{ext}".
/// </summary>
public static class PathHelper
{
    private const string TIME_FORMAT = "yyyyMMddHHmmssfff";

    /// <summary>
    /// The folder is created when missing, since captured items are written straight into it.
    /// </summary>
    public static string GetCacheFolder()
    {
        return Directory.CreateDirectory(Path.Combine(AppPaths.APP_DATA_DIR, "Cache")).FullName;
    }

    public static string GetFavoriteDirectory(bool create = false)
    {
        var folder = Path.Combine(AppPaths.APP_DATA_DIR, "Favorite");
        if (create)
        {
            Directory.CreateDirectory(folder);
        }
        return folder;
    }

    /// <summary>
    /// The program's folder, ending with a separator.
    /// </summary>
    public static string GetAppExecutablePath() => AppContext.BaseDirectory;

    /// <summary>
    /// SHA-256 of the UTF-8 text, in base64, as ImageHelper hashes its streams.
    /// </summary>
    public static string GetTextHash(string text)
    {
        using var ms = new MemoryStream(Encoding.UTF8.GetBytes(text));
        return ImageHelper.GetMemoryStreamHash(ms);
    }

    /// <summary>
    /// '+' and '/' become '-' and '_', and the '=' padding is dropped.
    /// </summary>
    public static string ToFileNameSafeBase64Hash(string hash)
    {
        return hash.Replace('+', '-').Replace('/', '_').TrimEnd('=');
    }

    /// <summary>
    /// A new path in the cache folder for the current time, or null when none can be made.
    /// </summary>
    public static string? GenerateCachePath(string hash, string ext)
    {
        try
        {
            return Path.Combine(GetCacheFolder(), GenerateCachePath(hash, DateTime.Now, ext));
        }
        catch (Exception ex)
        {
            Logger.LogError($"Failed to generate cache path: {ex.Message}", ex);
            return null;
        }
    }

    /// <summary>
    /// The file name for that time; the extension may be given with or without its dot.
    /// </summary>
    public static string GenerateCachePath(string hash, DateTime time, string ext)
    {
        return $"{hash}_{time.ToString(TIME_FORMAT, CultureInfo.InvariantCulture)}.{ext.TrimStart('.')}";
    }

    /// <summary>
    /// The time follows the last '_', so a hash that holds '_' itself comes back whole. A name
    /// without a readable time gives the whole name as Hash and DateTime.MinValue.
    /// </summary>
    public static (string Hash, DateTime Date) ParseCacheFileName(string fileName)
    {
        var name = Path.GetFileNameWithoutExtension(fileName);
        int index = name.LastIndexOf('_');
        if (index > 0 && DateTime.TryParseExact(name[(index + 1)..], TIME_FORMAT, CultureInfo.InvariantCulture, DateTimeStyles.None, out var date))
        {
            return (name[..index], date);
        }
        return (name, DateTime.MinValue);
    }
}
