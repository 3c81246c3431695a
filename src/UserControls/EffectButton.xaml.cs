using System.Windows;
using System.Windows.Controls;

namespace ReSI.UserControls;

public partial class EffectButton : Button
{
    public EffectButton()
    {
        InitializeComponent();
    }

    /// <summary>
    /// Hides Button.Click, so handlers added through an EffectButton reference subscribe to this
    /// event instead.
    /// </summary>
    public new event RoutedEventHandler Click;

    private void EffectButton_OnClick(object sender, RoutedEventArgs e)
    {
        // Passes on the original sender and arguments, and does nothing when no handler is
        // attached.
        Click?.Invoke(sender, e);
    }
}
