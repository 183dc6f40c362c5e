using SOLNOTEC.Common;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A button list that marks at most one button current.
	/// </summary>
	public class CPLLCSDKExtensionUIListInterlock : CPLLCSDKExtensionUIButtonList
	{
		private int current = -1;
		public CPLLCSDKExtensionUIListInterlock(ICPLLCOwner owner, int coverType, int size, string item, int number)
			: base(owner, coverType, size, item, number)
		{
		}
		/// <summary>
		/// The current button's name, or null.
		/// </summary>
		public string Current { get => current < 0 ? null : buttons[current]; }
		/// <summary>
		/// Marks the button of that name; a mode that names none marks none.
		/// </summary>
		public void setMode(string mode) => current = buttons.IndexOf(mode);
	}
}
