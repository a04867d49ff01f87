/*
 * Code-behind for the home page; it only loads its XAML.
 */
using Avalonia.Controls;

namespace SatellaviewPlusX5.Views;

public partial class HomePageView : UserControl
{
    public HomePageView()
    {
        InitializeComponent();
    }
}
