/*
 * Drives the Platform through its configuration controller, as the host would, against a local
 * DynaliteGateway. Paired lights reach the test through the onPairedDevice callback, and each
 * light is then configured through its own controller. Item values are keyed by jm of the numbers
 * given. A null error map means that an apply succeeded.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Crestron.DeviceDrivers.EntityModel;
using Crestron.DeviceDrivers.SDK;
using Crestron.DeviceDrivers.SDK.EntityModel;
using Gateway;
using SOLNOTEC.Device.Dynalite;
using SOLNOTEC.SDK.Dynalite.Platform;
using SOLNOTEC.SDK.Platform;
using Xunit;
using static SOLNOTEC.BaseClass.StringTranslation;

namespace Tests
{
	public class PlatformTests : IDisposable
	{
		private const DataDrivenConfigurationController.ApplyConfigurationAction standard = DataDrivenConfigurationController.ApplyConfigurationAction.StandardApplyAndValidate;
		private readonly DynaliteGateway gateway = new DynaliteGateway(0);
		private readonly List<CPLLCSDKPairedLight> lights = new List<CPLLCSDKPairedLight>();
		private readonly Platform platform;
		public PlatformTests()
		{
			gateway.start();
			platform = new Platform(new DriverControllerCreationArgs(), new DriverImplementationResources { onPairedDevice = (paired, category) => lights.Add((CPLLCSDKPairedLight)paired) });
		}
		public void Dispose()
		{
			platform.Dispose();
			gateway.Dispose();
		}
		/// <summary>
		/// Wraps each value in a DriverEntityValue, in the form that ApplyConfiguration takes.
		/// </summary>
		private static Dictionary<string, DriverEntityValue?> values(params (int id, object value)[] pairs) => pairs.ToDictionary((pair) => jm(pair.id), (pair) => (DriverEntityValue?)new DriverEntityValue(pair.value));
		/// <summary>
		/// A single standard apply with no step id gives the address, the gateway's port and the
		/// light count.
		/// </summary>
		private ConfigurationItemErrors link(string address, int count) => platform.ConfigurationController.ApplyConfiguration(standard, null, values((-156999772, address), (-156999689, gateway.Port), (-156979826, count)));
		private static ConfigurationItemErrors place(CPLLCSDKPairedLight light, int area, int channel) => light.ConfigurationController.ApplyConfiguration(standard, null, values((-156980240, area), (-156980396, channel), (-156980727, DynaliteLight.cDimmer)));
		[Fact]
		public void appliedLightsAreEstablishedOncePlacedAndDriven()
		{
			// Linking 2, then 1, then 2 again must announce only lights 1 and 2, so growing back
			// after a shrink pairs no duplicates.
			Assert.Null(link("127.0.0.1", 2));
			Assert.Null(link("127.0.0.1", 1));
			Assert.Null(link("127.0.0.1", 2));
			Assert.Equal(new[] { 1, 2 }, lights.Select((paired) => paired.Light.Number));
			CPLLCSDKPairedLight light = lights[0];
			// Area 0 comes back with errors; area 4 is accepted.
			Assert.NotNull(place(light, 0, 1));
			Assert.Null(place(light, 4, 1));
			DynaliteTests.waitFor(() => light.Light.isAvailable);
			// 40 as a share of 255 is 102, which is the level the gateway must end up holding for
			// area 4, channel 1.
			light.setLevel(40, 2);
			DynaliteTests.waitFor(() => gateway.level(4, 1) == DynalitePacket.levelByte(102));
		}
		[Fact]
		public void emptyAddressIsAnErrorOnTheAddress()
		{
			// An empty address is reported under the address item's own id.
			Assert.True(link(string.Empty, 2).ContainsKey(jm(-156999772)));
		}
	}
}
