using ReSI.Models;

namespace ReSI.ViewModels
{
    /// <summary>
    /// Base for dockable tool panes that carry a title.
    /// </summary>
    public class ToolViewModel : NotifyModel
    {
        private string _title;
        public string Title
        {
            get => _title;
            set => Set(ref _title, value, root: true);
        }
    }
}
