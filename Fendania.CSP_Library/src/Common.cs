using System;

namespace Fendania.CommonUtils
{
	public class Common
	{
		/// <summary>
		/// Clamps Value into the range Min..Max.
		/// </summary>
		public static int Normalize(int Value, int Min, int Max)
		{
			return Math.Max(Min, Math.Min(Max, Value));
		}

		/// <summary>
		/// Converts Text to an integer, or returns Default when it is not one.
		/// </summary>
		public static int StrToIntDef(string Text, int Default)
		{
			int Result;
			return int.TryParse(Text, out Result) ? Result : Default;
		}

		/// <summary>
		/// Drops a leading byte order mark (U+FEFF).
		/// </summary>
		public static string RemoveBom(string Text)
		{
			return Text.StartsWith("\uFEFF", StringComparison.Ordinal) ? Text.Substring(1) : Text;
		}
	}
}
