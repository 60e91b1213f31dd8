/*
 * Static wrapper over Serilog's global Log. InitializeLogger must run first, after which each Log
 * method forwards to the matching level, and CloseAndFlush ends logging at exit. Events are queued
 * and written asynchronously to Log/log.txt under the app data folder. Each event is tagged with
 * the process id, because more than one process may write the same file.
 */
using System;
using System.Diagnostics;
using System.IO;
using PrisaTo.Common;
using Serilog;
using Serilog.Events;

namespace PrisaTo
{
    public static class Logger
    {
        public static void InitializeLogger()
        {
            // If setup fails, the exception is swallowed and Log keeps its default silent logger,
            // so later calls write nothing.
            try
            {
                var appDataPath = AppPaths.APP_DATA_DIR;
                var logFolder = Path.Combine(appDataPath, "Log");
                var logFilePath = Path.Combine(logFolder, "log.txt");
                if (Directory.Exists(logFolder) == false)
                {
                    Directory.CreateDirectory(logFolder);
                }

                var currentProcess = Process.GetCurrentProcess();
                // The minimum level Information drops LogTrace and LogDebug output, even though
                // the file sink accepts Verbose. Files roll daily or at 10485760 bytes (10 MiB),
                // and only 2 are kept. Shared mode lets more than one process append, and up to
                // 10000 events wait in the async buffer.
                Log.Logger = new LoggerConfiguration()
                    .MinimumLevel.Information()
                    .Enrich.WithProperty("ProcessId", currentProcess.Id)
                    .WriteTo.Async(a => a.File(logFilePath, LogEventLevel.Verbose, outputTemplate: "[{Timestamp:yyyy-MM-dd HH:mm:ss.fff}][{ProcessId}] [{Level:u3}] {Message}{NewLine}{Exception}", fileSizeLimitBytes: 10485760, retainedFileCountLimit: 2, shared: true, rollingInterval: RollingInterval.Day, rollOnFileSizeLimit: true), bufferSize: 10000)
                    .CreateLogger();
            }
            catch (Exception)
            {
            }
        }
        public static void CloseAndFlush()
        {
            try
            {
                // Drains the buffer and resets Log to a silent logger, so call it once and last.
                Log.CloseAndFlush();
            }
            catch (OperationCanceledException) { }
            catch (Exception ex)
            {
                Console.Error.WriteLine($"로그 종료 중 예외: {ex}");
            }
        }


        public static void LogTrace(string message)
        {
            Log.Verbose(message);
        }

        public static void LogDebug(string message)
        {
            Log.Debug(message);
        }

        public static void LogInformation(string message)
        {
            Log.Information(message);
        }

        public static void LogWarning(string message)
        {
            Log.Warning(message);
        }

        public static void LogError(string message)
        {
            Log.Error(message);
        }

        public static void LogError(string message, Exception ex)
        {
            Log.Error(ex, message);
        }

        public static void LogFatal(string message)
        {
            Log.Fatal(message);
        }

        public static void LogFatal(string message, Exception ex)
        {
            Log.Fatal(ex, message);
        }
    }
}
