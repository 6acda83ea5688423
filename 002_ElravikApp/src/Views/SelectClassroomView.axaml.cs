/*
 * Code-behind that makes a view model from the app's service provider the data context, forwards
 * KumandaService's TusGeldi event to it while loaded, and starts loading classrooms.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Microsoft.Extensions.DependencyInjection;
using Elravik.App.Services;
using Elravik.App.ViewModels;
using Elravik.Shared.Dtos;

namespace Elravik.App.Views;

public partial class SelectClassroomView : UserControl
{
    private readonly KumandaService _kumandaService;
    private readonly SelectClassroomViewModel _viewModel;

    public SelectClassroomView()
    {
        InitializeComponent();

        _kumandaService = App.Services.GetRequiredService<KumandaService>();
        _viewModel = App.Services.GetRequiredService<SelectClassroomViewModel>();
        DataContext = _viewModel;
    }

    protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Subscribing before the awaited load lets TusGeldi events that arrive during loading
        // reach the view model.
        _kumandaService.TusGeldi += _viewModel.OnKumandaTusGeldi;
        await _viewModel.LoadClassroomsAsync();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        // This matches the subscription in OnLoaded, so loading the control again does not attach
        // a second handler.
        _kumandaService.TusGeldi -= _viewModel.OnKumandaTusGeldi;
        base.OnUnloaded(e);
    }
}
