using System.Windows;
using System.Windows.Input;

namespace PstViewer.Services
{
    /// <summary>
    /// Moves keyboard focus into each window as it loads, so keyboard users start inside it.
    /// </summary>
    public static class NavigationFocusHelper
    {
        private static bool _initialized;

        public static void Initialize()
        {
            if (_initialized)
                return;

            _initialized = true;
            EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(OnWindowLoaded));
        }

        private static void OnWindowLoaded(object sender, RoutedEventArgs e)
        {
            if (sender is Window window && !window.IsKeyboardFocusWithin)
                window.MoveFocus(new TraversalRequest(FocusNavigationDirection.First));
        }
    }
}
