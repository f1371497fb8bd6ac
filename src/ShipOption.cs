/*
 * Holds one kind of target ship that a wave can offer, as a serializable record of public fields
 * with no behaviour of its own.
 */
using System;
using System.Collections.Generic;

namespace Medusa
{
	/// <summary>
	/// A kind of target ship for a wave: tier, size, levels, images, reward and stations.
	/// </summary>
	[Serializable]
	public class ShipOption
	{
		public string OptionName;
		public int Tier;
		public int Level;
		public int MinWave;
		public int MaxWave;
		public bool Tutorial;
		public bool Mothership;
		public bool Finale;
		/// <summary>
		/// The lists start empty, not null, when an option is built in code.
		/// </summary>
		public List<string> Classes = new List<string>();
		public List<string> LevelNames = new List<string>();
		public List<string> ShipImages = new List<string>();
		public int ShipImagesNumber = 1;
		public float Bounty;
		public float MoneyRandom;
		public int SystemAmount;
		public int SystemAmountRandom;
		/// <summary>
		/// Unlike the other numeric fields, which default to 0, TimeMultiply, SpawnMultiply and
		/// ShipImagesNumber default to 1.
		/// </summary>
		public float TimeMultiply = 1f;
		public int TechAdvances;
		public int TechAdvancesArcade;
		public int HealthStations;
		public int AmmoStations;
		public float SpawnMultiply = 1f;
		public int HazardSystemMineMax;
	}
}
