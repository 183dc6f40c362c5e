using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.SDK.Platform
{
	/// <summary>
	/// One driver's configuration items, and the values applied to them.
	/// </summary>
	public class CPLLCIO
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public DriverControllerCreationArgs Args { get; }
		/// <summary>
		/// Holds the applied values that getString and getLong read.
		/// </summary>
		public DataDrivenConfigurationController ConfigurationController { get; set; }
		public CPLLCIO(DriverControllerCreationArgs args, DriverImplementationResources resources)
		{
			Args = args;
		}
		/// <summary>
		/// The IP address and port items, on a step of their own.
		/// </summary>
		public void establishIP(string ip, int port)
		{
			onConsole?.Invoke($"{nameof(establishIP)} {ip}:{port}");
			addStep(StringTranslation.jm(-156999778));
			add(StringTranslation.jm(-156999772), ConfigurationItemKind.Value, ip);
			add(StringTranslation.jm(-156999689), ConfigurationItemKind.Value, (long)port);
		}
		public void addStep(string id) => add(id, ConfigurationItemKind.Step, null);
		public void addLM(string url) => add(url, ConfigurationItemKind.Link, null);
		public void addNumber(string id, string label, string description, long value, long min, long max, bool isRequired, bool isReadOnly) => add(id, ConfigurationItemKind.Value, value);
		public void addList(string id, string label, string description, string value, string[] options, bool isRequired) => add(id, ConfigurationItemKind.Value, value);
		/// <summary>
		/// Each item takes the step that stands last before it.
		/// </summary>
		public static void fillIn(List<ConfigurationItem> items)
		{
			string stepId = null;
			foreach (ConfigurationItem item in items)
				if (item.Kind == ConfigurationItemKind.Step)
					stepId = item.Id;
				else
					item.StepId = stepId;
		}
		public void store(IDictionary<string, DriverEntityValue?> values)
		{
			foreach (KeyValuePair<string, DriverEntityValue?> value in values)
				ConfigurationController.Values[value.Key] = value.Value;
		}
		/// <summary>
		/// An item not yet applied reads as its default.
		/// </summary>
		public string getString(string id) => Convert.ToString(read(id)?.Value, CultureInfo.InvariantCulture);
		public long getLong(string id) => Convert.ToInt64(read(id)?.Value, CultureInfo.InvariantCulture);
		private DriverEntityValue? read(string id)
		{
			if ((ConfigurationController != null) && ConfigurationController.Values.TryGetValue(id, out DriverEntityValue? value) && value.HasValue)
				return value;
			return Args.Definition.Items.FirstOrDefault((i) => i.Id == id)?.Default;
		}
		private void add(string id, ConfigurationItemKind kind, object value)
		{
			onConsole?.Invoke($"{nameof(add)} {id} {kind} {value}");
			Args.Definition.Items.Add(new ConfigurationItem { Id = id, Kind = kind, Default = value == null ? null : new DriverEntityValue(value) });
		}
	}
}
