using ReSI.Models;

namespace ReSI.ViewModels
{
	public class SshSettingsViewModel : NotifyModel
	{
		private bool? _registryMultiuserPortSeparation;

		private MainWindowViewModel _mainWindowViewModel;

		public MainWindowViewModel MainWindowViewModel
		{
			get => _mainWindowViewModel;
			set => Set(ref _mainWindowViewModel, value, root: true);
		}

		/// <summary>
		/// A registry value under HKLM overrides the user setting. Only when it is absent does the
		/// user's own choice apply.
		/// </summary>
		public bool UseLocalMultiuserPortSeparation => !_registryMultiuserPortSeparation.HasValue;

		public bool EffectiveMultiuserPortSeparation
		{
			get => UseLocalMultiuserPortSeparation ? MainWindowViewModel.MultiuserPortSeparation : _registryMultiuserPortSeparation.Value;
			// While the registry value is in force, writes are ignored, so the user cannot change
			// it from the UI.
			set
			{
				if (UseLocalMultiuserPortSeparation)
				{
					MainWindowViewModel.MultiuserPortSeparation = value;
				}
			}
		}

		public SshSettingsViewModel(MainWindowViewModel mainWindowViewModel)
		{
			MainWindowViewModel = mainWindowViewModel;
			_registryMultiuserPortSeparation = RegistryHelper.GetBool(Microsoft.Win32.Registry.LocalMachine, @"SOFTWARE\genua\ReSI\", "MultiuserPortSeparation");
		}
	}
}
