/*
 * Keeps a separate scroll bar in step with the settings scroll viewer in both directions. It also
 * scrolls that viewer directly by the raw mouse-wheel delta.
 */
using System.Windows.Controls;
using PdvCliSitef.WPF.ViewModels;

namespace PdvCliSitef.WPF.Views;

public partial class ConfiguracoesPage : Page
{
    private bool _sincronizandoScroll;

    public ConfiguracoesPage(ConfiguracoesViewModel viewModel)
    {
        InitializeComponent();
        DataContext = viewModel;
    }

    private void OnPreviewMouseWheel(object? sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (sender is not ScrollViewer viewer)
        {
            return;
        }

        // A positive delta scrolls up. For example, a notch reported as 120 at offset 300 moves
        // the offset to 180, and marking the event handled stops the default scroll from adding to
        // it.
        viewer.ScrollToVerticalOffset(viewer.VerticalOffset - e.Delta);
        e.Handled = true;
    }

    private void OnScrollChanged(object? sender, ScrollChangedEventArgs e)
    {
        // Setting Value below raises ValueChanged. This flag keeps that handler from scrolling the
        // viewer back while the bar is only being synchronized.
        _sincronizandoScroll = true;
        // The largest offset is the extent minus the viewport, for example 1000 − 400 = 600. The
        // result is clamped at 0 when the content fits.
        PersistentScrollBar.Maximum = Math.Max(0, e.ExtentHeight - e.ViewportHeight);
        PersistentScrollBar.ViewportSize = e.ViewportHeight;
        PersistentScrollBar.Value = e.VerticalOffset;
        _sincronizandoScroll = false;
    }

    private void OnScrollBarValueChanged(object sender, System.Windows.RoutedPropertyChangedEventArgs<double> e)
    {
        if (_sincronizandoScroll)
        {
            return;
        }

        ConfigScrollViewer.ScrollToVerticalOffset(e.NewValue);
    }
}
