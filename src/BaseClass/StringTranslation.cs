using System.Globalization;

namespace SOLNOTEC.BaseClass
{
	/// <summary>
	/// The code hides its strings behind ids. None is decoded here: jm gives back the id as text, so
	/// each id stays one stable key, and labels and messages show as their ids.
	/// </summary>
	public static class StringTranslation
	{
		public static string jm(int id) => id.ToString(CultureInfo.InvariantCulture);
	}
}
