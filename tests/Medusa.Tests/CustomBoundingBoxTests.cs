/*
 * Checks that a box built from four corners around the origin, a position and a rotation holds
 * rotated world corners and their extents.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class CustomBoundingBoxTests
	{
		[Fact]
		public void UpdateRotatesCornersAboutTheOriginThenOffsetsAndTakesExtents()
		{
			// Rotating by pi/2 maps (x, y) to (-y, x). P1 (-2,-1) becomes (1,-2) and, offset by
			// (10,20), gives (11,18). P3 (2,1) becomes (-1,2) and gives (9,22).
			var box = new CustomBoundingBox(new Vector2(10f, 20f), new Vector2(-2f, -1f), new Vector2(2f, -1f),
				new Vector2(2f, 1f), new Vector2(-2f, 1f), MathHelper.PiOver2);

			// Comparing to three decimals absorbs the float error in cos(pi/2).
			Assert.Equal(11f, box.WorldP1.X, 3);
			Assert.Equal(18f, box.WorldP1.Y, 3);
			Assert.Equal(9f, box.WorldP3.X, 3);
			Assert.Equal(22f, box.WorldP3.Y, 3);
			// Lower and Upper are the smallest and largest corner coordinates: x runs from 9 to 11
			// and y from 18 to 22.
			Assert.Equal(new Vector2(9f, 18f), new Vector2(System.MathF.Round(box.Lower.X, 3), System.MathF.Round(box.Lower.Y, 3)));
			Assert.Equal(new Vector2(11f, 22f), new Vector2(System.MathF.Round(box.Upper.X, 3), System.MathF.Round(box.Upper.Y, 3)));
		}
	}
}
