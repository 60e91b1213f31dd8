/*
 * Checks how ClipboardData.CreateText stores text and that it rejects blank input.
 */
using System;
using System.IO;
using PrisaTo.Common;
using PrisaTo.Models;
using Xunit;

namespace PrisaTo.Tests;

public class ClipboardDataTests
{
    [Fact]
    public void CreateText_KeepsFullTextInCacheFileAndFirst500CharactersInText()
    {
        // The text is 600 characters with the switch at 400, so the 500-character prefix holds 400
        // 'a' and 100 'b'; a cut at any other length fails the check.
        var text = new string('a', 400) + new string('b', 200);

        var data = ClipboardData.CreateText(text);

        Assert.Equal(text[..500], data.Text);
        Assert.Equal(PathHelper.GetCacheFolder(), Path.GetDirectoryName(data.FilePath));
        Assert.Equal(".txt", Path.GetExtension(data.FilePath));
        Assert.Equal(text, File.ReadAllText(data.FilePath!));
    }

    [Fact]
    public void CreateText_RejectsBlankText()
    {
        Assert.Throws<ArgumentException>(() => ClipboardData.CreateText(" \n\t"));
    }
}
