using VncSharp;
using ReSI.Models;
using ReSI.SSH;
using ReSI_Resources.Properties;

namespace ReSI.ViewModels
{
    internal class VncViewModel : NotifyModel
    {
	public SshConnection SshConnection { get; set; }

	public SshForwarding SshForwarding { get; set; }

	public SshForwarding UsedSshForwarding { get; set; }

	public RemoteDesktop RemoteDesktop { get; set; }

	public bool StopForwardingOnExit { get; set; }

        private bool _isconnecting;
        public bool IsConnecting
        {
            get => _isconnecting;
            set => Set(ref _isconnecting, value, root: true);
        }


        private bool _viewonly;

        public bool ViewOnly
        {
            get => _viewonly;
            set
            {
                // Key state changes only when the value actually changes. Turning on view-only
                // releases Ctrl and Alt first, so no modifier stays held on the remote side.
                if (Set(ref _viewonly, value, root: true))
                {
                    if (RemoteDesktop == null) return;
                    if (value)
                    {
                        AltIsPressed = false;
                        CtrlIsPressed = false;
                        RemoteDesktop.SendSpecialKeys(SpecialKeys.Ctrl, true);
                        RemoteDesktop.SendSpecialKeys(SpecialKeys.Alt, true);
                    }

                    RemoteDesktop.SetInputMode(_viewonly);
                    RemoteDesktop.Focus();
                }
            }
        }

        private bool _isConnected;
        public bool IsConnected
        {
            get => _isConnected;
            set => Set(ref _isConnected, value, root: true);
        }

        private bool _ctrlIsPressed;

        public bool CtrlIsPressed
        {
            get => _ctrlIsPressed;
            set
            {
                if (RemoteDesktop == null) return;
                // SendSpecialKeys takes a release flag, so the pressed state is sent negated.
                if (Set(ref _ctrlIsPressed, value, root: true)) RemoteDesktop.SendSpecialKeys(SpecialKeys.Ctrl, !_ctrlIsPressed);
            }
        }

        private bool _altIsPressed;

        public bool AltIsPressed
        {
            get => _altIsPressed;
            set
            {
                if (RemoteDesktop == null) return;
                if (Set(ref _altIsPressed, value, root: true)) RemoteDesktop.SendSpecialKeys(SpecialKeys.Alt, !_altIsPressed);
            }
        }

        private bool _scaled;

        public bool Scaled
        {
            get => _scaled;
            set
            {
                Set(ref _scaled, value, root: true);
                RemoteDesktop?.SetScalingMode(_scaled);
            }
        }

	public string ViewOnlyText => Resources.ViewOnly;
	public string CtrlAltDelText => Resources.CtrlAltDel;
        public string CtrlText => Resources.Ctrl;
        public string AltText => Resources.Alt;
        public string WorkingText => Resources.Working;
        public string ScaleText => Resources.Scale;
    }
}
