/*
 * Tests for the move service, which moves desktop paths into a target folder and reports counts of
 * requested, moved and failed items, the destination paths of moved items, and each failure's item
 * name and message. They cover a normal move of files and a folder, a name clash in the
 * destination, a missing source, and a folder moved into itself.
 */
using Fenster.Infrastructure;
using Fenster.Models;
using Fenster.Services;
using Xunit;

namespace Fenster.Tests;

public sealed class DesktopItemMoveTests
{
    [Fact]
    public void MoveMatchesMovesFilesAndFoldersIntoTheBackingFolder()
    {
        using var home = new TemporaryHome();
        string backingFolder = home.CreateFolder("Desktop", "Fenster Folder");
        home.CreateFile("Desktop", "a.txt");
        home.CreateFile("Desktop", "b.pdf");
        home.CreateFile("Desktop", "Project", "inside.txt");
        // The backing folder sits on the desktop, so it is filtered out of the matches; otherwise
        // it would be asked to move into itself, which the last test shows counts as a failure.
        IReadOnlyList<DesktopItemModel> matches = new DesktopItemDiscoveryService(new DesktopPathProvider())
            .LoadItems([home.Desktop])
            .Where(item => item.FullPath != backingFolder)
            .ToList();

        DesktopItemMoveResult result = new DesktopItemMoveService().MoveItemsToBackingFolder(backingFolder, matches);

        // Three items are requested and moved: a.txt, b.pdf and the Project folder.
        Assert.Equal((3, 3, 0), (result.RequestedCount, result.MovedCount, result.FailedCount));
        Assert.Equal(
            [Path.Combine(backingFolder, "a.txt"), Path.Combine(backingFolder, "b.pdf"), Path.Combine(backingFolder, "Project")],
            result.MovedPaths.Order());
        // The folder moves with its contents.
        Assert.True(File.Exists(Path.Combine(backingFolder, "Project", "inside.txt")));
        // After the move, only the backing folder is left on the desktop.
        Assert.Equal([backingFolder], Directory.GetFileSystemEntries(home.Desktop));
    }

    [Fact]
    public void ASameNamedItemInTheDestinationIsAFailureAndNeitherIsReplaced()
    {
        using var home = new TemporaryHome();
        string destination = home.CreateFolder("Target");
        string source = home.CreateFile("Desktop", "report.txt");
        string existing = home.CreateFile("Target", "report.txt");
        string other = home.CreateFile("Desktop", "other.txt");

        DesktopItemMoveResult result = new DesktopItemMoveService().MovePathsToFolder(destination, [source, other]);

        Assert.Equal((2, 1, 1), (result.RequestedCount, result.MovedCount, result.FailedCount));
        Assert.Equal("report.txt", result.Failures[0].ItemName);
        // TemporaryHome writes each file's own path as its content, so each file still holding its
        // own path shows that neither one was overwritten.
        Assert.Equal(source, File.ReadAllText(source));
        Assert.Equal(existing, File.ReadAllText(existing));
        Assert.True(File.Exists(Path.Combine(destination, "other.txt")));
    }

    [Fact]
    public void AMissingSourceAndAFolderMovedIntoItselfAreFailures()
    {
        using var home = new TemporaryHome();
        string folder = home.CreateFolder("Desktop", "Fenster Folder");

        DesktopItemMoveResult result = new DesktopItemMoveService()
            .MovePathsToFolder(folder, [Path.Combine(home.Desktop, "gone.txt"), folder]);

        Assert.Equal((2, 0, 2), (result.RequestedCount, result.MovedCount, result.FailedCount));
        // Failures come back in request order and are named by item name, not by full path.
        Assert.Equal(["gone.txt", "Fenster Folder"], result.Failures.Select(failure => failure.ItemName));
        Assert.All(result.Failures, failure => Assert.False(string.IsNullOrWhiteSpace(failure.ErrorMessage)));
        Assert.Empty(result.MovedPaths);
        // The failed self-move leaves the folder where it was.
        Assert.True(Directory.Exists(folder));
    }
}
