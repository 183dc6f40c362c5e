/*
 * Models one numbered light on a Dynalite network and keeps its state in the 0..levelMax range
 * used on the wire. SOLNOTECDynalite creates and owns each light and places it on an area and
 * channel through assignChannel. setOn, setOff and setI turn the base class's intent into a level
 * and hand a setLevel packet to the owner's send queue. Incoming reports come back through the
 * owner's applyLevel into updateLevel, which forces relays to fully on or off and keeps the last
 * non-zero level so a later setOn restores it.
 */
using System;
using SOLNOTEC.BaseClass;

namespace SOLNOTEC.Device.Dynalite
{
	public class DynaliteLight : SOLNOTECLightDevice
	{
		public const string cDimmer = "Dimmer";
		public const string cRelay = "Relay";
		public static readonly string[] types = new string[] { cDimmer, cRelay };
		private readonly SOLNOTECDynalite owner;
		private int areaNumber;
		private int channelNumber;
		private bool relay;
		/// <summary>
		/// Last non-zero level seen; because it starts at levelMax, a setOn before any report
		/// drives the light fully on.
		/// </summary>
		private int onLevel = SOLNOTECDynalite.levelMax;
		private bool listed = true;
		private int levelValue;
		public int Area { get => areaNumber; }
		private void assignArea(int value) => areaNumber = value;
		public int Channel { get => channelNumber; }
		private void assignChannelNumber(int value) => channelNumber = value;
		public bool isRelay { get => relay; }
		private void assignRelay(bool value) => relay = value;
		/// <summary>
		/// A light only takes part in sending and polling once it has a non-zero area and is within
		/// the configured light count.
		/// </summary>
		public bool isPlaced { get => (Area > 0) && isListed; }
		public bool isListed { get => listed; }
		internal void setListed(bool value) => listed = value;
		public int Level { get => levelValue; }
		private void assignLevel(int value) => levelValue = value;
		internal DynaliteLight(SOLNOTECDynalite dynalite, int number)
		{
			owner = dynalite;
			Number = number;
			Index = number - 1;
			ID = $"Light {number}";
			Name = $"Light {number}";
			Manufacturer = "PCT";
			Model = cDimmer;
			isDimmable = true;
			IScale.deviceMin = 0d;
			IScale.deviceMax = SOLNOTECDynalite.levelMax;
			TTunitMs = 1000L;
			isAvailable = false;
			isInitialized = true;
		}
		public override string ToString()
		{
			return $"{ID}[{Name}] chan={(Area > 0 ? $"{Area}.{Channel}" : "-.-")} type={(isRelay ? DynaliteLight.cRelay : DynaliteLight.cDimmer)} onOff={(isOn ? "On" : "Off")} level={Level} avail={(isAvailable ? "Available" : "*")} listed={(isListed ? string.Empty : "Unlisted")}";
		}
		public string setChannel(int area, int channel, string type)
		{
			onConsole?.Invoke($"{ID} {nameof(setChannel)} area={area} channel={channel} type={type}");
			return owner.assignChannel(this, area, channel, type);
		}
		internal void place(int area, int channel, bool isRelayType)
		{
			onConsole?.Invoke($"{ID} place area={area} channel={channel} type={(isRelayType ? DynaliteLight.cRelay : DynaliteLight.cDimmer)}");
			assignArea(area);
			assignChannelNumber(channel);
			assignRelay(isRelayType);
			Model = isRelayType ? DynaliteLight.cRelay : DynaliteLight.cDimmer;
		}
		internal void unplace()
		{
			onConsole?.Invoke($"{ID} unplace area={Area} channel={Channel}");
			assignArea(0);
			assignChannelNumber(0);
		}
		internal bool updateAvailable(bool available)
		{
			onConsole?.Invoke($"{ID} updateAvailable {available}");
			bool changed = available != isAvailable;
			isAvailable = available;
			return changed;
		}
		internal bool updateLevel(int level)
		{
			onConsole?.Invoke($"{ID} updateLevel {level}");
			// Example: level 300 clamps to 255, giving I = 1.0; on a relay, level 40 becomes 255
			// and any level of 0 or less becomes 0.
			int clamped = Math.Max(0, Math.Min(SOLNOTECDynalite.levelMax, level));
			if (isRelay)
				clamped = clamped > 0 ? SOLNOTECDynalite.levelMax : 0;
			bool on = clamped > 0;
			// The result tells the owner whether to raise onUpdate, so a repeated report of the
			// same level returns false.
			bool changed = (on != isOn) || (clamped != Level);
			assignLevel(clamped);
			if (on)
				onLevel = clamped;
			I = (double)clamped / SOLNOTECDynalite.levelMax;
			isOn = on;
			return changed;
		}
		public override void setOn()
		{
			onConsole?.Invoke($"{ID} {nameof(setOn)} {onLevel}");
			sendLevel(isRelay ? SOLNOTECDynalite.levelMax : onLevel, TT);
		}
		public override void setOff()
		{
			onConsole?.Invoke($"{nameof(setOff)} {ID}");
			sendLevel(0, TT);
		}
		public override void setI()
		{
			onConsole?.Invoke($"{ID} {nameof(setI)} {I}");
			sendLevel((int)Math.Round(Math.Max(0d, Math.Min(1d, I)) * SOLNOTECDynalite.levelMax), TT);
		}
		private void sendLevel(int level, long fadeMs)
		{
			onConsole?.Invoke($"{ID} sendLevel area={Area} channel={Channel} level={level} ms={fadeMs}");
			if (!isPlaced)
				return;
			// Relays always send 0 or levelMax, with a fade of 0 ms.
			int target = isRelay ? (level > 0 ? SOLNOTECDynalite.levelMax : 0) : level;
			owner.send(DynalitePacket.setLevel(Area, Channel, target, isRelay ? 0L : fadeMs));
			// When the light is available its own state is updated at once from the sent level,
			// without waiting for the device to report back.
			if (isAvailable)
				owner.applyLevel(Area, Channel, target);
		}
	}
}
