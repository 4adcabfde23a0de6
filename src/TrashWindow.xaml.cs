/*
 * Code-behind for the trash window. It hands itself to the view model as OwnerWindow, loads the
 * first page once the window has loaded, reloads when Enter is pressed in the page box, and adds
 * rubber-band selection to the ListView. The three mouse handlers share _selectionStart and the
 * adorner fields: a press records the start point, each move with the button held redraws the band
 * and resyncs the selection, and release removes the band and resets all three.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;

namespace home_file_manager
{
    public partial class TrashWindow : Window
    {
        public static T? FindAncestor<T>(DependencyObject source) where T : DependencyObject
        {
            return MainWindow.FindAncestor<T>(source);
        }

        private static Rect MakeRect(Point p, Point q)
        {
            return MainWindow.MakeRect(p, q);
        }

        /// <summary>
        /// Collects the generated containers whose bounds, translated into the list's coordinates,
        /// intersect rect. rect must use the same coordinates, which GetPosition(ListView) gives.
        /// Rows with no container from ContainerFromIndex, such as virtualized rows not yet
        /// generated, are skipped.
        /// </summary>
        public static List<ListViewItem> GetIntersectingListViewItems(ListView listView, Rect rect)
        {
            List<ListViewItem> intersectingItems = new List<ListViewItem>();
            var n = listView.Items.Count;
            for (int i = 0; i < n; i++)
            {
                if (listView.ItemContainerGenerator.ContainerFromIndex(i) is ListViewItem item)
                {
                    Rect itemRect = new Rect(item.TranslatePoint(new Point(0, 0), listView), item.RenderSize);
                    if (itemRect.IntersectsWith(rect))
                    {
                        intersectingItems.Add(item);
                    }
                }
            }
            return intersectingItems;
        }

        private Point? _selectionStart;
        private AdornerLayer? _selectionAdornerLayer;
        private RubberBandAdorner? _selectionAdorner;

        public TrashWindow(TrashViewModel viewModel)
        {
            InitializeComponent();
            this.DataContext = viewModel;
            // This back-reference lets the view model read ListView.SelectedItems for restore and
            // delete.
            viewModel.OwnerWindow = this;
            this.Loaded += Window_Loaded;
        }

        private async void Window_Loaded(object sender, RoutedEventArgs e)
        {
            if (this.DataContext is TrashViewModel viewModel)
            {
                await viewModel.PageFirstCommand.CheckedExecute(e);
            }
        }

        private async void PageTextBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Fires only on a bare Enter that the IME did not consume, so confirming an IME
            // composition with Enter does not trigger a reload.
            if (Keyboard.Modifiers == ModifierKeys.None && e.Key == Key.Return && e.ImeProcessedKey != Key.Return)
            {
                if (this.DataContext is TrashViewModel viewModel)
                {
                    await viewModel.PageLoadCommand.CheckedExecute(e);
                }
            }
        }

        private void ListView_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            // A press on a row records the start point and returns without clearing anything,
            // leaving normal click selection to the ListView. Presses on the scrollbar or a column
            // header do nothing here.
            Point p = e.GetPosition(ListView);
            if (ListView.InputHitTest(p) is DependencyObject d)
            {
                if (FindAncestor<ListViewItem>(d) != null)
                {
                    _selectionStart = p;
                    return;
                }
                if (FindAncestor<ScrollBar>(d) != null)
                {
                    return;
                }
                if (FindAncestor<GridViewColumnHeader>(d) != null)
                {
                    return;
                }
            }
            // A double click on empty space cancels any drag. Otherwise the start point is
            // recorded and, unless Ctrl or Shift is held, the selection is cleared.
            if (e.ClickCount >= 2)
            {
                _selectionStart = null;
                return;
            }
            _selectionStart = p;
            if ((Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Shift)) != 0)
            {
                return;
            }
            ListView.UnselectAll();
            ListView.Focus();
        }

        private void ListView_PreviewMouseLeftButtonUp(object sender, MouseButtonEventArgs e)
        {
            // Removes the band and resets the state, so the next press starts a fresh drag with a
            // newly created adorner.
            if (_selectionAdornerLayer != null && _selectionAdorner != null)
            {
                _selectionAdornerLayer.Remove(_selectionAdorner);
            }
            _selectionAdorner = null;
            _selectionAdornerLayer = null;
            _selectionStart = null;
        }

        private void ListView_PreviewMouseMove(object sender, MouseEventArgs e)
        {
            if (e.LeftButton == MouseButtonState.Pressed && _selectionStart is Point p)
            {
                Point q = e.GetPosition(ListView);
                Rect rect = MakeRect(p, q);
                // The adorner is created on the first move of a drag. If no adorner layer exists,
                // no band is drawn, but the selection still follows the rectangle.
                if (_selectionAdorner == null)
                {
                    if (_selectionAdornerLayer == null)
                    {
                        _selectionAdornerLayer = AdornerLayer.GetAdornerLayer(ListView);
                    }
                    if (_selectionAdornerLayer != null)
                    {
                        _selectionAdorner = new RubberBandAdorner(ListView);
                        _selectionAdornerLayer.Add(_selectionAdorner);
                    }
                }
                if (_selectionAdorner != null)
                {
                    _selectionAdorner.Rect = rect;
                    _selectionAdorner.InvalidateVisual();
                }
                // Makes the selection exactly the rows whose containers intersect the band. Rows
                // inside that are already selected are kept by removing them from set, and rows
                // inside that are not selected are added. Whatever remains in set, including rows
                // selected before the drag, is then deselected.
                HashSet<object> set = new HashSet<object>(ListView.SelectedItems.Cast<object>());
                foreach (ListViewItem item in GetIntersectingListViewItems(ListView, rect))
                {
                    if (set.Contains(item.DataContext))
                    {
                        set.Remove(item.DataContext);
                    }
                    else
                    {
                        ListView.SelectedItems.Add(item.DataContext);
                    }
                }
                foreach (var value in set)
                {
                    ListView.SelectedItems.Remove(value);
                }
            }
        }
    }
}
