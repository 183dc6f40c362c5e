/*
 * Checks two library types without a gateway: an interlock list of three buttons named from a
 * prefix, and a weather sensor's text form. The list needs a Platform as its owner, which the test
 * disposes.
 */
using Crestron.DeviceDrivers.SDK;
using SOLNOTEC.BaseClass;
using SOLNOTEC.SDK.Device;
using SOLNOTEC.SDK.Dynalite.Platform;
using Xunit;

namespace Tests
{
	public class LibraryTests
	{
		[Fact]
		public void interlockListMarksTheNamedButtonOnly()
		{
			using Platform owner = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources());
			CPLLCSDKDeviceListInterlock list = new CPLLCSDKDeviceListInterlock(owner, new SOLNOTECListButtonsDevice { Name = "Scenes" }, "Scene", 3);
			list.setMode("Scene 2");
			Assert.Equal("Scene 2", list.Current);
			// A name outside the three buttons leaves no button current, not even the one set
			// before.
			list.setMode("Scene 4");
			Assert.Equal(string.Empty, list.Current);
		}
		[Fact]
		public void sensorShowsAbsenceAndUnsetHumidity()
		{
			SOLNOTECWeatherSensor sensor = new SOLNOTECWeatherSensor { id = "s1", name = "Roof", kind = SOLNOTECWeatherSensorKind.Wet, isWet = true };
			// Humidity that was never set prints as -1, while temp and value print 0.
			Assert.Equal("s1[Roof] Wet* temp=0 humidity=-1 value=0 wet=True", sensor.ToString());
		}
	}
}
