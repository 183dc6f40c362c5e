namespace SOLNOTEC.BaseClass
{
	public class SOLNOTECListButtonsDevice : SOLNOTECBaseDevice
	{
		/// <summary>
		/// How its lists are drawn.
		/// </summary>
		public int coverType { get; set; }
	}
}
