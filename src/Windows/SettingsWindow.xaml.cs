/*
 * Shows settings through a SettingsViewModel that holds this window and closes it when
 * RequestClose is raised.
 */
using System.Windows;
using PrisaTo.ViewModels;

namespace PrisaTo.Windows
{
    /// <summary>
    /// SettingsWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class SettingsWindow : Window
    {
        public SettingsWindow()
        {
            InitializeComponent();
            var vm = new SettingsViewModel(this);
            vm.RequestClose += () => this.Close();
            DataContext = vm;
        }

    }
}
