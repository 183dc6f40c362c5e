/*
 * Callback fields and an address shared by action classes. The callbacks stay null until assigned,
 * Address starts empty, and Dispose is an empty virtual hook.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseActions : IDisposable
	{
		public Action<string> onConsole;
		public Action<string, Exception> onException;
		public Action<string> onError;
		public Action onInvalidIP;
		public Action onBegin;
		public Action onEnd;
		public Action<SOLNOTECBaseDevice> onAdd;
		public Action<SOLNOTECBaseDevice> onUpdate;
		public string Address { get; set; } = string.Empty;
		public virtual void Dispose()
		{
		}
	}
}
