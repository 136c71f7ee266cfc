/*
 * Tests for the desktop side of Fenster: the configuration's first load and a save that reads back
 * from disk, rule matching of discovered desktop items, rule summary text, desktop path resolution
 * with the OneDrive variables, and the desktop watcher. Each test that touches disk creates a
 * TemporaryHome first, and only then creates the providers and services, so their paths resolve
 * under the throwaway HOME. Files and folders are created under that HOME before discovery, and
 * the results are checked by name.
 */
using Fenster.Infrastructure;
using Fenster.Models;
using Fenster.Services;
using Xunit;

namespace Fenster.Tests;

public sealed class DesktopFensterTests
{
    [Fact]
    public void FirstLoadWritesTheStarterFenstersAndASavedConfigurationReadsBack()
    {
        using var home = new TemporaryHome();
        var storagePaths = new FensterStoragePathProvider();

        AppConfigurationModel configuration = new AppConfigurationService(storagePaths).LoadOrCreate();

        // TemporaryHome clears XDG_DATA_HOME, so the root is expected under HOME/.local/share.
        Assert.Equal(Path.Combine(home.Root, ".local", "share", "Fenster"), storagePaths.RootPath);
        Assert.True(File.Exists(storagePaths.ConfigurationPath));
        // The starter fensters are expected in this order, so index 2 below is Documents.
        Assert.Equal(["Folders", "Applications", "Documents", "Media"], configuration.Fensters.Select(fenster => fenster.Name));
        Assert.All(configuration.Fensters, fenster => Assert.Equal(FensterMode.DesktopGroup, fenster.Mode));

        FensterModel documents = configuration.Fensters[2];
        documents.PinnedPaths.Add(home.CreateFile("pinned.txt"));
        documents.Rule.MatchValue = "tax";
        documents.SortMode = FensterItemSortMode.Manual;
        configuration.ItemOpenCounts["/somewhere/report.pdf"] = 3;
        configuration.AutoHideDesktopIcons = true;
        new AppConfigurationService(storagePaths).Save(configuration);

        // A new provider and a new service make the reload read the file on disk rather than any
        // state held by the first instances.
        AppConfigurationModel reloaded = new AppConfigurationService(new FensterStoragePathProvider()).LoadOrCreate();

        FensterModel reloadedDocuments = reloaded.Fensters[2];
        Assert.Equal(documents.Id, reloadedDocuments.Id);
        Assert.Equal(documents.PinnedPaths, reloadedDocuments.PinnedPaths);
        // The saved rule has no category set here, yet the summary names Documents, so the starter
        // Documents fenster's category survived the round trip together with the match value.
        Assert.Equal("Documents with \"tax\" in the name", reloadedDocuments.Rule.Summary);
        Assert.Equal(FensterItemSortMode.Manual, reloadedDocuments.SortMode);
        Assert.Equal(3, reloaded.ItemOpenCounts["/somewhere/report.pdf"]);
        Assert.True(reloaded.AutoHideDesktopIcons);
        // Summary is expected to be worked out from the rule, not written into the saved file.
        Assert.DoesNotContain("Summary", File.ReadAllText(storagePaths.ConfigurationPath));
    }

    [Fact]
    public void RulesMatchDiscoveredItemsByCategoryAndName()
    {
        using var home = new TemporaryHome();
        home.CreateFolder("Desktop", "Projects");
        home.CreateFolder("Desktop", "Tax papers");
        // A folder with a picture-like name is expected under Folders only, so the item's kind
        // wins over its extension.
        home.CreateFolder("Desktop", "Holiday.jpg");
        // photo.JPG is expected to match Pictures, so extension matching ignores case.
        foreach (string file in new[] { "photo.JPG", "song.mp3", "clip.mp4", "tax 2025.pdf", "notes.txt", "Editor.lnk", "archive.zip" })
        {
            home.CreateFile("Desktop", file);
        }

        IReadOnlyList<DesktopItemModel> items =
            new DesktopItemDiscoveryService(new DesktopPathProvider()).LoadItems(new DesktopPathProvider().DesktopPaths);
        List<FensterModel> fensters =
        [
            CreateFenster(FensterRuleCategory.Folders),
            CreateFenster(FensterRuleCategory.Pictures),
            CreateFenster(FensterRuleCategory.Audio),
            CreateFenster(FensterRuleCategory.Documents),
            CreateFenster(FensterRuleCategory.Applications),
            CreateFenster(FensterRuleCategory.Media),
            CreateFenster(FensterRuleCategory.All),
            CreateFenster(FensterRuleCategory.None, "TAX"),
            CreateFenster(FensterRuleCategory.Documents, "tax"),
            CreateFenster(FensterRuleCategory.None)
        ];

        IReadOnlyDictionary<Guid, IReadOnlyList<DesktopItemModel>> assignments = new RuleEngineService().GetAssignments(items, fensters);

        // The expected lists are in case-insensitive name order: "tax 2025.pdf" comes before "Tax
        // papers", which ordinal order would reverse.
        string[] Names(int index) => [.. assignments[fensters[index].Id].Select(item => item.Name)];
        Assert.Equal(["Holiday.jpg", "Projects", "Tax papers"], Names(0));
        Assert.Equal(["photo.JPG"], Names(1));
        Assert.Equal(["song.mp3"], Names(2));
        // archive.zip is expected in no category except All.
        Assert.Equal(["notes.txt", "tax 2025.pdf"], Names(3));
        Assert.Equal(["Editor.lnk"], Names(4));
        // Media is expected to take pictures, audio and video together: clip.mp4, photo.JPG and
        // song.mp3.
        Assert.Equal(["clip.mp4", "photo.JPG", "song.mp3"], Names(5));
        // All takes every discovered item: 3 folders plus 7 files make 10.
        Assert.Equal(10, Names(6).Length);
        // A None rule with "TAX" matches names in any case and of either kind, the file and the
        // folder alike.
        Assert.Equal(["tax 2025.pdf", "Tax papers"], Names(7));
        // Category and name must both match, so the folder "Tax papers" drops out of Documents
        // with "tax".
        Assert.Equal(["tax 2025.pdf"], Names(8));
        // A None rule with an empty match value is expected to match nothing.
        Assert.Empty(Names(9));
    }

    [Fact]
    public void RuleSummarySaysWhatTheRuleShows()
    {
        Assert.Equal("No rule yet", new FensterRuleModel().Summary);
        Assert.Equal("Pictures", new FensterRuleModel { Category = FensterRuleCategory.Pictures }.Summary);
        // With only a match value set, the summary takes the "Name contains" form.
        Assert.Equal("Name contains \"tax\"", new FensterRuleModel { MatchValue = "tax" }.Summary);
    }

    [Fact]
    public void DesktopPathsAreTheExistingDesktopsOfTheAccountEachOnce()
    {
        using var home = new TemporaryHome();
        string oneDriveDesktop = home.CreateFolder("OneDrive", "Desktop");
        // OneDrive and OneDriveConsumer point at the same folder, and the expected list holds its
        // Desktop only once.
        Environment.SetEnvironmentVariable("OneDrive", Path.Combine(home.Root, "OneDrive"));
        Environment.SetEnvironmentVariable("OneDriveConsumer", Path.Combine(home.Root, "OneDrive"));
        // The commercial folder has no Desktop subfolder, so it is expected to be left out.
        Environment.SetEnvironmentVariable("OneDriveCommercial", home.CreateFolder("Work OneDrive"));

        var desktopPaths = new DesktopPathProvider();

        Assert.Equal(home.Desktop, desktopPaths.DesktopPath);
        Assert.Equal([home.Desktop, oneDriveDesktop], desktopPaths.DesktopPaths);
    }

    [Fact]
    public void AFileCreatedInAWatchedRootCallsOnChanged()
    {
        using var home = new TemporaryHome();
        using var changed = new ManualResetEventSlim();
        using var watcher = new DesktopWatcher();

        // The missing root is passed to check that Start copes with it; the watcher still has to
        // report the real desktop.
        watcher.Start([home.Desktop, Path.Combine(home.Root, "missing")], changed.Set);
        home.CreateFile("Desktop", "new.txt");

        // Watcher notifications arrive asynchronously, so the test waits up to ten seconds for the
        // callback.
        Assert.True(changed.Wait(TimeSpan.FromSeconds(10)));
    }

    /// <summary>
    /// The empty default means the rule has no name filter.
    /// </summary>
    private static FensterModel CreateFenster(FensterRuleCategory category, string matchValue = "")
    {
        return new FensterModel { Rule = new FensterRuleModel { Category = category, MatchValue = matchValue } };
    }
}
