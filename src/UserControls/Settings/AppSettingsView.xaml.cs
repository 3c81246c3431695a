namespace ReSI.UserControls.Settings
{
    public partial class AppSettingsView
    {
        public AppSettingsView()
        {
            InitializeComponent();
        }
    }
}
