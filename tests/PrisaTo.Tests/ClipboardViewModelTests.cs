/*
 * Drives ClipboardViewModel through its commands on real cache and favorite folders, checking list
 * order, selection and where item files end up. Each test clears the application-data folder,
 * waits for the startup loading of favorites, then appends captured items straight to Items with
 * chosen timestamps. Favorites are made by moving a fresh cache file into the favorite folder.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using PrisaTo.Common;
using PrisaTo.Models;
using PrisaTo.ViewModels;
using Xunit;

namespace PrisaTo.Tests;

public class ClipboardViewModelTests
{
    public ClipboardViewModelTests()
    {
        // Each test starts with empty cache and favorite folders.
        if (Directory.Exists(AppPaths.APP_DATA_DIR))
        {
            // Files left by an earlier test would otherwise be loaded as favorites or counted in
            // the folder checks.
            Directory.Delete(AppPaths.APP_DATA_DIR, true);
        }
    }

    // As ClipboardView creates it, once its favorites loading has finished.
    private static async Task<ClipboardViewModel> StartAsync()
    {
        var vm = new ClipboardViewModel();
        // Polls every 10 ms with no timeout, so a load that never finishes hangs the test.
        while (vm.IsLoading)
        {
            await Task.Delay(10);
        }
        return vm;
    }

    // A captured text item, as capture puts it into the list.
    private static ClipboardItemViewModel Capture(ClipboardViewModel vm, string text, DateTime timestamp)
    {
        var item = new ClipboardItemViewModel(ClipboardData.CreateText(text));
        // The timestamp is set after creation so each test controls where an unpinned item sorts.
        item.ClipboardData.Timestamp = timestamp;
        vm.Items.Add(item);
        return item;
    }

    // Moves a captured item's file into the favorite folder, as ToggleFavorite does.
    private static string MoveToFavorites(string text, DateTime lastWrite)
    {
        var data = ClipboardData.CreateText(text);
        var path = Path.Combine(PathHelper.GetFavoriteDirectory(true), Path.GetFileName(data.FilePath!));
        File.Move(data.FilePath!, path);
        File.SetLastWriteTime(path, lastWrite);
        return path;
    }

    [Fact]
    public async Task FavoritesAreLoadedAtStart_AndAFileWhoseContentNoLongerMatchesIsSkipped()
    {
        // The file-name-safe hash of this text holds both '-' and '_'.
        const string text = "favorite 1";
        MoveToFavorites(text, DateTime.Now);
        var edited = MoveToFavorites("favorite 2", DateTime.Now);
        // Changing the content after the move leaves a file that loading is expected to skip.
        File.WriteAllText(edited, "edited");

        var vm = await StartAsync();

        var item = Assert.Single(vm.Items);
        Assert.True(item.IsFavorite);
        Assert.Equal(text, item.Text);
    }

    [Fact]
    public async Task UnpinnedFavoriteGoesBackAmongNonFavoritesByTimestamp_AndItsFileIntoTheCache()
    {
        var time = new DateTime(2026, 1, 2, 10, 0, 0);
        MoveToFavorites("pinned", time);
        var vm = await StartAsync();
        var favorite = vm.Items.Single();
        var newer = Capture(vm, "newer", time.AddMinutes(1));
        var older = Capture(vm, "older", time.AddMinutes(-1));

        // The flag is cleared before the command runs. The expected order puts the favorite,
        // stamped 10:00 from its file time, between newer (10:01) and older (09:59).
        favorite.IsFavorite = false;
        vm.ToggleFavoriteCommand.Execute(favorite);

        Assert.Equal(new[] { newer, favorite, older }, vm.Items);
        Assert.Equal(PathHelper.GetCacheFolder(), Path.GetDirectoryName(favorite.ClipboardData.FilePath));
        Assert.True(File.Exists(favorite.ClipboardData.FilePath));
        // The test checks both the file's new folder and the now-empty favorite folder, so a copy
        // instead of a move fails.
        Assert.Empty(Directory.GetFiles(PathHelper.GetFavoriteDirectory()));
    }

    [Fact]
    public async Task DeleteItem_RemovesItemAndFile_AndSelectsTheItemNowAtThatIndexOrTheNewLast()
    {
        var vm = await StartAsync();
        var first = Capture(vm, "first", DateTime.Now);
        var second = Capture(vm, "second", DateTime.Now);
        var third = Capture(vm, "third", DateTime.Now);

        // Deleting index 1 of three leaves third at index 1, and third becomes selected.
        vm.DeleteItemCommand.Execute(second);

        Assert.Equal(new[] { first, third }, vm.Items);
        Assert.False(File.Exists(second.ClipboardData.FilePath));
        Assert.Same(third, vm.SelectedItem);

        // Index 1 is now past the end of the one-item list, so selection falls back to the last
        // item, which is first.
        vm.DeleteItemCommand.Execute(third);

        Assert.Same(first, vm.SelectedItem);
    }

    [Fact]
    public async Task ClearClipboard_EmptiesTheListAndDeletesEveryFile()
    {
        var vm = await StartAsync();
        var items = new[] { Capture(vm, "one", DateTime.Now), Capture(vm, "two", DateTime.Now) };

        vm.ClearClipboardCommand.Execute(null);

        Assert.Empty(vm.Items);
        Assert.All(items, i => Assert.False(File.Exists(i.ClipboardData.FilePath)));
    }

    [Fact]
    public async Task SelectItem_MovesANonFavoriteToTheTopOfTheNonFavorites()
    {
        MoveToFavorites("pinned", DateTime.Now);
        var vm = await StartAsync();
        var favorite = vm.Items.Single();
        var first = Capture(vm, "first", DateTime.Now);
        var second = Capture(vm, "second", DateTime.Now);

        // Items start as favorite, first, second. Selecting second moves it to index 1, just below
        // the favorite.
        vm.SelectItemCommand.Execute(second);

        Assert.Equal(new[] { favorite, second, first }, vm.Items);
    }
}
