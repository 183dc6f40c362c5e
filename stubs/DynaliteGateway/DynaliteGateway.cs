// Stand-in of the Dynalite gateway, a device that can't be had here: a TCP server on 127.0.0.1 that keeps one
// level byte per area and channel. It stores the level of each set-level frame and answers each request-level
// frame with a report-level frame. Its own code: it does not use the driver's DynalitePacket.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Gateway
{
	public class DynaliteGateway : IDisposable
	{
		private const byte off = 255;
		private readonly TcpListener listener;
		private readonly Dictionary<(int, int), byte> levels = new Dictionary<(int, int), byte>();
		private readonly List<TcpClient> clients = new List<TcpClient>();
		public int Port { get => ((IPEndPoint)listener.LocalEndpoint).Port; }
		public DynaliteGateway(int port)
		{
			listener = new TcpListener(IPAddress.Loopback, port);
		}
		public void start()
		{
			listener.Start();
			new Thread(accept) { IsBackground = true }.Start();
		}
		/// <summary>
		/// The level byte of a channel; one never set reads as off.
		/// </summary>
		public byte level(int area, int channel)
		{
			lock (levels)
				return levels.TryGetValue((area, channel), out byte value) ? value : off;
		}
		private static byte checksum(byte[] frame) => (byte)-frame.Take(7).Sum((b) => b);
		public void send(byte[] data)
		{
			Console.WriteLine($"tx {hex(data)}");
			lock (clients)
				foreach (TcpClient client in clients)
					try
					{
						client.GetStream().Write(data, 0, data.Length);
					}
					catch (Exception exception)
					{
						Console.WriteLine($"tx failed {exception.Message}");
					}
		}
		public void sendHex(string line)
		{
			try
			{
				send(Convert.FromHexString(new string(line.Where((c) => !char.IsWhiteSpace(c)).ToArray())));
			}
			catch (FormatException)
			{
				Console.WriteLine($"not hex: {line}");
			}
		}
		public void Dispose()
		{
			listener.Stop();
			lock (clients)
				foreach (TcpClient client in clients)
					client.Dispose();
		}
		private static string hex(byte[] data) => string.Join(" ", data.Select((b) => $"{b:x2}"));
		private void accept()
		{
			while (true)
			{
				TcpClient client;
				try
				{
					client = listener.AcceptTcpClient();
				}
				catch (SocketException)
				{
					return;
				}
				Console.WriteLine($"connected {client.Client.RemoteEndPoint}");
				lock (clients)
					clients.Add(client);
				new Thread(() => read(client)) { IsBackground = true }.Start();
			}
		}
		private void read(TcpClient client)
		{
			List<byte> pending = new List<byte>();
			byte[] buffer = new byte[1024];
			try
			{
				int count;
				while ((count = client.GetStream().Read(buffer, 0, buffer.Length)) > 0)
				{
					pending.AddRange(buffer.Take(count));
					while (pending.Count >= 8)
					{
						take(pending.GetRange(0, 8).ToArray());
						pending.RemoveRange(0, 8);
					}
				}
			}
			catch (Exception exception) when ((exception is System.IO.IOException) || (exception is ObjectDisposedException))
			{
			}
			Console.WriteLine("disconnected");
			lock (clients)
				clients.Remove(client);
			client.Dispose();
		}
		private void take(byte[] frame)
		{
			Console.WriteLine($"rx {hex(frame)}");
			if (frame[7] != checksum(frame))
				return;
			int area = frame[1];
			int opcode = frame[3];
			if ((opcode >= 128) && (opcode <= 131))
			{
				// Channels 1 to 4 are bank 255, channels 5 to 8 bank 0, and so on.
				int channel = (((frame[4] + 1) % 256) * 4) + (opcode - 128) + 1;
				lock (levels)
					levels[(area, channel)] = frame[2];
			}
			else if (opcode == 97)
			{
				byte[] report = new byte[] { frame[0], frame[1], frame[2], 96, level(area, frame[2] + 1), 0, 255, 0 };
				report[7] = checksum(report);
				send(report);
			}
		}
	}
}
