/*
 * STAND-IN for the WPF-UI library (namespace Wpf.Ui.Controls), which is not served here. It holds
 * only the members that PdvCliSitef.WPF's code and XAML use, built from plain WPF controls and
 * mapped to WPF-UI's XAML namespace, so the same XAML compiles against the real package, which
 * replaces this project on Windows. NavigationView shows its items in a left pane and navigates a
 * frame to pages created through the service provider given to SetServiceProvider.
 */
using System.Collections;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Markup;
using System.Windows.Navigation;

[assembly: XmlnsDefinition("http://schemas.lepo.co/wpfui/2022/xaml", "Wpf.Ui.Controls")]

namespace Wpf.Ui.Controls;

public class FluentWindow : Window
{
}

public enum SymbolRegular
{
    PanelLeftContract24,
    PanelLeftExpand24,
}

public class SymbolIcon : TextBlock
{
    private SymbolRegular _symbol;

    public SymbolRegular Symbol
    {
        get => _symbol;
        set
        {
            _symbol = value;
            Text = value == SymbolRegular.PanelLeftContract24 ? "«" : "»";
        }
    }
}

public class Button : System.Windows.Controls.Button
{
    public SymbolIcon? Icon
    {
        get => Content as SymbolIcon;
        set => Content = value;
    }
}

public class NavigationViewItem : System.Windows.Controls.Button
{
    public Type? TargetPageType { get; set; }
}

public class NavigationView : DockPanel
{
    private readonly StackPanel _painel = new() { Width = 200, Margin = new Thickness(8) };
    private readonly Frame _frame = new() { NavigationUIVisibility = NavigationUIVisibility.Hidden };
    private IServiceProvider? _serviceProvider;

    public NavigationView()
    {
        SetDock(_painel, Dock.Left);
        Children.Add(_painel);
        Children.Add(_frame);
        AddHandler(ButtonBase.ClickEvent, new RoutedEventHandler((_, e) =>
        {
            if (e.OriginalSource is NavigationViewItem { TargetPageType: { } pagina })
                Navigate(pagina);
        }));
    }

    public IList MenuItems => _painel.Children;

    public bool IsPaneOpen
    {
        get => _painel.Visibility == Visibility.Visible;
        set => _painel.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
    }

    public void SetServiceProvider(IServiceProvider serviceProvider) => _serviceProvider = serviceProvider;

    public bool Navigate(Type pageType)
        => _frame.Navigate(_serviceProvider?.GetService(pageType) ?? Activator.CreateInstance(pageType));
}
