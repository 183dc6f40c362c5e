using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Common;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// A light as the host sees it: its own items, which establish adds, and its control.
	/// </summary>
	public class CPLLCSDKPairedLight
	{
		public SOLNOTECLightDevice Light { get; }
		public CPLLCIO io { get; }
		/// <summary>
		/// Item id to error, written while onApplied runs and handed back to the host.
		/// </summary>
		public Dictionary<string, string> eDict { get; } = new Dictionary<string, string>();
		/// <summary>
		/// Runs when the host applies the light's items, after the values are stored.
		/// </summary>
		public Action<CPLLCSDKPairedLight> onApplied;
		public string UxCategory { get => "Light"; }
		public DataDrivenConfigurationController ConfigurationController { get; }
		public CPLLCSDKPairedLight(ICPLLCOwner owner, SOLNOTECLightDevice light, bool testing, Action<CPLLCSDKPairedLight> establish)
		{
			Light = light;
			io = new CPLLCIO(new DriverControllerCreationArgs(), owner.getResources()) { onConsole = testing ? owner.onConsole : null, onException = owner.onException };
			establish(this);
			ConfigurationController = new DelegateDataDrivenConfigurationController(io.Args, apply, null, null);
			io.ConfigurationController = ConfigurationController;
		}
		/// <summary>
		/// The transition time is in the light's units, TTunitMs each; none is no fade.
		/// </summary>
		public void setOn(long? time = null)
		{
			transition(time);
			Light.setOn();
		}
		public void setOff(long? time = null)
		{
			transition(time);
			Light.setOff();
		}
		public void setLevel(double percent, long? time = null)
		{
			transition(time);
			Light.I = percent / 100d;
			Light.setI();
		}
		private void transition(long? time) => Light.TT = (time ?? 0L) * Light.TTunitMs;
		private ConfigurationItemErrors apply(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			io.onConsole?.Invoke($"{Light.ID} {nameof(apply)} {action}");
			io.store(values);
			eDict.Clear();
			onApplied?.Invoke(this);
			return eDict.Count == 0 ? null : new ConfigurationItemErrors(eDict);
		}
	}
}
