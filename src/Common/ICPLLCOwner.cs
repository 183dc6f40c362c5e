using System;
using Crestron.DeviceDrivers.SDK;

namespace SOLNOTEC.Common
{
	/// <summary>
	/// What a paired device or a list calls on the platform that owns it.
	/// </summary>
	public interface ICPLLCOwner
	{
		/// <summary>
		/// Null unless testing.
		/// </summary>
		Action<string> onConsole { get; }
		void onException(string message, Exception exception);
		DriverImplementationResources getResources();
	}
}
