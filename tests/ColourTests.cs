/*
 * Checks that ColourGenerator derives its presence, new, dark and away colours from one base
 * colour. The cases cover a base whose hue falls on either side of red, a grey with no saturation,
 * and the random pastel chosen when no base is given.
 */
using System.Drawing;
using Xunit;

namespace Tests
{
	public class ColourTests
	{
		[Fact]
		public void ColoursDeriveFromTheBase()
		{
			ColourGenerator.ColourGenerator cg = new ColourGenerator.ColourGenerator(Color.FromArgb(203, 255, 203));
			Assert.Equal(Color.FromArgb(203, 255, 203), cg.PresenceColour);
			Assert.Equal(Color.FromArgb(0, 255, 0), cg.NewColour);
			Assert.Equal(Color.FromArgb(0, 153, 0), cg.DarkColour);
			Assert.Equal(Color.FromArgb(161, 204, 161), cg.AwayColour);
		}

		[Fact]
		public void HuesOnEachSideOfRedAndGreyKeepTheirChannels()
		{
			// Blue above green gives a negative hue that wraps; a grey has no saturation.
			Assert.Equal(Color.FromArgb(255, 0, 127), new ColourGenerator.ColourGenerator(Color.FromArgb(255, 203, 229)).NewColour);
			Assert.Equal(Color.FromArgb(0, 0, 255), new ColourGenerator.ColourGenerator(Color.FromArgb(203, 203, 255)).NewColour);
			ColourGenerator.ColourGenerator grey = new ColourGenerator.ColourGenerator(Color.FromArgb(128, 128, 128));
			Assert.Equal(Color.FromArgb(76, 76, 76), grey.DarkColour);
		}

		[Fact]
		public void NoColourGivenIsAPastel()
		{
			ColourGenerator.ColourGenerator cg = new ColourGenerator.ColourGenerator();
			// After ResetColour every channel of the chosen base must be at least 203, whichever
			// random base was picked.
			cg.ResetColour();
			Assert.True(cg.BaseColour.R >= 203 && cg.BaseColour.G >= 203 && cg.BaseColour.B >= 203);
		}
	}
}
