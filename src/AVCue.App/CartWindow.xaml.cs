/*
 * Handles keyboard and mouse input for a window whose DataContext is expected to be a
 * MainViewModel, and hands each action to that view model. A key press takes one of three paths.
 * Escape cancels a pending key capture or else runs the panic command. During a capture, the next
 * non-modifier key is stored on the selected cart item. Otherwise the key goes to FireCartKey,
 * unless a text box or combo box has focus. The overrides list is reordered by dragging and filled
 * by file drops or a dialog, and on-screen tile bounds are turned into list indices by
 * FindContainerAt and GetInsertionIndex.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using AVCue.App.ViewModels;

namespace AVCue.App;

public partial class CartWindow : Window
{
    /// <summary>
    /// OpenFileDialog filter string: display names and semicolon-separated patterns alternate, all
    /// separated by "|", and the first pair is the one selected when the dialog opens.
    /// </summary>
    private const string MediaFilter = "Media files|*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma;*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm;*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|Audio files|*.wav;*.mp3;*.aac;*.flac;*.m4a;*.ogg;*.aif;*.aiff;*.wma|Video files|*.mp4;*.mov;*.mkv;*.avi;*.m4v;*.wmv;*.mxf;*.mpg;*.mpeg;*.ts;*.m2ts;*.webm|Image files|*.png;*.jpg;*.jpeg;*.bmp;*.gif;*.tif;*.tiff;*.webp|All files (*.*)|*.*";
    /// <summary>
    /// The same string tags the data passed to DoDragDrop and is checked in DragOver and Drop,
    /// which is how an internal reorder is told apart from a file drop.
    /// </summary>
    private const string OverrideDragFormat = "AVCue.Override";

    /// <summary>
    /// Set only when the context menu opens over empty space. If it opens over a tile, the value
    /// from an earlier opening (initially 0) stays, and OnAddOverrideClick uses it.
    /// </summary>
    private int _overrideInsertIndex;
    /// <summary>
    /// Window-relative position (GetPosition(null)) at mouse down, compared against later moves in
    /// the same coordinate space.
    /// </summary>
    private Point _overrideDragStart;
    private CartItemViewModel? _overrideDragSource;
    /// <summary>
    /// Set on mouse down over a tile and cleared once a drag starts, so one press starts at most
    /// one drag.
    /// </summary>
    private bool _overrideDragArmed;
    /// <summary>
    /// Stays true after DoDragDrop returns so the following mouse up can be marked handled, and is
    /// then reset.
    /// </summary>
    private bool _overrideDragging;
    /// <summary>
    /// True from a Set key click until the next non-modifier key, Escape, or focus leaving the
    /// capture button.
    /// </summary>
    private bool _capturingKey;

    public CartWindow()
    {
        InitializeComponent();
    }

    /// <summary>
    /// As a preview handler it sees keys before the focused control does, so Escape and captured
    /// keys are taken here first.
    /// </summary>
    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        if (e.Key == Key.Escape)
        {
            if (_capturingKey)
            {
                _capturingKey = false;
                CaptureKeyButton.Content = "Set key";
                e.Handled = true;
                return;
            }
            viewModel.PanicCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (_capturingKey)
        {
            // A modifier pressed alone is ignored and capture keeps waiting, so holding Shift does
            // not become the assigned key.
            if (e.Key is Key.None or Key.LeftShift or Key.RightShift or Key.LeftCtrl or Key.RightCtrl or Key.LeftAlt or Key.RightAlt or Key.System)
            {
                return;
            }
            if (viewModel.SelectedCartItem is { } selected)
            {
                // Stored as the Key enum name, for example Key.F5 becomes "F5".
                selected.Key = e.Key.ToString();
            }
            _capturingKey = false;
            CaptureKeyButton.Content = "Set key";
            e.Handled = true;
            return;
        }

        // Keys typed into text boxes and combo boxes reach those controls instead of firing cart
        // items.
        if (Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or System.Windows.Controls.ComboBox)
        {
            return;
        }
        // Space never fires a cart item. The event is marked handled only when FireCartKey returns
        // true, so unmatched keys still reach other handlers.
        if (e.Key != Key.Space && viewModel.FireCartKey(e.Key))
        {
            e.Handled = true;
        }
    }

    private void OnCaptureKeyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel || viewModel.SelectedCartItem == null)
        {
            return;
        }
        _capturingKey = true;
        CaptureKeyButton.Content = "Press a key…";
        // Focusing the button means any later focus loss cancels the capture through
        // OnCaptureKeyLostFocus.
        CaptureKeyButton.Focus();
    }

    private void OnCaptureKeyLostFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (!_capturingKey)
        {
            return;
        }
        _capturingKey = false;
        CaptureKeyButton.Content = "Set key";
    }

    private void OnClearKeyClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel || viewModel.SelectedCartItem == null)
        {
            return;
        }
        // An empty string is the cleared state for a cart item's key.
        viewModel.SelectedCartItem.Key = string.Empty;
        CaptureKeyButton.Content = "Set key";
    }

    private void OnCloseClick(object sender, RoutedEventArgs e)
    {
        Close();
    }

    private void OnOverrideSeekRequested(object sender, double seconds)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.SeekOverride(seconds);
        }
    }

    private void OnOverrideTileMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Both flags are reset first, so a gesture that ended without a mouse up cannot affect
        // this one.
        _overrideDragging = false;
        _overrideDragArmed = false;

        if (sender is not FrameworkElement { DataContext: CartItemViewModel item })
        {
            return;
        }

        _overrideDragSource = item;
        _overrideDragStart = e.GetPosition(null);
        _overrideDragArmed = true;

        if (DataContext is MainViewModel viewModel)
        {
            viewModel.SelectedCartItem = item;
        }
    }

    private void OnOverrideTileMouseMove(object sender, MouseEventArgs e)
    {
        if (!_overrideDragArmed || _overrideDragSource == null)
        {
            return;
        }
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            return;
        }
        var position = e.GetPosition(null);
        // The drag starts only when either axis moves at least the system drag distance; smaller
        // movement keeps the press armed.
        if (Math.Abs(position.X - _overrideDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _overrideDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        _overrideDragArmed = false;
        _overrideDragging = true;
        var data = new DataObject(OverrideDragFormat, _overrideDragSource);
        // DoDragDrop returns only after the drop completes or is cancelled, so the source can be
        // cleared right afterwards.
        DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        _overrideDragSource = null;
    }

    private void OnOverrideTileMouseUp(object sender, MouseButtonEventArgs e)
    {
        if (!_overrideDragging)
        {
            return;
        }
        e.Handled = true;
        _overrideDragging = false;
    }

    private void OnOverridesDragOver(object sender, DragEventArgs e)
    {
        if (e.Data.GetDataPresent(OverrideDragFormat))
        {
            e.Effects = DragDropEffects.Move;
        }
        else
        {
            // Internal tiles move, external files copy, and any other data is refused.
            e.Effects = e.Data.GetDataPresent(DataFormats.FileDrop) ? DragDropEffects.Copy : DragDropEffects.None;
        }
        e.Handled = true;
    }

    private void OnOverridesDrop(object sender, DragEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        var point = e.GetPosition(OverridesList);
        var container = FindContainerAt(point);

        if (e.Data.GetDataPresent(OverrideDragFormat)
            && e.Data.GetData(OverrideDragFormat) is CartItemViewModel source)
        {
            int index;
            if (container?.DataContext is CartItemViewModel target)
            {
                var bounds = GetTileBounds(container);
                var targetIndex = OverridesList.Items.IndexOf(target);
                // Example: a tile with Left 100 and Width 80 has its midpoint at 140, so a drop at
                // X 130 inserts before it (targetIndex) and one at X 150 inserts after it
                // (targetIndex + 1).
                index = point.X < bounds.Left + (bounds.Width / 2) ? targetIndex : targetIndex + 1;
            }
            else
            {
                index = GetInsertionIndex(point);
            }
            viewModel.MoveOverride(source, index);
            e.Handled = true;
            return;
        }

        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] { Length: > 0 } files)
        {
            if (container?.DataContext is CartItemViewModel target)
            {
                // Dropped onto an override: it takes the first file, the rest follow after it.
                if (viewModel.ReplaceOverrideMedia(target, files[0]) && files.Length > 1)
                {
                    // The remaining files are inserted only if the first one replaced the target's
                    // media, and they go straight after the target's current index.
                    var index = OverridesList.Items.IndexOf(target);
                    viewModel.InsertOverrideFiles(files.Skip(1), index + 1);
                }
            }
            else
            {
                // A drop on empty space inserts every file at the row-major position under the
                // pointer.
                viewModel.InsertOverrideFiles(files, GetInsertionIndex(point));
            }
            e.Handled = true;
        }
    }

    private void OnOverridesContextMenuOpening(object sender, ContextMenuEventArgs e)
    {
        var point = Mouse.GetPosition(OverridesList);
        if (FindContainerAt(point) != null)
        {
            return;
        }
        // Stores where the Add override command from this menu will insert.
        _overrideInsertIndex = GetInsertionIndex(point);
    }

    private void OnAddOverrideClick(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Title = "Add an override",
            Filter = MediaFilter,
            CheckFileExists = true,
            Multiselect = false
        };
        if (dialog.ShowDialog() == true)
        {
            // Only one file is chosen, and it is inserted at the index stored when the context
            // menu opened.
            viewModel.InsertOverrideFiles(new[] { dialog.FileName }, _overrideInsertIndex);
        }
    }

    /// <summary>
    /// Returns the first realized tile whose visible bounds, in OverridesList coordinates, contain
    /// the point, or null over gaps; indices with no generated container are skipped.
    /// </summary>
    private FrameworkElement? FindContainerAt(Point point)
    {
        for (var i = 0; i < OverridesList.Items.Count; i++)
        {
            if (OverridesList.ItemContainerGenerator.ContainerFromIndex(i) is FrameworkElement container
                && GetTileBounds(container).Contains(point))
            {
                return container;
            }
        }
        return null;
    }

    private int GetInsertionIndex(Point point)
    {
        // Row-major order: before the first tile lying entirely after the drop row or, within the
        // drop row, on the drop tile's near side.
        for (var i = 0; i < OverridesList.Items.Count; i++)
        {
            // Items without a generated container are skipped, so their positions are never
            // compared.
            if (OverridesList.ItemContainerGenerator.ContainerFromIndex(i) is not FrameworkElement container)
            {
                continue;
            }
            var bounds = GetTileBounds(container);
            if (point.Y < bounds.Top)
            {
                return i;
            }
            // Example: tiles 2 and 3 share a row with Top 60 and Bottom 110. A point at Y 80 to
            // the right of tile 2's midpoint but left of tile 3's returns 3, and a point at Y 55
            // in the gap above that row returns 2 at the earlier check.
            if (point.Y <= bounds.Bottom && point.X < bounds.Left + (bounds.Width / 2))
            {
                return i;
            }
        }
        // A point past every tile appends at the end.
        return OverridesList.Items.Count;
    }

    private Rect GetTileBounds(FrameworkElement container)
    {
        // The ItemsControl's container is a ContentPresenter; everything the user sees is its
        // content - the visual child it created from our DataTemplate.
        FrameworkElement element = container;
        if (container is ContentPresenter && VisualTreeHelper.GetChildrenCount(container) > 0 && VisualTreeHelper.GetChild(container, 0) is FrameworkElement child)
        {
            element = child;
        }
        // Maps the element's local rectangle (origin, RenderSize) into OverridesList coordinates,
        // matching the points that the drop and context-menu handlers measure against that list.
        return element.TransformToAncestor(OverridesList).TransformBounds(new Rect(element.RenderSize));
    }
}
