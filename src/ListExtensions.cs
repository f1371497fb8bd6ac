/*
 * Lets a List<T> call MiscFunc's random pick and seeded shuffle as extension methods; each one
 * only forwards its arguments, so empty lists behave as MiscFunc makes them.
 */
using System.Collections.Generic;

namespace Medusa
{
	/// <summary>
	/// Extension forms of MiscFunc's list helpers.
	/// </summary>
	public static class ListExtensions
	{
		public static T RandomElement<T>(this List<T> coll, int Seed)
		{
			return MiscFunc.RandomElement(coll, Seed);
		}

		public static T RandomElement<T>(this List<T> coll)
		{
			return MiscFunc.RandomElement(coll);
		}

		public static void Shuffle<T>(this List<T> ToShuffle, int Seed)
		{
			MiscFunc.Shuffle(ToShuffle, Seed);
		}
	}
}
