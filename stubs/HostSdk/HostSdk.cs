// Stand-in of the home-automation host's SDK, which no registry serves: only the types and members that the
// driver calls, in the namespaces it names. The host shows a driver's items, applies values through its
// configuration controller and gets the errors back, and is told of the paired devices and their state.
using System;
using System.Collections.Generic;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK.EntityModel;

namespace Crestron.SimplSharp
{
	public static class CrestronConsole
	{
		public static void PrintLine(string message) => Console.WriteLine(message);
	}
}

namespace Crestron.DeviceDrivers.EntityModel
{
	public struct DriverEntityValue
	{
		public object Value { get; }
		public DriverEntityValue(object value)
		{
			Value = value;
		}
	}
}

namespace Crestron.DeviceDrivers.EntityModel.Data
{
	public enum ConfigurationItemKind
	{
		Step,
		Link,
		Value
	}
	public class ConfigurationItem
	{
		public string Id { get; set; }
		public ConfigurationItemKind Kind { get; set; }
		public string StepId { get; set; }
		public DriverEntityValue? Default { get; set; }
	}
	public class DriverDefinition
	{
		public List<ConfigurationItem> Items { get; } = new List<ConfigurationItem>();
	}
}

namespace Crestron.DeviceDrivers.SDK.EntityModel
{
	/// <summary>
	/// Item id to error message.
	/// </summary>
	public class ConfigurationItemErrors : Dictionary<string, string>
	{
		public ConfigurationItemErrors()
		{
		}
		public ConfigurationItemErrors(IDictionary<string, string> errors) : base(errors)
		{
		}
	}
}

namespace Crestron.DeviceDrivers.SDK
{
	public class DriverControllerCreationArgs
	{
		public DriverDefinition Definition { get; } = new DriverDefinition();
	}
	/// <summary>
	/// What the host hands the driver; here, where the driver tells the host of its paired devices.
	/// </summary>
	public class DriverImplementationResources
	{
		/// <summary>
		/// A paired device that the driver gives the host to configure and control, with its category.
		/// </summary>
		public Action<object, string> onPairedDevice;
		public Action onPairedDevicesChanged;
		/// <summary>
		/// A paired device shows its new state.
		/// </summary>
		public Action<object> onStateChanged;
	}
	public abstract class DataDrivenConfigurationController
	{
		public enum ApplyConfigurationAction
		{
			StandardApplyAndValidate,
			CustomApplyAndValidate
		}
		/// <summary>
		/// The values applied so far, by item id.
		/// </summary>
		public Dictionary<string, DriverEntityValue?> Values { get; } = new Dictionary<string, DriverEntityValue?>();
		/// <summary>
		/// The host applies values, of one step or of all; the errors come back, null for none.
		/// </summary>
		public abstract ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values);
	}
	public class DelegateDataDrivenConfigurationController : DataDrivenConfigurationController
	{
		private readonly Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply;
		/// <summary>
		/// The last two are host callbacks that the driver leaves null.
		/// </summary>
		public DelegateDataDrivenConfigurationController(DriverControllerCreationArgs args, Func<ApplyConfigurationAction, string, IDictionary<string, DriverEntityValue?>, ConfigurationItemErrors> apply, Delegate validate, Delegate cancel)
		{
			this.apply = apply;
		}
		public override ConfigurationItemErrors ApplyConfiguration(ApplyConfigurationAction action, string stepId, IDictionary<string, DriverEntityValue?> values) => apply(action, stepId, values);
	}
}
