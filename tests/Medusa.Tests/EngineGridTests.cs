/*
 * Checks that the entity grid key floors a negative coordinate into cell -1, and that packing and
 * unpacking round-trip when either index is negative.
 */
using Microsoft.Xna.Framework;
using Xunit;

namespace Medusa.Tests
{
	public class EngineGridTests
	{
		[Fact]
		public void EntityGridKeyFloorsNegativeCoordinatesAndUnpacksToTheSameCell()
		{
			float size = Engine.ENTITY_CELL_SIZE;
			// The grid assertions below show that -1 floors to cell -1 and that 2·size + 1 lands
			// in cell 2.
			long key = Engine.GetEntityGridKey(new Vector2(-1f, size * 2 + 1f));

			Engine.GetEntityGridIJ(key, out int i, out int j);

			Assert.Equal(-1, i);
			Assert.Equal(2, j);
			Assert.Equal(Engine.GetEntityGridKey(Engine.GetEntityGridI(-1f), Engine.GetEntityGridJ(size * 2 + 1f)), key);

			Engine.GetEntityGridIJ(Engine.GetEntityGridKey(3, -1), out i, out j);
			Assert.Equal(3, i);
			Assert.Equal(-1, j);
		}
	}
}
