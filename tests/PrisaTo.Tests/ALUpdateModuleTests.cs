/*
 * Checks that ALUpdateModule.Instance.CheckEULA raises DllNotFoundException both for an unsigned
 * ALUpdate_x64.dll and for a missing one, and tells the two cases apart by the exception message.
 */
using System;
using System.IO;
using PrisaTo.Module;
using Xunit;

namespace PrisaTo.Tests;

public class ALUpdateModuleTests
{
    [Fact]
    public void CheckEULA_ThrowsWhenTheDllFailsItsSignatureCheck()
    {
        var path = Path.Combine(AppContext.BaseDirectory, "ALUpdate_x64.dll");
        // Plain text saved under that name gives a file that exists but cannot pass a signature
        // check.
        File.WriteAllText(path, "not a signed library");
        try
        {
            var ex = Assert.Throws<DllNotFoundException>(() => ALUpdateModule.Instance.CheckEULA());
            Assert.Contains("Signature verification failed", ex.Message);
        }
        finally
        {
            // Deleting the fake file keeps the not-found test from hitting a signature failure
            // instead.
            File.Delete(path);
        }
    }

    [Fact]
    public void CheckEULA_ThrowsTheResolversErrorWhenTheDllIsInNeitherSearchFolder()
    {
        var ex = Assert.Throws<DllNotFoundException>(() => ALUpdateModule.Instance.CheckEULA());
        Assert.Contains("Library file not found", ex.Message);
    }
}
