using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using System.Windows;

namespace PrisaTo.ViewModels
{
    public partial class TitleBarViewModel : ObservableObject
    {
        /// <summary>
        /// The title bar's info button opens the program information as a dialog over the main
        /// window.
        /// </summary>
        [RelayCommand]
        private void ShowProgramInfo()
        {
            var window = new ProgramInfoWindow
            {
                Owner = Application.Current.MainWindow
            };
            window.ShowDialog();
        }
    }
}
