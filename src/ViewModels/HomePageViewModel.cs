/*
 * Holds no state; it backs the home page, the first page shown.
 */
namespace SatellaviewPlusX5.ViewModels
{
    public class HomePageViewModel : ViewModelBase
    {
        public HomePageViewModel()
        {
        }
    }
}
