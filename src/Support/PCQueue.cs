/*
 * Producers call Enqueue or TryEnqueue under the queue's lock, and each pulse wakes the one worker
 * thread. The worker takes one item at a time and calls onDequeued outside the lock, so producers
 * never wait on the handler. Dispose sets stopping, drops waiting items and wakes the worker,
 * which then returns.
 */
using System;
using System.Collections.Generic;
using System.Threading;

namespace SOLNOTEC.Support
{
	/// <summary>
	/// A producer-consumer queue: one worker thread hands each item, in order, to onDequeued.
	/// </summary>
	public class PCQueue<T> : IDisposable
	{
		private readonly Queue<T> items = new Queue<T>();
		private readonly int capacity;
		private readonly Thread worker;
		private bool stopping;
		public Action<T> onDequeued;
		public PCQueue(string name, ThreadPriority priority, int capacity)
		{
			this.capacity = capacity;
			worker = new Thread(work) { Name = name, Priority = priority, IsBackground = true };
			worker.Start();
		}
		/// <summary>
		/// False once capacity items wait.
		/// </summary>
		public bool TryEnqueue(T item)
		{
			lock (items)
			{
				// Only items not yet taken count, so the one being handled is not included. A
				// capacity of 0 refuses every item, while Enqueue itself has no bound.
				if (items.Count >= capacity)
					return false;
				Enqueue(item);
				return true;
			}
		}
		public void Enqueue(T item)
		{
			lock (items)
			{
				items.Enqueue(item);
				Monitor.Pulse(items);
			}
		}
		public void Clear()
		{
			lock (items)
				items.Clear();
		}
		public void Dispose()
		{
			lock (items)
			{
				stopping = true;
				items.Clear();
				Monitor.Pulse(items);
			}
			// Dispose called from inside onDequeued runs on the worker, and joining itself would
			// wait forever.
			if (Thread.CurrentThread != worker)
				worker.Join();
		}
		private void work()
		{
			while (true)
			{
				T item;
				lock (items)
				{
					// The loop rechecks after each wake, since a pulse can come with nothing
					// queued.
					while (!stopping && (items.Count == 0))
						Monitor.Wait(items);
					if (stopping)
						return;
					item = items.Dequeue();
				}
				onDequeued?.Invoke(item);
			}
		}
	}
}
