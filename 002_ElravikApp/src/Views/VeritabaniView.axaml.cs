/*
 * Resolves its view model from the app's service container, runs the query when Ctrl+Enter is
 * pressed in the query box, and rebuilds the result grid's columns whenever the view model's Sonuc
 * property changes. The change handler is attached on load, before LoadAsync runs, and detached on
 * unload.
 */
using System.ComponentModel;
using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class VeritabaniView : UserControl
{
    private readonly VeritabaniViewModel _viewModel;
    private readonly DataGrid _sonucGrid;

    public VeritabaniView()
    {
        InitializeComponent();
        _viewModel = App.Services.GetRequiredService<VeritabaniViewModel>();
        DataContext = _viewModel;
        _sonucGrid = this.FindControl<DataGrid>("SonucGrid")!;

        // Ctrl+Enter: sorguyu çalıştır
        this.FindControl<TextBox>("SorguKutusu")?.AddHandler(KeyDownEvent, (_, e) =>
        {
            // Registered for the tunnel phase, so this runs before any bubbling key handlers.
            if (e.Key == Avalonia.Input.Key.Enter && e.KeyModifiers.HasFlag(Avalonia.Input.KeyModifiers.Control))
            {
                _viewModel.CalistirCommand.Execute(null);
                // Marking the key handled stops later handlers from also acting on this Enter.
                e.Handled = true;
            }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
    }

    // Sorgu sonucu bilinmeyen sayıda kolondan oluştuğu için kolonlar kod-arkasında dinamik olarak oluşturulur.

    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VeritabaniViewModel.Sonuc)) return;

        var sonuc = _viewModel.Sonuc;
        // Detaching rows first keeps the grid from binding old rows against half-built new
        // columns.
        _sonucGrid.ItemsSource = null;
        _sonucGrid.Columns.Clear();
        if (sonuc is null) return;

        for (var i = 0; i < sonuc.Kolonlar.Count; i++)
        {
            _sonucGrid.Columns.Add(new DataGridTextColumn
            {
                Header = sonuc.Kolonlar[i],
                Binding = new Avalonia.Data.Binding($"[{i}]"),
                MaxWidth = 420
            });
        }
        _sonucGrid.ItemsSource = sonuc.Satirlar;
    }

    protected override async void OnLoaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnLoaded(e);
        // Subscribing before awaiting LoadAsync lets a result set during loading still reach the
        // grid.
        _viewModel.PropertyChanged += OnViewModelPropertyChanged;
        await _viewModel.LoadAsync();
    }

    protected override void OnUnloaded(Avalonia.Interactivity.RoutedEventArgs e)
    {
        base.OnUnloaded(e);
        // Detaching here lets the view be released; OnLoaded subscribes again.
        _viewModel.PropertyChanged -= OnViewModelPropertyChanged;
    }
}
