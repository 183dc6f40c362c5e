using System.Collections.Generic;
using SOLNOTEC.Common;

namespace SOLNOTEC.SDK.Extension
{
	/// <summary>
	/// A list of buttons named "item 1" to "item N".
	/// </summary>
	public class CPLLCSDKExtensionUIButtonList
	{
		// The owner, cover type and size are only kept for drawing.
		protected readonly ICPLLCOwner owner;
		protected readonly int coverType;
		protected readonly int size;
		protected readonly List<string> buttons = new List<string>();
		public CPLLCSDKExtensionUIButtonList(ICPLLCOwner owner, int coverType, int size, string item, int number)
		{
			this.owner = owner;
			this.coverType = coverType;
			this.size = size;
			for (int index = 1; index <= number; index++)
				buttons.Add($"{item} {index}");
		}
	}
}
