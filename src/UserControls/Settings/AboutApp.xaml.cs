namespace ReSI.UserControls.Settings
{
    public partial class AboutApp
    {
        public AboutApp()
        {
            InitializeComponent();
        }
    }
}
