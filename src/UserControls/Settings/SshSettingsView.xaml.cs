namespace ReSI.UserControls.Settings
{
    public partial class SshSettingsView
    {
        public SshSettingsView()
        {
            InitializeComponent();
        }
    }
}
