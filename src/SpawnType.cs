/*
 * Describes one serializable spawn entry (what to spawn, how many, where, with which starting
 * states) and checks whether its MinTier allows it now, from the test enemy or the campaign wave.
 */
using System;

namespace Medusa
{
	[Serializable]
	public class SpawnType
	{
		public bool CanUseSpawnType()
		{
			if(MinTier == 0)
				return true;


			// A test enemy skips the wave thresholds; only its ship tier is compared with MinTier.
			if(ScreenManager.instance.LastEnemyOption != null && ScreenManager.instance.LastEnemyOption.TestEnemy)
			{
				if(ScreenManager.instance.LastEnemyOption.ShipOption.Tier < MinTier)
					return false;

				return true;
			}

			// For example, MinTier 3 needs the wave to reach both Tier3Start and Tier2Start, while
			// MinTier 1 always passes here.
			if(MinTier > 2 && ScreenManager.instance.CurrentCampaign.WaveNumber < SingleplayerSettings.Instance.Tier3Start)
				return false;

			if(MinTier > 1 && ScreenManager.instance.CurrentCampaign.WaveNumber < SingleplayerSettings.Instance.Tier2Start)
				return false;

			return true;
		}

		//Path to the spawn file
		public string Classfile;
		public bool Object;

		//Spawn location relative to the player
		public SpawnLocationType LocationType;

		//Amount of characters[Ai] to spawn
		public int Amount;
		public int RandomAmount;
		public bool CloseToCore;

		public CharacterState CharacterStartState;
		public AIState CharacterStartAIState;

		public int MinTier;
		public float MinDistanceToAnotherOne;
		public float MinDistanceToSystem;
	}
}
