namespace ReSI.Views
{
    /// <summary>
    /// The balloon shown at the tray icon while the main window is hidden.
    /// </summary>
    public partial class SysTrayPopUp
    {
        public SysTrayPopUp()
        {
            InitializeComponent();
        }
    }
}
