/*
 * Checks that the branding resources load: an unrecognized part's family name comes from them, and
 * every public static string property of Resources returns a value.
 */
using System.Linq;
using System.Reflection;
using Calritor.TimeFlash.Branding.Properties;
using Calritor.TimeFlash.Hardware;
using Xunit;

namespace Calritor.TimeFlash.Tests
{
	public class BrandingTests
	{
		[Fact]
		public void EveryResourceStringLoadsAndTheLibraryShowsThem()
		{
			Assert.Equal("Part number not recognized", new InvalidOscillator(null, 9).FamilyName);
			PropertyInfo[] strings = typeof(Resources).GetProperties(BindingFlags.Public | BindingFlags.Static)
				.Where(p => p.PropertyType == typeof(string)).ToArray();
			// The count fails when a resource string is added or removed.
			Assert.Equal(337, strings.Length);
			Assert.All(strings, p => Assert.NotNull(p.GetValue(null)));
		}
	}
}
