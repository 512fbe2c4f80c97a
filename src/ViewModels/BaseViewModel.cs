/*
 * Shared base giving derived view models an observable title and busy flag.
 */
using CommunityToolkit.Mvvm.ComponentModel;

namespace StreamBoss.ViewModels;

public abstract partial class BaseViewModel : ObservableObject
{
    [ObservableProperty] private string _title = "";
    [ObservableProperty] private bool _isBusy;
}
