/*
 * Identity, numbering and state common to devices, with two logging callbacks. The strings start
 * empty.
 */
using System;

namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECBaseDevice
	{
		/// <summary>
		/// CPLLCSDKPlatform keys its paired lights by this ID.
		/// </summary>
		public string ID { get; set; } = string.Empty;
		public string Name { get; set; } = string.Empty;
		public string URL { get; set; } = string.Empty;
		public int Number { get; set; }
		public int Index { get; set; }
		public string Manufacturer { get; set; } = string.Empty;
		public string Model { get; set; } = string.Empty;
		public bool isAvailable { get; set; }
		public bool isInitialized { get; set; }
		public Action<string> onConsole;
		public Action<string, Exception> onException;
	}
}
