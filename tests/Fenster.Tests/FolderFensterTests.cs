/*
 * Tests for folder-mirror fensters, whose items are the entries of a backing folder on disk. They
 * check listing a folder's direct entries, renaming the backing folder with name cleanup and a
 * step past taken names, unique names for new folders and mirror paths, and that the mirror
 * watcher follows the folder given to it last.
 */
using Fenster.Infrastructure;
using Fenster.Models;
using Fenster.Services;
using Xunit;

namespace Fenster.Tests;

public sealed class FolderFensterTests
{
    [Fact]
    public void LoadItemsListsTheFoldersAndFilesOfAFolderAndNothingForAMissingOne()
    {
        using var home = new TemporaryHome();
        var fenster = new FensterModel
        {
            Mode = FensterMode.FolderMirror,
            BackingFolderPath = new FensterStoragePathProvider().CreateUniqueFolderMirrorPath(home.Desktop, "Inbox")
        };
        var folderMirror = new FolderMirrorService();

        folderMirror.EnsureBackingFolderExists(fenster);
        home.CreateFolder("Desktop", "Inbox", "Receipts");
        home.CreateFile("Desktop", "Inbox", "letter.txt");
        // deep.txt sits one level down and is expected not to be listed, because only direct
        // entries are returned.
        home.CreateFile("Desktop", "Inbox", "Receipts", "deep.txt");

        IReadOnlyList<FensterItemModel> items = folderMirror.LoadItems(fenster.BackingFolderPath);

        // Folders are expected before files, each with its type label.
        Assert.Equal(
            [("Receipts", FensterItemType.Folder, "Folder"), ("letter.txt", FensterItemType.File, "File")],
            items.Select(item => (item.Name, item.ItemType, item.ItemTypeLabel)));
        Assert.Equal(Path.Combine(home.Desktop, "Inbox", "letter.txt"), items[1].FullPath);
        // A missing folder gives an empty list instead of an exception.
        Assert.Empty(folderMirror.LoadItems(Path.Combine(home.Desktop, "Gone")));
    }

    [Fact]
    public void RenameBackingFolderReplacesCharactersAFileNameCantHoldAndStepsPastATakenName()
    {
        using var home = new TemporaryHome();
        var fenster = new FensterModel { Mode = FensterMode.FolderMirror, BackingFolderPath = home.CreateFolder("Desktop", "Old") };
        home.CreateFile("Desktop", "Old", "kept.txt");
        // The cleaned-up name Q1_Q2, with "/" replaced by "_", is already taken, so the rename is
        // expected to step to "Q1_Q2 (2)".
        home.CreateFolder("Desktop", "Q1_Q2");
        var folderMirror = new FolderMirrorService();

        string renamedPath = folderMirror.RenameBackingFolder(fenster, "Q1/Q2");

        Assert.Equal(Path.Combine(home.Desktop, "Q1_Q2 (2)"), renamedPath);
        Assert.False(Directory.Exists(fenster.BackingFolderPath));
        Assert.True(File.Exists(Path.Combine(renamedPath, "kept.txt")));

        fenster.BackingFolderPath = renamedPath;
        // Renaming to the folder's current name returns the same path instead of stepping to
        // "(3)".
        Assert.Equal(renamedPath, folderMirror.RenameBackingFolder(fenster, "Q1_Q2 (2)"));
        Assert.True(Directory.Exists(renamedPath));
    }

    [Fact]
    public void NewFoldersAndFolderFensterPathsTakeTheNextFreeName()
    {
        using var home = new TemporaryHome();
        var workspace = new WorkspaceItemService();

        string first = workspace.CreateFolder(home.Desktop, "New Folder");
        string second = workspace.CreateFolder(home.Desktop, "New Folder");
        // A file named Box also takes the name, so the mirror path steps to "Box (2)".
        home.CreateFile("Desktop", "Box");
        string folderFensterPath = new FensterStoragePathProvider().CreateUniqueFolderMirrorPath(home.Desktop, "Box");

        Assert.Equal(Path.Combine(home.Desktop, "New Folder"), first);
        Assert.Equal(Path.Combine(home.Desktop, "New Folder (2)"), second);
        Assert.True(Directory.Exists(second));
        Assert.Equal(Path.Combine(home.Desktop, "Box (2)"), folderFensterPath);
        Assert.False(Directory.Exists(folderFensterPath));
    }

    [Fact]
    public void AFileAddedToTheWatchedBackingFolderCallsOnChanged()
    {
        using var home = new TemporaryHome();
        using var changed = new ManualResetEventSlim();
        using var watcher = new FolderMirrorWatcher();

        watcher.Start(home.CreateFolder("Desktop", "Before rename"), () => { });
        // Starting again on a second folder must switch the watcher to it: only this callback sets
        // the event, and the file is created in this folder.
        watcher.Start(home.CreateFolder("Desktop", "After rename"), changed.Set);
        home.CreateFile("Desktop", "After rename", "added.txt");

        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
    }
}
