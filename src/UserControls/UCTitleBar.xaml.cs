using PrisaTo.ViewModels;
using PrisaTo.Windows;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace PrisaTo.UserControls
{
    /// <summary>
    /// UCTitleBar.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class TitleBar : UserControl
    {
        public TitleBar()
        {
            InitializeComponent();
            this.DataContext = new TitleBarViewModel();
        }

        /// <summary>
        /// Owner is set before ShowDialog so the settings dialog stays over the main window and
        /// blocks it while open.
        /// </summary>
        private void Button_Setting_Click(object sender, RoutedEventArgs e)
        {
            var settingsWindow = new SettingsWindow();
            settingsWindow.Owner = Application.Current.MainWindow;
            settingsWindow.ShowDialog();
        }

        /// <summary>
        /// The main window is only hidden, not closed, so the app keeps running in the tray.
        /// </summary>
        private void Close(object sender, RoutedEventArgs e)
        {
            Application.Current.MainWindow.Hide();
        }

        /// <summary>
        /// The window has no system chrome, so the header drags it.
        /// </summary>
        private void rctHeader_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
        {
            Window.GetWindow(this)?.DragMove();
        }
    }
}
