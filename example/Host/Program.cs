// The example host: creates the driver's Platform as the home-automation host would, and plays the host's part
// with commands typed on standard input. "" stands for an empty value.
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.EntityModel.Data;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.SDK.Dynalite.Platform;
using SOLNOTEC.SDK.Platform;

// Filled only by onPairedDevice and read by the lights, place, on, off and level commands. Every
// access takes the list's lock.
List<CPLLCSDKPairedLight> lights = new List<CPLLCSDKPairedLight>();
// The platform reports through these callbacks. Each one casts the paired device to
// CPLLCSDKPairedLight and prints it with show.
DriverImplementationResources resources = new DriverImplementationResources
{
	onPairedDevice = (paired, category) =>
	{
		lock (lights)
			lights.Add((CPLLCSDKPairedLight)paired);
		Console.WriteLine($"added {category} {show((CPLLCSDKPairedLight)paired)}");
	},
	onPairedDevicesChanged = () => Console.WriteLine("paired devices changed"),
	onStateChanged = (paired) => Console.WriteLine($"state {show((CPLLCSDKPairedLight)paired)}")
};
DriverControllerCreationArgs creation = new DriverControllerCreationArgs();
// The same creation args stay here: the items and apply commands read creation.Definition.Items.
Platform platform = new Platform(creation, resources);
string line;
while (((line = Console.ReadLine()) != null) && (line.Trim() != "quit"))
{
	// A blank line gives no words, so FirstOrDefault yields null and case null does nothing.
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	try
	{
		switch (words.FirstOrDefault())
		{
			case "items":
				foreach (ConfigurationItem item in creation.Definition.Items)
					Console.WriteLine($"{item.Kind} {item.Id} step={item.StepId} default={item.Default?.Value}");
				break;
			case "apply":
				Console.WriteLine(apply(platform.ConfigurationController, creation, words.Skip(1)));
				break;
			case "lights":
				lock (lights)
					foreach (CPLLCSDKPairedLight paired in lights)
						Console.WriteLine(show(paired));
				break;
			case "place":
				CPLLCSDKPairedLight placed = light(words[1]);
				// Applies the words after the light number to that light's own items, not the
				// platform's.
				Console.WriteLine(apply(placed.ConfigurationController, placed.io.Args, words.Skip(2)));
				break;
			case "on":
				// The optional word after the number is the transition time. For example, "on 3
				// 20" sets light 3's TT to 20 times its TTunitMs, and no word means no fade.
				light(words[1]).setOn(time(words, 2));
				break;
			case "off":
				light(words[1]).setOff(time(words, 2));
				break;
			case "level":
				light(words[1]).setLevel(double.Parse(words[2]), time(words, 3));
				break;
			case "debug":
				// Any word but "on" turns testing off.
				platform.setTesting(words[1] == "on");
				break;
			case null:
				break;
			default:
				Console.WriteLine("items | apply IP PORT LIGHTS | lights | place N AREA CHANNEL TYPE | on N [T] | off N [T] | level N PERCENT [T] | debug on|off | quit");
				break;
		}
	}
	catch (Exception exception) when ((exception is FormatException) || (exception is IndexOutOfRangeException) || (exception is InvalidOperationException))
	{
		// Bad numbers, missing words and a light number with no match (First throws
		// InvalidOperationException) print their message. Any other exception ends the program.
		Console.WriteLine(exception.Message);
	}
}
platform.Dispose();

// With no lights, First throws before the lambda runs. So even a non-numeric number gives
// InvalidOperationException there, not FormatException.
CPLLCSDKPairedLight light(string number)
{
	lock (lights)
		return lights.First((paired) => paired.Light.Number == int.Parse(number));
}
static long? time(string[] words, int index) => words.Length > index ? long.Parse(words[index]) : null;
static string show(CPLLCSDKPairedLight paired) => $"light {paired.Light.Number} {(paired.Light.isAvailable ? "available" : "unavailable")} {(paired.Light.isOn ? "on" : "off")} {Math.Round(paired.Light.I * 100)}%";
// Zip pairs the Value items with the words in order and stops at the shorter. Extra words are
// ignored, and trailing items get no value. The typed text "" becomes an empty string.
static string apply(DataDrivenConfigurationController controller, DriverControllerCreationArgs items, IEnumerable<string> texts)
{
	// The values go to the items that take one, in their order.
	Dictionary<string, DriverEntityValue?> values = items.Definition.Items.Where((item) => item.Kind == ConfigurationItemKind.Value).Zip(texts, (item, text) => (item.Id, text == "\"\"" ? string.Empty : text)).ToDictionary((pair) => pair.Id, (pair) => (DriverEntityValue?)new DriverEntityValue(pair.Item2));
	Dictionary<string, string> errors = controller.ApplyConfiguration(DataDrivenConfigurationController.ApplyConfigurationAction.StandardApplyAndValidate, null, values);
	// A null result means no errors. Otherwise each failing item id gets one line.
	return errors == null ? "ok" : string.Join(Environment.NewLine, errors.Select((error) => $"error {error.Key}: {error.Value}"));
}
