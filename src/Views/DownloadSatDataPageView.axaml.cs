/*
 * Code-behind for the Download SatData page; it only loads its XAML.
 */
using Avalonia.Controls;

namespace SatellaviewPlusX5.Views;

public partial class DownloadSatDataPageView : UserControl
{
    public DownloadSatDataPageView()
    {
        InitializeComponent();
    }
}
