/*
 * Runs one panel's view in one of two modes. In folder-mirror mode it loads the backing folder's
 * items and reloads them whenever the watcher fires. In desktop-group mode it merges desktop
 * matches pushed in from outside with the model's pinned paths. Both lists take the same path:
 * display items are built into a snapshot, then ApplySorting copies a sorted view into the bound
 * collection. A size sort starts a background folder-size pass whose results land on the UI
 * dispatcher and trigger a re-sort. User requests for settings, help, delete and moving matches
 * surface as events for the owner, while model changes raise StateChanged.
 */
using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Fenster.Infrastructure;
using Fenster.Models;
using Fenster.Services;

namespace Fenster.ViewModels;

/// <summary>
/// View model for one panel: wraps a FensterModel and keeps two sorted display lists, FolderItems
/// for folder-mirror mode and MatchingDesktopItems for desktop-group mode, built from private
/// snapshots that hold the unsorted source order, or after a drag the order shown.
/// </summary>
public sealed class FensterViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// SetBounds raises this after the four coordinate notifications, so listeners can watch one
    /// property name that covers any change of position or size.
    /// </summary>
    public const string LayoutBoundsPropertyName = "LayoutBounds";
    private readonly IFolderMirrorService _folderMirrorService;
    private readonly IFileIconService _fileIconService;
    private readonly IFolderMirrorWatcher _folderMirrorWatcher;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IDesktopItemMoveService _desktopItemMoveService;
    private readonly DesktopPathProvider _desktopPathProvider;
    private readonly IWorkspaceItemService _workspaceItemService;
    /// <summary>
    /// Handles drops in desktop-group mode, where nothing is moved into a backing folder; DropPaths
    /// passes it a materialized list of the dropped paths.
    /// </summary>
    private readonly Func<IReadOnlyList<string>, DesktopItemMoveResult> _handleDesktopFensterDrop;
    private readonly RelayCommand _moveMatchesCommand;
    /// <summary>
    /// This and _registerOpenCount reach an open-count store kept outside this class; every display
    /// item reads its TimesOpened through this delegate.
    /// </summary>
    private readonly Func<string, int> _getOpenCount;
    private readonly Action<string> _registerOpenCount;
    /// <summary>
    /// Built once so the watcher gets the same delegate on every Start; it routes the reload
    /// through the UI dispatcher because RefreshFolderItems changes bound collections.
    /// </summary>
    private readonly Action _refreshFolderItemsAction;
    /// <summary>
    /// Belongs to the latest size pass; each new pass and Dispose cancel the one before.
    /// </summary>
    private CancellationTokenSource? _sizeRefreshCancellationTokenSource;
    /// <summary>
    /// Shown by LastRefreshedLabel as hours, minutes and seconds.
    /// </summary>
    private DateTimeOffset _lastRefreshedAt;
    /// <summary>
    /// The latest matches given to UpdateDesktopMatches, kept in both modes; in folder-mirror mode
    /// they only feed the move command, its button text and DesktopMatchSummary.
    /// </summary>
    private List<DesktopItemModel> _currentDesktopMatches = [];
    private List<DisplayItemViewModel> _folderItemsSnapshot = [];
    private List<DisplayItemViewModel> _desktopItemsSnapshot = [];

    /// <summary>
    /// Every dependency is stored before any refresh runs, because RefreshFolderItems and the
    /// display-item builders use the services and the open-count delegates.
    /// </summary>
    public FensterViewModel(
        FensterModel model,
        IFolderMirrorService folderMirrorService,
        IFileIconService fileIconService,
        IFolderMirrorWatcher folderMirrorWatcher,
        IUiDispatcher uiDispatcher,
        IDesktopItemMoveService desktopItemMoveService,
        DesktopPathProvider desktopPathProvider,
        IWorkspaceItemService workspaceItemService,
        Func<IReadOnlyList<string>, DesktopItemMoveResult> handleDesktopFensterDrop,
        Func<string, int> getOpenCount,
        Action<string> registerOpenCount)
    {
        Model = model;
        _folderMirrorService = folderMirrorService;
        _fileIconService = fileIconService;
        _folderMirrorWatcher = folderMirrorWatcher;
        _uiDispatcher = uiDispatcher;
        _desktopItemMoveService = desktopItemMoveService;
        _desktopPathProvider = desktopPathProvider;
        _workspaceItemService = workspaceItemService;
        _handleDesktopFensterDrop = handleDesktopFensterDrop;
        _getOpenCount = getOpenCount;
        _registerOpenCount = registerOpenCount;
        _refreshFolderItemsAction = () => _uiDispatcher.Invoke(RefreshFolderItems);
        FolderItems = [];
        MatchingDesktopItems = [];
        RefreshCommand = new RelayCommand(RefreshFolderItems);
        OpenSettingsCommand = new RelayCommand(RequestOpenSettings);
        OpenHelpCommand = new RelayCommand(RequestOpenHelp);
        ToggleCollapseCommand = new RelayCommand(ToggleCollapse);
        DeleteFensterCommand = new RelayCommand(RequestDelete);
        // The can-execute check reads _currentDesktopMatches, so UpdateDesktopMatches calls
        // NotifyCanExecuteChanged after replacing that list.
        _moveMatchesCommand = new RelayCommand(RequestMoveMatches, () => HasBackingFolder && _currentDesktopMatches.Count > 0);
        SortByNameCommand = new RelayCommand(() => SetSortMode(FensterItemSortMode.Name));
        SortBySizeCommand = new RelayCommand(() => SetSortMode(FensterItemSortMode.Size));
        SortByNewestCommand = new RelayCommand(() => SetSortMode(FensterItemSortMode.Newest));
        SortByTimesOpenedCommand = new RelayCommand(() => SetSortMode(FensterItemSortMode.TimesOpened));
        SortManualCommand = new RelayCommand(() => SetSortMode(FensterItemSortMode.Manual));
        CreateNewFolderCommand = new RelayCommand(CreateNewFolder);

        // The folder is ensured before the first load and before the watcher starts, so neither
        // begins on a directory that was never created.
        if (HasBackingFolder)
        {
            _folderMirrorService.EnsureBackingFolderExists(Model);
            RefreshFolderItems();
            _folderMirrorWatcher.Start(Model.BackingFolderPath, _refreshFolderItemsAction);
        }
        else
        {
            // With no folder there is no refresh to stamp the time, so it is set here; the default
            // value would otherwise show as 00:00:00.
            _lastRefreshedAt = DateTimeOffset.Now;
        }
    }

    /// <summary>
    /// SettingsRequested, DeleteRequested, MoveMatchesRequested and HelpRequested only relay their
    /// commands; the owner does the work.
    /// </summary>
    public event EventHandler? SettingsRequested;

    public event EventHandler? DeleteRequested;

    public event EventHandler? MoveMatchesRequested;

    public event EventHandler? HelpRequested;

    /// <summary>
    /// Raised after this class changes the model's sort mode, manual order, pins, icon size or
    /// collapse state, after creating a folder, and from CommitLayoutChange.
    /// </summary>
    public event EventHandler? StateChanged;

    /// <summary>
    /// ApplySettings replaces the instance as a whole; every other method changes the current
    /// instance in place.
    /// </summary>
    public FensterModel Model
    {
        get; private set;
    }

    public ObservableCollection<DisplayItemViewModel> FolderItems
    {
        get;
    }

    public ObservableCollection<DisplayItemViewModel> MatchingDesktopItems
    {
        get;
    }

    public string Name => Model.Name;

    public string Description => Model.Description;

    public string BackingFolderPath => Model.BackingFolderPath;

    public string SourceScopePath => Model.SourceScopePath;

    public string SourceScopeDisplay =>
        string.IsNullOrWhiteSpace(Model.SourceScopePath)
            ? "Desktop"
            : Model.SourceScopePath;

    /// <summary>
    /// Both conditions must hold: a folder-mirror panel with a blank path behaves like a panel
    /// without a folder in every method here.
    /// </summary>
    public bool HasBackingFolder => Model.Mode == FensterMode.FolderMirror && !string.IsNullOrWhiteSpace(Model.BackingFolderPath);

    public string AccentColorHex => Model.AccentColorHex;

    /// <summary>
    /// Each brush property builds a new frozen brush on every read, so an accent change shows only
    /// when ApplySettings raises these properties' change notifications.
    /// </summary>
    public Brush AccentBorderBrush => CreateSolidBrush(AccentColorHex, 255);

    /// <summary>
    /// Tinted brushes mix a fixed base color with the accent by the given weight: at 0.45, a base
    /// channel of 46 and an accent channel of 200 give 46*0.55 + 200*0.45 = 115.3, rounded to 115.
    /// </summary>
    public Brush HeaderBackgroundBrush => CreateTintedBrush(
        AccentColorHex,
        Color.FromRgb(46, 67, 85),
        0.45,
        255);

    public Brush SurfaceBackgroundBrush => CreateTintedBrush(
        AccentColorHex,
        Color.FromRgb(49, 70, 89),
        0.28,
        216);

    public Brush BadgeBackgroundBrush => CreateSolidBrush(AccentColorHex, 255);

    public Brush ItemTileBackgroundBrush => CreateTintedBrush(
        AccentColorHex,
        Color.FromRgb(75, 98, 117),
        0.22,
        84);

    public Brush ItemTileBorderBrush => CreateTintedBrush(
        AccentColorHex,
        Color.FromRgb(106, 127, 146),
        0.52,
        200);

    public Brush MenuButtonBackgroundBrush => CreateTintedBrush(
        AccentColorHex,
        Color.FromRgb(93, 115, 136),
        0.30,
        170);

    public Brush MenuButtonBorderBrush => CreateTintedBrush(
        AccentColorHex,
        Color.FromRgb(91, 116, 136),
        0.48,
        255);

    /// <summary>
    /// Anchors the expanded content's transform at the bottom centre when the panel opens upward
    /// and at the top centre otherwise.
    /// </summary>
    public Point ExpandedContentTransformOrigin => Model.OpenDirection == FensterOpenDirection.BottomToTop
        ? new Point(0.5, 1)
        : new Point(0.5, 0);

    public string ActiveFensterModeLabel => Model.Mode switch
    {
        FensterMode.FolderMirror => "Fenster Folder",
        FensterMode.DesktopGroup => "Fenster",
        _ => "Unknown"
    };

    /// <summary>
    /// Reads the bound collections, so it must be notified after every refresh or re-sort that
    /// changes their counts.
    /// </summary>
    public string ActiveFensterSummary => Model.Mode switch
    {
        FensterMode.FolderMirror => $"{FolderItems.Count} item(s) in folder",
        FensterMode.DesktopGroup => $"{MatchingDesktopItems.Count} item(s) shown",
        _ => $"{MatchingDesktopItems.Count} item(s)"
    };

    public string RuleSummary => Model.Rule.Summary;

    public string DesktopMatchSummary =>
        Model.Mode == FensterMode.FolderMirror
            ? $"{_currentDesktopMatches.Count} matched desktop item(s) ready to move"
            : $"{MatchingDesktopItems.Count} item(s) currently shown";

    public string MoveMatchesButtonText => _currentDesktopMatches.Count == 0
        ? "Move Matches"
        : $"Move Matches ({_currentDesktopMatches.Count})";

    public string LastRefreshedLabel => $"Last refreshed: {_lastRefreshedAt:HH:mm:ss}";

    public string LiveUpdateStatus => "Live updates: On";

    public string FolderEmptyInstructions =>
        $"1. Open Settings and define a rule.{Environment.NewLine}" +
        $"2. Click Move Matches to pull matching desktop items into this Fenster Folder.{Environment.NewLine}" +
        "3. The items you moved will appear here.";

    public string DesktopEmptyInstructions =>
        $"1. Open Settings and choose a rule.{Environment.NewLine}" +
        $"2. Matching items from this Fenster source will appear here.{Environment.NewLine}" +
        $"3. Drag any file, folder, or app here to pin it without moving the original.{Environment.NewLine}" +
        "4. Double-click any item to open it.";

    public string FolderActionHint => "Use the current rule to move matching desktop items into this Fenster Folder.";

    public bool IsCollapsed => Model.IsCollapsed;

    public bool OpensFromBottom => Model.OpenDirection == FensterOpenDirection.BottomToTop;

    public string CollapseButtonText => Model.IsCollapsed ? "Expand" : "Collapse";

    public Visibility ExpandedContentVisibility => Model.IsCollapsed ? Visibility.Collapsed : Visibility.Visible;

    public Visibility BackingFolderPathVisibility => HasBackingFolder ? Visibility.Visible : Visibility.Collapsed;

    public Visibility FolderSectionVisibility => HasBackingFolder ? Visibility.Visible : Visibility.Collapsed;

    public Visibility FolderActionSectionVisibility => HasBackingFolder ? Visibility.Visible : Visibility.Collapsed;

    public Visibility DesktopPreviewSectionVisibility => Model.Mode == FensterMode.DesktopGroup ? Visibility.Visible : Visibility.Collapsed;

    public bool HasFolderItems => FolderItems.Count > 0;

    public bool HasDesktopPreviewItems => MatchingDesktopItems.Count > 0;

    public double FensterWidth => Model.Width;

    /// <summary>
    /// 52 is the collapsed height; ToggleCollapse uses the same value to shift Y for upward-opening
    /// panels.
    /// </summary>
    public double FensterHeight => Model.IsCollapsed ? 52 : Model.Height;

    public double FensterX => Model.X;

    public double FensterY => Model.Y;

    public double IconSize => Model.IconSize;

    /// <summary>
    /// With IconSize 48 the tile is max(72, 82) = 82 wide; at the smallest icon size of 24 the 72
    /// floor wins.
    /// </summary>
    public double ItemTileWidth => Math.Max(72, Model.IconSize + 34);

    /// <summary>
    /// With IconSize 48, padding top is 4, font size 10, line height 13 and label max height 28, so
    /// 48 + 8 + 28 + 14 = 98, above the 84 floor.
    /// </summary>
    public double ItemTileHeight => Math.Max(84, Model.IconSize + ItemTilePadding.Top * 2 + ItemLabelMaxHeight + 14);

    /// <summary>
    /// Horizontal padding is 10% and vertical padding 8% of the icon size, each at least 4; at
    /// IconSize 48 that gives 4.8 and 4.
    /// </summary>
    public Thickness ItemTilePadding => new(
        Math.Max(4, Model.IconSize * 0.10),
        Math.Max(4, Model.IconSize * 0.08),
        Math.Max(4, Model.IconSize * 0.10),
        Math.Max(4, Model.IconSize * 0.08));

    /// <summary>
    /// 20% of the icon size, held between 10 and 16; IconSize 96 gives 19.2, which is clamped to
    /// 16.
    /// </summary>
    public double ItemLabelFontSize => Math.Clamp(Model.IconSize * 0.20, 10, 16);

    public double ItemLabelLineHeight => ItemLabelFontSize + 3;

    /// <summary>
    /// Leaves room for two label lines plus 2 units.
    /// </summary>
    public double ItemLabelMaxHeight => ItemLabelLineHeight * 2 + 2;

    /// <summary>
    /// At IconSize 48: 82 - 4.8 - 4.8 - 4 = 68.4, above the 48 floor.
    /// </summary>
    public double ItemLabelWidth => Math.Max(48, ItemTileWidth - ItemTilePadding.Left - ItemTilePadding.Right - 4);

    public bool IsSortByName => Model.SortMode == FensterItemSortMode.Name;

    public bool IsSortBySize => Model.SortMode == FensterItemSortMode.Size;

    public bool IsSortByNewest => Model.SortMode == FensterItemSortMode.Newest;

    public bool IsSortByTimesOpened => Model.SortMode == FensterItemSortMode.TimesOpened;

    public bool IsSortManual => Model.SortMode == FensterItemSortMode.Manual;

    public string DropTargetLabel =>
        !HasBackingFolder ? "the desktop items shown by this Fenster" : "this Fenster Folder";

    public ICommand RefreshCommand
    {
        get;
    }

    public ICommand OpenSettingsCommand
    {
        get;
    }

    public ICommand OpenHelpCommand
    {
        get;
    }

    public ICommand ToggleCollapseCommand
    {
        get;
    }

    public ICommand DeleteFensterCommand
    {
        get;
    }

    public ICommand MoveMatchesCommand => _moveMatchesCommand;

    public ICommand SortByNameCommand
    {
        get;
    }

    public ICommand SortBySizeCommand
    {
        get;
    }

    public ICommand SortByNewestCommand
    {
        get;
    }

    public ICommand SortByTimesOpenedCommand
    {
        get;
    }

    public ICommand SortManualCommand
    {
        get;
    }

    public ICommand CreateNewFolderCommand
    {
        get;
    }

    /// <summary>
    /// Cancels any size pass still running before the watcher is disposed; the other services are
    /// not disposed here.
    /// </summary>
    public void Dispose()
    {
        _sizeRefreshCancellationTokenSource?.Cancel();
        _sizeRefreshCancellationTokenSource?.Dispose();
        _folderMirrorWatcher.Dispose();
        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reloads the folder-mirror list from disk and re-sorts it. It runs from the constructor, the
    /// watcher, drops, folder creation, the refresh command and ApplySettings.
    /// </summary>
    public void RefreshFolderItems()
    {
        // In desktop-group mode, or with a blank path, the folder list is emptied instead of
        // loaded, so a panel without a folder shows no leftover items.
        if (!HasBackingFolder)
        {
            _folderItemsSnapshot = [];
            FolderItems.Clear();
            _lastRefreshedAt = DateTimeOffset.Now;
            OnPropertyChanged(nameof(HasFolderItems));
            OnPropertyChanged(nameof(ActiveFensterSummary));
            OnPropertyChanged(nameof(LastRefreshedLabel));
            return;
        }

        var items = _folderMirrorService.LoadItems(Model.BackingFolderPath);
        // The snapshot is rebuilt in LoadItems' order, so an earlier drag order for this list
        // survives only through ManualSortPaths.
        _folderItemsSnapshot = [.. items.Select(CreateDisplayItem)];
        ApplySorting();
        // New items start with folder sizes of 0, so a size sort needs them computed again.
        if (Model.SortMode == FensterItemSortMode.Size)
        {
            // The task is discarded; the pass applies its own results through the dispatcher.
            _ = WarmSizeMetadataAsync();
        }

        _lastRefreshedAt = DateTimeOffset.Now;
        OnPropertyChanged(nameof(HasFolderItems));
        OnPropertyChanged(nameof(ActiveFensterSummary));
        OnPropertyChanged(nameof(LastRefreshedLabel));
    }

    /// <summary>
    /// Takes the latest rule matches from outside. In desktop-group mode it merges them with the
    /// model's pinned paths into the desktop list; in folder-mirror mode the desktop list stays
    /// empty and the matches only feed the move command and its summaries.
    /// </summary>
    public void UpdateDesktopMatches(IReadOnlyList<DesktopItemModel> matchingDesktopItems)
    {
        _currentDesktopMatches = [.. matchingDesktopItems];
        _desktopItemsSnapshot = [];
        if (Model.Mode == FensterMode.DesktopGroup)
        {
            // Case-insensitive, like every path comparison in this class, which fits how Windows
            // compares file paths.
            var matchedPaths = matchingDesktopItems
                .Select(item => item.FullPath)
                .ToHashSet(StringComparer.OrdinalIgnoreCase);

            var stalePinnedPaths = new List<string>();
            var pinnedItems = new List<DisplayItemViewModel>();
            // Distinct stops a pin listed twice from producing two tiles; pins already among the
            // matches are skipped because the match supplies that tile.
            foreach (var pinnedPath in Model.PinnedPaths.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (matchedPaths.Contains(pinnedPath))
                {
                    continue;
                }

                // A pin whose target no longer exists is collected for removal and is not shown.
                if (!File.Exists(pinnedPath) && !Directory.Exists(pinnedPath))
                {
                    stalePinnedPaths.Add(pinnedPath);
                    continue;
                }

                pinnedItems.Add(CreateDisplayItemFromPath(pinnedPath));
            }

            // Removal waits until after the loop because the loop enumerates PinnedPaths;
            // StateChanged tells the owner that the pin list changed.
            if (stalePinnedPaths.Count > 0)
            {
                Model.PinnedPaths.RemoveAll(path => stalePinnedPaths.Contains(path, StringComparer.OrdinalIgnoreCase));
                StateChanged?.Invoke(this, EventArgs.Empty);
            }

            // Matches come before pins, so when GroupBy finds the same path twice it keeps the
            // match's item, and the groups keep first-seen order: matches [a, b, a] with pins [c]
            // give [a, b, c].
            _desktopItemsSnapshot =
            [
                .. matchingDesktopItems
                    .Select(CreateDisplayItem)
                    .Concat(pinnedItems)
                    .GroupBy(item => item.FullPath, StringComparer.OrdinalIgnoreCase)
                    .Select(group => group.First())
            ];
        }

        // Runs in both modes, so the folder list is re-sorted and, in folder-mirror mode, the
        // desktop collection is cleared.
        ApplySorting();
        if (Model.SortMode == FensterItemSortMode.Size)
        {
            _ = WarmSizeMetadataAsync();
        }

        OnPropertyChanged(nameof(ActiveFensterSummary));
        OnPropertyChanged(nameof(HasDesktopPreviewItems));
        OnPropertyChanged(nameof(DesktopMatchSummary));
        OnPropertyChanged(nameof(MoveMatchesButtonText));
        OnPropertyChanged(nameof(RuleSummary));
        _moveMatchesCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Returns a copy, so callers can hold or change it without touching the list the move command
    /// checks.
    /// </summary>
    public IReadOnlyList<DesktopItemModel> GetCurrentDesktopMatches()
    {
        return [.. _currentDesktopMatches];
    }

    /// <summary>
    /// Folder-mirror panels move the dropped paths into the backing folder and reload.
    /// Desktop-group panels hand the paths to the owner's callback and do not refresh here, so the
    /// desktop list changes only on a later UpdateDesktopMatches call.
    /// </summary>
    public DesktopItemMoveResult DropPaths(IEnumerable<string> sourcePaths)
    {
        var destinationFolderPath = HasBackingFolder
            ? Model.BackingFolderPath
            : _desktopPathProvider.DesktopPath;

        var result = HasBackingFolder
            ? _desktopItemMoveService.MovePathsToFolder(destinationFolderPath, sourcePaths)
            : _handleDesktopFensterDrop([.. sourcePaths]);

        if (HasBackingFolder)
        {
            RefreshFolderItems();
        }

        return result;
    }

    /// <summary>
    /// Records an open through the shared counter, then reads the count back, so every display item
    /// for that path, in either list, shows the stored value.
    /// </summary>
    public void RecordItemOpened(string fullPath)
    {
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        _registerOpenCount(fullPath);

        foreach (var item in _folderItemsSnapshot.Where(item =>
            string.Equals(item.FullPath, fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            item.TimesOpened = _getOpenCount(fullPath);
        }

        foreach (var item in _desktopItemsSnapshot.Where(item =>
            string.Equals(item.FullPath, fullPath, StringComparison.OrdinalIgnoreCase)))
        {
            item.TimesOpened = _getOpenCount(fullPath);
        }

        // No other sort mode depends on open counts, so only this one re-sorts.
        if (Model.SortMode == FensterItemSortMode.TimesOpened)
        {
            ApplySorting();
        }
    }

    /// <summary>
    /// Moves the item at sourcePath to sit just before targetPath in the shown order, switches to
    /// manual sorting and records that order. It returns false for blank or equal paths, for paths
    /// missing from both lists, or when the two items are in different lists.
    /// </summary>
    public bool MoveItemBefore(string sourcePath, string targetPath)
    {
        if (string.IsNullOrWhiteSpace(sourcePath)
            || string.IsNullOrWhiteSpace(targetPath)
            || string.Equals(sourcePath, targetPath, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        var sourceItem = _folderItemsSnapshot.Concat(_desktopItemsSnapshot)
            .FirstOrDefault(item => string.Equals(item.FullPath, sourcePath, StringComparison.OrdinalIgnoreCase));
        var targetItem = _folderItemsSnapshot.Concat(_desktopItemsSnapshot)
            .FirstOrDefault(item => string.Equals(item.FullPath, targetPath, StringComparison.OrdinalIgnoreCase));
        if (sourceItem is null || targetItem is null)
        {
            return false;
        }

        // The drag is made on the order shown, so the snapshots take that order before the move.
        _folderItemsSnapshot = [.. FolderItems];
        _desktopItemsSnapshot = [.. MatchingDesktopItems];
        var folderChanged = TryMoveItemInList(_folderItemsSnapshot, sourcePath, targetPath);
        // The desktop list is tried only when the folder list did not change, so one drag moves at
        // most one item in one list.
        var desktopChanged = !folderChanged && TryMoveItemInList(_desktopItemsSnapshot, sourcePath, targetPath);
        if (!folderChanged && !desktopChanged)
        {
            return false;
        }

        // Setting the mode directly bypasses SetSortMode, so the IsSort notifications and
        // StateChanged are raised below by hand.
        Model.SortMode = FensterItemSortMode.Manual;
        // Captures the order the move just produced, which ApplySorting then reproduces through
        // GetManualSortIndex.
        UpdateManualSortPaths();
        ApplySorting();
        OnPropertyChanged(nameof(IsSortByName));
        OnPropertyChanged(nameof(IsSortBySize));
        OnPropertyChanged(nameof(IsSortByNewest));
        OnPropertyChanged(nameof(IsSortByTimesOpened));
        OnPropertyChanged(nameof(IsSortManual));
        StateChanged?.Invoke(this, EventArgs.Empty);

        return true;
    }

    /// <summary>
    /// Builds a new FensterModel from the settings instead of editing the current one. It keeps the
    /// id, mode, source scope, layout, collapse state and sort mode, and copies the manual order
    /// and pins from the old model.
    /// </summary>
    public void ApplySettings(FensterSettingsViewModel settings)
    {
        var resolvedName = settings.Name.Trim();
        var backingFolderPath = Model.BackingFolderPath;
        // The folder is renamed only when the name changes, compared case-sensitively, so a change
        // in letter case alone also renames it.
        if (HasBackingFolder && !string.Equals(resolvedName, Model.Name, StringComparison.Ordinal))
        {
            backingFolderPath = _folderMirrorService.RenameBackingFolder(Model, resolvedName);
            // The name is taken from the path the rename returns, so the panel's name follows the
            // folder's final name; the watcher then restarts on that path.
            resolvedName = Path.GetFileName(backingFolderPath);
            _folderMirrorWatcher.Start(backingFolderPath, _refreshFolderItemsAction);
        }

        Model = new FensterModel
        {
            Id = Model.Id,
            Name = resolvedName,
            Description = settings.Description.Trim(),
            Mode = Model.Mode,
            BackingFolderPath = backingFolderPath,
            SourceScopePath = Model.SourceScopePath,
            AccentColorHex = settings.AccentColorHex.Trim(),
            Rule = new FensterRuleModel
            {
                Name = resolvedName + " Rule",
                RuleType = FensterRuleType.NameContains,
                MatchValue = settings.RuleMatchValue.Trim(),
                Category = settings.SelectedCategory
            },
            IsCollapsed = Model.IsCollapsed,
            X = Model.X,
            Y = Model.Y,
            Width = Model.Width,
            Height = Model.Height,
            IconSize = settings.IconSize,
            OpenDirection = settings.SelectedOpenDirection,
            SortMode = Model.SortMode,
            ManualSortPaths = [.. Model.ManualSortPaths],
            PinnedPaths = [.. Model.PinnedPaths]
        };

        // Every property that reads from the replaced model and may differ is notified here;
        // RefreshFolderItems then reloads from the folder, which may have been renamed.
        OnPropertyChanged(nameof(Name));
        OnPropertyChanged(nameof(Description));
        OnPropertyChanged(nameof(BackingFolderPath));
        OnPropertyChanged(nameof(SourceScopePath));
        OnPropertyChanged(nameof(SourceScopeDisplay));
        OnPropertyChanged(nameof(AccentColorHex));
        OnPropertyChanged(nameof(AccentBorderBrush));
        OnPropertyChanged(nameof(HeaderBackgroundBrush));
        OnPropertyChanged(nameof(SurfaceBackgroundBrush));
        OnPropertyChanged(nameof(BadgeBackgroundBrush));
        OnPropertyChanged(nameof(ItemTileBackgroundBrush));
        OnPropertyChanged(nameof(ItemTileBorderBrush));
        OnPropertyChanged(nameof(MenuButtonBackgroundBrush));
        OnPropertyChanged(nameof(MenuButtonBorderBrush));
        OnPropertyChanged(nameof(ExpandedContentTransformOrigin));
        OnPropertyChanged(nameof(OpensFromBottom));
        OnPropertyChanged(nameof(RuleSummary));
        OnPropertyChanged(nameof(IconSize));
        OnPropertyChanged(nameof(ItemTileWidth));
        OnPropertyChanged(nameof(ItemTileHeight));
        OnPropertyChanged(nameof(ItemTilePadding));
        OnPropertyChanged(nameof(ItemLabelFontSize));
        OnPropertyChanged(nameof(ItemLabelLineHeight));
        OnPropertyChanged(nameof(ItemLabelMaxHeight));
        OnPropertyChanged(nameof(ItemLabelWidth));
        RefreshFolderItems();
    }

    /// <summary>
    /// Grows or shrinks icons by delta within 24 to 96: at 90, a delta of 10 gives 96; a further
    /// step gives 96 again, which the check below treats as no change.
    /// </summary>
    public void AdjustIconSize(double delta)
    {
        var resolvedIconSize = Math.Clamp(Model.IconSize + delta, 24, 96);
        if (Math.Abs(Model.IconSize - resolvedIconSize) < 0.01)
        {
            return;
        }

        Model.IconSize = resolvedIconSize;
        OnPropertyChanged(nameof(IconSize));
        OnPropertyChanged(nameof(ItemTileWidth));
        OnPropertyChanged(nameof(ItemTileHeight));
        OnPropertyChanged(nameof(ItemTilePadding));
        OnPropertyChanged(nameof(ItemLabelFontSize));
        OnPropertyChanged(nameof(ItemLabelLineHeight));
        OnPropertyChanged(nameof(ItemLabelMaxHeight));
        OnPropertyChanged(nameof(ItemLabelWidth));
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Switching to Manual first records the snapshot order, which is the source order unless a
    /// drag changed it, so the manual order starts from there.
    /// </summary>
    public void SetSortMode(FensterItemSortMode sortMode)
    {
        if (Model.SortMode == sortMode)
        {
            return;
        }

        Model.SortMode = sortMode;
        if (sortMode == FensterItemSortMode.Manual)
        {
            UpdateManualSortPaths();
        }

        ApplySorting();
        OnPropertyChanged(nameof(IsSortByName));
        OnPropertyChanged(nameof(IsSortBySize));
        OnPropertyChanged(nameof(IsSortByNewest));
        OnPropertyChanged(nameof(IsSortByTimesOpened));
        OnPropertyChanged(nameof(IsSortManual));
        StateChanged?.Invoke(this, EventArgs.Empty);

        // The size pass starts after the re-sort, so folders first appear with size 0 and move
        // once their sizes arrive.
        if (sortMode == FensterItemSortMode.Size)
        {
            _ = WarmSizeMetadataAsync();
        }
    }

    private void RequestOpenSettings()
    {
        SettingsRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestOpenHelp()
    {
        HelpRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Upward-opening panels keep their bottom edge in place. With Height 400 the body is 348, so
    /// collapsing at Y 500 moves Y to 848 (848 + 52 = 900, as before) and expanding moves it back
    /// to 500, never below 0. Downward panels keep Y and only lose height.
    /// </summary>
    private void ToggleCollapse()
    {
        var expandedHeight = Math.Max(0, Model.Height - 52);
        if (Model.OpenDirection == FensterOpenDirection.BottomToTop)
        {
            Model.Y = Model.IsCollapsed
                ? Math.Max(0, Model.Y - expandedHeight)
                : Model.Y + expandedHeight;
        }

        Model.IsCollapsed = !Model.IsCollapsed;
        OnPropertyChanged(nameof(IsCollapsed));
        OnPropertyChanged(nameof(CollapseButtonText));
        OnPropertyChanged(nameof(ExpandedContentVisibility));
        OnPropertyChanged(nameof(FensterHeight));
        OnPropertyChanged(nameof(FensterY));
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    private void RequestDelete()
    {
        DeleteRequested?.Invoke(this, EventArgs.Empty);
    }

    private void RequestMoveMatches()
    {
        MoveMatchesRequested?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// Creates a folder in the resolved directory. Folder-mirror panels pick it up by reloading;
    /// desktop-group panels pin it and add it to the list directly, so it shows even when the rule
    /// does not match it.
    /// </summary>
    private void CreateNewFolder()
    {
        var targetDirectory = ResolveNewFolderTargetDirectory();
        if (string.IsNullOrWhiteSpace(targetDirectory))
        {
            return;
        }

        var createdFolderPath = _workspaceItemService.CreateFolder(targetDirectory, "New Folder");
        if (HasBackingFolder)
        {
            RefreshFolderItems();
        }
        else
        {
            if (!Model.PinnedPaths.Contains(createdFolderPath, StringComparer.OrdinalIgnoreCase))
            {
                Model.PinnedPaths.Add(createdFolderPath);
            }

            // The check stops a second tile from appearing when the path is already listed.
            if (!_desktopItemsSnapshot.Any(item => string.Equals(item.FullPath, createdFolderPath, StringComparison.OrdinalIgnoreCase)))
            {
                _desktopItemsSnapshot.Add(CreateDisplayItemFromPath(createdFolderPath));
            }

            ApplySorting();
            OnPropertyChanged(nameof(HasDesktopPreviewItems));
        }

        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The backing folder wins, then a non-blank source scope, then the desktop.
    /// </summary>
    private string ResolveNewFolderTargetDirectory()
    {
        if (HasBackingFolder)
        {
            return Model.BackingFolderPath;
        }

        if (!string.IsNullOrWhiteSpace(Model.SourceScopePath))
        {
            return Model.SourceScopePath;
        }

        return _desktopPathProvider.DesktopPath;
    }

    public void ResizeTo(double width, double height)
    {
        SetBounds(Model.X, Model.Y, width, height);
    }

    public void MoveTo(double x, double y)
    {
        SetBounds(x, y, Model.Width, Model.Height);
    }

    /// <summary>
    /// Keeps the position non-negative and the size at least 320 by 180: (-5, 10, 200, 600) becomes
    /// (0, 10, 320, 600). When every value moves by less than 0.01, nothing happens. It raises no
    /// StateChanged; CommitLayoutChange does that separately, so callers can apply many bound
    /// updates and signal once.
    /// </summary>
    public void SetBounds(double x, double y, double width, double height)
    {
        var resolvedX = Math.Max(0, x);
        var resolvedY = Math.Max(0, y);
        var resolvedWidth = Math.Max(320, width);
        var resolvedHeight = Math.Max(180, height);

        if (Math.Abs(Model.X - resolvedX) < 0.01
            && Math.Abs(Model.Y - resolvedY) < 0.01
            && Math.Abs(Model.Width - resolvedWidth) < 0.01
            && Math.Abs(Model.Height - resolvedHeight) < 0.01)
        {
            return;
        }

        Model.X = resolvedX;
        Model.Y = resolvedY;
        Model.Width = resolvedWidth;
        Model.Height = resolvedHeight;
        OnPropertyChanged(nameof(FensterX));
        OnPropertyChanged(nameof(FensterY));
        OnPropertyChanged(nameof(FensterWidth));
        OnPropertyChanged(nameof(FensterHeight));
        OnPropertyChanged(LayoutBoundsPropertyName);
    }

    public void CommitLayoutChange()
    {
        StateChanged?.Invoke(this, EventArgs.Empty);
    }

    /// <summary>
    /// The two CreateDisplayItem overloads and CreateDisplayItemFromPath fill the same fields;
    /// folders get size 0 here and receive a real size only from WarmSizeMetadataAsync.
    /// </summary>
    private DisplayItemViewModel CreateDisplayItem(FensterItemModel item)
    {
        return new DisplayItemViewModel
        {
            Name = item.Name,
            FullPath = item.FullPath,
            ItemTypeLabel = item.ItemTypeLabel,
            IconSource = _fileIconService.GetIcon(item.FullPath, item.ItemType),
            ItemSizeBytes = GetKnownItemSizeBytes(item.FullPath, item.ItemType),
            TimesOpened = _getOpenCount(item.FullPath),
            LastModifiedUtc = GetKnownLastModifiedUtc(item.FullPath)
        };
    }

    private DisplayItemViewModel CreateDisplayItem(DesktopItemModel item)
    {
        return new DisplayItemViewModel
        {
            Name = item.Name,
            FullPath = item.FullPath,
            ItemTypeLabel = item.ItemTypeLabel,
            IconSource = _fileIconService.GetIcon(item.FullPath, item.ItemType),
            ItemSizeBytes = GetKnownItemSizeBytes(item.FullPath, item.ItemType),
            TimesOpened = _getOpenCount(item.FullPath),
            LastModifiedUtc = GetKnownLastModifiedUtc(item.FullPath)
        };
    }

    /// <summary>
    /// Used for pinned paths and new folders, where only a path is known; anything that is not an
    /// existing directory is treated as a file.
    /// </summary>
    private DisplayItemViewModel CreateDisplayItemFromPath(string fullPath)
    {
        var isDirectory = Directory.Exists(fullPath);
        var itemType = isDirectory ? FensterItemType.Folder : FensterItemType.File;

        return new DisplayItemViewModel
        {
            Name = Path.GetFileName(fullPath),
            FullPath = fullPath,
            ItemTypeLabel = isDirectory ? "Folder" : "File",
            IconSource = _fileIconService.GetIcon(fullPath, itemType),
            ItemSizeBytes = GetKnownItemSizeBytes(fullPath, itemType),
            TimesOpened = _getOpenCount(fullPath),
            LastModifiedUtc = GetKnownLastModifiedUtc(fullPath)
        };
    }

    /// <summary>
    /// In Manual mode with no saved order, the current snapshots seed one so GetManualSortIndex has
    /// positions to use. Both lists are re-sorted from their snapshots, which this method leaves
    /// unchanged.
    /// </summary>
    private void ApplySorting()
    {
        if (Model.SortMode == FensterItemSortMode.Manual && Model.ManualSortPaths.Count == 0)
        {
            UpdateManualSortPaths();
        }

        ReplaceItems(FolderItems, SortItems(_folderItemsSnapshot));
        ReplaceItems(MatchingDesktopItems, SortItems(_desktopItemsSnapshot));
        OnPropertyChanged(nameof(HasFolderItems));
        OnPropertyChanged(nameof(HasDesktopPreviewItems));
        OnPropertyChanged(nameof(IsSortByName));
        OnPropertyChanged(nameof(IsSortBySize));
        OnPropertyChanged(nameof(IsSortByNewest));
        OnPropertyChanged(nameof(IsSortByTimesOpened));
        OnPropertyChanged(nameof(IsSortManual));
    }

    /// <summary>
    /// Size, Newest and TimesOpened sort descending; every mode breaks ties by case-insensitive
    /// name, and Name or any other mode sorts by name alone.
    /// </summary>
    private IReadOnlyList<DisplayItemViewModel> SortItems(IEnumerable<DisplayItemViewModel> items)
    {
        return Model.SortMode switch
        {
            FensterItemSortMode.Size => [.. items.OrderByDescending(item => item.ItemSizeBytes)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)],
            FensterItemSortMode.Newest => [.. items.OrderByDescending(item => item.LastModifiedUtc)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)],
            FensterItemSortMode.TimesOpened => [.. items.OrderByDescending(item => item.TimesOpened)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)],
            FensterItemSortMode.Manual => [.. items.OrderBy(GetManualSortIndex)
                .ThenBy(item => item.Name, StringComparer.OrdinalIgnoreCase)],
            _ => [.. items.OrderBy(item => item.Name, StringComparer.OrdinalIgnoreCase)]
        };
    }

    /// <summary>
    /// Clearing and re-adding raises a reset and then one add notification per item on the bound
    /// collection.
    /// </summary>
    private static void ReplaceItems(
        ObservableCollection<DisplayItemViewModel> target,
        IReadOnlyList<DisplayItemViewModel> source)
    {
        target.Clear();
        foreach (var item in source)
        {
            target.Add(item);
        }
    }

    /// <summary>
    /// Computes sizes for listed folders that still show 0 and applies them on the UI dispatcher. A
    /// newer pass cancels this one. Cancellation is checked between folders and again after the
    /// await, so a cancelled pass applies nothing, not even partial results.
    /// </summary>
    private async Task WarmSizeMetadataAsync()
    {
        _sizeRefreshCancellationTokenSource?.Cancel();
        _sizeRefreshCancellationTokenSource?.Dispose();
        _sizeRefreshCancellationTokenSource = new CancellationTokenSource();
        var cancellationToken = _sizeRefreshCancellationTokenSource.Token;

        // The list is collected on the calling thread before Task.Run, so the background work
        // never reads the snapshot lists.
        var pendingItems = _folderItemsSnapshot.Concat(_desktopItemsSnapshot)
            .Where(item => item.ItemSizeBytes == 0 && Directory.Exists(item.FullPath))
            .ToList();

        if (pendingItems.Count == 0)
        {
            return;
        }

        Dictionary<string, long> results;
        try
        {
            results = await Task.Run(() =>
            {
                var computed = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
                foreach (var item in pendingItems)
                {
                    if (cancellationToken.IsCancellationRequested)
                    {
                        break;
                    }

                    computed[item.FullPath] = GetDirectorySizeBytes(item.FullPath);
                }

                return computed;
            }, cancellationToken);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return;
        }

        // Item sizes are bound properties and ApplySorting changes bound collections, so both
        // happen on the UI dispatcher; the re-sort is skipped if the mode changed while sizes were
        // computed.
        _uiDispatcher.Invoke(() =>
        {
            foreach (var item in pendingItems)
            {
                if (results.TryGetValue(item.FullPath, out var size))
                {
                    item.ItemSizeBytes = size;
                }
            }

            if (Model.SortMode == FensterItemSortMode.Size)
            {
                ApplySorting();
            }
        });
    }

    /// <summary>
    /// Only existing files get a size; folders, and any path whose lookup throws, report 0.
    /// </summary>
    private static long GetKnownItemSizeBytes(string fullPath, FensterItemType itemType)
    {
        try
        {
            if (itemType == FensterItemType.File && File.Exists(fullPath))
            {
                return new FileInfo(fullPath).Length;
            }
        }
        catch
        {
            // Best effort only.
        }

        return 0;
    }

    /// <summary>
    /// DateTime.MinValue for missing or unreadable paths puts them last under the Newest sort.
    /// </summary>
    private static DateTime GetKnownLastModifiedUtc(string fullPath)
    {
        try
        {
            if (Directory.Exists(fullPath))
            {
                return Directory.GetLastWriteTimeUtc(fullPath);
            }

            if (File.Exists(fullPath))
            {
                return File.GetLastWriteTimeUtc(fullPath);
            }
        }
        catch
        {
            // Best effort only.
        }

        return DateTime.MinValue;
    }

    /// <summary>
    /// Records the snapshots' order as the manual order, folder list first, with each path once.
    /// </summary>
    private void UpdateManualSortPaths()
    {
        var currentPaths = _folderItemsSnapshot
            .Concat(_desktopItemsSnapshot)
            .Select(item => item.FullPath)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        Model.ManualSortPaths = currentPaths;
    }

    /// <summary>
    /// A path missing from the manual order gets int.MaxValue, so it follows all ordered items and
    /// is sorted among the others like it by name.
    /// </summary>
    private int GetManualSortIndex(DisplayItemViewModel item)
    {
        var index = Model.ManualSortPaths.FindIndex(path => string.Equals(path, item.FullPath, StringComparison.OrdinalIgnoreCase));
        return index < 0 ? int.MaxValue : index;
    }

    /// <summary>
    /// Removes the source and reinserts it before the target; moving forward shifts the target
    /// index down by one after the removal. In [A, B, C, D], A before D removes A at 0, D drops to
    /// index 2, giving [B, C, A, D]; D before B keeps index 1, giving [A, D, B, C].
    /// </summary>
    private static bool TryMoveItemInList(List<DisplayItemViewModel> items, string sourcePath, string targetPath)
    {
        var sourceIndex = items.FindIndex(item => string.Equals(item.FullPath, sourcePath, StringComparison.OrdinalIgnoreCase));
        var targetIndex = items.FindIndex(item => string.Equals(item.FullPath, targetPath, StringComparison.OrdinalIgnoreCase));
        if (sourceIndex < 0 || targetIndex < 0 || sourceIndex == targetIndex)
        {
            return false;
        }

        var sourceItem = items[sourceIndex];
        items.RemoveAt(sourceIndex);

        if (sourceIndex < targetIndex)
        {
            targetIndex -= 1;
        }

        items.Insert(targetIndex, sourceItem);
        return true;
    }

    /// <summary>
    /// Walks the tree with an explicit stack instead of recursion and sums file lengths; unreadable
    /// files and folders are skipped, so the total covers only what could be read.
    /// </summary>
    private static long GetDirectorySizeBytes(string directoryPath)
    {
        long totalBytes = 0;
        var directories = new Stack<string>();
        directories.Push(directoryPath);

        while (directories.Count > 0)
        {
            var currentDirectory = directories.Pop();

            try
            {
                foreach (var filePath in Directory.EnumerateFiles(currentDirectory))
                {
                    try
                    {
                        totalBytes += new FileInfo(filePath).Length;
                    }
                    catch
                    {
                        // Skip files that can't be read.
                    }
                }

                foreach (var subdirectoryPath in Directory.EnumerateDirectories(currentDirectory))
                {
                    directories.Push(subdirectoryPath);
                }
            }
            catch
            {
                // Skip directories that can't be read.
            }
        }

        return totalBytes;
    }

    private static Brush CreateSolidBrush(string accentColorHex, byte alpha)
    {
        var accentColor = ParseAccentColor(accentColorHex);
        return CreateFrozenBrush(Color.FromArgb(alpha, accentColor.R, accentColor.G, accentColor.B));
    }

    private static Brush CreateTintedBrush(
        string accentColorHex,
        Color baseColor,
        double accentWeight,
        byte alpha)
    {
        var accentColor = ParseAccentColor(accentColorHex);
        var blendedColor = Color.FromArgb(
            alpha,
            BlendChannel(baseColor.R, accentColor.R, accentWeight),
            BlendChannel(baseColor.G, accentColor.G, accentWeight),
            BlendChannel(baseColor.B, accentColor.B, accentWeight));

        return CreateFrozenBrush(blendedColor);
    }

    /// <summary>
    /// ColorConverter accepts WPF color strings such as hex values and named colors; a string it
    /// rejects, or one that yields no Color, gives a fixed fallback.
    /// </summary>
    private static Color ParseAccentColor(string accentColorHex)
    {
        try
        {
            var parsed = ColorConverter.ConvertFromString(accentColorHex);
            if (parsed is Color color)
            {
                return color;
            }
        }
        catch
        {
            // Fall through to a neutral default if the stored value is invalid.
        }

        return Color.FromRgb(109, 138, 166);
    }

    /// <summary>
    /// A weighted average of the two channels with the weight clamped to 0..1, so 0 returns the
    /// base channel and 1 the accent channel.
    /// </summary>
    private static byte BlendChannel(byte baseValue, byte accentValue, double accentWeight)
    {
        var resolvedWeight = Math.Clamp(accentWeight, 0, 1);
        return (byte)Math.Clamp(
            (int)Math.Round((baseValue * (1 - resolvedWeight)) + (accentValue * resolvedWeight)),
            0,
            255);
    }

    /// <summary>
    /// A frozen brush cannot be changed and can be used from any thread, which suits brushes
    /// rebuilt on every read.
    /// </summary>
    private static Brush CreateFrozenBrush(Color color)
    {
        var brush = new SolidColorBrush(color);
        brush.Freeze();
        return brush;
    }
}
