/*
 * Control code-behind that takes its view model from the app's service container as data context,
 * attaches Kumanda and loads session state when shown, and detaches Kumanda when removed.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Microsoft.Extensions.DependencyInjection;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class QuestionAnswerView : UserControl
{
    private readonly QuestionAnswerViewModel _viewModel;

    public QuestionAnswerView()
    {
        InitializeComponent();
        // GetRequiredService throws if the view model type isn't registered.
        _viewModel = App.Services.GetRequiredService<QuestionAnswerViewModel>();
        DataContext = _viewModel;
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        _viewModel.AttachKumanda();
        await _viewModel.InitFromSessionAsync();
    }

    protected override void OnUnloaded(RoutedEventArgs e)
    {
        _viewModel.DetachKumanda();
        base.OnUnloaded(e);
    }
}
