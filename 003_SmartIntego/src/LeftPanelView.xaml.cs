/*
 * Adds drag-and-drop moving of tree nodes and forwards tree selection to whichever view model is
 * the DataContext. Pressing the left button records the cursor position. Moving past the system
 * drag threshold starts a drag that carries a marker string, but only if the view model allows
 * moving. DragOver and Drop hit-test the item under the cursor and ask CanMoveNodeTo about its
 * Header, and Drop then calls MoveNodeTo.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace SmartIntego 
{
    public partial class LeftPanelView
    {
        /// <summary>
        /// Cursor position when the left button went down, taken relative to the root element, used
        /// as the drag origin.
        /// </summary>
        private Point _startPosition;
        /// <summary>
        /// DoDragDrop blocks until the drop or cancel, and this flag stays true for that whole
        /// time, so mouse moves during the drag do not start a nested drag.
        /// </summary>
        private bool _isDragging;

        public LeftPanelView()
        {
            InitializeComponent();

            // Preview events fire before the tree view handles the press, so the origin is
            // captured even when an item consumes the click.
            treeView.PreviewMouseLeftButtonDown += (sender, args) =>
            {
                _startPosition = args.GetPosition(null);
            };
            treeView.PreviewMouseMove += (sender, args) =>
            {
                if (!_isDragging && args.LeftButton == MouseButtonState.Pressed)
                {
                    var dataContext = DataContext as LeftPanelViewModel;
                    if (dataContext != null && dataContext.CanMoveNode())
                    {
                        var curPosition = args.GetPosition(null);
                        // A drag starts once either axis passes its system threshold: with a
                        // horizontal threshold of 4, moving 5 pixels right starts a drag and
                        // moving 3 does not.
                        if (Math.Abs(curPosition.X - _startPosition.X) > SystemParameters.MinimumHorizontalDragDistance ||
                            Math.Abs(curPosition.Y - _startPosition.Y) > SystemParameters.MinimumVerticalDragDistance)
                        {
                            _isDragging = true;
                            // DragOver and Drop compare against this marker string to accept only
                            // drags that began in this tree.
                            var dataObject = new DataObject(DataFormats.StringFormat, "SmartIntego_MoveNode");
                            DragDrop.DoDragDrop(treeView, dataObject, DragDropEffects.Move);
                            _isDragging = false;
                        }
                    }
                }
            };

            treeView.DragOver += (sender, args) =>
            {
                // Drags that carry no string data are not handled here.
                if (args.Data.GetDataPresent(DataFormats.StringFormat))
                {
                    var dataContext = DataContext as LeftPanelViewModel;
                    if (dataContext != null)
                    {
                        var s = (string)args.Data.GetData(DataFormats.StringFormat);
                        if (string.Equals(s, "SmartIntego_MoveNode", StringComparison.InvariantCulture))
                        {
                            // The target is the TreeViewItem that contains the visual under the
                            // cursor, and its Header is read as a TreeNodeViewModel.
                            var hit = VisualTreeHelper.HitTest(treeView, args.GetPosition(treeView));
                            var treeViewItem = Utilities.GetVisualParent<TreeViewItem>(hit.VisualHit);
                            if (treeViewItem != null && dataContext.CanMoveNodeTo(treeViewItem.Header as TreeNodeViewModel))
                            {
                                // Effects are left as offered (Move), so the drop is allowed.
                                args.Handled = true;
                                return;    
                            }
                        }
                    }
                    // A foreign string, a missing view model or a rejected target shows the
                    // no-drop cursor.
                    args.Effects = DragDropEffects.None;
                    args.Handled = true;
                }
            };

            treeView.Drop += (sender, args) =>
            {
                if (args.Data.GetDataPresent(DataFormats.StringFormat))
                {
                    var dataContext = DataContext as LeftPanelViewModel;
                    if (dataContext != null)
                    {
                        var s = (string)args.Data.GetData(DataFormats.StringFormat);
                        if (string.Equals(s, "SmartIntego_MoveNode", StringComparison.InvariantCulture))
                        {
                            var hit = VisualTreeHelper.HitTest(treeView, args.GetPosition(treeView));
                            var treeViewItem = Utilities.GetVisualParent<TreeViewItem>(hit.VisualHit);
                            // The target is checked again before the move, using the same rule as
                            // DragOver.
                            if (treeViewItem != null && dataContext.CanMoveNodeTo(treeViewItem.Header as TreeNodeViewModel))
                            {
                                dataContext.MoveNodeTo(treeViewItem.Header as TreeNodeViewModel);
                            }
                        }
                    }
                }
            };

            treeView.SelectedItemChanged += (sender, args) =>
            {
                // The two DataContext casts are checked separately, and a selection is forwarded
                // only when the new value is a TreeNodeViewModel.
                var viewModel = DataContext as LeftPanelViewModel;
                if (viewModel != null)
                {
                    var treeNodeView = args.NewValue as TreeNodeViewModel;
                    if (treeNodeView != null)
                    {
                        viewModel.OnItemSelected(treeNodeView);
                    }
                }

                // The offline tree (workflow 1) uses the same view.
                var viewModel2 = DataContext as LeftPanelViewModel2;
                if (viewModel2 != null && args.NewValue is TreeNodeViewModel)
                {
                    viewModel2.OnItemSelected((TreeNodeViewModel)args.NewValue);
                }
            };
        }
    }
}
