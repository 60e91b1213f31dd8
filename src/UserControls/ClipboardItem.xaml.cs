/*
 * Code-behind for a single clipboard list entry whose DataContext is a ClipboardItemViewModel. To
 * reach the list's ClipboardViewModel it walks up the visual tree to the nearest ListBox, then
 * runs that view model's copy or delete command on the entry. Clicking the content goes to
 * ClipboardView.ExecuteClipboardAction when an ancestor ClipboardView exists, and to the copy
 * command otherwise.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using PrisaTo.ViewModels;

namespace PrisaTo.UserControls
{
    public partial class ClipboardItem : UserControl
    {
        public ClipboardItem()
        {
            InitializeComponent();
        }

        /// <summary>
        /// The ClipboardViewModel check gates both branches, so nothing runs without a
        /// view-model-backed ListBox ancestor, even inside a ClipboardView.
        /// </summary>
        private void Content_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            if (DataContext is ClipboardItemViewModel itemVM)
            {
                var lb = FindParent<ListBox>(this);
                var vm = lb?.DataContext as ClipboardViewModel;
                if (vm != null)
                {
                    var parentView = FindParent<ClipboardView>(this);
                    if (parentView != null)
                    {
                        parentView.ExecuteClipboardAction(itemVM);
                    }
                    else if (vm.CopyItemCommand.CanExecute(itemVM))
                    {
                        vm.CopyItemCommand.Execute(itemVM);
                    }
                }
            }
        }

        private void CopyButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ClipboardItemViewModel itemVM)
            {
                var lb = FindParent<ListBox>(this);
                var vm = lb?.DataContext as ClipboardViewModel;
                if (vm != null && vm.CopyItemCommand.CanExecute(itemVM))
                {
                    // A click during a running copy is ignored instead of starting a second copy.
                    if (!vm.IsCopyInProgress)
                    {
                        vm.CopyItemCommand.Execute(itemVM);
                    }
                }
            }
            // Unchecked on every click, even when nothing ran.
            OptionsToggle.IsChecked = false;
        }

        private void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            if (DataContext is ClipboardItemViewModel itemVM)
            {
                var lb = FindParent<ListBox>(this);
                var vm = lb?.DataContext as ClipboardViewModel;
                if (vm != null && vm.DeleteItemCommand.CanExecute(itemVM))
                {
                    vm.DeleteItemCommand.Execute(itemVM);
                }
            }
            OptionsToggle.IsChecked = false;
        }

        /// <summary>
        /// Walks up the visual tree to the nearest T, or null when there is none.
        /// </summary>
        private static T? FindParent<T>(DependencyObject child) where T : DependencyObject
        {
            // The search starts at the parent, so the control itself never matches.
            var parent = VisualTreeHelper.GetParent(child);
            while (parent != null && parent is not T)
            {
                parent = VisualTreeHelper.GetParent(parent);
            }
            return parent as T;
        }
    }
}
