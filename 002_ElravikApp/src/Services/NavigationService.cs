using Avalonia.Controls;
using Microsoft.Extensions.DependencyInjection;

namespace Elravik.App.Services;

/// <summary>
/// View'ları DI'dan (transient) çözer ve <see cref="Navigated"/> ile gösterir. Geri yığını view
/// örneklerini değil türlerini tutar; GoBack önceki türün yeni bir örneğini açar.
/// </summary>
public class NavigationService : INavigationService
{
    /// <summary>Home ⇄ Ayarlar gibi gidiş-gelişler yığını sınırsız büyütmesin.</summary>
    private const int YiginSiniri = 20;

    private readonly IServiceProvider _services;
    private readonly List<Type> _geriYigini = new();
    private Type? _gecerli;

    public NavigationService(IServiceProvider services)
    {
        _services = services;
    }

    public event Action<Control>? Navigated;

    public void NavigateTo<TView>() where TView : Control
    {
        var view = _services.GetRequiredService<TView>();
        if (_gecerli is not null && _gecerli != typeof(TView))
        {
            _geriYigini.Add(_gecerli);
            if (_geriYigini.Count > YiginSiniri) _geriYigini.RemoveAt(0);
        }
        Goster(typeof(TView), view);
    }

    /// <summary>Yığın boşsa bir şey yapmaz.</summary>
    public void GoBack()
    {
        if (_geriYigini.Count == 0) return;
        var tur = _geriYigini[^1];
        var view = (Control)_services.GetRequiredService(tur);
        _geriYigini.RemoveAt(_geriYigini.Count - 1);
        Goster(tur, view);
    }

    private void Goster(Type tur, Control view)
    {
        _gecerli = tur;
        Navigated?.Invoke(view);
    }
}
