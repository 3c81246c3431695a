using System.Windows;

namespace ReSI.Extensions
{
    /// <summary>
    /// The base of the program's windows: they open centred on their owner and share the window
    /// style of the theme.
    /// </summary>
    public class OwnWindow : Window
    {
        public OwnWindow()
        {
            WindowStartupLocation = WindowStartupLocation.CenterOwner;
            SetResourceReference(StyleProperty, typeof(Window));
        }
    }
}
