/*
 * Wraps one L2TP connection for a view together with a filter string; both raise change
 * notifications through Set, so bindings update.
 */
using ReSI.L2TP;
using ReSI.Models;

namespace ReSI.ViewModels
{
    public class L2tpConnectionViewModel : NotifyModel
    {
        private L2tpConnection _l2tpConnection;
        private string _filter;

        public L2tpConnection L2tpConnection
        {
            get { return _l2tpConnection; }
            set { Set(ref _l2tpConnection, value, true, "L2tpConnection"); }
        }

        public string Filter
        {
            get { return _filter; }
            set { Set(ref _filter, value, true, "Filter"); }
        }

        public L2tpConnectionViewModel(L2tpConnection l2tpConnection)
        {
            L2tpConnection = l2tpConnection;
        }
    }
}
