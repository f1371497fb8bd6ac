/*
 * Holds plain serializable fields with no logic; every list starts empty rather than null, and
 * each multiplier starts at 1, the neutral value for a product, so a class that sets none of them
 * changes nothing it is multiplied into.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// The data of an enemy ship class: its systems, spawns, lights, music and modifiers.
	/// </summary>
	[Serializable]
	public class ShipClass
	{
		public string Name;
		public string File;
		public string Description;
		public string DialogTrigger;
		public Color ShipColor = Color.White;
		public List<string> IncludedSystems = new List<string>();
		public List<SpawnType> SpawnTypes = new List<SpawnType>();
		public List<string> LightSchemes = new List<string>();
		public List<string> MusicTracks = new List<string>();
		public string StarFieldMap;
		public float BountyMultiply = 1f;
		public float FactoryMaxMultiply = 1f;
		public float HazardSystemMineMaxMultiply = 1f;
		public float TerminalMultiply = 1f;
		public int LockDoorsCloseToCore;
		public float DoorLockPercentage;
		public int ForcedTechAdvanceNumber;
		public bool CampaignModeOnly;
		public bool NoBonuses;
	}
}
