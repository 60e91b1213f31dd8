/*
 * Shared constants naming the application, its per-user registry keys, its roaming
 * application-data folder and the Windows Run key used for starting at logon.
 */
using System;

namespace PrisaTo.Common;

public static class AppPaths
{
    public const string APP_NAME = "PrisaTo";
    public const string APP_REGISTRY_PATH = @"Software\DrariLix\PrisaTo";
    public const string APP_REGISTRY_CONFIG = APP_REGISTRY_PATH + @"\Config";
    public static readonly string APP_DATA_DIR = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + @"\ESTsoft\PrisaTo";
    public const string REBOOT_RUN_KEY = @"Software\Microsoft\Windows\CurrentVersion\Run";
}
