// The example of the library pieces: an interlock list, owned by a platform, and weather sensors, with
// commands typed on standard input.
using System;
using System.Globalization;
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Dynalite.Platform;

using Platform owner = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
// Null until a list command. A mode command before then does nothing and prints "current=" with
// nothing after it.
CPLLCSDKDeviceListInterlock list = null;
string line;
while ((line = Console.ReadLine()) != null)
{
	string[] words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
	try
	{
		switch (words.Length > 0 ? words[0] : null)
		{
			case "list":
				// The input is "list ITEM NUMBER". The device is named after ITEM, and NUMBER must
				// parse as an int.
				list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = words[1] }, words[1], int.Parse(words[2]));
				Console.WriteLine($"current={list.Current}");
				break;
			case "mode":
				// Rejoining words[1..] with single spaces lets a mode name that contains spaces
				// arrive as one string.
				list?.setMode(string.Join(" ", words[1..]));
				Console.WriteLine($"current={list?.Current}");
				break;
			case "sensor":
				// Eight words follow "sensor". KIND ignores case, and TEMPERATURE and VALUE parse
				// with the invariant culture, so they take a dot as the decimal point.
				Console.WriteLine(new SOLNOTECWeatherSensor
				{
					id = words[1],
					name = words[2],
					kind = Enum.Parse<SOLNOTECWeatherSensorKind>(words[3], true),
					isPresent = bool.Parse(words[4]),
					temperature = double.Parse(words[5], CultureInfo.InvariantCulture),
					humidity = long.Parse(words[6]),
					value = double.Parse(words[7], CultureInfo.InvariantCulture),
					isWet = bool.Parse(words[8])
				});
				break;
			case null:
				break;
			default:
				Console.WriteLine("list ITEM NUMBER | mode NAME | sensor ID NAME KIND PRESENT TEMPERATURE HUMIDITY VALUE WET");
				break;
		}
	}
	catch (Exception exception) when ((exception is FormatException) || (exception is IndexOutOfRangeException) || (exception is ArgumentException))
	{
		// ArgumentException covers a KIND that names no SOLNOTECWeatherSensorKind member.
		Console.WriteLine(exception.Message);
	}
}
