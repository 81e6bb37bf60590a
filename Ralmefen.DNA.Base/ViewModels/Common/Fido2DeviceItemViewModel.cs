/*
 * Holds the display state of one FIDO2 key in a device list and turns the given selection callback
 * into a command that hands this item back.
 */
using Ralmefen.DNA.Base.Util;
using System;
using System.Windows.Input;

namespace Ralmefen.DNA.Base.ViewModels.Common
{
	public class Fido2DeviceItemViewModel : SimpleBaseViewModel
	{
		public string Path { get; set; }
		public string KeyName { get; set; }
		public string UVSupported { get; set; }
		public bool PINSupported { get; set; }
		public string ReadyToUse { get; set; }
		public bool HasPIN { get; set; }
		public bool HasUV { get; set; }
		public bool UVRequired { get; set; }
		public ICommand DeviceSelectedCallback { get; set; }

		public Fido2DeviceItemViewModel(Action<Fido2DeviceItemViewModel> deviceSelectedCallback)
		{
			// The lambda captures the constructor argument, so a null callback only fails when the
			// command runs.
			DeviceSelectedCallback = new ActionCommand(() =>
			{
				deviceSelectedCallback.Invoke(this);
			});
		}
	}
}
