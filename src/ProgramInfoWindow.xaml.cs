/*
 * About window: shows the assembly version and opens Licenses.txt from the application path with
 * the shell.
 */
using System.Reflection;
using System.Windows;

namespace PrisaTo
{
    public partial class ProgramInfoWindow : Window
    {
        public ProgramInfoWindow()
        {
            InitializeComponent();

            var version = Assembly.GetExecutingAssembly().GetName().Version;
            AppVersionTextBlock.Text = $"v{version?.Major}.{version?.Minor}";
        }

        private void Button_Click(object sender, RoutedEventArgs e)
        {
            string appPath = PrisaTo.Common.PathHelper.GetAppExecutablePath();
            // Plain concatenation, so appPath must end with a directory separator to point into
            // that folder.
            string filePath = appPath + "Licenses.txt";

            if (System.IO.File.Exists(filePath))
            {
                // UseShellExecute opens the file with its associated program.
                System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo { FileName = filePath, UseShellExecute = true });
            }
            else
            {
                PrisaTo.Logger.LogError("File does not exist: " + filePath);
            }
        }
    }
}
