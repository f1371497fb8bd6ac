using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// The state of one campaign: waves, money, players, tech, triggers and statistics.
	/// </summary>
	[Serializable]
	public class Campaign
	{
		public bool ArcadeMode;
		public bool Coop;
		public bool GiveTutorial;
		public bool TutorialFinished;
		public bool Finale;
		public bool MothershipBeat;
		public bool StartedMission;
		public bool FailMissionOnContinueGame;
		public bool UsedStation;

		public long Date;
		public int Seed;
		public string StarBackground;
		public Vector2 PlayerShipMapPosition;
		public float PlayerShipMapRotation;

		/// <summary>
		/// The save slot the campaign is written to; an arcade run has none (-1).
		/// </summary>
		public int CampaignSlotIndex = -1;

		public int WaveNumber;
		/// <summary>
		/// Waves before the mothership's, from the campaign's settings.
		/// </summary>
		public int TotalWaves;
		public List<Wave> Waves = new List<Wave>();
		public List<int> WaveVictories = new List<int>();
		public List<int> WaveFailures = new List<int>();
		public List<string> ClassesBeaten = new List<string>();
		public EnemyOption LastEnemyOption;

		public int Money;
		public int TotalRevenue;
		public int ResupplyCosts;
		public float TotalLoadout;
		public double TotalGameTime;
		public int Kills;
		public int Deaths;

		public List<PlayerProperties> ActivePlayerProperties = new List<PlayerProperties>();
		public float LastHealth;
		[XmlIgnore]
		public Inventory LastPlayerInventory;

		public List<string> TechAdvances = new List<string>();
		public List<GameObjectClass> NewTechAdvances = new List<GameObjectClass>();
		[XmlIgnore]
		public Dictionary<LoadoutCategory, List<GameObjectClass>> UnseenTechAdvances = new Dictionary<LoadoutCategory, List<GameObjectClass>>();
		public List<string> RogueModeUsedTech = new List<string>();
		public List<string> SeenArtifacts = new List<string>();

		public List<string> Triggers = new List<string>();
		public List<int> DisplayedEvents = new List<int>();

		public List<GraphData> BankGraphData = new List<GraphData>();
		public List<GraphData> EarningsGraphData = new List<GraphData>();
		public List<GraphData> KillsGraphData = new List<GraphData>();
		public List<GraphData> DeathsGraphData = new List<GraphData>();
		public List<GraphData> WaveGraphData = new List<GraphData>();

		public Campaign()
		{
			foreach (LoadoutCategory category in Enum.GetValues(typeof(LoadoutCategory)))
				UnseenTechAdvances[category] = new List<GameObjectClass>();
		}

		/// <summary>
		/// Records a trigger and shows the dialog it starts, if any.
		/// </summary>
		public void AddTrigger(string trigger)
		{
			if (string.IsNullOrEmpty(trigger))
				return;

			if (!Triggers.Contains(trigger))
				Triggers.Add(trigger);

			DialogsFunc.TryDisplayingEvent(trigger);
		}

		public bool IsTriggered(string trigger)
		{
			return Triggers.Contains(trigger);
		}

		public void ClearNewTechAdvances()
		{
			NewTechAdvances.Clear();
		}

		/// <summary>
		/// The properties of the player slot the character is played from.
		/// </summary>
		public PlayerProperties GetActivePlayerProperties(Character character)
		{
			foreach (PlayerProperties properties in ActivePlayerProperties)
			{
				if (properties.PlayerSlot == character.ActivePlayerSlot)
					return properties;
			}
			return null;
		}

		public void SetLoadout(PlayerProperties properties)
		{
			throw new NotImplementedException();
		}

		public List<string> GetAvailableLoadoutItems(LoadoutCategory category)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// An arcade run has its five fixed waves (small, medium, large, huge, mothership), counted
		/// from 1.
		/// </summary>
		public int GetTotalWaves()
		{
			if (ArcadeMode)
				return 5;
			return TotalWaves;
		}

		public float GetLoadPrice(Character character)
		{
			throw new NotImplementedException();
		}

		public float GetResellLoadPrice(Character character)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Price is per ammo box for a weapon, per piece for anything without ammo boxes.
		/// </summary>
		public static float GetItemPrice(GameObjectClass objClass, int ammoBoxes = 0)
		{
			if (objClass.AmmoBoxQuantity > 0)
				return objClass.Price * ammoBoxes;
			return objClass.Price;
		}

		public static float GetArmorPrice(CharacterClass charClass, int armorLevel)
		{
			throw new NotImplementedException();
		}
	}
}
