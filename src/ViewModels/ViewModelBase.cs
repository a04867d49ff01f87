/*
 * Base class giving derived view models ObservableObject property-change notification.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace SatellaviewPlusX5.ViewModels
{
    public abstract class ViewModelBase : ObservableObject
    {
    }
}
