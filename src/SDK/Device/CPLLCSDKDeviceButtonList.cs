/*
 * Builds the button list of a list-buttons device. The constructor keeps the owner, device and
 * name and takes the owner's console callback. Then newList passes on the device's cover type, a
 * size of 100, the item name and the count.
 */
using System;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Common;
using SOLNOTEC.SDK.Extension;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceButtonList
	{
		protected readonly ICPLLCOwner owner;
		protected readonly SOLNOTECListButtonsDevice device;
		protected readonly string name;
		public Action<string> onConsole;
		protected readonly CPLLCSDKExtensionUIButtonList _list;
		public CPLLCSDKDeviceButtonList(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number)
		{
			this.owner = owner;
			this.device = device;
			name = device.Name;
			onConsole = owner.onConsole;
			// Last, since newList reads the fields above.
			_list = newList(item, number);
		}
		/// <summary>
		/// This runs from the base constructor, so an override runs before its own class's
		/// constructor body.
		/// </summary>
		protected virtual CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"SDKDeviceButtonList({name}).newList({item}, {number})");
			return new CPLLCSDKExtensionUIButtonList(owner, device.coverType, 100, item, number);
		}
	}
}
