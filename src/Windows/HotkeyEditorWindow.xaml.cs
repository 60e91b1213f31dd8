/*
 * Window whose code-behind only loads its XAML-defined layout.
 */
using NHotkey;
using NHotkey.Wpf;
using System.Windows;

namespace PrisaTo.Windows
{
    public partial class HotkeyEditorWindow : Window
    {
        public HotkeyEditorWindow()
        {
            InitializeComponent();
        }
    }
}
