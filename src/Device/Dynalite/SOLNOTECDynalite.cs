/*
 * Drives a Dynalite network over one auto-reconnecting TCP link and keeps a numbered set of
 * DynaliteLight objects in step with it. Level commands go through txQueue and status requests
 * through requestQueue. Both end in transmit, which serialises writes under sendLock, and a
 * request waits until no level command is pending. receive reassembles bytes from the link into
 * 8-byte frames and queues them on rxQueue for processPacket, which either applies a reported
 * level to matching lights or schedules fresh level requests. Link must run first to create the
 * lights, and each light then needs assignChannel before it can be controlled or polled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLNOTEC.BaseClass;
using SOLNOTEC.Support;

namespace SOLNOTEC.Device.Dynalite
{
	public class SOLNOTECDynalite : SOLNOTECBaseActions
	{
		public const int defaultPort = 12345;
		public const int areaMax = 255;
		public const int channelMax = 255;
		public const int levelMax = 255;
		private bool testMode;
		private readonly SOLNOTECTcp tcp = new SOLNOTECTcp { autoReconnect = true };
		private readonly PCQueue<byte[]> rxQueue = new PCQueue<byte[]>("Dynalite.rx", ThreadPriority.Normal, 100);
		private readonly PCQueue<byte[]> txQueue = new PCQueue<byte[]>("Dynalite.tx", ThreadPriority.Normal, 1000);
		private readonly PCQueue<byte[]> requestQueue = new PCQueue<byte[]>("Dynalite.request", ThreadPriority.Normal, 1000);
		private readonly object sendLock = new object();
		private readonly Dictionary<int, DynaliteLight> lightMap = new Dictionary<int, DynaliteLight>();
		/// <summary>
		/// Keys of level requests already queued, built as area &lt;&lt; 8 | channel - 1, so
		/// readLevel does not queue the same channel twice.
		/// </summary>
		private readonly HashSet<int> pendingRequests = new HashSet<int>();
		private readonly List<byte> rxBuffer = new List<byte>();
		private volatile bool online;
		/// <summary>
		/// Count of level commands queued or being sent; requestDequeued waits for it to reach zero
		/// so that reads follow writes.
		/// </summary>
		private int pendingTx;
		private volatile bool isDisposing;
		private string currentHost = string.Empty;
		private int currentPort = SOLNOTECDynalite.defaultPort;
		public int Port { get => currentPort; }
		public bool isConnected { get => online; }
		/// <summary>
		/// Returns a sorted copy, so callers can iterate and raise events without holding
		/// lightsLock.
		/// </summary>
		public List<DynaliteLight> Lights { get { lock (lightsLock) return lightMap.Values.OrderBy((l) => l.Number).ToList(); } }
		private readonly object lightsLock = new object();
		private readonly object consoleLock = new object();
		public SOLNOTECDynalite()
		{
			tcp.onException = tcpException;
			tcp.onInvalidAddress = tcpInvalidAddress;
			tcp.onConnected = tcpConnected;
			tcp.onReconnected = tcpReconnected;
			tcp.onDisconnected = tcpDisconnected;
			tcp.onRx = receive;
			tcp.traceRx = false;
			rxQueue.onDequeued = processPacket;
			txQueue.onDequeued = txDequeued;
			requestQueue.onDequeued = requestDequeued;
		}
		public override void Dispose()
		{
			onConsole?.Invoke(nameof(Dispose));
			// These flags are set before teardown so that transmit and the wait in requestDequeued
			// stop at once instead of sending into a closing link.
			isDisposing = true;
			online = false;
			tcp.UnLink();
			tcp.Dispose();
			rxQueue.Dispose();
			txQueue.Dispose();
			requestQueue.Dispose();
			base.Dispose();
		}
		public void setTesting(bool testing)
		{
			onConsole?.Invoke($"{nameof(setTesting)} {testing}");
			lock (consoleLock)
			{
				testMode = testing;
				updateTcpConsole();
			}
		}
		public void setConsole(Action<string> console)
		{
			lock (consoleLock)
			{
				onConsole = console;
				updateTcpConsole();
			}
			foreach (DynaliteLight light in Lights)
				light.onConsole = console;
		}
		private void updateTcpConsole()
		{
			onConsole?.Invoke($"{nameof(updateTcpConsole)} test={testMode}");
			lock (consoleLock)
				tcp.onConsole = testMode ? onConsole : null;
		}
		public bool Link(string host, int port, int lights, bool testing = false)
		{
			onConsole?.Invoke($"{nameof(Link)} host={host} port={port} lights={lights}");
			lock (consoleLock)
			{
				testMode = testing;
				updateTcpConsole();
			}
			try
			{
				string address = (host ?? string.Empty).Trim();
				// A port outside 1..65535 falls back to defaultPort.
				int tcpPort = (port <= 0) || (port > 65535) ? SOLNOTECDynalite.defaultPort : port;
				if (address.Length == 0)
				{
					onInvalidIP?.Invoke();
					return false;
				}
				if ((lights < 1) || (lights > SOLNOTECDynalite.areaMax))
				{
					onError?.Invoke($"Light count must be 1..{SOLNOTECDynalite.areaMax}");
					return false;
				}
				onBegin?.Invoke();
				List<DynaliteLight> add;
				List<DynaliteLight> update = new List<DynaliteLight>();
				lock (lightsLock)
				{
					add = new List<DynaliteLight>();
					for (int number = 1; number <= lights; number++)
					{
						// Existing lights are reused, so their placement and state survive a later
						// Link with a different count.
						if (!lightMap.TryGetValue(number, out DynaliteLight light))
						{
							light = new DynaliteLight(this, number);
							lightMap[number] = light;
							add.Add(light);
						}
						light.onConsole = onConsole;
						light.onException = onException;
						// A light brought back into the list is reported again through onAdd, and
						// it loses its channel if another light took that channel while it was
						// unlisted.
						if (!light.isListed)
						{
							light.setListed(true);
							if (lightMap.Values.Any((l) => (l != light) && (l.Area == light.Area) && (l.Channel == light.Channel)))
								light.unplace();
							add.Add(light);
						}
					}
					// Lights above the new count stay in the map but become unlisted and
					// unavailable, which also removes them from sending and polling.
					foreach (DynaliteLight unlisted in lightMap.Values.Where((l) => l.Number > lights))
					{
						unlisted.setListed(false);
						unlisted.updateAvailable(false);
						update.Add(unlisted);
					}
				}
				foreach (DynaliteLight added in add)
					onAdd?.Invoke(added);
				foreach (DynaliteLight changed in update)
					onUpdate?.Invoke(changed);
				onEnd?.Invoke();
				// With the same host and port on a live link there is no reconnect; only the newly
				// added or relisted lights are activated.
				if ((address == currentHost) && (tcpPort == currentPort) && tcp.isLinked)
				{
					foreach (DynaliteLight pending in add)
						activate(pending);
					return tcp.isConnected;
				}
				currentHost = address;
				currentPort = tcpPort;
				Address = address;
				tcp.UnLink();
				// All lights become unavailable until tcpConnected runs for the new link.
				markDisconnected();
				bool ok = tcp.Link(currentHost, currentPort, true);
				onConsole?.Invoke($"{nameof(Link)} ok={ok}");
				return ok;
			}
			catch (Exception exception)
			{
				onException?.Invoke("Link", exception);
			}
			return false;
		}
		internal string assignChannel(DynaliteLight light, int area, int channel, string type)
		{
			onConsole?.Invoke($"{nameof(assignChannel)} {light.ID} area={area} channel={channel} type={type}");
			// Returns an empty string on success and an error message otherwise; nothing changes
			// on failure.
			if ((area < 1) || (area > SOLNOTECDynalite.areaMax))
				return $"Area must be 1..{SOLNOTECDynalite.areaMax}";
			if ((channel < 1) || (channel > SOLNOTECDynalite.channelMax))
				return $"Channel must be 1..{SOLNOTECDynalite.channelMax}";
			string match = DynaliteLight.types.FirstOrDefault((t) => t == type);
			if (match == null)
				return $"Type must be one of {string.Join("/", DynaliteLight.types)}";
			lock (lightsLock)
			{
				// The uniqueness check and the placement share one lock, so another assignChannel
				// cannot slip in between them.
				DynaliteLight other = lightMap.Values.FirstOrDefault((l) => (l != light) && (l.Area == area) && (l.Channel == channel));
				if (other != null)
					return $"Area {area} channel {channel} is already {other.Name}";
				light.place(area, channel, match == DynaliteLight.cRelay);
			}
			activate(light);
			return string.Empty;
		}
		private void activate(DynaliteLight light)
		{
			onConsole?.Invoke($"{nameof(activate)} {light.ID} connected={online}");
			// Offline or unplaced lights are left as they are; tcpConnected marks placed lights
			// available once the link comes up.
			if (!online || !light.isPlaced)
				return;
			if (light.updateAvailable(true))
				onUpdate?.Invoke(light);
			readLevel(light.Area, light.Channel);
		}
		private void tcpConnected()
		{
			onConsole?.Invoke($"{nameof(tcpConnected)}");
			// A new connection starts with empty buffers, queues and pending keys, so nothing left
			// from a previous session is sent or decoded.
			rxBuffer.Clear();
			rxQueue.Clear();
			txQueue.Clear();
			requestQueue.Clear();
			Interlocked.Exchange(ref pendingTx, 0);
			lock (pendingRequests)
				pendingRequests.Clear();
			online = true;
			foreach (DynaliteLight light in Lights.Where((l) => l.isPlaced))
				if (light.updateAvailable(true))
					onUpdate?.Invoke(light);
			refresh();
		}
		public void refresh()
		{
			onConsole?.Invoke($"{nameof(refresh)} connected={online}");
			foreach (DynaliteLight light in Lights.Where((l) => l.isPlaced))
				readLevel(light.Area, light.Channel);
		}
		public void readArea(int area)
		{
			onConsole?.Invoke($"{nameof(readArea)} area={area}");
			foreach (DynaliteLight light in Lights.Where((l) => l.isPlaced && (l.Area == area)))
				readLevel(light.Area, light.Channel);
		}
		public void readLevel(int area, int channel)
		{
			onConsole?.Invoke($"{nameof(readLevel)} area={area} channel={channel}");
			if (!online || (area < 1) || (area > SOLNOTECDynalite.areaMax) || (channel < 1) || (channel > SOLNOTECDynalite.channelMax))
				return;
			// Example: area 3, channel 6 gives key 0x305; requestDequeued rebuilds the same key
			// from packet bytes 1 and 2.
			int key = (area << 8) | (channel - 1);
			lock (pendingRequests)
				if (!pendingRequests.Add(key))
					return;
			// If the queue refuses the packet, the key is released so a later call can retry.
			if (!requestQueue.TryEnqueue(DynalitePacket.requestLevel(area, channel)))
			{
				lock (pendingRequests)
					pendingRequests.Remove(key);
				onConsole?.Invoke($"{nameof(readLevel)} dropped area={area} channel={channel}");
			}
		}
		private void markDisconnected()
		{
			onConsole?.Invoke($"{nameof(markDisconnected)}");
			online = false;
			foreach (DynaliteLight light in Lights)
				if (light.updateAvailable(false))
					onUpdate?.Invoke(light);
		}
		public void send(byte[] packet)
		{
			onConsole?.Invoke($"{nameof(send)} {DynalitePacket.hex(packet)}");
			if ((packet == null) || (packet.Length != 8))
				return;
			// The counter rises before the enqueue, so a request dequeued at the same moment
			// already sees the pending write.
			Interlocked.Increment(ref pendingTx);
			if (!txQueue.TryEnqueue(packet))
			{
				Interlocked.Decrement(ref pendingTx);
				onConsole?.Invoke($"{nameof(send)} dropped {DynalitePacket.hex(packet)}");
			}
		}
		private void txDequeued(byte[] packet)
		{
			onConsole?.Invoke($"{nameof(txDequeued)} {DynalitePacket.hex(packet)}");
			try
			{
				transmit(packet);
			}
			finally
			{
				// Keeps the counter from going negative when tcpConnected reset it while a send
				// was in flight.
				if (Interlocked.Decrement(ref pendingTx) < 0)
					Interlocked.Exchange(ref pendingTx, 0);
			}
		}
		private void requestDequeued(byte[] packet)
		{
			onConsole?.Invoke($"{nameof(requestDequeued)} {DynalitePacket.hex(packet)}");
			// The key is released before sending, so a new readLevel for the same channel can
			// queue again while this request is on the wire.
			lock (pendingRequests)
				pendingRequests.Remove((packet[1] << 8) | packet[2]);
			// Polls every 20 ms until queued level commands are out, so a status read is not sent
			// ahead of a write; the wait ends early if the link drops or on dispose.
			while ((Volatile.Read(ref pendingTx) > 0) && online && !isDisposing)
				Thread.Sleep(20);
			transmit(packet);
		}
		private void transmit(byte[] packet)
		{
			onConsole?.Invoke($"{nameof(transmit)} {DynalitePacket.hex(packet)}");
			try
			{
				lock (sendLock)
				{
					if (!online || isDisposing)
						return;
					tcp.TxSend(packet);
					// Sleeping inside the lock keeps at least 200 ms between consecutive frames
					// from either queue.
					Thread.Sleep(200);
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception exception)
			{
				onException?.Invoke(nameof(transmit), exception);
			}
		}
		private void receive(byte[] data)
		{
			onConsole?.Invoke($"{nameof(receive)} length={data?.Length}");
			if ((data == null) || (data.Length == 0))
				return;
			rxBuffer.AddRange(data);
			// When a very large chunk arrives, only its last 4096 bytes are kept.
			if (rxBuffer.Count > 4096)
				rxBuffer.RemoveRange(0, rxBuffer.Count - 4096);
			while (rxBuffer.Count >= 8)
			{
				byte first = rxBuffer[0];
				byte[] candidate = rxBuffer.GetRange(0, 8).ToArray();
				// Frames starting with cDevice or cDebug that pass the checksum are consumed whole
				// and ignored.
				if (((first == DynalitePacket.cDevice) || (first == DynalitePacket.cDebug)) && (candidate[7] == DynalitePacket.checksum(candidate)))
				{
					rxBuffer.RemoveRange(0, 8);
					continue;
				}
				// Valid logical frames go to rxQueue; otherwise the window slides by one byte so
				// the scanner picks up again at the next frame start.
				if (DynalitePacket.isValid(candidate))
				{
					rxQueue.Enqueue(candidate);
					rxBuffer.RemoveRange(0, 8);
				}
				else
					rxBuffer.RemoveAt(0);
			}
		}
		private void processPacket(byte[] packet)
		{
			onConsole?.Invoke($"{nameof(processPacket)} {DynalitePacket.hex(packet)}");
			try
			{
				int area = packet[1];
				int opcode = packet[3];
				// Report frames carry a zero-based channel in byte 2 and the level byte in byte 4,
				// while set-level frames keep the level in byte 2 and the bank in byte 4, just as
				// DynalitePacket.setLevel writes them.
				if (opcode == DynalitePacket.cReportLevel)
					applyLevel(area, packet[2] + 1, DynalitePacket.level(packet[4]));
				else if ((opcode >= DynalitePacket.cSetLevel) && (opcode <= DynalitePacket.cSetLevel + 3))
					applyLevel(area, DynalitePacket.channel(opcode, packet[4]), DynalitePacket.level(packet[2]));
				else if ((opcode == DynalitePacket.cAllAreasOff) || (opcode == DynalitePacket.cAllAreasOn) || (opcode == DynalitePacket.cStopFadeAll))
					refresh();
				else if (isAreaCommand(opcode))
				{
					// Area 0 refreshes every placed light. A stop-fade or fade-to-preset naming
					// one channel (byte 2 not 255) reads only that channel, and any other area
					// command reads the whole area.
					if (area == 0)
						refresh();
					else if (((opcode == DynalitePacket.cStopFade) || (opcode == DynalitePacket.cFadeToPreset)) && (packet[2] != 255))
						readLevel(area, packet[2] + 1);
					else
						readArea(area);
				}
			}
			catch (ThreadAbortException)
			{
			}
			catch (Exception exception)
			{
				onException?.Invoke(nameof(processPacket), exception);
			}
		}
		private static bool isAreaCommand(int opcode)
		{
			return DynalitePacket.isPreset(opcode) || (opcode == 4) || (opcode == 5) || (opcode == 6) || (opcode == 15) || (opcode == 30) || (opcode == 31) || (opcode == DynalitePacket.cReportPreset) || (opcode == DynalitePacket.cLinearPreset) || (opcode == DynalitePacket.cRestorePreset) || (opcode == DynalitePacket.cFadeToPreset) || (opcode == DynalitePacket.cStopFade);
		}
		internal void applyLevel(int area, int channel, int level)
		{
			onConsole?.Invoke($"{nameof(applyLevel)} area={area} channel={channel} level={level}");
			foreach (DynaliteLight light in Lights.Where((l) => l.isPlaced && (l.Area == area) && (l.Channel == channel)))
			{
				// Lights are only marked available while online, and onUpdate fires once when
				// either the level or the availability changed.
				bool availableChanged = online && light.updateAvailable(true);
				if (light.updateLevel(level) | availableChanged)
					onUpdate?.Invoke(light);
			}
		}
		private void tcpException(string message, Exception exception)
		{
			onException?.Invoke(message, exception);
		}
		private void tcpInvalidAddress(Exception exception)
		{
			onConsole?.Invoke($"{nameof(tcpInvalidAddress)} {exception.Message}");
			onInvalidIP?.Invoke();
		}
		private void tcpReconnected()
		{
			onConsole?.Invoke($"{nameof(tcpReconnected)}");
		}
		private void tcpDisconnected()
		{
			onConsole?.Invoke($"{nameof(tcpDisconnected)}");
			markDisconnected();
		}
	}
}
