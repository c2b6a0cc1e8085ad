/*
 * Checks how FormApp names a page size from its width and height in points: the listed standard
 * sizes get their names and other sizes get "Non-standard". A page with width and height swapped
 * keeps its name but is reported as landscape.
 */
using Remote;
using Xunit;

namespace PreProcessor.Tests
{
	public class FormAppTests
	{
		[Theory]
		[InlineData(612, 792, "Letter")]
		[InlineData(612, 1008, "Legal")]
		[InlineData(595.28, 841.89, "A4")]
		[InlineData(841.89, 1190.55, "A3")]
		[InlineData(500, 500, "Non-standard")]
		public void PageSizeNamesStandardSizes(double width, double height, string expected)
		{
			Assert.Equal(expected, new FormApp { Width = width, Height = height }.PageSize);
		}

		[Fact]
		public void RotatedPageKeepsItsSizeAndIsLandscape()
		{
			// 842 x 595 is not exactly 841.89 x 595.28, so this also shows that PageSize tolerates
			// rounding.
			FormApp app = new FormApp { Width = 842, Height = 595 };
			Assert.Equal("A4", app.PageSize);
			Assert.True(app.Landscape);
			Assert.False(new FormApp { Width = 595, Height = 842 }.Landscape);
		}
	}
}
