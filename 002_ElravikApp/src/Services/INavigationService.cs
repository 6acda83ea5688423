using Avalonia.Controls;

namespace Elravik.App.Services;

/// <summary>Basit view bazlı navigasyon.</summary>
public interface INavigationService
{
    /// <summary>Hedef view'a gider.</summary>
    void NavigateTo<TView>() where TView : Control;
    /// <summary>Önceki view'a döner.</summary>
    void GoBack();
    /// <summary>Navigasyon olduğunda yeni geçerli view'la tetiklenir.</summary>
    event Action<Control> Navigated;
}
