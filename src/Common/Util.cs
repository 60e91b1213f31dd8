using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;

namespace PrisaTo.Common;

public static class Util
{
    /// <summary>
    /// Never throws; a clipboard held by another process gives false.
    /// </summary>
    public static bool TrySetClipboard(string text)
    {
        try
        {
            Clipboard.SetText(text);
            return true;
        }
        catch (Exception ex)
        {
            Logger.LogWarning($"Failed to set clipboard: {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// The folder's .txt and .png files, newest first.
    /// </summary>
    public static List<FileInfo> GetFavoriteFiles(string folder)
    {
        return new DirectoryInfo(folder).GetFiles()
            .Where(f => f.Extension.Equals(".txt", StringComparison.OrdinalIgnoreCase) || f.Extension.Equals(".png", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(f => f.LastWriteTime)
            .ToList();
    }
}
