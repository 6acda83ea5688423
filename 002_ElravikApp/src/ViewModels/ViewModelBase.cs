using CommunityToolkit.Mvvm.ComponentModel;

namespace Elravik.App.ViewModels;

/// <summary>Tüm view model'lerin tabanı: [ObservableProperty] ve OnPropertyChanged buradan gelir.</summary>
public abstract class ViewModelBase : ObservableObject
{
}
