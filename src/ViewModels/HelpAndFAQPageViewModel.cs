/*
 * Holds no state; it backs the help and FAQ page.
 */
namespace SatellaviewPlusX5.ViewModels
{
    public class HelpAndFAQPageViewModel : ViewModelBase
    {
        public HelpAndFAQPageViewModel()
        {
        }
    }
}
