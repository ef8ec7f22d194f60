using System.Linq;
using BSPEngine;

namespace VisualGDB.Common_GUI.WPF
{
	public partial class DebugMethodSettingsControl
	{
		public partial class Controller
		{
			public partial class MultiDeviceItem
			{
				/// <summary>
				/// One row for a USB device with several debug interfaces (e.g. a probe that is also a
				/// COM port): the interfaces are offered as providers, and the one with the given
				/// interface ID (else the first) starts selected.
				/// </summary>
				public MultiDeviceItem(KnownInterfaceInstance[] devices, string selectedInterfaceID, DebugInterfaceTagStore tagManager)
					: base(devices[0], (MethodOrDeviceItemBase)devices[0].Context, tagManager)
				{
					_Devices = devices;
					_BaseDev = devices[0];
					_Providers = devices.Select(d => (MethodOrDeviceItemBase)d.Context).ToArray();

					int selected = 0;
					if (selectedInterfaceID != null)
					{
						for (int i = 0; i < devices.Length; i++)
							if (devices[i].Interface?.ID == selectedInterfaceID)
							{
								selected = i;
								break;
							}
					}
					SelectedProviderIndex = selected;
				}
			}
		}
	}
}
