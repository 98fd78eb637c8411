/*
 * Checks that every public static string property of Strings has text under the invariant culture
 * and under it-IT, then resets Culture to null in finally.
 */
using System.Globalization;
using System.Reflection;
using MathEditorLocale.Localization;
using Xunit;

public class StringsTests
{
	[Theory]
	[InlineData("")]
	[InlineData("it-IT")]
	public void EveryStringHasText(string Culture)
	{
		Strings.Culture = new CultureInfo(Culture);
		try
		{
			foreach (PropertyInfo Property in typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static))
			{
				if (Property.PropertyType == typeof(string))
				{
					Assert.False(string.IsNullOrEmpty((string)Property.GetValue(null)), Property.Name);
				}
			}
			Assert.Equal("Arrows", Strings.Cat0x2190);
		}
		finally
		{
			Strings.Culture = null;
		}
	}
}
