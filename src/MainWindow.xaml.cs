/*
 * Hosts the application: the constructor builds the view model with its services and subscribes to
 * its request events, and each handler answers with a dialog, a file operation or both. One
 * overlay window is kept per Fenster, keyed by the model Id. The overlays are matched to the view
 * model's Fensters whenever that collection changes and when InitializeHost runs, and they also
 * own the dialogs. Desktop icon visibility follows the view model's auto-hide setting. OnClosed
 * undoes the subscriptions, closes the overlays and disposes the view model.
 */
using Fenster.Models;
using Fenster.Services;
using Fenster.ViewModels;
using Fenster.Views;
using System.Collections.Specialized;
using System.Windows;

namespace Fenster;

public partial class MainWindow : Window
{
    private readonly MainWindowViewModel _viewModel;
    /// <summary>
    /// The same instance is passed into the view model and used here by Move Matches.
    /// </summary>
    private readonly IDesktopItemMoveService _desktopItemMoveService;
    private readonly Infrastructure.IDesktopIconVisibilityService _desktopIconVisibilityService;
    /// <summary>
    /// Maps each Fenster model Id to its open overlay; entries are added only by
    /// EnsureOverlayWindows.
    /// </summary>
    private readonly Dictionary<Guid, FensterOverlayWindow> _overlayWindows;

    public MainWindow()
    {
        InitializeComponent();

        var appPaths = new Infrastructure.FensterStoragePathProvider();
        var desktopPaths = new Infrastructure.DesktopPathProvider();
        _desktopItemMoveService = new DesktopItemMoveService();
        _desktopIconVisibilityService = new Infrastructure.DesktopIconVisibilityService();
        _overlayWindows = new Dictionary<Guid, FensterOverlayWindow>();

        _viewModel = new MainWindowViewModel(
            new AppConfigurationService(appPaths),
            new FolderMirrorService(),
            new Infrastructure.WindowsFileIconService(),
            new DesktopItemDiscoveryService(desktopPaths),
            new RuleEngineService(),
            appPaths,
            new Infrastructure.DesktopWatcher(),
            new Infrastructure.WpfUiDispatcher(Dispatcher),
            _desktopItemMoveService,
            desktopPaths,
            new WorkspaceItemService());

        // The constructor opens no overlays itself; that waits for InitializeHost or a later
        // change to Fensters.
        _viewModel.FensterSettingsRequested += OnFensterSettingsRequested;
        _viewModel.FensterHelpRequested += OnFensterHelpRequested;
        _viewModel.FensterDeleteRequested += OnFensterDeleteRequested;
        _viewModel.FensterMoveMatchesRequested += OnFensterMoveMatchesRequested;
        _viewModel.Fensters.CollectionChanged += OnFenstersCollectionChanged;
        DataContext = _viewModel;
    }

    /// <summary>
    /// Handlers are detached before overlays close and the view model is disposed, so a collection
    /// change raised during disposal cannot recreate overlays.
    /// </summary>
    protected override void OnClosed(EventArgs e)
    {
        _viewModel.Fensters.CollectionChanged -= OnFenstersCollectionChanged;
        _viewModel.FensterSettingsRequested -= OnFensterSettingsRequested;
        _viewModel.FensterHelpRequested -= OnFensterHelpRequested;
        _viewModel.FensterDeleteRequested -= OnFensterDeleteRequested;
        _viewModel.FensterMoveMatchesRequested -= OnFensterMoveMatchesRequested;
        CloseAllOverlayWindows();
        _viewModel.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Opens overlays for the Fensters already loaded and applies the current auto-hide setting to
    /// the desktop icons.
    /// </summary>
    public void InitializeHost()
    {
        EnsureOverlayWindows();
        ApplyDesktopIconVisibility(_viewModel.AutoHideDesktopIcons);
    }

    /// <summary>
    /// A command is a name, optionally followed by '|' and an argument. For example,
    /// "new-fenster|Docs" gives the name "new-fenster" and the argument "Docs". Both "new-fenster|"
    /// and "new-fenster" give a null argument. Unknown names are ignored, and
    /// auto-hide-desktop-icons ignores any argument.
    /// </summary>
    public void HandleExternalCommand(string command)
    {
        var separator = command.IndexOf('|');
        var commandName = separator >= 0 ? command[..separator] : command;
        var arguments = separator >= 0 && separator < command.Length - 1
            ? command[(separator + 1)..]
            : null;

        if (commandName == "new-fenster")
        {
            _viewModel.CreateDesktopFenster(arguments);
        }
        else if (commandName == "new-folder-fenster")
        {
            _viewModel.CreateFolderFenster(arguments);
        }
        else if (commandName == "auto-hide-desktop-icons")
        {
            SetAutoHideDesktopIcons(true);
        }
    }

    public bool GetAutoHideDesktopIcons()
    {
        return _viewModel.AutoHideDesktopIcons;
    }

    public void SetAutoHideDesktopIcons(bool enabled)
    {
        // The setting is stored in the view model first and then applied to the desktop; true
        // hides the icons.
        _viewModel.SetAutoHideDesktopIcons(enabled);
        ApplyDesktopIconVisibility(enabled);
    }

    public void RestoreDesktopIconsForShutdown()
    {
        // Forces the icons visible without changing the stored auto-hide setting.
        _desktopIconVisibilityService.TrySetDesktopIconsVisible(true);
    }

    private void OnFensterSettingsRequested(object? sender, FensterViewModel fensterViewModel)
    {
        // Settings are applied and saved only when the dialog returns true. Any exception,
        // including one from the dialog itself, is shown as full text instead of propagating.
        try
        {
            var settingsWindow = new FensterSettingsWindow(fensterViewModel.Model)
            {
                Owner = ResolveOwnerWindow(fensterViewModel)
            };

            if (settingsWindow.ShowDialog() == true)
            {
                fensterViewModel.ApplySettings(settingsWindow.Settings);
                _viewModel.SaveFensterChanges(true, true);
            }
        }
        catch (Exception ex)
        {
            MessageBox.Show(
                ResolveOwnerWindow(fensterViewModel),
                ex.ToString(),
                "Fenster Settings Error",
                MessageBoxButton.OK,
                MessageBoxImage.Error);
        }
    }

    private void OnFensterHelpRequested(object? sender, FensterViewModel fensterViewModel)
    {
        var helpWindow = new FensterHelpWindow
        {
            Owner = ResolveOwnerWindow(fensterViewModel)
        };

        helpWindow.ShowDialog();
    }

    private void OnFensterDeleteRequested(object? sender, FensterViewModel fensterViewModel)
    {
        // Yes removes the Fenster and, if its backing folder exists, deletes it recursively. No
        // removes only the Fenster. Cancel, which is also what closing the box returns, does
        // nothing.
        var result = MessageBox.Show(
            ResolveOwnerWindow(fensterViewModel),
            $"Delete the Fenster '{fensterViewModel.Name}'?{Environment.NewLine}{Environment.NewLine}" +
            $"Yes = remove the Fenster and delete its backing folder." + Environment.NewLine +
            $"No = remove the Fenster but keep the backing folder on disk." + Environment.NewLine +
            $"Cancel = do nothing.",
            "Delete Fenster",
            MessageBoxButton.YesNoCancel,
            MessageBoxImage.Warning);

        if (result == MessageBoxResult.Cancel)
        {
            return;
        }

        if (result == MessageBoxResult.Yes &&
            fensterViewModel.HasBackingFolder &&
            Directory.Exists(fensterViewModel.BackingFolderPath))
        {
            // The folder is deleted before RemoveFenster, so if Directory.Delete throws, the
            // Fenster is not removed.
            Directory.Delete(fensterViewModel.BackingFolderPath, recursive: true);
        }

        _viewModel.RemoveFenster(fensterViewModel);
    }

    private void OnFensterMoveMatchesRequested(object? sender, FensterViewModel fensterViewModel)
    {
        // With no matches, the handler only informs the user and returns. Otherwise it asks for
        // confirmation, moves the items, refreshes the data and reports the counts, using an
        // information icon when FailedCount is 0 and a warning icon otherwise.
        var matches = fensterViewModel.GetCurrentDesktopMatches();
        if (matches.Count == 0)
        {
            MessageBox.Show(
                ResolveOwnerWindow(fensterViewModel),
                "There are no current desktop matches to move for this Fenster.",
                "No Matches",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
            return;
        }

        var confirmResult = MessageBox.Show(
            ResolveOwnerWindow(fensterViewModel),
            $"Move {matches.Count} matched desktop item(s) into '{fensterViewModel.Name}'?{Environment.NewLine}{Environment.NewLine}" +
            $"This moves the real files and folders from the desktop into the Fenster backing folder.",
            "Move Matches",
            MessageBoxButton.YesNo,
            MessageBoxImage.Question);

        if (confirmResult != MessageBoxResult.Yes)
        {
            return;
        }

        DesktopItemMoveResult moveResult =
            _desktopItemMoveService.MoveItemsToBackingFolder(fensterViewModel.BackingFolderPath, matches);

        // Data is refreshed before the result box appears, whether or not any move failed.
        _viewModel.RefreshAllData();

        var resultMessage =
            $"Requested: {moveResult.RequestedCount}{Environment.NewLine}" +
            $"Moved: {moveResult.MovedCount}{Environment.NewLine}" +
            $"Failed: {moveResult.FailedCount}";

        if (moveResult.Failures.Count > 0)
        {
            // Only the first five entries of Failures are listed; the three counts above are shown
            // in any case.
            var failureLines = string.Join(
                Environment.NewLine,
                moveResult.Failures.Take(5).Select(failure => $"- {failure.ItemName}: {failure.ErrorMessage}"));

            resultMessage +=
                $"{Environment.NewLine}{Environment.NewLine}" +
                $"Some items could not be moved:{Environment.NewLine}{failureLines}";
        }

        MessageBox.Show(
            ResolveOwnerWindow(fensterViewModel),
            resultMessage,
            "Move Matches Result",
            MessageBoxButton.OK,
            moveResult.FailedCount == 0 ? MessageBoxImage.Information : MessageBoxImage.Warning);
    }

    private void OnFenstersCollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
    {
        EnsureOverlayWindows();
    }

    /// <summary>
    /// Matches overlays to Fensters by Id. It first closes and drops overlays whose Fenster is
    /// gone, then creates and shows one overlay for each Fenster that lacks one. Existing overlays
    /// are left as they are, so repeated calls open no duplicates.
    /// </summary>
    private void EnsureOverlayWindows()
    {
        var activeFensterIds = _viewModel.Fensters
            .Select(fenster => fenster.Model.Id)
            .ToHashSet();

        // ToList takes a snapshot of the keys, because the loop removes entries from the
        // dictionary it would otherwise be enumerating.
        foreach (var obsoleteOverlayId in _overlayWindows.Keys.Where(id => !activeFensterIds.Contains(id)).ToList())
        {
            _overlayWindows[obsoleteOverlayId].CloseOverlay();
            _overlayWindows.Remove(obsoleteOverlayId);
        }

        foreach (var fensterViewModel in _viewModel.Fensters)
        {
            if (_overlayWindows.ContainsKey(fensterViewModel.Model.Id))
            {
                continue;
            }

            var overlayWindow = new FensterOverlayWindow
            {
                DataContext = fensterViewModel
            };

            _overlayWindows.Add(fensterViewModel.Model.Id, overlayWindow);
            overlayWindow.Show();
        }
    }

    private void CloseAllOverlayWindows()
    {
        foreach (var overlayWindow in _overlayWindows.Values)
        {
            overlayWindow.CloseOverlay();
        }

        _overlayWindows.Clear();
    }

    private void ApplyDesktopIconVisibility(bool autoHideDesktopIcons)
    {
        // The service takes visibility, so the auto-hide flag is inverted.
        _desktopIconVisibilityService.TrySetDesktopIconsVisible(!autoHideDesktopIcons);
    }

    private Window? ResolveOwnerWindow(FensterViewModel fensterViewModel)
    {
        // A dialog is owned by the Fenster's overlay when one is open; otherwise the owner is
        // null.
        return _overlayWindows.TryGetValue(fensterViewModel.Model.Id, out var overlayWindow)
            ? overlayWindow
            : null;
    }
}
