using System.Windows.Media;

namespace ReSI.UserControls.Settings
{
    /// <summary>
    /// One page of the settings window: its name and icon in the page list and its content.
    /// </summary>
    public class AppSetting
    {
        public string Name { get; set; }

        public ImageSource Image { get; set; }

        public object Content { get; set; }
    }
}
