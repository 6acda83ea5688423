/*
 * Binds the view to a ReportsViewModel taken from the app's service container, sends DetailGrid
 * row selections to its question command, and starts loading data once the control is loaded.
 */
using Avalonia.Controls;
using Avalonia.Interactivity;
using Elravik.App.ViewModels;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.App.Views;

public partial class ReportsView : UserControl
{
    private readonly ReportsViewModel _viewModel;

    public ReportsView()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<ReportsViewModel>();
        DataContext = _viewModel;

        var detailGrid = this.FindControl<DataGrid>("DetailGrid");
        // If no DetailGrid is found, selections are not forwarded.
        if (detailGrid is not null)
        {
            detailGrid.SelectionChanged += (_, _) =>
            {
                // A cleared selection gives null, so no command runs.
                if (detailGrid.SelectedItem is ReportDetailItem item)
                {
                    _viewModel.SelectQuestionCommand.Execute(item);
                }
            };
        }
    }

    protected override async void OnLoaded(RoutedEventArgs e)
    {
        base.OnLoaded(e);
        await _viewModel.LoadAsync();
    }
}
