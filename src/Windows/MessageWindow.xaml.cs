using PrisaTo.ViewModels;
using System.Windows;

namespace PrisaTo.Windows
{
    /// <summary>
    /// MessageWindow.xaml에 대한 상호 작용 논리
    /// </summary>
    public partial class MessageWindow : Window
    {
        public MessageWindow(string title, string message, string subMessage = "", string okText = "", string cancelText = "", Window? owner = null)
        {
            InitializeComponent();
            Owner = owner;
            // The cancel button shows exactly when a cancel text is given.
            var vm = new MessageWindowViewModel(title, message, subMessage, !string.IsNullOrEmpty(cancelText))
            {
                OkText = okText,
                CancelText = cancelText
            };
            // Setting DialogResult on a window shown with ShowDialog also closes it, so the view
            // model's result becomes the return value of ShowDialog.
            vm.RequestClose += () => this.DialogResult = vm.DialogResult;
            DataContext = vm;
        }
    }
}
