using System;
using System.Collections.Generic;
using System.Threading;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Crestron.SimplSharp;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Common;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// The base of a platform driver: its items and the values the host applies, the errors of an
	/// apply, the retry of a link, and the paired devices the host is given.
	/// </summary>
	public abstract class CPLLCSDKPlatform : ICPLLCOwner, IDisposable
	{
		public const int linkAgainMs = 5000;
		private readonly DriverControllerCreationArgs args;
		private readonly DriverImplementationResources resources;
		private readonly ConfigurationItemErrors errors = new ConfigurationItemErrors();
		private readonly Dictionary<string, CPLLCSDKPairedLight> pairedLights = new Dictionary<string, CPLLCSDKPairedLight>();
		private CPLLCIO io;
		private bool testing;
		private string applyStepId = string.Empty;
		private string noAnswerId;
		private Timer linkTimer;
		public DataDrivenConfigurationController ConfigurationController { get; protected set; }
		/// <summary>
		/// Null unless testing.
		/// </summary>
		public Action<string> onConsole { get; private set; }
		protected CPLLCSDKPlatform(DriverControllerCreationArgs args, DriverImplementationResources resources, SOLNOTECBaseDevice device, string name, string key)
		{
			this.args = args;
			this.resources = resources;
		}
		public virtual void Dispose()
		{
			onConsole?.Invoke(nameof(Dispose));
			lock (errors)
				linkTimer?.Dispose();
		}
		public DriverControllerCreationArgs getArgs() => args;
		public DriverImplementationResources getResources() => resources;
		public void setIO(CPLLCIO value) => io = value;
		public CPLLCIO getIO() => io;
		public bool isTesting() => testing;
		/// <summary>
		/// The host turns testing on or off.
		/// </summary>
		public void setTesting(bool value)
		{
			testing = value;
			onConsole = value ? toConsole : null;
			handleDebug();
		}
		protected virtual void handleDebug()
		{
			onConsole?.Invoke(nameof(handleDebug));
			io.onConsole = onConsole;
			lock (pairedLights)
				foreach (CPLLCSDKPairedLight paired in pairedLights.Values)
					paired.io.onConsole = onConsole;
		}
		public void toConsole(string message) => CrestronConsole.PrintLine(message);
		public void onException(string message, Exception exception) => CrestronConsole.PrintLine($"{message} {exception.Message}");
		/// <summary>
		/// Recorded as an error of the step being applied.
		/// </summary>
		public void onError(string message)
		{
			onConsole?.Invoke($"{nameof(onError)} {message}");
			lock (errors)
				errors[applyStepId] = message;
		}
		/// <summary>
		/// Stores the values where the IO reads them, and starts the apply's errors afresh.
		/// </summary>
		protected virtual ConfigurationItemErrors ApplyConfigurationItems(DataDrivenConfigurationController.ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values)
		{
			onConsole?.Invoke($"{nameof(ApplyConfigurationItems)} {action} {stepId}");
			lock (errors)
			{
				errors.Clear();
				noAnswerId = null;
			}
			applyStepId = stepId ?? string.Empty;
			io.store(values);
			return handleApplyConfigurationItemsReturn();
		}
		public ConfigurationItemErrors getErrors() => errors;
		/// <summary>
		/// Null when there are no errors.
		/// </summary>
		protected ConfigurationItemErrors handleApplyConfigurationItemsReturn()
		{
			lock (errors)
				return errors.Count == 0 ? null : new ConfigurationItemErrors(errors);
		}
		protected void noAnswer(string id, string message)
		{
			onConsole?.Invoke($"{nameof(noAnswer)} {id} {message}");
			lock (errors)
			{
				errors[id] = message;
				noAnswerId = id;
			}
		}
		/// <summary>
		/// Runs retry every linkAgainMs until linkDone.
		/// </summary>
		protected void linkAgain(Action retry)
		{
			onConsole?.Invoke(nameof(linkAgain));
			lock (errors)
			{
				linkTimer?.Dispose();
				linkTimer = new Timer((state) => retry(), null, linkAgainMs, linkAgainMs);
			}
		}
		/// <summary>
		/// Stops the retry and drops the no-answer error.
		/// </summary>
		protected void linkDone()
		{
			onConsole?.Invoke(nameof(linkDone));
			lock (errors)
			{
				linkTimer?.Dispose();
				linkTimer = null;
				if (noAnswerId != null)
					errors.Remove(noAnswerId);
				noAnswerId = null;
			}
		}
		/// <summary>
		/// The paired device of that light shows its new state to the host.
		/// </summary>
		public void onUpdate(SOLNOTECBaseDevice device)
		{
			CPLLCSDKPairedLight paired;
			lock (pairedLights)
				if (!pairedLights.TryGetValue(device.ID, out paired))
					return;
			resources.onStateChanged?.Invoke(paired);
		}
		/// <summary>
		/// A batch of additions is over: the host's list of paired devices changed.
		/// </summary>
		public void onEnd() => resources.onPairedDevicesChanged?.Invoke();
		/// <summary>
		/// True for a device already established.
		/// </summary>
		protected bool filterPairedDevice(SOLNOTECBaseDevice device)
		{
			lock (pairedLights)
				return pairedLights.ContainsKey(device.ID);
		}
		protected void establishPairedDevice(CPLLCSDKPairedLight paired, SOLNOTECBaseDevice device, string category)
		{
			onConsole?.Invoke($"{nameof(establishPairedDevice)} {device.ID} {category}");
			lock (pairedLights)
				pairedLights[device.ID] = paired;
			resources.onPairedDevice?.Invoke(paired, category);
		}
	}
}
