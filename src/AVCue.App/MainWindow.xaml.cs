using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using AVCue.App.ViewModels;
using AVCue.Core.Cues;
using AVCue.Core.Show;

namespace AVCue.App;

public partial class MainWindow : Window
{
    // Private drag format for moving a single cue to a new place in the list.
    private const string CueDragFormat = "AVCue.Cue";

    private MainViewModel? _viewModel;

    private Point _cueDragStart;
    private CueRowViewModel? _cueDragSource;
    private CueRowViewModel? _selectionAnchor;

    private bool _cueDragArmed;
    private bool _syncingSelection;
    private bool _menuLatchedOpen;

    // Time the menu last closed. A click on the menu button shortly after a close is
    // treated as part of the dismissing gesture and does not reopen the menu.
    private DateTime _menuClosedAt = DateTime.MinValue;
    private const double MenuReopenDebounceMilliseconds = 250d;

    public MainWindow()
    {
        InitializeComponent();
        // Centred before maximising, so restoring the window brings it back centred on the primary
        // screen.
        CenterOnPrimaryScreen();
        WindowState = WindowState.Maximized;
        DataContextChanged += OnDataContextChanged;
    }

    // Center the window in the primary screen's work area before it is shown.
    private void CenterOnPrimaryScreen()
    {
        Rect workArea = SystemParameters.WorkArea;
        Left = workArea.Left + Math.Max(0, (workArea.Width - Width) / 2);
        Top = workArea.Top + Math.Max(0, (workArea.Height - Height) / 2);
    }

    private void OnPreviewKeyDown(object sender, KeyEventArgs e)
    {
        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        // Escape and F11 are checked before the editing test, so panic and the overlay toggle work
        // even while a field has focus.
        if (e.Key == Key.Escape)
        {
            viewModel.PanicCommand.Execute(null);
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F11)
        {
            viewModel.TogglePreviewOverlayCommand.Execute(null);
            e.Handled = true;
            return;
        }

        var modifiers = Keyboard.Modifiers;
        // Ctrl+Alt is excluded because on AltGr keyboards that combination is how typed characters
        // arrive. These four shortcuts work even while a text field has focus.
        if ((modifiers & ModifierKeys.Control) != 0 && (modifiers & ModifierKeys.Alt) == 0)
        {
            bool shift = (modifiers & ModifierKeys.Shift) != 0;
            switch (e.Key)
            {
                case Key.S:
                    if (shift) viewModel.SaveShowAsCommand.Execute(null);
                    else viewModel.SaveShowCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.Q:
                    viewModel.QuitCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.N:
                    viewModel.NewShowCommand.Execute(null);
                    e.Handled = true;
                    return;
                case Key.O:
                    viewModel.OpenShowCommand.Execute(null);
                    e.Handled = true;
                    return;
            }
        }

        // Yield keystrokes typed into a text field or selector to it; only act as a
        // keyboard shortcut when nothing is being edited.
        bool editing = Keyboard.FocusedElement is TextBoxBase or ComboBox;
        if (editing)
        {
            return;
        }

        if ((modifiers & ModifierKeys.Control) != 0 && (modifiers & ModifierKeys.Alt) == 0)
        {
            if (e.Key == Key.C)
            {
                if (viewModel.CopyCueCommand.CanExecute(null))
                {
                    viewModel.CopyCueCommand.Execute(null);
                }

                // Marked handled even when the command cannot run, so the key never reaches the
                // grid's or a control's own Ctrl+C handling.
                e.Handled = true;
                return;
            }

            if (e.Key == Key.V)
            {
                if (viewModel.PasteCueCommand.CanExecute(null))
                {
                    viewModel.PasteCueCommand.Execute(null);
                }

                e.Handled = true;
                return;
            }

            // Ctrl+Z / Ctrl+Shift+Z — undo / redo cue & show edits.
            if (e.Key == Key.Z)
            {
                if ((modifiers & ModifierKeys.Shift) != 0)
                {
                    if (viewModel.RedoCommand.CanExecute(null))
                    {
                        viewModel.RedoCommand.Execute(null);
                    }
                }
                else if (viewModel.UndoCommand.CanExecute(null))
                {
                    viewModel.UndoCommand.Execute(null);
                }

                e.Handled = true;
                return;
            }
        }

        // Up and Down move the view model's selection instead of the grid's own, and only while
        // focus is in the grid.
        if (CueGrid.IsKeyboardFocusWithin && (e.Key == Key.Up || e.Key == Key.Down))
        {
            viewModel.MoveSelection(e.Key == Key.Down ? 1 : -1);
            ScrollSelectionIntoView();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Delete)
        {
            if (viewModel.DeleteCommand.CanExecute(null))
            {
                viewModel.DeleteCommand.Execute(null);
            }
            e.Handled = true;
            return;
        }

        // Space is reserved for GO, so it never fires a cart key.
        if (e.Key != Key.Space && viewModel.FireCartKey(e.Key))
        {
            e.Handled = true;
            return;
        }

        if (e.Key == Key.Space)
        {
            if (viewModel.GoCommand.CanExecute(null))
            {
                viewModel.GoCommand.Execute(null);
            }
            // Space is always consumed, even when GO cannot run, so it never activates a focused
            // button or checkbox.
            e.Handled = true;
        }
    }

    protected override void OnClosed(EventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.SelectionRequested -= OnSelectionRequested;
        }
        (DataContext as IDisposable)?.Dispose();
        base.OnClosed(e);
    }

    private void OnMenuClick(object sender, RoutedEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
        {
            return;
        }

        ResetCueDrag();

        if (menu.IsOpen || _menuLatchedOpen)
        {
            // Close: release the latch and close ourselves rather than relying on
            // StaysOpen toggling the popup's IsOpen around this click.
            _menuClosedAt = DateTime.UtcNow;
            _menuLatchedOpen = false;
            menu.IsOpen = false;
            return;
        }

        // Swallow a click that arrives just after the menu was dismissed.
        if ((DateTime.UtcNow - _menuClosedAt).TotalMilliseconds < MenuReopenDebounceMilliseconds)
        {
            return;
        }

        OpenMenu(button, menu);
        // Latch it open until an explicit matching click closes it.
        _menuLatchedOpen = true;
    }

    // Fires before Click. When the menu is open (latched or popup), pressing the button
    // closes it here and marks the event handled.
    private void OnMenuButtonPreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (sender is not Button button || button.ContextMenu is not { } menu)
        {
            return;
        }

        ResetCueDrag();

        if (menu.IsOpen || _menuLatchedOpen)
        {
            _menuClosedAt = DateTime.UtcNow;
            _menuLatchedOpen = false;
            menu.IsOpen = false;
            e.Handled = true;
            return;
        }

        // A press right after a dismiss belongs to that dismiss; don't reopen the menu.
        if ((DateTime.UtcNow - _menuClosedAt).TotalMilliseconds < MenuReopenDebounceMilliseconds)
        {
            e.Handled = true;
            return;
        }

        // Marking the preview press handled keeps the button from acting on it, so OnMenuClick is
        // left to handle activations that do not come through this press.
        OpenMenu(button, menu);
        _menuLatchedOpen = true;
        e.Handled = true;
    }

    // Also fires when StaysOpen toggles IsOpen off, so it mirrors latch state rather than
    // forcing a close.
    private void OnMenuClosed(object sender, EventArgs e)
    {
        _menuLatchedOpen = false;
        // Stamp the close regardless of how it happened (our own Click toggle, or
        // StaysOpen=False light-dismissing for clicks outside the popup) so the debounce
        // window covers any lingering click that follows the dismiss.
        _menuClosedAt = DateTime.UtcNow;
        ResetCueDrag();
        ReleaseStuckCapture();
    }

    // Open the menu below its button.
    private static void OpenMenu(Button button, ContextMenu menu)
    {
        menu.PlacementTarget = button;
        menu.Placement = PlacementMode.Bottom;
        menu.IsOpen = true;
    }

    private void OnTransportSeekRequested(object sender, double seconds)
    {
        if (DataContext is MainViewModel viewModel)
        {
            viewModel.SeekTransport(seconds);
        }
    }

    private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
    {
        if (_viewModel is not null)
        {
            _viewModel.SelectionRequested -= OnSelectionRequested;
        }

        _viewModel = DataContext as MainViewModel;
        if (_viewModel is not null)
        {
            _viewModel.SelectionRequested += OnSelectionRequested;
            // Run at Background priority, after pending binding and layout work, so the grid has
            // its rows before selection is applied.
            Dispatcher.BeginInvoke(SyncGridToSelection, DispatcherPriority.Background);
        }
    }

    private void OnSelectionRequested(object? sender, EventArgs e)
    {
        Dispatcher.BeginInvoke(SyncGridToSelection, DispatcherPriority.Background);
    }

    private void OnCueGridSelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // While the grid is being changed from code, its SelectionChanged must not feed back into
        // the view model.
        if (_syncingSelection || _viewModel is null)
        {
            return;
        }

        var selected = CueGrid.SelectedItems.OfType<CueRowViewModel>().ToArray();
        CueRowViewModel? current = CueGrid.CurrentItem as CueRowViewModel;
        // If the grid's current item is not selected, the last selected cue is used as current.
        if (current is null || !selected.Contains(current))
        {
            current = selected.LastOrDefault();
        }

        _viewModel.SetSelectionFromView(selected, current);
    }

    private void OnCueGridSorting(object? sender, DataGridSortingEventArgs e)
    {
        if (_viewModel is null)
        {
            return;
        }

        // Handle sorting manually so each column can sort by its backing field rather
        // than the formatted display text.
        e.Handled = true;

        // Unmapped columns do nothing. Because the event is already handled, the grid does not
        // sort them either.
        if (!TryMapSortField(e.Column.SortMemberPath, out CueSortField field))
        {
            return;
        }

        // SortDirection still holds the direction from before this click: Ascending becomes
        // descending, while null or Descending becomes ascending.
        bool descending = e.Column.SortDirection == ListSortDirection.Ascending;

        // Confirm before rewriting the persisted play order. Defaults to No, so a stray
        // click or Enter keeps the order.
        MessageBoxResult confirmation = MessageBox.Show(
            this,
            "Sorting the cue list will change the play order of cues.\n\nAre you sure you want to continue?",
            "Change play order?",
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning,
            MessageBoxResult.No);
        if (confirmation != MessageBoxResult.Yes)
        {
            return;
        }

        _viewModel.SortCues(field, descending);

        foreach (var column in CueGrid.Columns)
        {
            column.SortDirection = null;
        }

        // Arrows are reset and set only after a confirmed sort, so cancelling leaves the header
        // unchanged.
        e.Column.SortDirection = descending ? ListSortDirection.Descending : ListSortDirection.Ascending;
    }

    private static bool TryMapSortField(string? sortMemberPath, out CueSortField field)
    {
        switch (sortMemberPath)
        {
            case nameof(CueRowViewModel.Number): field = CueSortField.Number; return true;
            case nameof(CueRowViewModel.TypeLabel): field = CueSortField.Type; return true;
            case nameof(CueRowViewModel.Name): field = CueSortField.Name; return true;
            case nameof(CueRowViewModel.PreWaitSeconds): field = CueSortField.PreWait; return true;
            case nameof(CueRowViewModel.PostWaitSeconds): field = CueSortField.PostWait; return true;
            case nameof(CueRowViewModel.ContinueMode): field = CueSortField.Continue; return true;
            default: field = default; return false;
        }
    }

    private void SyncGridToSelection()
    {
        if (_viewModel is null)
        {
            return;
        }

        IReadOnlyList<CueRowViewModel> selected = _viewModel.SelectedCues;
        // An empty view-model selection leaves the grid's selection unchanged.
        if (selected.Count == 0)
        {
            return;
        }

        _syncingSelection = true;
        try
        {
            CueGrid.SelectedItems.Clear();
            foreach (CueRowViewModel cue in selected)
            {
                // Add each item so a multi-cue selection is mirrored in full.
                _ = CueGrid.SelectedItems.Add(cue);
            }

            // The view model's current cue (or else the last selected one) becomes the
            // grid's current cell and the anchor for range selection.
            CueRowViewModel anchor = _viewModel.SelectedCue ?? selected[^1];
            _selectionAnchor = anchor;
            if (CueGrid.Columns.Count > 0)
            {
                // Setting CurrentCell needs a column, so it is skipped while the grid has none.
                CueGrid.CurrentCell = new DataGridCellInfo(anchor, CueGrid.Columns[0]);
            }

            CueGrid.ScrollIntoView(anchor);
        }
        finally
        {
            _syncingSelection = false;
        }
    }

    private void ScrollSelectionIntoView()
    {
        if (_viewModel?.SelectedCue is { } cue)
        {
            CueGrid.ScrollIntoView(cue);
        }
    }

    private void OnCueGridMouseDown(object sender, MouseButtonEventArgs e)
    {
        // Clear any stale armed state from a previous gesture that ended outside the
        // grid (mouse-up over a Button), so a fresh mouse-down can arm cleanly.
        ResetCueDrag();

        DependencyObject? source = e.OriginalSource as DependencyObject;
        if (source is null)
        {
            return;
        }

        // While the menu is open, a click on the list only dismisses the menu, so the
        // grid doesn't act on it or keep the mouse captured.
        if (_menuLatchedOpen
            || MenuButton.ContextMenu is { IsOpen: true })
        {
            if (MenuButton.ContextMenu is { } openMenu)
            {
                openMenu.IsOpen = false;
            }
            _menuLatchedOpen = false;
            e.Handled = true;
            ReleaseStuckCapture();
            return;
        }

        // Clicks on buttons inside the grid keep their own handling.
        if (FindAncestor<Button>(source) is not null)
        {
            return;
        }

        CueRowViewModel? clicked = FindAncestor<DataGridRow>(source)?.DataContext as CueRowViewModel;

        _cueDragSource = clicked;
        _cueDragStart = e.GetPosition(null);
        // A drag is armed only when the press lands on a row.
        _cueDragArmed = clicked is not null;

        if (clicked is null)
        {
            return;
        }

        // Shift+click extends the selection as a contiguous range from the anchor to the
        // clicked cue. Handled here rather than via the DataGrid's default so the range is
        // deterministic; the selection change is mirrored back into the view model.
        if ((Keyboard.Modifiers & ModifierKeys.Shift) != 0)
        {
            // Handled so the DataGrid does not replace the selection with its own range.
            e.Handled = true;
            _cueDragArmed = false;
            SelectRangeTo(clicked);
            return;
        }

        // Any click without Shift, including Ctrl+click, moves the range anchor.
        _selectionAnchor = clicked;

        // A plain click on an already-selected row raises no SelectionChanged, so pin the
        // highlight to it here.
        if (CueGrid.SelectedItems.Contains(clicked))
        {
            _viewModel?.PinHighlight();
        }
    }

    private void OnCueGridMouseUp(object sender, MouseButtonEventArgs e)
    {
        // Covers the arm-then-release-without-dragging path, which otherwise leaves the
        // grid holding the mouse captured and stops later clicks from landing.
        ResetCueDrag();
        ReleaseStuckCapture();
    }

    private void OnCueGridLostMouseCapture(object sender, MouseEventArgs e)
    {
        // A capture loss means the gesture ended or was aborted — exit drag mode rather
        // than leaving it armed.
        ResetCueDrag();
    }

    // Clear any armed drag state. Safe to call whenever a mouse gesture ends, even if no
    // drag was armed, so a gesture that ends outside the grid can't leave it in drag mode.
    private void ResetCueDrag()
    {
        _cueDragArmed = false;
        _cueDragSource = null;

        // Only capture held by the grid or its rows and cells is released. Capture held by any
        // other element is left alone.
        if (Mouse.Captured is DataGrid or DataGridRow or DataGridCell)
        {
            Mouse.Capture(null);
        }
    }

    // Work around WPF's grid-level capture when the mouse-up never routes to the
    // DataGrid (e.g. released over a Button). Defers briefly so any DataGridCell
    // click handling can finish first.
    private void ReleaseStuckCapture()
    {
        // Each call uses its own timer, which stops after its single tick.
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(120) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            if (Mouse.Captured is DataGrid or DataGridRow or DataGridCell)
            {
                Mouse.Capture(null);
            }
        };
        timer.Start();
    }

    // Shift+click: extend the grid's selection to a contiguous range from the anchor cue to
    // the clicked one. The anchor is the last plainly-selected cue; if it has since been
    // removed, fall back to the clicked cue itself.
    private void SelectRangeTo(CueRowViewModel clicked)
    {
        if (_viewModel is null)
        {
            return;
        }

        // The anchor falls back to the clicked cue when it is unset or no longer in the list.
        CueRowViewModel anchor = _selectionAnchor is not null && _viewModel.Cues.Contains(_selectionAnchor)
            ? _selectionAnchor
            : clicked;

        int anchorIndex = _viewModel.Cues.IndexOf(anchor);
        int clickedIndex = _viewModel.Cues.IndexOf(clicked);
        // If either cue is not in the list, the click only becomes the new anchor.
        if (anchorIndex < 0 || clickedIndex < 0)
        {
            _selectionAnchor = clicked;
            return;
        }

        int first = Math.Min(anchorIndex, clickedIndex);
        int last = Math.Max(anchorIndex, clickedIndex);

        _syncingSelection = true;
        try
        {
            // The range is added to the existing selection. Cues already selected outside the
            // range stay selected.
            for (int index = first; index <= last; index++)
            {
                CueRowViewModel cue = _viewModel.Cues[index];
                if (!CueGrid.SelectedItems.Contains(cue))
                {
                    CueGrid.SelectedItems.Add(cue);
                }
            }

            if (CueGrid.Columns.Count > 0)
            {
                CueGrid.CurrentCell = new DataGridCellInfo(clicked, CueGrid.Columns[0]);
            }

            _ = CueGrid.Focus();
            CueGrid.ScrollIntoView(clicked);
        }
        finally
        {
            _syncingSelection = false;
        }

        // The combined selection is read back from the grid, because the guard kept
        // OnCueGridSelectionChanged from reporting these additions.
        CueRowViewModel[] combined = CueGrid.SelectedItems.OfType<CueRowViewModel>().ToArray();
        _viewModel.SetSelectionFromView(combined, clicked);
    }

    private void OnCueGridMouseMove(object sender, MouseEventArgs e)
    {
        // Don't start a drag while the menu popup is open.
        if (MenuButton.ContextMenu is { IsOpen: true })
        {
            return;
        }

        if (!_cueDragArmed || _cueDragSource is null)
        {
            return;
        }

        // Button state can change without a matching mouse-up (focus change mid-gesture).
        if (e.LeftButton != MouseButtonState.Pressed)
        {
            ResetCueDrag();
            return;
        }

        Point position = e.GetPosition(null);
        if (Math.Abs(position.X - _cueDragStart.X) < SystemParameters.MinimumHorizontalDragDistance
            && Math.Abs(position.Y - _cueDragStart.Y) < SystemParameters.MinimumVerticalDragDistance)
        {
            return;
        }

        // Disarmed before DoDragDrop, so this gesture can start only one drag.
        _cueDragArmed = false;

        try
        {
            // The underlying Cue is carried, not the row view model, and OnCueGridDrop expects a
            // Cue.
            var data = new DataObject(CueDragFormat, _cueDragSource.Model);
            _ = DragDrop.DoDragDrop((DependencyObject)sender, data, DragDropEffects.Move);
        }
        finally
        {
            // DoDragDrop blocks until the drag ends, so this cleanup runs after either a drop or a
            // cancel.
            ResetCueDrag();
            HideDropIndicator();
        }
    }

    private void OnCueGridDragOver(object sender, DragEventArgs e)
    {
        // File drops are checked first, so a drag carrying both formats is treated as files.
        if (e.Data.GetDataPresent(DataFormats.FileDrop))
        {
            e.Effects = DragDropEffects.Copy;
            e.Handled = true;
        }
        else if (e.Data.GetDataPresent(CueDragFormat))
        {
            e.Effects = DragDropEffects.Move;
            e.Handled = true;
        }
        else
        {
            e.Effects = DragDropEffects.None;
            HideDropIndicator();
            return;
        }

        ShowDropIndicator(ResolveDropTarget(e, out CueDropPosition position), position);
    }

    private void OnCueGridDragLeave(object sender, DragEventArgs e)
    {
        HideDropIndicator();
    }

    private void OnCueGridDrop(object sender, DragEventArgs e)
    {
        HideDropIndicator();

        if (DataContext is not MainViewModel viewModel)
        {
            return;
        }

        CueRowViewModel? target = ResolveDropTarget(e, out CueDropPosition position);

        if (e.Data.GetDataPresent(DataFormats.FileDrop)
            && e.Data.GetData(DataFormats.FileDrop) is string[] paths)
        {
            viewModel.InsertFiles(paths, target?.Model, position);
            e.Handled = true;
        }
        else if (e.Data.GetDataPresent(CueDragFormat)
            && e.Data.GetData(CueDragFormat) is Cue dragged)
        {
            viewModel.MoveCue(dragged, target?.Model, position);
            e.Handled = true;
        }
    }

    // The insertion line shows where a drop will land: above or below the target row, or
    // below a group's last visible child when dropping into the group.
    private void ShowDropIndicator(CueRowViewModel? target, CueDropPosition position)
    {
        if (DataContext is not MainViewModel viewModel || viewModel.Cues.Count == 0)
        {
            HideDropIndicator();
            return;
        }

        double lineY;
        if (target is null)
        {
            // Appended at the end of the show.
            DataGridRow? lastRow = GetRowForItem(viewModel.Cues[^1]);
            // Rows that have not been generated return null, and then no line is drawn.
            if (lastRow is null)
            {
                HideDropIndicator();
                return;
            }

            lineY = GetRowBottom(lastRow);
        }
        else
        {
            DataGridRow? targetRow = GetRowForItem(target);
            if (targetRow is null)
            {
                HideDropIndicator();
                return;
            }

            // Into a group: draw the line below its last visible child, or below the group
            // row itself when it is collapsed or empty.
            if (position == CueDropPosition.Inside && target.IsGroup)
            {
                int targetIndex = viewModel.Cues.IndexOf(target);
                int lastChild = targetIndex;
                if (targetIndex >= 0 && target.IsExpanded)
                {
                    int i = targetIndex + 1;
                    // A group's children follow it directly with a greater Depth. Example: a group
                    // at index 2, depth 0, with depth-1 rows at 3 and 4 and a depth-0 row at 5
                    // gives lastChild 4.
                    while (i < viewModel.Cues.Count && viewModel.Cues[i].Depth > target.Depth)
                    {
                        lastChild = i;
                        i++;
                    }
                }

                DataGridRow? lastChildRow =
                    (lastChild < 0 || lastChild >= viewModel.Cues.Count
                        ? null : GetRowForItem(viewModel.Cues[lastChild]))
                    ?? targetRow;
                lineY = GetRowBottom(lastChildRow);
            }
            else
            {
                lineY = position == CueDropPosition.Before
                    ? GetRowTop(targetRow)
                    : GetRowBottom(targetRow);
            }
        }

        // Clamped so a row partly above the grid's top never puts the line at a negative offset.
        CueDropIndicatorTransform.Y = Math.Max(0, lineY);
        CueDropIndicator.Visibility = Visibility.Visible;
    }

    private DataGridRow? GetRowForItem(object item)
    {
        return CueGrid.ItemContainerGenerator.ContainerFromItem(item) as DataGridRow;
    }

    // Row edges in grid coordinates. Used to draw the thin drop marker that shows where a
    // drag will land.
    private double GetRowTop(DataGridRow row)
    {
        return row.TranslatePoint(new Point(0, 0), CueGrid).Y;
    }

    private double GetRowBottom(DataGridRow row)
    {
        return row.TranslatePoint(new Point(0, row.ActualHeight), CueGrid).Y;
    }

    private void HideDropIndicator()
    {
        CueDropIndicator.Visibility = Visibility.Collapsed;
    }

    // Hit-tests the drop point to a target row and position. A drop outside any row
    // resolves to no target, appended at the end. On a group row the outer quarters mean
    // before/after and the middle means into the group; other rows split at the middle.
    private static CueRowViewModel? ResolveDropTarget(DragEventArgs e, out CueDropPosition position)
    {
        DataGridRow? row = FindAncestor<DataGridRow>(e.OriginalSource as DependencyObject);
        CueRowViewModel? target = row?.DataContext as CueRowViewModel;
        if (target is null)
        {
            // A drop outside any row means append at the end of the show.
            position = CueDropPosition.After;
            return null;
        }

        double y = e.GetPosition(row).Y;
        // The clamp to 1 keeps the thresholds above zero. Example, height 24: a group row gives
        // Before under 6, After over 18, Inside between; other rows split at 12.
        double height = Math.Max(1, row!.ActualHeight);
        if (target.IsGroup)
        {
            position = y < height * 0.25
                ? CueDropPosition.Before
                : y > height * 0.75 ? CueDropPosition.After : CueDropPosition.Inside;
        }
        else
        {
            position = y < height * 0.5 ? CueDropPosition.Before : CueDropPosition.After;
        }

        return target;
    }

    private static T? FindAncestor<T>(DependencyObject? current) where T : DependencyObject
    {
        while (current is not null)
        {
            if (current is T match)
            {
                return match;
            }

            current = VisualTreeHelper.GetParent(current);
        }

        return null;
    }
}
