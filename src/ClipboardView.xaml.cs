/*
 * Code-behind for the clipboard list. It creates its own ClipboardViewModel and keeps the first
 * entry selected, scrolled to and focused each time the view loads or becomes visible. Enter runs
 * the selected entry's action through the view model, and Delete runs DeleteItemCommand. Focusing
 * waits for idle time so item containers exist, and falls back to the generator's StatusChanged
 * event when the first container is not ready yet.
 */
using PrisaTo.ViewModels;
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace PrisaTo
{
    public partial class ClipboardView : UserControl
    {
        public ClipboardView()
        {
            InitializeComponent();

            DataContext = new ClipboardViewModel();
            Loaded += ClipboardView_Loaded;
        }

        /// <summary>
        /// Does nothing for an empty list. Selection is set at once, but scrolling and focus wait
        /// for ContextIdle, after layout, because the container for index 0 may not exist yet; if
        /// it still does not, the StatusChanged handler finishes the work.
        /// </summary>
        private void FocusListBoxItem()
        {
            if (ClipboardListBox.Items.Count > 0)
            {
                ClipboardListBox.SelectedIndex = 0;

                Dispatcher.InvokeAsync(() =>
                {
                    var scrollViewer = GetScrollViewer(ClipboardListBox);
                    scrollViewer?.ScrollToTop();

                    if (ClipboardListBox.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem listBoxItem)
                    {
                        listBoxItem.Focus();
                    }
                    else
                    {
                        ClipboardListBox.ItemContainerGenerator.StatusChanged += ItemContainerGenerator_StatusChanged;
                    }
                }, System.Windows.Threading.DispatcherPriority.ContextIdle);
            }
        }

        private void ClipboardView_Loaded(object sender, RoutedEventArgs e)
        {
            FocusListBoxItem();
        }

        /// <summary>
        /// Passes the entry's ClipboardData to the view model. A DataContext of any other type
        /// makes this a no-op, and errors are logged, not thrown.
        /// </summary>
        public void ExecuteClipboardAction(ClipboardItemViewModel item)
        {
            try
            {
                var viewModel = DataContext as ClipboardViewModel;
                viewModel?.ExecuteClipboardItemAction(item.ClipboardData);
            }
            catch (Exception ex)
            {
                Logger.LogError("Clipboard Copy Error : ", ex);
            }
        }

        private void ClipboardListBox_PreviewKeyDown(object sender, KeyEventArgs e)
        {
            // Delete needs both a selected item and a non-null item list; Handled stops the
            // ListBox from also acting on the key.
            if (e.Key == Key.Delete)
            {
                if (DataContext is ClipboardViewModel viewModel)
                {
                    var item = viewModel.SelectedItem;
                    if (item != null && viewModel.Items != null)
                    {
                        viewModel.DeleteItemCommand.Execute(item);
                        e.Handled = true;
                        return;
                    }
                }
            }
            else if (e.Key == Key.Enter)
            {
                if (DataContext is ClipboardViewModel viewModel)
                {
                    var item = viewModel.SelectedItem;
                    if (item != null)
                    {
                        // Handled is set first, so the key is consumed however the action turns
                        // out.
                        e.Handled = true;
                        ExecuteClipboardAction(item);
                    }
                }
            }
        }

        private void ClipboardListBox_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (IsVisible)
            {
                FocusListBoxItem();
            }
        }

        /// <summary>
        /// Acts only once generation has finished and then unsubscribes, so each subscription made
        /// by FocusListBoxItem takes effect at most once.
        /// </summary>
        private void ItemContainerGenerator_StatusChanged(object sender, EventArgs e)
        {
            if (ClipboardListBox.ItemContainerGenerator.Status == System.Windows.Controls.Primitives.GeneratorStatus.ContainersGenerated)
            {
                var scrollViewer = GetScrollViewer(ClipboardListBox);
                scrollViewer?.ScrollToTop();

                if (ClipboardListBox.ItemContainerGenerator.ContainerFromIndex(0) is ListBoxItem listBoxItem)
                {
                    ClipboardListBox.SelectedIndex = 0;
                    listBoxItem.Focus();
                }
                ClipboardListBox.ItemContainerGenerator.StatusChanged -= ItemContainerGenerator_StatusChanged;
            }
        }

        /// <summary>
        /// Depth-first search of the visual tree that returns the first ScrollViewer found, or null
        /// when there is none.
        /// </summary>
        private static ScrollViewer? GetScrollViewer(DependencyObject depObj)
        {
            if (depObj is ScrollViewer)
            {
                return depObj as ScrollViewer;
            }
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(depObj); i++)
            {
                var child = VisualTreeHelper.GetChild(depObj, i);

                var result = GetScrollViewer(child);
                if (result != null)
                {
                    return result;
                }
            }
            return null;
        }
    }
}
