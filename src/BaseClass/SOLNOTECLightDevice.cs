namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The range of the light's level on the device side.
	/// </summary>
	public class SOLNOTECScale
	{
		public double deviceMin { get; set; }
		public double deviceMax { get; set; }
	}
	public abstract class SOLNOTECLightDevice : SOLNOTECBaseDevice
	{
		public bool isDimmable { get; set; }
		public SOLNOTECScale IScale { get; } = new SOLNOTECScale();
		/// <summary>
		/// How many ms one unit of the host's transition time is.
		/// </summary>
		public long TTunitMs { get; set; } = 1L;
		/// <summary>
		/// The transition time of the next setOn, setOff or setI, in ms.
		/// </summary>
		public long TT { get; set; }
		public bool isOn { get; set; }
		/// <summary>
		/// The level, 0 to 1.
		/// </summary>
		public double I { get; set; }
		public abstract void setOn();
		public abstract void setOff();
		public abstract void setI();
	}
}
