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

		/// <summary>
		/// Puts the class's starting loadout into the properties: StartLoadOut fills the weapon
		/// slots in the armoury's order (1, 3, 2, 4) with StartLoadOutAmounts boxes each,
		/// StartItemLoadOut the item slots in order, and the hull starts at StartHull. Slots the
		/// lists leave out are emptied.
		/// </summary>
		public void SetLoadout(PlayerProperties properties)
		{
			CharacterClass charClass = Classes.CharacterClasses[properties.SelectedClassName];
			List<string> weapons = charClass.StartLoadOut;
			List<int> boxes = charClass.StartLoadOutAmounts;
			List<string> items = charClass.StartItemLoadOut;

			properties.Weapon1 = weapons.Count > 0 ? weapons[0] : "Items\\none";
			properties.Weapon1AmmoBox = weapons.Count > 0 ? boxes[0] : 0;
			properties.Weapon3 = weapons.Count > 1 ? weapons[1] : "Items\\none";
			properties.Weapon3AmmoBox = weapons.Count > 1 ? boxes[1] : 0;
			properties.Weapon2 = weapons.Count > 2 ? weapons[2] : "Items\\none";
			properties.Weapon2AmmoBox = weapons.Count > 2 ? boxes[2] : 0;
			properties.Weapon4 = weapons.Count > 3 ? weapons[3] : "Items\\none";
			properties.Weapon4AmmoBox = weapons.Count > 3 ? boxes[3] : 0;

			properties.Item1 = items.Count > 0 ? items[0] : "Items\\none_item";
			properties.Item2 = items.Count > 1 ? items[1] : "Items\\none_item";
			properties.Item3 = items.Count > 2 ? items[2] : "Items\\none_item";
			properties.Item4 = items.Count > 3 ? items[3] : "Items\\none_item";
			properties.Item5 = items.Count > 4 ? items[4] : "Items\\none_item";
			properties.Item6 = items.Count > 5 ? items[5] : "Items\\none_item";

			properties.ArmorLevel = charClass.StartHull;
		}

		/// <summary>
		/// What the armoury offers in a category: the empty slot items, the starting and base
		/// loadouts of the players' suits, and the tech advances found so far (with AccessAll every
		/// class a tech pickup can hold). Dev-only items are offered only in developer mode. The
		/// list is new on every call, so the caller may sort it.
		/// </summary>
		public List<string> GetAvailableLoadoutItems(LoadoutCategory category)
		{
			List<string> names = new List<string>();
			names.Add("Items\\none");
			names.Add("Items\\none_item");
			foreach (PlayerProperties properties in ActivePlayerProperties)
			{
				CharacterClass charClass = Classes.CharacterClasses[properties.SelectedClassName];
				names.AddRange(charClass.StartLoadOut);
				names.AddRange(charClass.StartLoadOutBase);
				names.AddRange(charClass.StartItemLoadOut);
			}
			names.AddRange(TechAdvances);
			if (ScreenManager.instance.GameConfig.AccessAll)
			{
				foreach (string name in ScreenManager.instance.TechAdvances)
				{
					if (Classes.GameObjectClasses[name].TechChanceNumber > 0)
						names.Add(name);
				}
			}

			List<string> available = new List<string>();
			foreach (string name in names)
			{
				GameObjectClass objClass = Classes.GameObjectClasses[name];
				if (objClass.LoadoutCategory != category || available.Contains(name))
					continue;
				if (objClass.DevOnly && !ScreenManager.instance.GameConfig.DeveloperMode)
					continue;
				available.Add(name);
			}
			return available;
		}

		/// <summary>
		/// An arcade run has its five fixed waves (small, medium, large, huge, mothership), counted
		/// from 1; the finale (an arcade run of its one ship) has one.
		/// </summary>
		public int GetTotalWaves()
		{
			if (Finale)
				return 1;
			if (ArcadeMode)
				return 5;
			return TotalWaves;
		}

		/// <summary>
		/// The price of the loadout in the character's player properties, as the armoury totals
		/// it: each weapon slot the suit has at its ammo boxes, each item slot, and the hull.
		/// </summary>
		public float GetLoadPrice(Character character)
		{
			PlayerProperties properties = GetActivePlayerProperties(character);
			float price = GetItemPrice(Classes.GameObjectClasses[properties.Weapon1], properties.Weapon1AmmoBox);
			price += GetItemPrice(Classes.GameObjectClasses[properties.Weapon3], properties.Weapon3AmmoBox);
			if (character.Class.PlayerType != PlayerType.Engineer)
			{
				price += GetItemPrice(Classes.GameObjectClasses[properties.Weapon2], properties.Weapon2AmmoBox);
				price += GetItemPrice(Classes.GameObjectClasses[properties.Weapon4], properties.Weapon4AmmoBox);
			}
			price += GetItemPrice(Classes.GameObjectClasses[properties.Item1]);
			price += GetItemPrice(Classes.GameObjectClasses[properties.Item2]);
			price += GetItemPrice(Classes.GameObjectClasses[properties.Item3]);
			price += GetItemPrice(Classes.GameObjectClasses[properties.Item4]);
			if (character.Class.PlayerType == PlayerType.Engineer)
			{
				price += GetItemPrice(Classes.GameObjectClasses[properties.Item5]);
				price += GetItemPrice(Classes.GameObjectClasses[properties.Item6]);
			}
			return price + GetArmorPrice(character.Class, properties.ArmorLevel);
		}

		/// <summary>
		/// What the equipment the character still carries sells back for, at the price it was
		/// bought: ammo by the rounds left, items by the share of their pieces left, and whatever
		/// is not used up (ammo-less weapons, passive and unlimited items) in full. The hull is
		/// not equipment and is left out.
		/// </summary>
		public float GetResellLoadPrice(Character character)
		{
			float price = 0;
			foreach (InventoryItem item in character.Inventory.Items.Values)
			{
				GameObjectClass objClass = item.GameObjectClass;
				if (objClass.AmmoBoxQuantity > 0)
					price += objClass.Price * item.Ammo / objClass.AmmoBoxQuantity;
				else if (objClass.StartItemQuantity > 0)
					price += objClass.Price * item.ItemQuantity / objClass.StartItemQuantity;
				else
					price += objClass.Price;
			}
			return price;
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

		/// <summary>
		/// Each hull point costs what the hull station charges to repair one: 5k.
		/// </summary>
		public static float GetArmorPrice(CharacterClass charClass, int armorLevel)
		{
			return armorLevel * 5;
		}
	}
}
