/*
 * Shows a result as a card coloured by its ToastKind, with a title and a message, and hides it
 * again after a few seconds or when it is clicked. Each Show replaces the card shown before.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;

namespace PdvCliSitef.WPF.Controls;

public sealed class ToastNotification : ContentControl
{
    private readonly TextBlock _titulo = new() { FontWeight = FontWeights.SemiBold, Foreground = Brushes.White };
    private readonly TextBlock _mensagem = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.White };
    private readonly Border _card;
    /// <summary>
    /// This timer is the auto-hide: each Show restarts it, so a toast stays up for six seconds
    /// after the most recent call.
    /// </summary>
    private readonly DispatcherTimer _temporizador = new() { Interval = TimeSpan.FromSeconds(6) };

    public ToastNotification()
    {
        _card = new Border
        {
            CornerRadius = new CornerRadius(6),
            Padding = new Thickness(16, 12, 16, 12),
            MaxWidth = 420,
            Child = new StackPanel { Children = { _titulo, _mensagem } },
        };
        Content = _card;
        Margin = new Thickness(16);
        HorizontalAlignment = HorizontalAlignment.Right;
        VerticalAlignment = VerticalAlignment.Bottom;
        Visibility = Visibility.Collapsed;
        // A timer tick and a left click both end in Ocultar, which stops the timer, so a toast
        // hidden by a click does not tick again later.
        _temporizador.Tick += (_, _) => Ocultar();
        MouseLeftButtonUp += (_, _) => Ocultar();
    }

    public void Show(string titulo, string mensagem, ToastKind kind)
    {
        _titulo.Text = titulo;
        _mensagem.Text = mensagem;
        // Success and Danger get their own colours, and every other ToastKind value gets the third
        // colour. A new brush replaces the previous card background on each call.
        _card.Background = new SolidColorBrush(kind switch
        {
            ToastKind.Success => Color.FromRgb(0x10, 0x7C, 0x10),
            ToastKind.Danger => Color.FromRgb(0xC4, 0x2B, 0x1C),
            _ => Color.FromRgb(0x9D, 0x5D, 0x00),
        });
        Visibility = Visibility.Visible;
        // Stop followed by Start resets the interval. A Show made while a toast is visible gives
        // the new text a full six seconds instead of the rest of the old countdown.
        _temporizador.Stop();
        _temporizador.Start();
    }

    private void Ocultar()
    {
        _temporizador.Stop();
        Visibility = Visibility.Collapsed;
    }
}
