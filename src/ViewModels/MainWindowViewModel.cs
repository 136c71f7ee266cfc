using System.Collections.ObjectModel;
using System.Text.Json;
using Fenster.Infrastructure;
using Fenster.Models;
using Fenster.Services;
using System.Windows.Input;

namespace Fenster.ViewModels;

/// <summary>
/// Coordinates the desktop window state, shared models, and Fenster collections.
/// </summary>
public sealed class MainWindowViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Sentinel that groups every Fenster with an empty source scope under the default desktop
    /// roots, so they share one discovery pass.
    /// </summary>
    private const string DesktopScopeKey = "<desktop>";
    private readonly IAppConfigurationService _appConfigurationService;
    private readonly IFolderMirrorService _folderMirrorService;
    private readonly IFileIconService _fileIconService;
    private readonly IDesktopItemDiscoveryService _desktopItemDiscoveryService;
    private readonly IRuleEngineService _ruleEngineService;
    private readonly FensterStoragePathProvider _storagePathProvider;
    private readonly IDesktopWatcher _desktopWatcher;
    private readonly IUiDispatcher _uiDispatcher;
    private readonly IDesktopItemMoveService _desktopItemMoveService;
    private readonly DesktopPathProvider _desktopPathProvider;
    private readonly IWorkspaceItemService _workspaceItemService;
    /// <summary>
    /// Keyed by full path without regard to case, so counts for the same file under different
    /// casing merge into one entry.
    /// </summary>
    private readonly Dictionary<string, int> _itemOpenCounts;

    /// <summary>
    /// Holds the pending debounced save; each save cancels it and a non-immediate one replaces it,
    /// so only the last snapshot in a burst is written and none overwrites a newer immediate save.
    /// </summary>
    private CancellationTokenSource? _saveCancellationTokenSource;
    private bool _autoHideDesktopIcons;
    /// <summary>
    /// Serializes writes to the configuration file between the debounced background save and
    /// immediate saves on the calling thread.
    /// </summary>
    private readonly object _saveGate = new();

    /// <summary>
    /// Initializes a new instance of the <see cref="MainWindowViewModel"/> class.
    /// </summary>
    /// <param name="appConfigurationService">The component responsible for loading and saving configuration data.</param>
    /// <param name="folderMirrorService">The component responsible for enumerating backing folder contents.</param>
    /// <param name="fileIconService">The component responsible for loading native Windows file icons.</param>
    /// <param name="desktopItemDiscoveryService">The component responsible for discovering desktop files and folders.</param>
    /// <param name="ruleEngineService">The component responsible for assigning items to Fensters.</param>
    /// <param name="storagePathProvider">The component responsible for resolving managed storage paths.</param>
    /// <param name="desktopWatcher">The component responsible for monitoring desktop file-system changes.</param>
    /// <param name="uiDispatcher">The component responsible for marshaling completions onto the UI thread.</param>
    /// <param name="desktopItemMoveService">The component responsible for moving selected desktop items into app storage without replacing same-named paths.</param>
    /// <param name="desktopPathProvider">The component responsible for resolving local and OneDrive Desktop paths for the current account.</param>
    /// <param name="workspaceItemService">The component responsible for launching, copying, and restoring Fenster items.</param>
    public MainWindowViewModel(
        IAppConfigurationService appConfigurationService,
        IFolderMirrorService folderMirrorService,
        IFileIconService fileIconService,
        IDesktopItemDiscoveryService desktopItemDiscoveryService,
        IRuleEngineService ruleEngineService,
        FensterStoragePathProvider storagePathProvider,
        IDesktopWatcher desktopWatcher,
        IUiDispatcher uiDispatcher,
        IDesktopItemMoveService desktopItemMoveService,
        DesktopPathProvider desktopPathProvider,
        IWorkspaceItemService workspaceItemService)
    {
        _appConfigurationService = appConfigurationService;
        _folderMirrorService = folderMirrorService;
        _fileIconService = fileIconService;
        _desktopItemDiscoveryService = desktopItemDiscoveryService;
        _ruleEngineService = ruleEngineService;
        _storagePathProvider = storagePathProvider;
        _desktopWatcher = desktopWatcher;
        _uiDispatcher = uiDispatcher;
        _desktopItemMoveService = desktopItemMoveService;
        _desktopPathProvider = desktopPathProvider;
        _workspaceItemService = workspaceItemService;

        Fensters = new ObservableCollection<FensterViewModel>();
        AddFensterCommand = new RelayCommand(() => AddDesktopFenster(null));
        AddFolderFensterCommand = new RelayCommand(() => AddFolderFenster(_desktopPathProvider.DesktopPath));
        RefreshAllCommand = new RelayCommand(RefreshAll);

        // Loading, count restoration and layout normalization must happen before the view models
        // are built, because the view models read open counts and positions.
        AppConfigurationModel configuration = _appConfigurationService.LoadOrCreate();
        _itemOpenCounts = new Dictionary<string, int>(configuration.ItemOpenCounts, StringComparer.OrdinalIgnoreCase);
        _autoHideDesktopIcons = configuration.AutoHideDesktopIcons;
        NormalizeLegacyLayout(configuration);

        foreach (FensterModel fensterModel in configuration.Fensters)
        {
            AddFensterViewModel(fensterModel);
        }

        // Matches are computed once after all Fensters exist, so Fensters that share a scope are
        // evaluated in a single batch.
        RefreshDesktopMatches();
        RestartSourceWatchers();
    }

    /// <summary>
    /// Gets the window title shown by the desktop shell.
    /// </summary>
    public string WindowTitle => "Fenster";

    /// <summary>
    /// Gets the version string shown by the About dialog.
    /// </summary>
    public string CurrentVersion => "0.7.28-dev";

    /// <summary>
    /// Gets the Fensters rendered inside the desktop workspace.
    /// </summary>
    public ObservableCollection<FensterViewModel> Fensters { get; }

    /// <summary>
    /// Gets a value indicating whether native desktop icons should be hidden while Fenster owns the desktop.
    /// </summary>
    public bool AutoHideDesktopIcons => _autoHideDesktopIcons;

    /// <summary>
    /// Gets the computed workspace width based on the bounds of the current Fensters.
    /// </summary>
    public double WorkspaceWidth =>
        Math.Max(1240, Fensters.Count == 0 ? 0 : Fensters.Max(fenster => fenster.FensterX + fenster.FensterWidth) + 80);

    /// <summary>
    /// Gets the computed workspace height based on the bounds of the current Fensters.
    /// </summary>
    public double WorkspaceHeight =>
        Math.Max(720, Fensters.Count == 0 ? 0 : Fensters.Max(fenster => fenster.FensterY + fenster.FensterHeight) + 80);

    /// <summary>
    /// Gets the command that creates a new desktop Fenster.
    /// </summary>
    public ICommand AddFensterCommand { get; }

    /// <summary>
    /// Gets the command that creates a new real Fenster Folder.
    /// </summary>
    public ICommand AddFolderFensterCommand { get; }

    /// <summary>
    /// Gets the command that re-reads folder mirrors and refreshes desktop matches.
    /// </summary>
    public ICommand RefreshAllCommand { get; }

    /// <summary>
    /// Occurs when an individual Fenster requests the settings window.
    /// </summary>
    public event EventHandler<FensterViewModel>? FensterSettingsRequested;

    /// <summary>
    /// Occurs when an individual Fenster requests deletion.
    /// </summary>
    public event EventHandler<FensterViewModel>? FensterDeleteRequested;

    /// <summary>
    /// Occurs when an individual Fenster requests a move-in-place operation.
    /// </summary>
    public event EventHandler<FensterViewModel>? FensterMoveMatchesRequested;

    /// <summary>
    /// Occurs when an individual Fenster requests the help window.
    /// </summary>
    public event EventHandler<FensterViewModel>? FensterHelpRequested;

    /// <summary>
    /// Releases filesystem watchers owned by the view model.
    /// </summary>
    public void Dispose()
    {
        // The watcher stops first so a late desktop change cannot start a refresh against view
        // models that are being torn down.
        _desktopWatcher.Dispose();
        // The final save is written synchronously so that a pending debounced save cancelled just
        // after it cannot lose the last changes.
        PersistConfiguration(immediate: true);
        _saveCancellationTokenSource?.Cancel();
        _saveCancellationTokenSource?.Dispose();

        foreach (FensterViewModel fenster in Fensters)
        {
            fenster.SettingsRequested -= OnFensterSettingsRequested;
            fenster.HelpRequested -= OnFensterHelpRequested;
            fenster.DeleteRequested -= OnFensterDeleteRequested;
            fenster.MoveMatchesRequested -= OnFensterMoveMatchesRequested;
            fenster.StateChanged -= OnFensterStateChanged;
            fenster.Dispose();
        }

        GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Persists configuration changes and refreshes derived desktop data.
    /// </summary>
    public void SaveFensterChanges(bool refreshDesktopMatches = true, bool immediate = false)
    {
        // Watchers restart on every save because a settings change can alter a Fenster's mode or
        // source scope, and so the set of roots to watch.
        PersistConfiguration(immediate);
        RestartSourceWatchers();

        if (refreshDesktopMatches)
        {
            RefreshDesktopMatches();
        }

        OnPropertyChanged(nameof(WorkspaceWidth));
        OnPropertyChanged(nameof(WorkspaceHeight));
    }

    /// <summary>
    /// Re-reads folder mirrors and refreshes desktop assignments without making the manual refresh action public.
    /// </summary>
    public void RefreshAllData()
    {
        RefreshAll();
        OnPropertyChanged(nameof(WorkspaceWidth));
        OnPropertyChanged(nameof(WorkspaceHeight));
    }

    /// <summary>
    /// Updates whether native desktop icons should be hidden while Fenster owns the desktop.
    /// </summary>
    public void SetAutoHideDesktopIcons(bool enabled)
    {
        // Returns early when the value is unchanged so that repeated toggles cause no write.
        if (_autoHideDesktopIcons == enabled)
        {
            return;
        }

        _autoHideDesktopIcons = enabled;
        PersistConfiguration(immediate: true);
    }

    /// <summary>
    /// Creates a new desktop Fenster when the shell menu requests it.
    /// </summary>
    public void CreateDesktopFenster()
    {
        AddDesktopFenster(null);
    }

    /// <summary>
    /// Creates a new desktop Fenster using the supplied source scope, or the default desktop scope when the path is empty.
    /// </summary>
    /// <param name="sourceScopePath">The directory that should act as the new Fenster's source scope.</param>
    public void CreateDesktopFenster(string? sourceScopePath)
    {
        AddDesktopFenster(sourceScopePath);
    }

    /// <summary>
    /// Creates a new real Fenster Folder when the shell menu requests it.
    /// </summary>
    public void CreateFolderFenster()
    {
        AddFolderFenster(_desktopPathProvider.DesktopPath);
    }

    /// <summary>
    /// Creates a new real Fenster Folder under the supplied parent path, or the desktop parent path when the path is empty.
    /// </summary>
    /// <param name="parentPath">The parent directory that should own the new Fenster mirror.</param>
    public void CreateFolderFenster(string? parentPath)
    {
        AddFolderFenster(parentPath);
    }

    /// <summary>
    /// Adds a new desktop-group Fenster with reasonable defaults.
    /// </summary>
    private void AddDesktopFenster(string? sourceScopePath)
    {
        CreateFenster(FensterMode.DesktopGroup, null, sourceScopePath);
    }

    /// <summary>
    /// Adds a new real Fenster Folder under the desktop by default.
    /// </summary>
    private void AddFolderFenster(string? parentPath)
    {
        CreateFenster(FensterMode.FolderMirror, ResolveFolderFensterParentPath(parentPath));
    }

    /// <summary>
    /// Adds a new Fenster configuration using the requested behavior mode.
    /// </summary>
    /// <remarks>
    /// Folder-backed Fensters also need a backing folder path, so this method creates one under the Fenster root path.
    /// </remarks>
    private void CreateFenster(FensterMode mode, string? folderParentPath = null, string? sourceScopePath = null)
    {
        // The number comes from the current count, not from existing names, so after a delete a
        // new name can repeat one already in use.
        int nextNumber = Fensters.Count + 1;
        // Default placement uses the same three-column grid as legacy normalization; for example,
        // the fifth Fenster (index 4) lands at (470, 640).
        string fensterName = mode == FensterMode.FolderMirror ? $"New Folder Fenster {nextNumber}" : $"New Fenster {nextNumber}";
        (double defaultX, double defaultY) = CalculateDefaultPosition(Fensters.Count);

        FensterModel fensterModel = new()
        {
            Id = Guid.NewGuid(),
            Name = fensterName,
            Description = mode == FensterMode.FolderMirror
                ? "This Fenster Folder shows a real backing folder and can pull matching desktop items into it."
                : "This Fenster previews matching items from its source scope without a backing folder.",
            Mode = mode,
            BackingFolderPath = mode == FensterMode.FolderMirror
                ? _storagePathProvider.CreateUniqueFolderMirrorPath(folderParentPath, fensterName)
                : string.Empty,
            SourceScopePath = mode == FensterMode.DesktopGroup ? ResolveDesktopFensterSourceScopePath(sourceScopePath) : string.Empty,
            AccentColorHex = "#6D8AA6",
            Rule = new FensterRuleModel
            {
                Name = fensterName + " Rule",
                RuleType = FensterRuleType.NameContains,
                MatchValue = string.Empty,
                Category = FensterRuleCategory.None
            },
            IsCollapsed = false,
            X = defaultX,
            Y = defaultY,
            Width = 420,
            Height = 580,
            IconSize = 48,
            OpenDirection = FensterOpenDirection.TopToBottom,
            SortMode = FensterItemSortMode.Name
        };

        AddFensterViewModel(fensterModel);
        // Saves and refreshes right away so the new Fenster shows its matches and gets a watcher
        // on its scope.
        SaveFensterChanges();
    }

    /// <summary>
    /// Refreshes all folder-backed Fensters and then recalculates desktop assignments.
    /// </summary>
    private void RefreshAll()
    {
        foreach (FensterViewModel fenster in Fensters)
        {
            fenster.RefreshFolderItems();
        }

        RefreshDesktopMatches();
    }

    /// <summary>
    /// Recalculates which discovered items each Fenster's rule matches: desktop groups display them,
    /// folder mirrors keep them for Move Matches.
    /// </summary>
    /// <remarks>
    /// Each source scope is discovered once and evaluated against all Fensters sharing that scope in a single
    /// batch call. A folder mirror's scope is empty, so it shares the desktop's.
    /// </remarks>
    private void RefreshDesktopMatches()
    {
        // Fensters whose scope yields no assignment are missing from this map and receive an empty
        // list below, which clears stale matches.
        Dictionary<Guid, IReadOnlyList<DesktopItemModel>> assignmentsByFensterId = [];
        foreach (IGrouping<string, FensterViewModel> scopeGroup in Fensters
            .ToList()
            .GroupBy(fenster => GetSourceScopeKey(fenster.Model.SourceScopePath)))
        {
            IReadOnlyList<DesktopItemModel> discoveredItems = _desktopItemDiscoveryService.LoadItems(
                GetSourceScopeRoots(scopeGroup.First().Model.SourceScopePath));

            IReadOnlyDictionary<Guid, IReadOnlyList<DesktopItemModel>> scopeAssignments =
                _ruleEngineService.GetAssignments(
                    discoveredItems,
                    scopeGroup.Select(fenster => fenster.Model));

            foreach (KeyValuePair<Guid, IReadOnlyList<DesktopItemModel>> assignment in scopeAssignments)
            {
                assignmentsByFensterId[assignment.Key] = assignment.Value;
            }
        }

        foreach (FensterViewModel fenster in Fensters)
        {
            fenster.UpdateDesktopMatches(assignmentsByFensterId.TryGetValue(fenster.Model.Id, out IReadOnlyList<DesktopItemModel>? matches)
                ? matches
                : Array.Empty<DesktopItemModel>());
        }
    }

    /// <summary>
    /// Wraps the persisted Fenster models in view models and subscribes to their settings events.
    /// </summary>
    private void AddFensterViewModel(FensterModel model)
    {
        FensterViewModel? fensterViewModel = null;
        // The variable is declared first so the drop callback can capture the instance that is
        // being constructed.
        fensterViewModel = new FensterViewModel(
            model,
            _folderMirrorService,
            _fileIconService,
            new FolderMirrorWatcher(),
            _uiDispatcher,
            _desktopItemMoveService,
            _desktopPathProvider,
            _workspaceItemService,
            sourcePaths => HandleDesktopFensterDrop(fensterViewModel, sourcePaths),
            GetOpenCount,
            RegisterItemOpened);
        fensterViewModel.SettingsRequested += OnFensterSettingsRequested;
        fensterViewModel.HelpRequested += OnFensterHelpRequested;
        fensterViewModel.DeleteRequested += OnFensterDeleteRequested;
        fensterViewModel.MoveMatchesRequested += OnFensterMoveMatchesRequested;
        fensterViewModel.StateChanged += OnFensterStateChanged;
        Fensters.Add(fensterViewModel);
        OnPropertyChanged(nameof(WorkspaceWidth));
        OnPropertyChanged(nameof(WorkspaceHeight));
    }

    /// <summary>
    /// Pins the dropped paths to the target Fenster without moving files; each path stays pinned to
    /// only one desktop-group Fenster.
    /// </summary>
    private DesktopItemMoveResult HandleDesktopFensterDrop(FensterViewModel targetFensterViewModel, IReadOnlyList<string> sourcePaths)
    {
        // Blank, duplicate (case-insensitive) and nonexistent paths are dropped; relative paths
        // resolve against the current directory.
        List<string> normalizedPaths = sourcePaths
            .Where(path => !string.IsNullOrWhiteSpace(path))
            .Select(Path.GetFullPath)
            .Where(path => File.Exists(path) || Directory.Exists(path))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        if (normalizedPaths.Count == 0)
        {
            return new DesktopItemMoveResult();
        }

        foreach (FensterViewModel fenster in Fensters.Where(fenster => fenster.Model.Mode == FensterMode.DesktopGroup))
        {
            // Removing the paths from every desktop group first, target included, keeps each path
            // pinned to at most one Fenster.
            fenster.Model.PinnedPaths.RemoveAll(path => normalizedPaths.Contains(path, StringComparer.OrdinalIgnoreCase));
        }

        targetFensterViewModel.Model.PinnedPaths.AddRange(normalizedPaths.Where(path =>
            !targetFensterViewModel.Model.PinnedPaths.Contains(path, StringComparer.OrdinalIgnoreCase)));
        SaveFensterChanges(refreshDesktopMatches: true);

        // Every valid path counts as moved because pinning only changes configuration and touches
        // no files.
        return new DesktopItemMoveResult
        {
            RequestedCount = normalizedPaths.Count,
            MovedCount = normalizedPaths.Count,
            MovedPaths = normalizedPaths
        };
    }

    /// <summary>
    /// Re-raises a Fenster-specific settings request from the workspace surface.
    /// </summary>
    private void OnFensterSettingsRequested(object? sender, EventArgs e)
    {
        if (sender is FensterViewModel fensterViewModel)
        {
            FensterSettingsRequested?.Invoke(this, fensterViewModel);
        }
    }

    /// <summary>
    /// Removes the specified Fenster from the workspace.
    /// </summary>
    public void RemoveFenster(FensterViewModel fensterViewModel)
    {
        fensterViewModel.SettingsRequested -= OnFensterSettingsRequested;
        fensterViewModel.HelpRequested -= OnFensterHelpRequested;
        fensterViewModel.DeleteRequested -= OnFensterDeleteRequested;
        fensterViewModel.MoveMatchesRequested -= OnFensterMoveMatchesRequested;
        fensterViewModel.StateChanged -= OnFensterStateChanged;
        // Unsubscribing before Dispose keeps the disposed view model from raising events back into
        // this workspace.
        fensterViewModel.Dispose();
        Fensters.Remove(fensterViewModel);
        OnPropertyChanged(nameof(WorkspaceWidth));
        OnPropertyChanged(nameof(WorkspaceHeight));
        SaveFensterChanges();
    }

    /// <summary>
    /// Re-raises a Fenster-specific delete request from the workspace surface.
    /// </summary>
    private void OnFensterDeleteRequested(object? sender, EventArgs e)
    {
        if (sender is FensterViewModel fensterViewModel)
        {
            FensterDeleteRequested?.Invoke(this, fensterViewModel);
        }
    }

    /// <summary>
    /// Re-raises a Fenster-specific help request from the workspace surface.
    /// </summary>
    private void OnFensterHelpRequested(object? sender, EventArgs e)
    {
        if (sender is FensterViewModel fensterViewModel)
        {
            FensterHelpRequested?.Invoke(this, fensterViewModel);
        }
    }

    /// <summary>
    /// Re-raises a Fenster-specific move request from the workspace surface.
    /// </summary>
    private void OnFensterMoveMatchesRequested(object? sender, EventArgs e)
    {
        if (sender is FensterViewModel fensterViewModel)
        {
            FensterMoveMatchesRequested?.Invoke(this, fensterViewModel);
        }
    }

    /// <summary>
    /// Persists main-window level UI state changes such as collapse or recency tracking updates.
    /// </summary>
    private void OnFensterStateChanged(object? sender, EventArgs e)
    {
        // State changes such as collapse or recency do not affect rule matching, so the costly
        // rediscovery is skipped.
        SaveFensterChanges(refreshDesktopMatches: false);
    }

    private int GetOpenCount(string fullPath)
    {
        return _itemOpenCounts.TryGetValue(fullPath, out int count) ? count : 0;
    }

    private void RegisterItemOpened(string fullPath)
    {
        // Blank paths are ignored so they never become keys in the persisted counts.
        if (string.IsNullOrWhiteSpace(fullPath))
        {
            return;
        }

        _itemOpenCounts[fullPath] = GetOpenCount(fullPath) + 1;
        SaveFensterChanges(refreshDesktopMatches: false);
    }

    /// <summary>
    /// Repositions a duplicated legacy layout into a compact default grid so new users do not inherit stacked windows.
    /// </summary>
    private void NormalizeLegacyLayout(AppConfigurationModel configuration)
    {
        // Runs only when there are at least two Fensters and every one sits at (0,0); any saved
        // position leaves the layout untouched.
        if (configuration.Fensters.Count <= 1 || configuration.Fensters.Any(fenster => fenster.X != 0 || fenster.Y != 0))
        {
            return;
        }

        for (int index = 0; index < configuration.Fensters.Count; index++)
        {
            (double defaultX, double defaultY) = CalculateDefaultPosition(index);
            configuration.Fensters[index].X = defaultX;
            configuration.Fensters[index].Y = defaultY;
        }

        // Written back at once so the normalized positions persist even if nothing else changes.
        _appConfigurationService.Save(configuration);
    }

    /// <summary>
    /// Creates a save snapshot from the current UI state.
    /// </summary>
    private AppConfigurationModel CreateConfigurationSnapshot()
    {
        return new AppConfigurationModel
        {
            // Copies, so the background save never serializes models the UI thread is changing.
            Fensters = Fensters
                .Select(fenster => JsonSerializer.Deserialize<FensterModel>(JsonSerializer.Serialize(fenster.Model))!)
                .ToList(),
            ItemOpenCounts = new Dictionary<string, int>(_itemOpenCounts, StringComparer.OrdinalIgnoreCase),
            AutoHideDesktopIcons = _autoHideDesktopIcons
        };
    }

    /// <summary>
    /// Persists the current Fenster layout and configuration without blocking drag or resize interactions on every change.
    /// </summary>
    private void PersistConfiguration(bool immediate)
    {
        AppConfigurationModel snapshot = CreateConfigurationSnapshot();
        if (immediate)
        {
            _saveCancellationTokenSource?.Cancel();
            lock (_saveGate)
            {
                _appConfigurationService.Save(snapshot);
            }

            return;
        }

        // Cancelling the earlier task drops its snapshot; the new task waits 175 ms, so a burst of
        // drag updates ends in one write.
        _saveCancellationTokenSource?.Cancel();
        _saveCancellationTokenSource?.Dispose();
        _saveCancellationTokenSource = new CancellationTokenSource();
        CancellationToken cancellationToken = _saveCancellationTokenSource.Token;
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(TimeSpan.FromMilliseconds(175), cancellationToken);
                lock (_saveGate)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    _appConfigurationService.Save(snapshot);
                }
            }
            catch (OperationCanceledException)
            {
            }
        }, cancellationToken);
    }

    /// <summary>
    /// Produces a simple default grid for Fensters created without an explicit saved position.
    /// </summary>
    private static (double X, double Y) CalculateDefaultPosition(int index)
    {
        // Three columns 450 apart and rows 620 apart, offset by 20; for example, index 3 gives
        // (20, 640).
        return (20 + ((index % 3) * 450), 20 + ((index / 3) * 620));
    }

    private string ResolveFolderFensterParentPath(string? parentPath)
    {
        // A blank or missing parent falls back to the desktop path instead of failing.
        return !string.IsNullOrWhiteSpace(parentPath) && Directory.Exists(parentPath)
            ? parentPath
            : _desktopPathProvider.DesktopPath;
    }

    /// <summary>
    /// Recreates file-system watchers when the desktop path or settings change; folder mirrors
    /// watch their desktop scope too, so their Move Matches counts follow it.
    /// </summary>
    private void RestartSourceWatchers()
    {
        List<string> sourceRoots = Fensters
            .SelectMany(fenster => GetSourceScopeRoots(fenster.Model.SourceScopePath))
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .ToList();

        // Watcher callbacks can arrive off the UI thread, so the refresh is marshaled through the
        // dispatcher.
        _desktopWatcher.Start(sourceRoots, () => _uiDispatcher.Invoke(RefreshDesktopMatches));
    }

    private string ResolveDesktopFensterSourceScopePath(string? sourceScopePath)
    {
        if (string.IsNullOrWhiteSpace(sourceScopePath))
        {
            return string.Empty;
        }

        string fullPath = Path.GetFullPath(sourceScopePath);
        if (!Directory.Exists(fullPath))
        {
            return string.Empty;
        }

        // A path equal to any known desktop path is stored as empty so it shares the default
        // desktop scope and its watcher.
        return _desktopPathProvider.DesktopPaths.Contains(fullPath, StringComparer.OrdinalIgnoreCase)
            ? string.Empty
            : fullPath;
    }

    private IEnumerable<string> GetSourceScopeRoots(string? sourceScopePath)
    {
        if (string.IsNullOrWhiteSpace(sourceScopePath))
        {
            return _desktopPathProvider.DesktopPaths;
        }

        string fullPath = Path.GetFullPath(sourceScopePath);
        // A scope folder that no longer exists yields no roots, so its Fensters show no matches
        // instead of throwing.
        return Directory.Exists(fullPath) ? [fullPath] : [];
    }

    private static string GetSourceScopeKey(string? sourceScopePath)
    {
        // Non-empty paths are normalized so equivalent spellings group together; grouping still
        // compares keys case-sensitively.
        return string.IsNullOrWhiteSpace(sourceScopePath)
            ? DesktopScopeKey
            : Path.GetFullPath(sourceScopePath);
    }
}
