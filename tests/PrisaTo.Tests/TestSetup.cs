using System;
using System.IO;
using System.Runtime.CompilerServices;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace PrisaTo.Tests;

internal static class TestSetup
{
    /// <summary>
    /// Points the application-data folder at a fresh temporary folder before anything reads
    /// AppPaths, so no test touches a real one.
    /// </summary>
    [ModuleInitializer]
    internal static void Initialize()
    {
        var folder = Path.Combine(Path.GetTempPath(), "PrisaTo.Tests", Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", folder);
    }
}
