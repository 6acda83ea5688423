/*
 * Every view raised through the navigation service's Navigated event becomes the content of
 * RootContent, and the first navigation to InitView waits until the window has loaded.
 */
using Avalonia.Controls;
using Elravik.App.Services;
using Elravik.App.Views;

namespace Elravik.App;

public partial class MainWindow : Window
{
    /// <summary>
    /// Resolves navigation from the container, so this throws if the host has not been built.
    /// </summary>
    public MainWindow() : this(App.GetService<INavigationService>())
    {
    }

    public MainWindow(INavigationService navigation)
    {
        InitializeComponent();

        var host = this.FindControl<ContentControl>("RootContent");

        navigation.Navigated += view =>
        {
            if (host is not null)
                host.Content = view;
        };

        Loaded += (_, _) => navigation.NavigateTo<InitView>();
    }
}
