/*
 * Button-list device whose list is an interlock extension; Current and setMode forward to it
 * through the inherited _list field.
 */
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Extension;
using Crestron.SimplSharp;

using System;
using SOLNOTEC.Common;

namespace SOLNOTEC.SDK.Device
{
	public class CPLLCSDKDeviceListInterlock : CPLLCSDKDeviceButtonList
	{
		public CPLLCSDKDeviceListInterlock(ICPLLCOwner owner, SOLNOTECListButtonsDevice device, string item, int number = 10) 
			: base(owner, device, item, number)
		{
		}

		protected override CPLLCSDKExtensionUIButtonList newList(string item, int number)
		{
			onConsole?.Invoke($"SDKDeviceListInterlock({this.name}).newList({item}, {number}");
			return new CPLLCSDKExtensionUIListInterlock(this.owner, this.device.coverType, 100, item, number);
		}

		/// <summary>
		/// Empty string if _list is null or another list type.
		/// </summary>
		public string Current => (_list as CPLLCSDKExtensionUIListInterlock)?.Current ?? String.Empty;
		public void setMode(string mode) 
		{
			// Logs first; the call is skipped when _list is not an interlock list.
			onConsole?.Invoke($"SDKDeviceListInterlock({this.name}).setMode({mode}");
			(_list as CPLLCSDKExtensionUIListInterlock)?.setMode(mode);
		}
	}
}
