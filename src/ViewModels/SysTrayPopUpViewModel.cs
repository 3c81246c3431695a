using ReSI.Models;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Holds the data shown in a tray notification.
    /// </summary>
    class SysTrayPopUpViewModel
    {
        public LoggingSeverity Severity { get; set; }
        public string Header { get; set; }
        public string Message { get; set; }
    }
}
