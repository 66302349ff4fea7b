// Stand-in for WPF-UI (not served by the package registry): navigation contracts and service.
using Wpf.Ui.Controls;

namespace Wpf.Ui
{
    /// <summary>A window that hosts a <see cref="INavigationView"/>.</summary>
    public interface INavigationWindow
    {
        bool Navigate(Type pageType);
        void ShowWindow();
    }

    public interface INavigationService
    {
        void SetNavigationControl(INavigationView navigation);
        INavigationView GetNavigationControl();
        bool Navigate(Type pageType);
    }

    /// <summary>Forwards navigation to the control set by <see cref="SetNavigationControl"/>.</summary>
    public class NavigationService : INavigationService
    {
        private INavigationView? _navigationControl;

        public void SetNavigationControl(INavigationView navigation) => _navigationControl = navigation;

        // Like WPF-UI, both throw ArgumentNullException while no control is set.
        public INavigationView GetNavigationControl() =>
            _navigationControl ?? throw new ArgumentNullException(nameof(_navigationControl));

        public bool Navigate(Type pageType) => GetNavigationControl().Navigate(pageType);
    }
}

namespace Wpf.Ui.Abstractions
{
    /// <summary>Resolves the page instance shown for a page type.</summary>
    public interface INavigationViewPageProvider
    {
        object? GetPage(Type pageType);
    }
}

namespace Wpf.Ui.Abstractions.Controls
{
    /// <summary>Called by the navigation view when a page (or its data context) is shown or left.</summary>
    public interface INavigationAware
    {
        Task OnNavigatedToAsync();
        Task OnNavigatedFromAsync();
    }
}
