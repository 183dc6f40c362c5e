/*
 * Keeps one TCP session at a time. Link resolves the host, replaces any earlier session, may
 * connect at once, and starts a worker that connects and reads into onRx until the stream ends.
 * The worker then waits retryMs and tries again while autoReconnect holds. UnLink cancels the
 * session's token and disposes its client, which ends both the read and the wait, then joins the
 * worker. Each Session holds its own client, flag and counter, so an old worker touches only its
 * own. TxSend writes on the caller's thread.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A TCP client. While linked with autoReconnect, a refused or dropped connection is tried again
	/// every retryMs until UnLink. One worker thread a link reads, so onRx is never called from two
	/// threads at once, and onConnected runs before any byte of its connection reaches onRx.
	/// </summary>
	public class SOLNOTECTcp : IDisposable
	{
		public const int retryMs = 3000;
		public const int connectMs = 3000;
		public bool autoReconnect;
		public bool traceRx;
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<Exception> onInvalidAddress;
		/// <summary>
		/// Runs on every connection, the first and each later one.
		/// </summary>
		public Action onConnected;
		/// <summary>
		/// Runs after onConnected on every connection but the first.
		/// </summary>
		public Action onReconnected;
		public Action onDisconnected;
		public Action<byte[]> onRx;
		private readonly object linkLock = new object();
		private Session session;
		public bool isLinked { get => session != null; }
		public bool isConnected { get => session?.connected == true; }
		/// <summary>
		/// One per Link. The worker and connect get their Session as an argument rather than
		/// reading the session field.
		/// </summary>
		private class Session
		{
			public IPAddress[] addresses;
			public int port;
			public readonly CancellationTokenSource stop = new CancellationTokenSource();
			public TcpClient client;
			public volatile bool connected;
			public int connections;
			public Thread worker;
		}
		/// <summary>
		/// With connectNow, the first try runs before Link returns, and the result says whether it
		/// connected.
		/// </summary>
		public bool Link(string host, int port, bool connectNow)
		{
			onConsole?.Invoke($"{nameof(Link)} {host}:{port}");
			// Ends any earlier session first, so at most one worker runs per instance.
			UnLink();
			Session linked = new Session { port = port };
			try
			{
				// An unresolvable or malformed host goes to onInvalidAddress, and Link returns
				// false with no session or worker.
				linked.addresses = Dns.GetHostAddresses(host);
			}
			catch (Exception exception) when ((exception is SocketException) || (exception is ArgumentException))
			{
				onInvalidAddress?.Invoke(exception);
				return false;
			}
			lock (linkLock)
				session = linked;
			// A first try that succeeds here makes the worker skip its own first connect and go
			// straight to reading.
			bool connected = connectNow && connect(linked);
			// The worker starts even when the first try failed; with autoReconnect it keeps
			// trying.
			linked.worker = new Thread(() => run(linked, connected)) { Name = $"{nameof(SOLNOTECTcp)} {host}:{port}", IsBackground = true };
			linked.worker.Start();
			return connected;
		}
		public void UnLink()
		{
			Session linked;
			lock (linkLock)
			{
				linked = session;
				session = null;
			}
			if (linked == null)
				return;
			onConsole?.Invoke($"{nameof(UnLink)}");
			// Shares the lock with connect, so a connection that completes after Cancel is
			// dropped, not stored.
			lock (linked)
			{
				linked.stop.Cancel();
				linked.client?.Dispose();
			}
			// UnLink called from the worker, such as inside onRx, skips the join that would wait
			// on itself.
			if ((linked.worker != null) && (Thread.CurrentThread != linked.worker))
				linked.worker.Join();
		}
		public void Dispose()
		{
			UnLink();
		}
		public void TxSend(byte[] data)
		{
			Session linked = session;
			if ((linked == null) || !linked.connected)
				throw new InvalidOperationException($"{nameof(TxSend)} while not connected");
			linked.client.GetStream().Write(data, 0, data.Length);
		}
		private bool connect(Session linked)
		{
			TcpClient client = new TcpClient();
			try
			{
				// The attempt ends after connectMs (3000 ms) or on UnLink, whichever comes first.
				using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(linked.stop.Token))
				{
					timeout.CancelAfter(connectMs);
					client.ConnectAsync(linked.addresses, linked.port, timeout.Token).AsTask().Wait();
				}
				lock (linked)
				{
					// Stop was requested while connecting, so the new client goes through the
					// catch and is disposed.
					if (linked.stop.IsCancellationRequested)
						throw new OperationCanceledException();
					linked.client = client;
					linked.connected = true;
					linked.connections++;
				}
			}
			catch (Exception exception)
			{
				// Any failure, a timeout included, is logged and returns false.
				onConsole?.Invoke($"{nameof(connect)} {exception.GetBaseException().Message}");
				client.Dispose();
				return false;
			}
			onConsole?.Invoke($"{nameof(connect)} connection={linked.connections}");
			onConnected?.Invoke();
			// connections counts per session. The first connect runs onConnected only; after a
			// drop, the second (count 2) runs onConnected and then onReconnected.
			if (linked.connections > 1)
				onReconnected?.Invoke();
			return true;
		}
		private void run(Session linked, bool connected)
		{
			while (true)
			{
				if (connected || connect(linked))
				{
					read(linked);
					linked.connected = false;
					// After UnLink the worker ends quietly, with no onDisconnected.
					if (linked.stop.IsCancellationRequested)
						return;
					onConsole?.Invoke($"{nameof(run)} disconnected");
					onDisconnected?.Invoke();
				}
				connected = false;
				// WaitOne returns true once stop is cancelled, ending the loop. Without
				// autoReconnect, the worker ends after the first failed try or the first
				// disconnect.
				if (!autoReconnect || linked.stop.Token.WaitHandle.WaitOne(retryMs))
					return;
			}
		}
		private void read(Session linked)
		{
			byte[] buffer = new byte[1024];
			try
			{
				NetworkStream stream = linked.client.GetStream();
				int count;
				while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
				{
					// The buffer is reused, so each onRx call gets a copy of just the count bytes
					// read.
					byte[] data = buffer[..count];
					if (traceRx)
						onConsole?.Invoke($"{nameof(onRx)} {BitConverter.ToString(data)}");
					onRx?.Invoke(data);
				}
			}
			catch (Exception exception)
			{
				// Errors caused by UnLink disposing the client are not reported.
				if (!linked.stop.IsCancellationRequested)
					onException?.Invoke(nameof(read), exception);
			}
			finally
			{
				// Each connection's client is released before the worker waits and tries again.
				linked.client.Dispose();
			}
		}
	}
}
