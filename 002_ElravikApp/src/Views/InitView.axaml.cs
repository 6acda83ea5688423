using Avalonia.Controls;
using Elravik.App.ViewModels;

namespace Elravik.App.Views;

public partial class InitView : UserControl
{
    /// <summary>
    /// XAML needs a parameterless constructor; the view model comes from App.GetService.
    /// </summary>
    public InitView() : this(App.GetService<InitViewModel>()) { }

    public InitView(InitViewModel vm)
    {
        InitializeComponent();
        DataContext = vm;

        // Kontrol yüklendikten sonra init'i başlat (splash UI çizilsin)
        Loaded += async (_, _) => await vm.InitAsync();
    }
}
