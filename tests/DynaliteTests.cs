/*
 * Runs a SOLNOTECDynalite driver against a DynaliteGateway that is built with port 0 and read back
 * through Port. The tests check that linking creates lights, that a placed light drives the
 * gateway, and that the gateway's injected reports reach the lights. Each test gets its own
 * started gateway, and Dispose stops the driver before the gateway. The driver answers over a
 * socket at its own pace, so every check of its state goes through waitFor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Gateway;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Device.Dynalite;
using Xunit;

namespace Tests
{
	public class DynaliteTests : IDisposable
	{
		private DynaliteGateway gateway = new DynaliteGateway(0);
		private readonly SOLNOTECDynalite dynalite = new SOLNOTECDynalite();
		public DynaliteTests()
		{
			gateway.start();
		}
		public void Dispose()
		{
			dynalite.Dispose();
			gateway.Dispose();
		}
		/// <summary>
		/// Polls up to 200 times, 50 ms apart, which is about ten seconds. It then asserts once
		/// more, so a condition that never holds fails the test instead of just ending the wait.
		/// </summary>
		internal static void waitFor(Func<bool> condition)
		{
			for (int tries = 0; (tries < 200) && !condition(); tries++)
				Thread.Sleep(50);
			Assert.True(condition());
		}
		[Fact]
		public void linkedLightsArePlacedAndDriven()
		{
			List<int> added = new List<int>();
			dynalite.onAdd = (light) => added.Add(light.Number);
			// Linking with a count of 3 must succeed and announce lights 1, 2 and 3 in that order
			// through onAdd.
			Assert.True(dynalite.Link("127.0.0.1", gateway.Port, 3));
			Assert.Equal(new[] { 1, 2, 3 }, added);
			DynaliteLight light = dynalite.Lights[0];
			// setChannel returns an empty string on success and an error text otherwise: 0 as the
			// first value, 256 as the second and the kind "Fan" are each refused.
			Assert.NotEqual(string.Empty, light.setChannel(0, 2, DynaliteLight.cDimmer));
			Assert.NotEqual(string.Empty, light.setChannel(1, 256, DynaliteLight.cDimmer));
			Assert.NotEqual(string.Empty, light.setChannel(1, 2, "Fan"));
			Assert.Equal(string.Empty, light.setChannel(1, 2, DynaliteLight.cDimmer));
			// The same place that Lights[0] already holds is refused for Lights[1] as a relay.
			Assert.NotEqual(string.Empty, dynalite.Lights[1].setChannel(1, 2, DynaliteLight.cRelay));
			waitFor(() => light.isAvailable);
			// isOn changes at once, but the gateway sees the level only later, so it is polled;
			// full level 255 goes out as levelByte(255).
			light.setOn();
			Assert.True(light.isOn);
			waitFor(() => gateway.level(1, 2) == DynalitePacket.levelByte(255));
			gateway.send(DynalitePacket.packet(1, DynalitePacket.cReportLevel, 1, 155, 0));
			waitFor(() => light.Level == DynalitePacket.level(155));
			// A light dropped from the count keeps its placement but stays unavailable when its channel reports.
			DynaliteLight dropped = dynalite.Lights[2];
			dropped.setChannel(1, 3, DynaliteLight.cDimmer);
			waitFor(() => dropped.isAvailable);
			// Relinking with a count of 1 drops the third light. The report for the first light is
			// sent last, so once its level shows, the earlier report has been handled too and the
			// dropped light's state can be checked.
			dynalite.Link("127.0.0.1", gateway.Port, 1);
			gateway.send(DynalitePacket.packet(1, DynalitePacket.cReportLevel, 2, 155, 0));
			gateway.send(DynalitePacket.packet(1, DynalitePacket.cReportLevel, 1, 1, 0));
			waitFor(() => light.Level == DynalitePacket.level(1));
			Assert.False(dropped.isAvailable);
		}
		[Fact]
		public void lightsFollowTheLink()
		{
			dynalite.Link("127.0.0.1", gateway.Port, 1);
			DynaliteLight light = dynalite.Lights[0];
			light.setChannel(2, 1, DynaliteLight.cRelay);
			waitFor(() => light.isAvailable);
			int port = gateway.Port;
			gateway.Dispose();
			waitFor(() => !light.isAvailable);
			// A new gateway on the same port must make the light available again without another
			// Link call.
			gateway = new DynaliteGateway(port);
			gateway.start();
			waitFor(() => light.isAvailable);
		}
	}
}
