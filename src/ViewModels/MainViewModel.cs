/*
 * Holds no state or behavior; its constructor does nothing.
 */
namespace PrisaTo.ViewModels
{
    internal class MainViewModel
    {
        public MainViewModel()
        {
        }
    }
}
