using System.ComponentModel;
using System.Diagnostics;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Fenster.ViewModels;

namespace Fenster.Views;

/// <summary>
/// The panel of one Fenster on the desktop. Its DataContext is the FensterViewModel; the window
/// follows the view model's bounds and hands the gestures to it.
/// </summary>
public partial class FensterOverlayWindow : Window
{
    private const double IconSizeStepPerWheelNotch = 8;

    private FensterViewModel? _viewModel;
    private bool _isClosingAllowed;
    private Point _tileDragStartPoint;
    /// <summary>
    /// Set while a tile of this window is being dragged, so a drop back onto this window reorders
    /// instead of moving or pinning.
    /// </summary>
    private string? _draggedItemPath;

    public FensterOverlayWindow()
    {
        InitializeComponent();
        DataContextChanged += OnDataContextChanged;
    }

    /// <summary>
    /// The one way to close the panel: the Fenster was removed or the app is ending.
    /// </summary>
    public void CloseOverlay()
    {
        _isClosingAllowed = true;
        Close();
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        // Any other close (Alt+F4) is refused, since the Fenster still exists.
        e.Cancel = !_isClosingAllowed;
        base.OnClosing(e);
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        base.OnClosed(e);
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
        }

        _viewModel = DataContext as FensterViewModel;
        if (_viewModel is not null)
        {
            _viewModel.PropertyChanged += OnViewModelPropertyChanged;
            ApplyBounds();
        }
    }

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Collapsing changes only FensterY and FensterHeight; moves and resizes raise LayoutBounds.
        if (e.PropertyName is FensterViewModel.LayoutBoundsPropertyName
            or nameof(FensterViewModel.FensterY)
            or nameof(FensterViewModel.FensterHeight))
        {
            ApplyBounds();
        }
    }

    private void ApplyBounds()
    {
        if (_viewModel is null)
        {
            return;
        }

        Left = _viewModel.FensterX;
        Top = _viewModel.FensterY;
        Width = _viewModel.FensterWidth;
        Height = _viewModel.FensterHeight;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // DragMove returns when the mouse button is released.
        DragMove();
        _viewModel.MoveTo(Left, Top);
        _viewModel.CommitLayoutChange();
    }

    private void ResizeGrip_DragDelta(object sender, DragDeltaEventArgs e)
    {
        if (_viewModel is null || _viewModel.IsCollapsed)
        {
            return;
        }

        _viewModel.ResizeTo(_viewModel.FensterWidth + e.HorizontalChange, _viewModel.FensterHeight + e.VerticalChange);
    }

    private void ResizeGrip_DragCompleted(object sender, DragCompletedEventArgs e)
    {
        _viewModel?.CommitLayoutChange();
    }

    private void MenuButton_Click(object sender, RoutedEventArgs e)
    {
        var button = (Button)sender;
        // A menu opened from code gets the button's DataContext only when it is handed over.
        button.ContextMenu.DataContext = button.DataContext;
        button.ContextMenu.PlacementTarget = button;
        button.ContextMenu.Placement = PlacementMode.Bottom;
        button.ContextMenu.IsOpen = true;
    }

    private void Window_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (_viewModel is null || (Keyboard.Modifiers & ModifierKeys.Control) == 0)
        {
            return;
        }

        _viewModel.AdjustIconSize(e.Delta / (double)Mouse.MouseWheelDeltaForOneLine * IconSizeStepPerWheelNotch);
        e.Handled = true;
    }

    private void Tile_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        if (((FrameworkElement)sender).DataContext is not DisplayItemViewModel item)
        {
            return;
        }

        if (e.ClickCount == 2)
        {
            OpenItem(item);
            e.Handled = true;
            return;
        }

        _tileDragStartPoint = e.GetPosition(this);
    }

    private void Tile_MouseMove(object sender, MouseEventArgs e)
    {
        if (e.LeftButton != MouseButtonState.Pressed
            || _draggedItemPath is not null
            || ((FrameworkElement)sender).DataContext is not DisplayItemViewModel item)
        {
            return;
        }

        Vector offset = e.GetPosition(this) - _tileDragStartPoint;
        if (Math.Abs(offset.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(offset.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _draggedItemPath = item.FullPath;
        try
        {
            var data = new DataObject(DataFormats.FileDrop, new[] { item.FullPath });
            DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Copy | DragDropEffects.Move | DragDropEffects.Link);
        }
        finally
        {
            _draggedItemPath = null;
        }
    }

    private void Window_DragOver(object sender, DragEventArgs e)
    {
        if (_viewModel is null || !e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.None;
        }
        else if (_draggedItemPath is not null || _viewModel.HasBackingFolder)
        {
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            // A desktop Fenster pins what is dropped and leaves the original where it is.
            e.Effects = DragDropEffects.Link;
        }

        e.Handled = true;
    }

    private void Window_Drop(object sender, DragEventArgs e)
    {
        e.Handled = true;
        if (_viewModel is null)
        {
            return;
        }

        if (_draggedItemPath is not null)
        {
            // A tile dropped on another tile of this window goes before it; anywhere else in this
            // window it stays where it was.
            if ((e.OriginalSource as FrameworkElement)?.DataContext is DisplayItemViewModel target)
            {
                _viewModel.MoveItemBefore(_draggedItemPath, target.FullPath);
            }

            e.Effects = DragDropEffects.None;
            return;
        }

        if (e.Data.GetData(DataFormats.FileDrop) is not string[] droppedPaths || droppedPaths.Length == 0)
        {
            return;
        }

        var result = _viewModel.DropPaths(droppedPaths);
        // The move or pin is done here, so the source must not delete its originals.
        e.Effects = DragDropEffects.None;

        if (result.Failures.Count > 0)
        {
            var failureLines = string.Join(
                Environment.NewLine,
                result.Failures.Take(5).Select(failure => $"- {failure.ItemName}: {failure.ErrorMessage}"));

            MessageBox.Show(
                this,
                $"Requested: {result.RequestedCount}{Environment.NewLine}" +
                $"Moved: {result.MovedCount}{Environment.NewLine}" +
                $"Failed: {result.FailedCount}{Environment.NewLine}{Environment.NewLine}" +
                $"Some items could not be moved:{Environment.NewLine}{failureLines}",
                "Drop Result",
                MessageBoxButton.OK,
                MessageBoxImage.Warning);
        }
    }

    private void OpenItem(DisplayItemViewModel item)
    {
        try
        {
            Process.Start(new ProcessStartInfo(item.FullPath) { UseShellExecute = true })?.Dispose();
            _viewModel?.RecordItemOpened(item.FullPath);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, $"Could not open '{item.Name}':{Environment.NewLine}{ex.Message}", "Open Failed", MessageBoxButton.OK, MessageBoxImage.Error);
        }
    }
}
