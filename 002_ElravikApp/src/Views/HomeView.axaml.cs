/*
 * Resolves a HomeViewModel from App.Services as this control's DataContext, then calls AttachAlici
 * each time the control loads and DetachAlici each time it unloads.
 */
using Microsoft.Extensions.DependencyInjection;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class HomeView : UserControl
{
    private readonly HomeViewModel _viewModel;

    public HomeView()
    {
        InitializeComponent();
        // App.Services must be set before this view is built, and GetRequiredService throws if
        // HomeViewModel is not registered.
        _viewModel = App.Services.GetRequiredService<HomeViewModel>();
        DataContext = _viewModel;
    }

    protected override void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _viewModel.AttachAlici();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _viewModel.DetachAlici();
        base.OnUnloaded(e);
    }
}
