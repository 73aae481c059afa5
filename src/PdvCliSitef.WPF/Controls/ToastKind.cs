/*
 * Declares the three kinds of notice a toast card can show.
 */
namespace PdvCliSitef.WPF.Controls;

/// <summary>
/// Tipo de notificação efêmera exibida em um card de toast.
/// </summary>
public enum ToastKind
{
    Success,
    Danger,
    Warning,
}
