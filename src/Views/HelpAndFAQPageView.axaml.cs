/*
 * Code-behind for the Help and FAQ page; it only loads its XAML.
 */
using Avalonia.Controls;

namespace SatellaviewPlusX5.Views;

public partial class HelpAndFAQPageView : UserControl
{
    public HelpAndFAQPageView()
    {
        InitializeComponent();
    }
}
