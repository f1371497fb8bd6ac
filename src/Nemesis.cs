/*
 * Builds and runs one generated enemy-ship level, then tracks its systems while they are destroyed
 * and repaired. SetupEnemyOption must run before StartLevel: it fills Enemy, Ship and ShipClass,
 * and StartLevel returns at once without an Enemy. StartLevel places the player and the player
 * ship, spawns systems and stations, locks doors, and scatters pickups, terminals and random
 * spawns through SpawnSpawnType. SetupFunctions sorts each entity it is handed into the per-type
 * lists, Systems and SystemsByCodename. SystemBreak and RemoveSystem take destroyed systems back
 * out and relink alarms and shields. Update repairs broken systems through warp spawners and ends
 * the level after the last core falls.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Medusa;
using ProjectMercury;
using Microsoft.Xna.Framework;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Common;



namespace Medusa
{
	/// <summary>
	/// Keeps the state of one enemy-ship level. The constructor stores each new object in the
	/// static instance, so the most recently constructed Nemesis is the one reached through it.
	/// </summary>
	[Serializable()]
	public class Nemesis : Play.GameMode
	{


		/// <summary>
		/// Overwritten by every constructor call, so the last Nemesis built wins.
		/// </summary>
		public static Nemesis instance;

		/// <summary>
		/// Gate for AssignAlarm and AssignShield. It stays false while StartLevel spawns everything
		/// and is set only at its end, so alarm and shield links are made once, after all systems
		/// exist.
		/// </summary>
		public bool LevelStarted = false;

		/// <summary>
		/// Static totals written only by GetDroneAndSentryCounts. They are floats even though they
		/// only ever hold whole counts.
		/// </summary>
		public static float Drones;
		public static float Sentries;

		/// <summary>
		/// Each remaining drone health system raises the enemy health cap by this share of class
		/// health. For example, class health 100 with 2 systems left gives a cap of 100 + 2*100*0.5
		/// = 200.
		/// </summary>
		public float DroneHealthScale = 0.5f;

		/// <summary>
		/// Every object whose class has the System flag. SetupFunctions adds to it, RemoveSystem
		/// removes from it, and StartLevel shuffles it with the level seed.
		/// </summary>
		public List<GameObject> Systems;
		/// <summary>
		/// Rebuilt in StartLevel by grouping Engine.SpawnLocationsList on SpawnLocationType.
		/// SpawnSpawnType indexes it directly, so it needs StartLevel to have run and a key for the
		/// requested location type.
		/// </summary>
		public Dictionary<SpawnLocationType,List<GameObject>> SpawnLocations;

		/// <summary>
		/// Maps string keys to the very list objects held in the typed fields below. XmlSerializer
		/// skips it because of XmlIgnore.
		/// </summary>
		[XmlIgnore]
		public Dictionary<string, List<GameObject>> SystemLists;
		/// <summary>
		/// Each flag is set when the matching system type is first registered in SetupFunctions,
		/// and nothing in this class clears it.
		/// </summary>
		public bool HadSentrySystem = false;
		public bool HadFlakSystem = false;
		public bool HadAlarmSystem = false;
		public bool HadHazardSystem = false;
		public bool HadJammerSystem = false;
		/// <summary>
		/// Systems grouped by class Codename. SystemBreak uses the group size for its "left"
		/// message, and RemoveSystem expects the key to exist.
		/// </summary>
		public Dictionary<string, List<GameObject>> SystemsByCodename;
		public List<GameObject> Cores;
		public List<GameObject> Alarms;
		public List<GameObject> Shields;
		public List<GameObject> Factories;
		public List<GameObject> SentrySystems;
		public List<GameObject> DoorSystems;
		public List<GameObject> Jammers;
		public List<GameObject> RepairSystems;
		public List<GameObject> DroneHealthSystems;
		public List<GameObject> DroneRepairSystems;
		public List<GameObject> FlakCannonSystems;
		public List<GameObject> DestructSystems;
		public List<GameObject> FailsafeSystems;
		public List<GameObject> TankerSystems;
		public List<GameObject> ShuffleSystems;
		public List<GameObject> HazardSystems;
		public List<GameObject> AdvancedFactories;

		public List<GameObject> RepairedSystems;
		/// <summary>
		/// SystemBreak appends each destroyed system here. Update always repairs the last entry
		/// first, so repairs run newest-broken first.
		/// </summary>
		public List<GameObject> BrokenSystems;

		/// <summary>
		/// These three are filled by SetupEnemyOption and read throughout StartLevel and the system
		/// handlers.
		/// </summary>
		public ShipOption Ship;
		public ShipClass ShipClass;
		public EnemyOption Enemy;

		/// <summary>
		/// Passed as buffers to World.TestPointAll in the wall checks of SpawnSpawnType. Being
		/// static, they are shared by every Nemesis.
		/// </summary>
		private static List<Fixture> TestPointsAbove = new List<Fixture>(30);
		private static List<Fixture> TestPoints = new List<Fixture>(30);




		/// <summary>
		/// Creates every per-type list and registers each one in SystemLists under a string key, so
		/// lookups by key and by field reach the same list object.
		/// </summary>
		public Nemesis()
		{
			instance = this;
			Systems = new List<GameObject>();

			SystemLists = new Dictionary<string, List<GameObject>>();
			SystemsByCodename = new Dictionary<string, List<GameObject>>();
			BrokenSystems = new List<GameObject>();
			Cores = new List<GameObject>();
			SystemLists.Add("core", Cores);
			Alarms = new List<GameObject>();
			SystemLists.Add("alarm", Alarms);
			Shields = new List<GameObject>();
			SystemLists.Add("shield", Shields);
			Factories = new List<GameObject>();
			SystemLists.Add("factory", Factories);
			SentrySystems = new List<GameObject>();
			SystemLists.Add("sentry", SentrySystems);
			DoorSystems = new List<GameObject>();
			SystemLists.Add("door", DoorSystems);
			Jammers = new List<GameObject>();
			SystemLists.Add("jammer", Jammers);
			DroneHealthSystems = new List<GameObject>();
			SystemLists.Add("dronehealth", DroneHealthSystems);
			DroneRepairSystems = new List<GameObject>();
			SystemLists.Add("dronerepair", DroneRepairSystems);
			RepairSystems = new List<GameObject>();
			SystemLists.Add("repair", RepairSystems);
			FlakCannonSystems = new List<GameObject>();
			SystemLists.Add("flaksystem", FlakCannonSystems);
			DestructSystems = new List<GameObject>();
			SystemLists.Add("destruct", DestructSystems);
			FailsafeSystems = new List<GameObject>();
			SystemLists.Add("failsafe", FailsafeSystems);
			TankerSystems = new List<GameObject>();
			SystemLists.Add("tanker", TankerSystems);
			ShuffleSystems = new List<GameObject>();
			SystemLists.Add("shuffle", ShuffleSystems);
			HazardSystems = new List<GameObject>();
			SystemLists.Add("hazard", HazardSystems);
			AdvancedFactories = new List<GameObject>();
			SystemLists.Add("factory_sqaud", AdvancedFactories);
		}



		// Updates Drones and Sentries count for statistics
		public static void GetDroneAndSentryCounts()
		{
			// With no running engine the previous counts are left as they are.
			if (Engine.instance == null)
				return;

			// Reset before counting, because the totals are static and persist between calls.
			Drones = 0;
			Sentries = 0;
			foreach (Character c in Engine.instance.CharacterList)
			{
				// Dead characters and flak turrets go into neither total.
				if (c.State == CharacterState.DEAD || c.Class.Type == CharacterType.FlakTurret)
					continue;

				// Pickets and Jockeys count as sentries; every other type except the player counts
				// as a drone.
				if (c.Class.Type == CharacterType.Picket || c.Class.Type == CharacterType.Jockey)
					Sentries++;
				else if (c.Class.Type != CharacterType.Player)
					Drones++;
			}
		}


		// Generate Random enemy option if coming from test command
		public void SetupEnemyOption()
		{


			// Starts from the option chosen last on the ScreenManager.
			Enemy = ScreenManager.instance.LastEnemyOption;

			// A test option is built only when no option exists yet and both a ship class name and
			// a ship option name were set on the ScreenManager.
			if (Enemy == null && !String.IsNullOrEmpty(ScreenManager.instance.SetShipClass) && !String.IsNullOrEmpty(ScreenManager.instance.SetShipOption))
			{

				Enemy = new EnemyOption();
				Enemy.TestEnemy = true;
				ShipClass = Classes.ShipClasses[ScreenManager.instance.SetShipClass];
				// Collapses each doubled backslash to a single one before the option name is used
				// as a key in Classes.ShipOptions.
				string remo = ScreenManager.instance.SetShipOption.Replace("\\\\", "\\");

				Ship = Classes.ShipOptions[remo];


				Enemy.ShipClass = ShipClass;
				Enemy.ShipOption = Ship;


				// Starting tier value passed to SetupEnemy. Tier 2 and tier 3 ships take their
				// start values from SingleplayerSettings, and any other tier passes 0.
				float Tier = 0;
				if (Ship.Tier == 2)
					Tier = SingleplayerSettings.Instance.Tier2Start;
				if (Ship.Tier == 3)
					Tier = SingleplayerSettings.Instance.Tier3Start;


				Enemy.Levelname = Engine.instance.Levelname;

				// A nonzero seed set on the ScreenManager is reused as is; otherwise a random seed
				// between 0 and 10000 is drawn.
				if (ScreenManager.instance.SetSeed != 0)
					Enemy.Seed = ScreenManager.instance.SetSeed;
				else
					Enemy.Seed = (int)MiscFunc.RandomBetween(0, 10000);



				// The map position comes straight from SetPosX and SetPosY.
				Enemy.MapPosition = new Vector2((float)ScreenManager.instance.SetPosX, (float)ScreenManager.instance.SetPosY);

				CryptarkGame.SetupEnemy(Enemy, Tier);

				// Stored back on the ScreenManager, so a later call finds a non-null option and
				// takes the normal path at the end.
				ScreenManager.instance.LastEnemyOption = Enemy;
				// Ship and ShipClass were already set above, so the copy at the end is not needed
				// on this path.
				return;

			}

			// With no option at all, Enemy stays null. StartLevel then returns straight away and
			// LevelStarted never becomes true.
			if (Enemy == null)
			{
				Engine.instance.AddConsoleText("No Enemy Option Found");

				Enemy = null;

				Engine.instance.AddDevConsoleText("Seed: " + Engine.instance.Seed);

				return;
			}

			// Normal path: the ship option and class are taken from the stored enemy option.
			Ship = Enemy.ShipOption;
			ShipClass = Enemy.ShipClass;
		}


		// Called when level is done loading
		public void StartLevel()
		{


			// The local is named Engine after its type. Several later lines use
			// Medusa.Engine.instance and reach the same object.
			Engine Engine = Engine.instance;

			// Without an enemy option nothing is built, and alarms and shields are never linked.
			if (Enemy == null)
				return;

			Engine.ScreenManager.CurrentCampaign.UsedStation = false;


			// The star field is optional and comes from a separate level file named by the ship
			// class.
			if (!String.IsNullOrEmpty(Enemy.ShipClass.StarFieldMap))
			{
				LevelSection StarField = Medusa.Engine.instance.LoadLevelSection("Content\\Levels\\" + Enemy.ShipClass.StarFieldMap + ".xml");

				foreach (Entity Ent in StarField.Entities)
				{
					// Moves the star field so its centre lands on the level centre; Y halves are
					// negated because level space runs downward in negative Y. For a 1000x800 star
					// field in a 2000x1600 level, its centre (500,-400) becomes (1000,-800).
					Ent.Position -= new Vector2(StarField.Width / 2, -StarField.Height / 2);
					Ent.Position += new Vector2(Medusa.Engine.instance.LevelSection.Width / 2, -Medusa.Engine.instance.LevelSection.Height / 2);
					Medusa.Engine.instance.AddEntity(Ent);
				}
			}

			if (Enemy.Lighting != null)
			{
				Medusa.Engine.instance.LoadLighting(Enemy.Lighting);
			}


			// Straightens every character except Jockeys and Pickets.
			foreach (Character C in Engine.CharacterList)
			{
				if (C.Class.Type != CharacterType.Jockey && C.Class.Type != CharacterType.Picket)
				{
					C.Body.Rotation = 0;
				}
			}

			Engine.AddDevConsoleText(Engine.Levelname + " - Seed: " + Engine.Seed.ToString());

			// Used only in the dev console line below.
			string InputMethod = "Keyboard";
			if (InputHelper.instance.GamepadMode)
				InputMethod = "Gamepad";

			if (Ship.OptionName != null)
				Engine.AddDevConsoleText("Option:" + Ship.OptionName.Replace("\\\\",""));


			Engine.AddDevConsoleText(InputMethod + " - WAVE: " + ScreenManager.instance.CurrentCampaign.WaveNumber.ToString() + " - $" + ScreenManager.instance.CurrentCampaign.Money.ToString());
			Engine.AddDevConsoleText(ShipClass.Name + " - Money:" + Enemy.Money.ToString() + " - " + Enemy.IncludedSystems.Count.ToString() + " systems");


			// Sort Spawn Locations into lists by the spawn type
			SpawnLocations = new Dictionary<SpawnLocationType, List<GameObject>>();

			// Groups spawn locations by the type set on their class, creating each list on first
			// use.
			foreach (GameObject GameObject in Engine.SpawnLocationsList)
			{
				if (!SpawnLocations.ContainsKey(GameObject.Class.SpawnLocationType))
				{
					List<GameObject> NewList = new List<GameObject>();
					SpawnLocations.Add(GameObject.Class.SpawnLocationType, NewList);
				}

				SpawnLocations[GameObject.Class.SpawnLocationType].Add(GameObject);
			}


			// Find which direction to place the ship at

			Vector2 MapDir = Vector2.Zero;

			// A zero map position is replaced with (1,1) before the direction is computed.
			if (Enemy.MapPosition == Vector2.Zero)
				Enemy.MapPosition = Vector2.One;

			Engine.AddDevConsoleText("StartPos:" + Enemy.MapPosition.ToString());


			// MapDir points from the enemy's map position toward the player's ship map position. A
			// NaN X in the player position makes it (1,1) instead.
			MapDir = ScreenManager.instance.CurrentCampaign.PlayerShipMapPosition - Enemy.MapPosition;
			if (float.IsNaN(ScreenManager.instance.CurrentCampaign.PlayerShipMapPosition.X))
				MapDir = Vector2.One;


			// Pushes the level centre along the normalized MapDir by the larger level side, so the
			// target lies on the player's side. For a 2000x1600 level and MapDir (3,4), the result
			// is (1000,-800) + (0.6,0.8)*2000 = (2200,800).
			Vector2 LevelCenter = new Vector2(Medusa.Engine.instance.LevelSection.Width / 2, -Medusa.Engine.instance.LevelSection.Height / 2);
			LevelCenter = LevelCenter + Vector2.Normalize(MapDir) * Math.Max(Medusa.Engine.instance.LevelSection.Width, Medusa.Engine.instance.LevelSection.Height);

			// Find waypoint for player ship
			GameObject PlayerShipWaypoint = null;
			// Picks the SpaceWaypoint nearest to that target point.
			float NearestWaypointDist = float.MaxValue;
			foreach (GameObject g in Engine.WaypointList)
			{
				if (!g.Class.SpaceWaypoint)
					continue;

				if (Vector2.Distance(g.Position, LevelCenter) < NearestWaypointDist)
				{
					PlayerShipWaypoint = g;
					NearestWaypointDist = Vector2.Distance(g.Position, LevelCenter);
				}
			}

			if (PlayerShipWaypoint != null)
			{
				// With a waypoint found, the player starts 150 units past it along MapDir.
				// Otherwise the target point itself is used.
				LevelCenter = PlayerShipWaypoint.Position + Vector2.Normalize(MapDir) * 150;
			}

			Engine.Player.Body.Position = LevelCenter;


			// In arcade mode outside the finale the player is put in space mode and no player ship
			// is built.
			if (ScreenManager.instance.CurrentCampaign.ArcadeMode && !ScreenManager.instance.CurrentCampaign.Finale)
				Medusa.Engine.instance.Player.CharPlayer.Spacemode = true;
			else
			{

				// Position players ship
				string PlayerShipFile = "Content\\Levels\\playership.xml";
				// A fresh copy is deserialized each time, so the edits below never touch shared
				// data.
				LevelSection PlayerShipSection = ProjectMercury.Util.DeserializeObject<LevelSection>(PlayerShipFile);

				// When the enemy lies to the player's right, the ship is mirrored horizontally. X
				// becomes Width - X (width 100: X 30 becomes 70), rotation is negated and the flip
				// flags of brushes and objects are toggled.
				if (MapDir.X < 0)
				{
					foreach (Entity Ent in PlayerShipSection.Entities)
					{
						Ent.Position.X = (PlayerShipSection.Width / 2 + (PlayerShipSection.Width / 2 - Ent.Position.X));
						Ent.Rotation = -Ent.Rotation;
						if (Ent.Type == EntityType.BRUSH)
						{
							Brush b = Ent as Brush;
							b.FlippedHorizontal = !b.FlippedHorizontal;
						}
						else if (Ent.Type == EntityType.OBJECT)
						{
							GameObject b = Ent as GameObject;
							b.FlippedHorizontal = !b.FlippedHorizontal;
						}
					}
				}
				foreach (Entity Ent in PlayerShipSection.Entities)
				{
					// Shifts by half the section size so the section centre sits on the player.
					// Each entity is marked PlayerStartingShip, which keeps door locking away from
					// it.
					Ent.Position = Medusa.Engine.instance.Player.Body.Position + Ent.Position + new Vector2(-PlayerShipSection.Width / 2, PlayerShipSection.Height / 2);
					Ent.PlayerStartingShip = true;
					Medusa.Engine.instance.AddEntity(Ent);
				}
			}

			// The camera is snapped to the player so it starts there.
			Medusa.Engine.instance.Camera._currentPosition = Medusa.Engine.instance.Player.Body.Position;


			// Spawn selected systems into level
			List<string> ToSpawn = new List<string>();

			// Class files are looked up under the System folder.
			for (int i = 0; i < Enemy.IncludedSystems.Count; i++)
			{
				ToSpawn.Add("System\\" + Enemy.IncludedSystems[i]);
			}

			if (ToSpawn.Count > 0)
			{
				List<GameObject> SpawnLocationList;

				// If no SYSTEM spots exist the ROOM list is used, so in that case a ROOM key must
				// exist.
				if (SpawnLocations.ContainsKey(SpawnLocationType.SYSTEM))
				{
					SpawnLocationList = SpawnLocations[SpawnLocationType.SYSTEM];
				}
				else
				{
					Medusa.Engine.instance.AddDevConsoleText("No system spawn locations!");
					SpawnLocationList = SpawnLocations[SpawnLocationType.ROOM];
				}


				for (int i = 0; i < ToSpawn.Count; i++)
				{

					// On motherships, names containing core_3 go to CORE spots when any exist;
					// every other system goes back to the SYSTEM list.
					if (Ship.Mothership)
					{
						if (SpawnLocations.ContainsKey(SpawnLocationType.CORE) && ToSpawn[i].Contains("core_3"))
							SpawnLocationList = SpawnLocations[SpawnLocationType.CORE];
						else if (SpawnLocations.ContainsKey(SpawnLocationType.SYSTEM))
							SpawnLocationList = SpawnLocations[SpawnLocationType.SYSTEM];
					}


					// Up to 100 seeded picks per system. At j == 100 the first block runs instead
					// of a pick.
					for (int j = 0; j <= 100; j++)
					{
						// If the search ran out while on the SYSTEM list, it switches to ON_WALL
						// spots and resets j. Because of the loop increment the next pick uses j =
						// 1. On any other list the loop simply ends and that system is not
						// spawned.
						if (j == 100)
						{
							if (SpawnLocations.ContainsKey(SpawnLocationType.SYSTEM) && SpawnLocationList == SpawnLocations[SpawnLocationType.SYSTEM])
							{
								Medusa.Engine.instance.AddDevConsoleText("Ran out of room for system!");
								SpawnLocationList = SpawnLocations[SpawnLocationType.ON_WALL];
								j = 0;
							}
						}
						else
						{
							GameObject RoomObj = MiscFunc.RandomElement(SpawnLocationList, Engine.Seed + i + j + 1);

							// Used spots are skipped and the pick counts as a spent try.
							if (!RoomObj.Used)
							{
								bool ConflictingSystem = false;
								foreach (GameObject System in Systems)
								{
									// For the first 50 tries, spots within 50 units of an entry
									// already in Systems are rejected. From try 50 on, that
									// distance check is dropped.
									if (Vector2.Distance(System.Position, RoomObj.Position) < 50 && j < 50)
									{
										ConflictingSystem = true;
										break;
									}
								}

								if (ConflictingSystem == false)
								{
									// On motherships, spots tagged core1 or core2 replace the
									// chosen class with a specific core system.
									if (Ship.Mothership)
									{
										if (RoomObj.Tag == "core1")
											ToSpawn[i] = "System\\core_heart";
										else if (RoomObj.Tag == "core2")
											ToSpawn[i] = "System\\core_choir";
									}

									// The spot is marked used before the body check, so a system
									// without a body still uses up the spot, and the search ends.
									GameObject System = Medusa.Engine.instance.SpawnObject(ToSpawn[i], RoomObj.Position);
									RoomObj.Used = true;

									if (System.Body == null)
										break;

									// Takes the spot's rotation, then moves back by the class
									// AnimationOffset, rotated the same way and converted to
									// simulation units.
									System.Body.Rotation = RoomObj.Rotation;
									System.Body.Position = System.Body.Position -
														   ProjectMercury.Util.RotateZ(ConvertUnits.ToSimUnits(System.Class.AnimationOffset), System.Body.Rotation);

									break;
								}
							}

						}
					}
				}
			}


			// Seeded shuffle, so the order of systems is the same for the same level seed.
			MiscFunc.Shuffle(Systems, Engine.Seed + 1);




			List<string> ToSpawnStations = new List<string>();
			// Health stations are always queued; ammo stations are queued only outside arcade
			// mode.
			for (int i = 0; i < Ship.HealthStations; i++)
			{
				ToSpawnStations.Add("Stations\\station_health");
			}
			if (!ScreenManager.instance.CurrentCampaign.ArcadeMode)
			{
				for (int i = 0; i < Ship.AmmoStations; i++)
				{
					ToSpawnStations.Add("Stations\\station_ammo");
				}
			}

			// Spawn Stations
			if (SpawnLocations.ContainsKey(SpawnLocationType.SYSTEM))
			{
				// Free SYSTEM spots, shuffled with a seed, take queued stations in order until the
				// queue is empty.
				MiscFunc.Shuffle(SpawnLocations[SpawnLocationType.SYSTEM], Medusa.Engine.instance.Seed + 213);
				foreach (GameObject g in SpawnLocations[SpawnLocationType.SYSTEM])
				{
					if (!g.Used)
					{
						string StationToSpawn = "";
						if (ToSpawnStations.Count > 0)
						{
							StationToSpawn = ToSpawnStations[0];
							ToSpawnStations.RemoveAt(0);
						}

						if (StationToSpawn == "")
							break;

						Vector2 StationPosition = g.Position;
						// Moves the station 10 units against the spot's up direction.
						StationPosition -= ProjectMercury.Util.RotateZ(new Vector2(0, 10), g.Rotation);

						GameObject Station = Medusa.Engine.instance.SpawnObject(StationToSpawn, StationPosition);
						g.Used = true;

						// Only objects of type STATION take the spot's rotation.
						if (Station.Class.Type == GameObjectType.STATION)
						{
							Station.Rotation = g.Rotation;
							if (Station.Body != null)
								Station.Body.Rotation = g.Rotation;
						}
					}
				}
			}

			// Stations that did not fit go to random ROOM spots. These spots are not marked Used.
			for (int i = 0; i < ToSpawnStations.Count; i++)
			{
				GameObject RoomObj = MiscFunc.RandomElement(SpawnLocations[SpawnLocationType.ROOM], i + 10);


				Vector2 StationPosition = RoomObj.Position;

				GameObject Station = Medusa.Engine.instance.SpawnObject(ToSpawnStations[i], StationPosition);

				if (Station.Class.Type == GameObjectType.STATION)
				{
					Station.Rotation = RoomObj.Rotation;
					if (Station.Body != null)
						Station.Body.Rotation = RoomObj.Rotation;
				}
			}


			// Door locking


			List<GameObject> LockedDoorsCloseToCore = new List<GameObject>();
			// Sorts inside doors with the nearest to a core first, using SortByCloseToCore.
			Medusa.Engine.instance.DoorsInsideList.Sort(SortByCloseToCore);

			// Locks up to LockDoorsCloseToCore of the nearest doors. Doors within 70 units of the
			// player, doors on the player ship, and doors within 10 units of one already locked
			// are skipped, but they still use up a slot.
			for (int i = 0; i < ShipClass.LockDoorsCloseToCore; i++)
			{
				if (i >= Medusa.Engine.instance.DoorsInsideList.Count)
					break;

				if (Vector2.Distance(Medusa.Engine.instance.DoorsInsideList[i].Position, Engine.instance.Player.Body.Position) < 70 || Medusa.Engine.instance.DoorsInsideList[i].PlayerStartingShip)
					continue;

				bool ToConflicting = false;
				foreach (GameObject G in LockedDoorsCloseToCore)
				{
					if (Vector2.Distance(G.Position, Medusa.Engine.instance.DoorsInsideList[i].Position) < 10)
						ToConflicting = true;
				}

				if (!ToConflicting && Medusa.Engine.instance.DoorsInsideList.Count > i)
				{
					Medusa.Engine.instance.DoorsInsideList[i].Locked = true;
					LockedDoorsCloseToCore.Add(Medusa.Engine.instance.DoorsInsideList[i]);
				}
			}

			// Possible lock inside sliding doors
			int DoorsToLock = (int)(Medusa.Engine.instance.DoorsInsideList.Count * ShipClass.DoorLockPercentage);

			for (int i = 0; i < DoorsToLock; i++)
			{
				for (int j = 0; j < 100; j++)
				{
					GameObject Door = MiscFunc.RandomElement(Medusa.Engine.instance.DoorsInsideList, Medusa.Engine.instance.Seed + i + j + 4);
					// Already locked, tagged or player-ship doors are passed over. Each lock gets
					// at most 100 tries, so fewer doors may end up locked.
					if (Door.Locked || !String.IsNullOrEmpty(Door.Tag) || Door.PlayerStartingShip)
						continue;


					bool ToConflicting = false;
					foreach (GameObject G in LockedDoorsCloseToCore)
					{
						if (Vector2.Distance(G.Position, Door.Position) < 10)
							ToConflicting = true;
					}


					if (!ToConflicting)
					{
						Door.Locked = true;
						LockedDoorsCloseToCore.Add(Door);
						break;
					}
				}
			}

			// Possible lock outside doors

			int DoorsToLock2 = (int)(Medusa.Engine.instance.DoorsOutsideList.Count * ShipClass.DoorLockPercentage);

			// Outside doors use the same share with a different seed offset, and without the tag
			// or spacing checks.
			for (int i = 0; i < DoorsToLock2; i++)
			{
				for (int j = 0; j < 100; j++)
				{
					GameObject Door = MiscFunc.RandomElement(Medusa.Engine.instance.DoorsOutsideList, Medusa.Engine.instance.Seed + i + j + 5);
					if (Door.Locked || Door.PlayerStartingShip)
						continue;

					Door.Locked = true;
					break;
				}
			}


			// Artifact pickup
			if (ScreenManager.instance.CurrentCampaign.ArcadeMode && !ScreenManager.instance.CurrentCampaign.Finale)
			{
				// Arcade mode outside the finale spawns at most one artifact pod. The pod takes
				// the first shuffled artifact with no objective, not yet unlocked or seen, not
				// special, and whose RogueLevel equals the current wave.
				List<ArtifactClass> ArtifactList = new List<ArtifactClass>(Classes.ArtifactClasses.Values);

				MiscFunc.Shuffle(ArtifactList, Medusa.Engine.instance.Seed);

				foreach (ArtifactClass A in ArtifactList)
				{
					if (A.Objective == null &&
						!ScreenManager.instance.Profile.ArtifactSave.UnlockedArtifacts.Contains(A.File) &&
						!ScreenManager.instance.CurrentCampaign.SeenArtifacts.Contains(A.File) && !A.Special &&
						A.RogueLevel == ScreenManager.instance.CurrentCampaign.WaveNumber)
					{


						// An artifact with requirements is kept only if at least one required name
						// matches an unlocked one, compared with the Rogue prefixes removed.
						// Otherwise the flag stays true and the artifact is skipped.
						if (A.RequiredArtifacts != null && A.RequiredArtifacts.Count > 0)
						{
							bool HasRequiedArtifact = true;
							foreach (string R in A.RequiredArtifacts)
							{
								string ReqArValue = R.Replace("Rogue//", "").Replace(@"Rogue\", "");

								foreach(string U in ScreenManager.instance.Profile.ArtifactSave.UnlockedArtifacts)
								{
									string UnlockedValue = U.Replace("Rogue//", "").Replace(@"Rogue\", "");
									if (UnlockedValue == ReqArValue)
										HasRequiedArtifact = false;
								}

							}

							if (HasRequiedArtifact)
								continue;
						}

						var Spawner = new SpawnType();
						Spawner.Classfile = "Stations\\artifact_pod";
						Spawner.Object = true;
						Spawner.MinDistanceToAnotherOne = 40;
						Spawner.LocationType = SpawnLocationType.ON_WALL;

						// SpawnSpawnType also returns the entity when it found no spot, and then
						// the entity is not added to the engine.
						Entity NewE = SpawnSpawnType(Spawner, Medusa.Engine.instance.Seed + 123, false);
						NewE.GameObject.ArtifactPickup = A.File;
						break;
					}
				}
			}


			// Random spawns
			int SeedOffset = 0;
			// Each usable spawn type spawns Amount plus a seeded random extra up to RandomAmount,
			// scaled by the ship's SpawnMultiply and truncated. For example, 3 + 1.7 gives 4, and
			// times 1.5 gives 6. Only types that actually spawn move SeedOffset on by 100.
			foreach (SpawnType Type in ShipClass.SpawnTypes)
			{
				if (Type.CanUseSpawnType())
				{
					int SpawnAmount = Type.Amount + (int)MiscFunc.RandomBetween(Medusa.Engine.instance.Seed + SeedOffset, 0, Type.RandomAmount);
					SpawnAmount = (int)((float)SpawnAmount * Ship.SpawnMultiply);

					if (!SpawnLocations.ContainsKey(Type.LocationType))
					{
						Medusa.Engine.instance.AddDevConsoleText("Could not find locationtype: " + Type.LocationType.ToString());
						continue;
					}

					for (int j = 0; j < SpawnAmount; j++)
					{
						SpawnSpawnType(Type, Medusa.Engine.instance.Seed + SeedOffset + j*10, false);
					}


					SeedOffset += 100;
				}
			}

			// Counts every locked door, including any locked by random spawns, and marks each one
			// LockedAtStart. SetupFunctions uses that mark to relock these doors later.
			int LockedDoors = 0;
			foreach (GameObject GameObject in Medusa.Engine.instance.DoorsList)
			{
				if (GameObject.Locked)
				{
					LockedDoors++;
					GameObject.LockedAtStart = true;
				}
			}





			// For every locked door create a tech pickup to unlock that door

			var Spawner2 = new SpawnType();
			// Arcade mode spawns weapon pods where other modes spawn tech advances.
			Spawner2.Classfile = ScreenManager.instance.CurrentCampaign.ArcadeMode ? "Stations\\weapon_pod" : "Stations\\techadvance";
			Spawner2.Object = true;
			Spawner2.MinDistanceToAnotherOne = 40;
			Spawner2.LocationType = SpawnLocationType.ON_WALL;

			// Tech pickups already in the level are subtracted from the enemy's TechAdvanceNum
			// outside arcade mode. The AccessAll config drops the count to zero.
			int Num = Enemy.TechAdvanceNum;
			foreach (GameObject GameObject in Medusa.Engine.instance.GameObjectsList)
			{
				if (GameObject.Class.Type == GameObjectType.TECH_PICKUP)
				{
					if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
						Engine.AddDevConsoleText("Tech pickup in rogue mode! this should not happen");
					else
						Num--;
				}
			}

			if (!ScreenManager.instance.CurrentCampaign.ArcadeMode && ScreenManager.instance.GameConfig.AccessAll)
				Num = 0;

			for (int i = 0; i < Num; i++)
			{
				// Continues from the last SeedOffset with a step of 9, so these seeds differ from
				// those of the random spawns.
				SpawnSpawnType(Spawner2, Medusa.Engine.instance.Seed + SeedOffset + i * 9, false);
			}




			// Spawn terminals
			// Makes it easier to open region doors
			var Spawner3 = new SpawnType();
			Spawner3.Classfile = "Stations\\terminal";
			Spawner3.Object = true;
			Spawner3.MinDistanceToAnotherOne = 40;
			Spawner3.LocationType = SpawnLocationType.ON_WALL;

			// Terminals scale with the locked doors, cut to three quarters in arcade mode,
			// truncating each time. For example, 8 doors at 0.5 gives 4, and arcade mode gives 3.
			LockedDoors = (int)(LockedDoors * ShipClass.TerminalMultiply);

			if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
				LockedDoors = (int)(LockedDoors * 0.75f);

			for (int i = 0; i < LockedDoors; i++)
			{
				SpawnSpawnType(Spawner3, Medusa.Engine.instance.Seed + SeedOffset + i * 10, false);
			}


			// Only now can alarms and shields link, and this loop links them once over the
			// shuffled system list.
			LevelStarted = true;

			foreach (GameObject GameObject in Systems)
			{
				if (GameObject.Class.Type == GameObjectType.SYSTEM_ALARM)
					AssignAlarm(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_SHIELD)
					AssignShield(GameObject);
			}

		}



		// Take a spawn type and spawns it
		public Entity SpawnSpawnType(SpawnType SpawnType, int Seed, bool UseWarpSpawner = false)
		{
			GameObject Spawn = null;


			// A spawn type without a location type spawns nothing and returns null.
			if (SpawnType.LocationType == SpawnLocationType.NONE)
			{
				Engine.instance.AddDevConsoleText("No location type set for spawn type");
				return null;
			}


			Entity NewEnt;

			// Objects are built from a class file. Characters start wandering and need an existing
			// character class, otherwise null is returned.
			if (SpawnType.Object)
			{
				NewEnt = new GameObject();
				(NewEnt as GameObject).Classfile = SpawnType.Classfile;
			}
			else
			{
				NewEnt = new Character();
				(NewEnt as Character).Classname = SpawnType.Classfile;
				(NewEnt as Character).AIState = AIState.WANDER;

				if (!Classes.CharacterClasses.ContainsKey(SpawnType.Classfile))
				{
					Engine.instance.AddDevConsoleText("Missing class file:" + SpawnType.Classfile);
					return null;
				}
			}

			// Each of up to 50 attempts picks a spot and a position, then checks it. A failed
			// check sets Spawn to null so the loop tries again.
			const int MaxRandomTries = 50;
			int RandomTries = 0;
			do
			{
				RandomTries++;


				// CloseToCore sorts the shared location list by core distance and takes the first
				// spot used fewer than 3 times. If every spot examined (up to 100) is at 3, the
				// last one examined is used anyway.
				if (SpawnType.CloseToCore)
				{
					SpawnLocations[SpawnType.LocationType].Sort(SortByCloseToCore);
					for (int i = 0; i < 100; i++)
					{

						if (SpawnLocations[SpawnType.LocationType].Count - 1 < i)
							break;

						Spawn = SpawnLocations[SpawnType.LocationType][i];

						if (Spawn.UsedAmount < 3)
							break;
					}
				}
				else
				{
					// Up to 100 seeded picks for an unused spot. If all picks are used spots, the
					// last pick is kept.
					for (int i = 0; i < 100; i++)
					{
						Spawn = MiscFunc.RandomElement(SpawnLocations[SpawnType.LocationType], Seed + RandomTries + i * 10);
						if (!Spawn.Used)
							break;
					}
				}


				// Wall spots pass their orientation on to the new entity.
				if (Spawn.Class.SpawnLocationType == SpawnLocationType.ON_WALL || Spawn.Class.SpawnLocationType == SpawnLocationType.OUTSIDE_WALL)
					NewEnt.Rotation = Spawn.Rotation;

				if (Spawn.LocationEntities == null)
					Spawn.LocationEntities = new List<Entity>();

				// The position is random within the spot's rectangle, rotated with the spot. Both
				// axes draw from the same seed, Seed + RandomTries.
				Vector2 RandomizedPosition = new Vector2(MiscFunc.RandomBetween(Seed + RandomTries, -Spawn.Width / 2, Spawn.Width / 2), MiscFunc.RandomBetween(Seed + RandomTries, -Spawn.Height / 2, Spawn.Height / 2));
				NewEnt.Position = Spawn.Position + ProjectMercury.Util.RotateZ(RandomizedPosition, Spawn.Rotation);


				// Rejects positions within 5 units of an entity placed earlier at the same spot.
				bool TooCloseEnt = false;
				foreach (Entity Ent in Spawn.LocationEntities)
				{
					if (Vector2.Distance(Ent.Position, NewEnt.Position) < 5f)
						TooCloseEnt = true;
				}


				// A MinDistanceToSystem of zero turns this check off.
				if (SpawnType.MinDistanceToSystem != 0)
				{
					foreach (GameObject System in Systems)
					{
						if (Vector2.Distance(System.Position, NewEnt.Position) < SpawnType.MinDistanceToSystem)
						{
							TooCloseEnt = true;
							break;
						}
					}
				}

				// Rejects positions too close to an existing entity of the same class. Objects are
				// compared by Classfile, characters by Classname.
				if (SpawnType.MinDistanceToAnotherOne != 0)
				{
					if (NewEnt.Type == EntityType.OBJECT)
					{
						foreach (GameObject Object in Medusa.Engine.instance.GameObjectsList)
						{
							if (Object.Classfile == SpawnType.Classfile && Vector2.Distance(Object.Position, NewEnt.Position) < SpawnType.MinDistanceToAnotherOne)
							{
								TooCloseEnt = true;
								break;
							}
						}
					}
					else if (NewEnt.Type == EntityType.CHARACTER)
					{
						foreach (Character Char in Medusa.Engine.instance.CharacterList)
						{
							if (Char.Classname == SpawnType.Classfile && Vector2.Distance(Char.Position, NewEnt.Position) < SpawnType.MinDistanceToAnotherOne)
							{
								TooCloseEnt = true;
								break;
							}
						}
					}

				}





				// A rejection bumps the spot's UsedAmount for CloseToCore, so the sort loop moves
				// past it on later attempts.
				if (TooCloseEnt)
				{
					if (SpawnType.CloseToCore)
						Spawn.UsedAmount++;

					Spawn = null;
				}



				// For wall spawns, two points are tested at full and quarter class height along
				// the entity's up direction. A brush fixture at either point means a wall is in
				// the way, and the spot is rejected.
				if (Spawn != null && NewEnt.Type == EntityType.CHARACTER)
				{
					if (SpawnType.LocationType == SpawnLocationType.ON_WALL || SpawnType.LocationType == SpawnLocationType.OUTSIDE_WALL)
					{
						if (Classes.CharacterClasses.ContainsKey(SpawnType.Classfile))
						{
							float H = Classes.CharacterClasses[SpawnType.Classfile].Height;


							List<Fixture> TestPointsAbove = Medusa.Engine.instance.World.TestPointAll(NewEnt.Position - ProjectMercury.Util.RotateZ(new Vector2(0, H), NewEnt.Rotation), TestPoints);
							TestPointsAbove.AddRange(Medusa.Engine.instance.World.TestPointAll(NewEnt.Position - ProjectMercury.Util.RotateZ(new Vector2(0, H * 0.25f), NewEnt.Rotation), Nemesis.TestPointsAbove));


							foreach (Fixture F in TestPointsAbove)
							{
								if (F.Body.UserData.Type == EntityType.BRUSH)
								{
									if (SpawnType.CloseToCore)
										Spawn.UsedAmount++;

									Spawn = null;
									break;
								}
							}
						}
					}
				}

							

				if (Spawn != null && NewEnt.Type == EntityType.OBJECT)
				{
					if (SpawnType.LocationType == SpawnLocationType.ON_WALL || SpawnType.LocationType == SpawnLocationType.OUTSIDE_WALL)
					{
						if (Classes.GameObjectClasses.ContainsKey(SpawnType.Classfile))
						{
							float H = Classes.GameObjectClasses[SpawnType.Classfile].Height;

							// A class height of zero is treated as 4 for the wall test.
							if(H==0)
								H = 4;


							List<Fixture> TestPointsAbove = Medusa.Engine.instance.World.TestPointAll(NewEnt.Position - ProjectMercury.Util.RotateZ(new Vector2(0, H), NewEnt.Rotation), TestPoints);
							TestPointsAbove.AddRange(Medusa.Engine.instance.World.TestPointAll(NewEnt.Position - ProjectMercury.Util.RotateZ(new Vector2(0, H*0.25f), NewEnt.Rotation), Nemesis.TestPointsAbove));


							foreach (Fixture F in TestPointsAbove)
							{
								if (F.Body.UserData.Type == EntityType.BRUSH)
								{
									if (SpawnType.CloseToCore)
										Spawn.UsedAmount++;

									Spawn = null;
									break;
								}
							}
						}
					}
				}
			} while (Spawn == null && RandomTries < MaxRandomTries);





			// On success the entity keeps its start position, and the spot is marked used and
			// records the entity so later spawns keep their distance.
			if (Spawn != null)
			{

				NewEnt.StartPosition = NewEnt.Position;




				Spawn.Used = true;
				Spawn.UsedAmount++;
				Spawn.LocationEntities.Add(NewEnt);

				if (NewEnt.Type == EntityType.CHARACTER)
				{
					// Optional start states override the defaults set above.
					if (SpawnType.CharacterStartState != CharacterState.NONE)
						(NewEnt as Character).State = SpawnType.CharacterStartState;
				}
				if (NewEnt.Type == EntityType.CHARACTER)
				{
					if (SpawnType.CharacterStartAIState != AIState.NONE)
						(NewEnt as Character).AIState = SpawnType.CharacterStartAIState;
				}


				// Compares squared distances, so a ViewDistance of 100 means 10000. Spawns out of
				// view skip the warp effect and appear directly.
				if (UseWarpSpawner)
				{
					float Distance = Vector2.DistanceSquared(NewEnt.StartPosition, Medusa.Engine.instance.Camera._currentPosition);
					if (Distance > Math.Pow(ScreenManager.instance.ViewDistance, 2f))
						UseWarpSpawner = false;
				}


				GameObject WarpSpawner = null;
				if (UseWarpSpawner)
				{
					// The warp spawner carries the entity and the seed and is added in its place.
					WarpSpawner = new GameObject();
					WarpSpawner.Classfile = "Spawn\\warp_spawner";
					WarpSpawner.WarpEntitySeed = Seed;
					WarpSpawner.WarpEntityToSpawn = NewEnt;
					WarpSpawner.Position = NewEnt.Position;
					WarpSpawner.WarpSpawnerScale = 0.7f;


					Medusa.Engine.instance.AddEntity(WarpSpawner);
				}
				else
					Medusa.Engine.instance.AddEntity(NewEnt);


				// Wall spots snap the entity to the wall now, or leave that to the warp spawner
				// through WarpPositionOnWall.
				if (Spawn.Class.SpawnLocationType == SpawnLocationType.ON_WALL || Spawn.Class.SpawnLocationType == SpawnLocationType.OUTSIDE_WALL)
				{
					if (!UseWarpSpawner)
						PositionOnWallEntity(NewEnt, Seed);
					else
						WarpSpawner.WarpPositionOnWall = true;
				}


			}
			else
				Medusa.Engine.instance.AddDevConsoleText("No spawns locations left");

			// Returns the entity even when no spot was found; the early exits above return null.
			return NewEnt;
		}

		// Position entity to the nearest wall while accounting for sprite/bone offsets
		public void PositionOnWallEntity(Entity NewEnt, int Seed)
		{
			// The ray runs from 5 units above the entity to 7 units below it, using its own
			// rotation, and leaves out its own body. The end point uses the body's rotation when
			// the entity has a body.
			Vector2 StartRaycastPos = NewEnt.Position + ProjectMercury.Util.RotateZ(new Vector2(0, -5), NewEnt.Rotation);
			float NewEntRot = NewEnt.Rotation;
			if (NewEnt.Body != null)
				NewEntRot = NewEnt.Body.Rotation;

			Vector2 Hit = Medusa.Engine.instance.Raycast(StartRaycastPos,
														 NewEnt.Position + ProjectMercury.Util.RotateZ(new Vector2(0, 7), NewEntRot), NewEnt.Body);




			Vector2 Offset = Vector2.Zero;

			// Characters are pulled back from the hit point by their animation offset. Pickets use
			// 40% of it, while Jockeys and Bombers use fixed offsets.
			if (NewEnt.Type == EntityType.CHARACTER)
			{
				Vector2 AnimOffset = NewEnt.Character.Class.AnimationOffset;

				if (NewEnt.Character.Class.Type == CharacterType.Picket)
					AnimOffset *= 0.4f;

				if (NewEnt.Character.Class.Type == CharacterType.Jockey)
					AnimOffset = new Vector2(0, 160);

				if (NewEnt.Character.Class.Type == CharacterType.Bomber)
					AnimOffset = new Vector2(0, 23);



				Offset = ConvertUnits.ToSimUnits(ProjectMercury.Util.RotateZ(AnimOffset, NewEnt.Rotation));
			}
			else if (NewEnt.Type == EntityType.OBJECT)
			{
				// Tripwires and fire hazards get a seeded even chance to be rotating wall objects,
				// except on tutorial ship options.
				if (NewEnt.GameObject.Class.Type == GameObjectType.TRIPWIRE || NewEnt.GameObject.Class.Type == GameObjectType.FIREHAZARD)
				{
					if (ScreenManager.instance.LastEnemyOption == null || ScreenManager.instance.LastEnemyOption.ShipOption == null || !ScreenManager.instance.LastEnemyOption.ShipOption.Tutorial)
					{
						NewEnt.GameObject.RotatingWallObject = MiscFunc.RandomBetween(Seed, 0, 1) < 0.5f;
					}
				}
			}

			// A zero hit vector counts as no hit, and the entity is left where it was.
			if (Hit != Vector2.Zero)
			{
				if (NewEnt.Body == null)
					NewEnt.Position = Hit - Offset;
				else
					NewEnt.Body.Position = Hit - Offset;
			}

		}


		// Assign a core to be alarmed by an alarm system
		public void AssignAlarm(GameObject alarm)
		{
			// Does nothing until StartLevel has finished, so calls from SetupFunctions during
			// level setup have no effect.
			if (!LevelStarted)
				return;

			bool CurrentlyAlarming = false;
			bool AllCoresAlarmed = false;

			GameObject PreviouslyAlarming = null;

			// Becomes true as soon as any single core has an alarm.
			foreach (GameObject C in Cores)
			{
				if (C.AlarmBy != null)
					AllCoresAlarmed = true;
			}

			// Finds the system this alarm is currently guarding, if any.
			foreach (GameObject E in Systems)
			{
				if (E.AlarmBy == alarm)
				{
					CurrentlyAlarming = true;
					PreviouslyAlarming = E;
					break;
				}
			}

			// A failsafe alarm that inherited a preferred target goes straight back to that
			// target.
			if (alarm.IsFailsafe && alarm.AlarmByPreference != null)
			{
				alarm.AlarmByPreference.AlarmBy = alarm;
				return;
			}

			// While no core is alarmed, the alarm leaves its old target and takes the first
			// unalarmed core.
			if (!AllCoresAlarmed)
			{
				if (PreviouslyAlarming != null)
					PreviouslyAlarming.AlarmBy = null;

				foreach (GameObject C in Cores)
				{
					if (C.AlarmBy == null)
					{
						C.AlarmBy = alarm;
						break;
					}
				}
			}
			else if (!CurrentlyAlarming)
			{
				// Otherwise an idle alarm takes a random unalarmed system other than itself. The
				// shuffle uses the shared random source, not the level seed.
				List<GameObject> L = new List<GameObject>(Systems);

				MiscFunc.Shuffle(L, MiscFunc.mRandom.Next());

				foreach (GameObject C in L)
				{
					if (C.AlarmBy == null && C != alarm)
					{
						if (!(ScreenManager.instance.CurrentCampaign.ArcadeMode && C.Class.Type == GameObjectType.SYSTEM_REPAIR))  // No alarming repair station in arcade mode
						{
							C.AlarmBy = alarm;
							break;
						}
					}
				}
			}
		}

		// Assign a core or system to be shielded by a shield system
		public void AssignShield(GameObject shield)
		{
			// Does nothing until StartLevel has finished.
			if (!LevelStarted)
				return;

			bool CurrentlyShielding = false;
			bool AllCoresShielded = false;

			GameObject PreviouslyShielding = null;

			// A mothership counts its cores as covered only when every core has a shield; other
			// ships count them as covered once any core has one. For example, with 3 cores and 2
			// shielded, a mothership's next shield goes to the third core.
			if (Ship.Mothership)
			{
				AllCoresShielded = true;
				foreach (GameObject C in Cores)
				{
					if (C.ShieldedBy == null)
						AllCoresShielded = false;
				}
			}
			else
			{
				foreach (GameObject C in Cores)
				{
					if (C.ShieldedBy != null)
						AllCoresShielded = true;
				}
			}


			foreach (GameObject E in Systems)
			{
				if (E.ShieldedBy == shield)
				{
					CurrentlyShielding = true;
					PreviouslyShielding = E;
					break;
				}
			}

			// A failsafe shield that inherited a preferred target goes straight back to that
			// target.
			if (shield.IsFailsafe && shield.ShieldedByPreference != null)
			{
				shield.ShieldedByPreference.ShieldedBy = shield;
				return;
			}


			// While cores still need cover, the shield leaves its old target and takes the first
			// unshielded core.
			if (!AllCoresShielded)
			{
				if (PreviouslyShielding != null)
					PreviouslyShielding.ShieldedBy = null;

				foreach (GameObject C in Cores)
				{
					if (C.ShieldedBy == null)
					{
						C.ShieldedBy = shield;
						break;
					}
				}

			}
			else if (!CurrentlyShielding)
			{
				// Otherwise an idle shield takes a random unshielded system that is neither itself
				// nor another shield.
				List<GameObject> L = new List<GameObject>(Systems);
				MiscFunc.Shuffle(L, MiscFunc.mRandom.Next());
				foreach (GameObject C in L)
				{
					if (C.ShieldedBy == null && C != shield && C.Class.Type != GameObjectType.SYSTEM_SHIELD)
					{
						if (!(ScreenManager.instance.CurrentCampaign.ArcadeMode && C.Class.Type == GameObjectType.SYSTEM_REPAIR))  // No shielding repair station in arcade mode
						{
							C.ShieldedBy = shield;
							break;
						}
					}
				}
			}
		}


		/// <summary>
		/// Registers each object by class type in its typed list after the base setup. Alarms and
		/// shields try to link here, which only works once LevelStarted is true.
		/// </summary>
		public override void SetupFunctions(Entity Ent)
		{
			base.SetupFunctions(Ent);

			if (Ent.Type == EntityType.OBJECT)
			{
				GameObject GameObject = (GameObject)Ent;

				if (GameObject.Class.Type == GameObjectType.CORE)
					Cores.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_ALARM)
				{
					HadAlarmSystem = true;
					Alarms.Add(GameObject);
					AssignAlarm(GameObject);
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_DOOR)
				{
					// A door system that appears after the game has started relocks every door
					// locked at level start that has fixtures, and moves it back to its start
					// position.
					if (Engine.instance.StartedGame)
					{
						foreach (GameObject LockedDoors in Engine.instance.DoorsList)
						{
							if (LockedDoors.Body.FixtureList != null && LockedDoors.LockedAtStart)
							{

								LockedDoors.Locked = true;
								LockedDoors.Body.Position = LockedDoors.StartPosition;
							}
						}
					}

					DoorSystems.Add(GameObject);
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_FACTORY)
					Factories.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_SENTRY)
				{
					HadSentrySystem = true;
					SentrySystems.Add(GameObject);
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_SHIELD)
				{
					Shields.Add(GameObject);
					AssignShield(GameObject);
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_JAMMER)
				{
					HadJammerSystem = true;
					Jammers.Add(GameObject);
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_REPAIR)
					RepairSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_DRONEREPAIR)
					DroneRepairSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_FLAKCANNON)
				{
					HadFlakSystem = true;
					FlakCannonSystems.Add(GameObject);
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_DRONEHEALTH)
					DroneHealthSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_DESTRUCT)
					DestructSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_FAILSAFE)
					FailsafeSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_TANKER)
					TankerSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_SHUFFLE)
					ShuffleSystems.Add(GameObject);
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_HAZARD)
				{
					HazardSystems.Add(GameObject);
					HadHazardSystem = true;
				}
				else if (GameObject.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
					AdvancedFactories.Add(GameObject);



				// System objects are also grouped by codename and added to Systems.
				if (GameObject.Class.System)
				{

					if (!SystemsByCodename.ContainsKey(GameObject.Class.Codename))
					{
						SystemsByCodename.Add(GameObject.Class.Codename, new List<GameObject>());
					}

					SystemsByCodename[GameObject.Class.Codename].Add(GameObject);
					Systems.Add(GameObject);
				}


			}
		}


		// Sorting by closeness to core for spawns
		public int SortByCloseToCore(Entity A, Entity B)
		{
			// Ranks by distance to the nearest core. With no cores both values are float.MaxValue
			// and compare equal.
			float Closeness1 = float.MaxValue;
			foreach (GameObject C in Cores)
			{
				if (Vector2.Distance(A.Position, C.Position) < Closeness1)
					Closeness1 = Vector2.Distance(A.Position, C.Position);
			}

			float Closeness2 = float.MaxValue;
			foreach (GameObject C in Cores)
			{
				if (Vector2.Distance(B.Position, C.Position) < Closeness2)
					Closeness2 = Vector2.Distance(B.Position, C.Position);
			}

			// The difference is truncated to an int, so distances less than 1 unit apart compare
			// equal; for example, 10.4 and 10.9 give 0.
			return (int)(Closeness1 - Closeness2);
		}


		// Called when system is destroyed
		public void SystemBreak(Entity Ent)
		{
			GameObject System = Ent.GameObject;

			GameObject NewFailsafe = null;

			// Destroy systems renderables children
			if (System.Children != null)
			{
				// Child renderables are removed together with the system.
				foreach (GameObject Ob in System.Children)
				{
					Engine.instance.RemoveEntity(Ob);
				}
			}

			Engine.instance.PlaySound("UI_ST_SystemDestroyed", Ent, 0f, true);


			// The system is added to BrokenSystems before RemoveSystem runs, so it stays available
			// for repair.
			BrokenSystems.Add(System);

			// Kaboom
			Engine.instance.PlaySound("FX_M_Blast_System", Ent);



			// Console message for killing system
			string Code = System.Class.Displayname + " Neutralized";
			if (System.IsFailsafe)
				Code = "Failsafe Neutralized";
			else
			{
				// The codename group still holds this system at this point, so a group of 3
				// reports 2 left.
				if (!String.IsNullOrEmpty(System.Class.Codename) && SystemsByCodename.ContainsKey(System.Class.Codename))
				{
					if (SystemsByCodename[System.Class.Codename].Count > 1)
						Code += " - " + (SystemsByCodename[System.Class.Codename].Count - 1).ToString() + " left";
				}
				else
					Engine.instance.AddDevConsoleText("Could not find system list for: " + System.Classfile);
			}
			Engine.instance.AddConsoleText(Code, false, true);

			// Radio announcements
			if (System.IsFailsafe)
				ScreenManager.instance.PlayUIVoiceSound("FailSafeSystem", true, "Neutralized", 1.6);
			else
				ScreenManager.instance.PlayUIVoiceSound(System.Class.VoiceUIName, true, "Neutralized", System.Class.VoiceUINameTime);

			// Remove hazard mines
			if (System.Class.Type == GameObjectType.SYSTEM_HAZARD)
			{
				// Destroying a hazard system removes every hazard mine in the level.
				foreach (GameObject Object in Medusa.Engine.instance.GameObjectsList)
				{
					if (Object.Class.Type == GameObjectType.HAZARD_MINE)
					{
						Medusa.Engine.instance.RemoveEntity(Object);
					}
				}
			}


			// Runs before the failsafe and objective code, so Systems and Cores already exclude
			// this system below.
			RemoveSystem(System);



			// Failsafe system actuation
			if (FailsafeSystems.Count > 0)
			{
				// Breaking a non-core, non-failsafe system turns the first failsafe into a copy of
				// the broken system, at the failsafe's position and marked IsFailsafe.
				if( System.Class.Type != GameObjectType.CORE )
				{
					GameObject Failsafe = FailsafeSystems[0];

					if (!System.IsFailsafe)
					{
						RemoveSystem(Failsafe);
						Engine.instance.RemoveEntity(Failsafe);

						NewFailsafe = new GameObject();
						NewFailsafe.Classfile = System.Classfile;
						NewFailsafe.Position = Failsafe.Position;
						NewFailsafe.Rotation = Failsafe.Rotation;
						NewFailsafe.IsFailsafe = true;

						// Clears links to the old failsafe and records which systems the broken
						// one alarmed or shielded, so the new failsafe can take them over. This
						// has to run before the clearing loop below.
						foreach (GameObject S in Systems)
						{
							if (S.AlarmBy == Failsafe)
								S.AlarmBy = null;
							if (S.ShieldedBy == Failsafe)
								S.ShieldedBy = null;

							if (S.AlarmBy == System)
								NewFailsafe.AlarmByPreference = S;
							if (S.ShieldedBy == System)
								NewFailsafe.ShieldedByPreference = S;
						}

					}
				}
			}

			// Destruct explosions
			if (DestructSystems.Count > 0)
			{
				// Every break while a destruct system remains spawns an explosion at the system's
				// effects bone, except for the break of the last core.
				if (System.Class.Type == GameObjectType.CORE && Cores.Count <= 0)
				{
					// No destruct effect when core is destroyed
				}
				else
				{
					GameObject Destruct = new GameObject();

					// Find where to position destruct effect

					Destruct.Position = SpineFunc.GetBonePosition(System, SystemsFunc.GetEffectsBone(System));

					Destruct.Classfile = "Hazards\\destruct_explosion";
					Destruct.Layer = Layer.FOREGROUND;


					Engine.instance.AddEntity(Destruct);
				}
			}




			if (Enemy != null)
			{


				foreach (AdditionalObjective AO in Enemy.Objectives)
				{
					// An objective tied to this codename can no longer be completed.
					if (!String.IsNullOrEmpty(AO.NoSystem))
					{
						if (AO.NoSystem == System.Class.Codename)
						{
							AO.CanBeComplete = false;
							AO.Complete = false;
						}
					}
					else if (AO.ObjectiveType == ObjectiveType.KeepNumSystems)
					{
						// Kills count only while cores remain. The objective fails once Systems
						// plus Broken minus kills drops below NumSystemsToKeep; for example, 5 + 1
						// - 1 = 5 fails a keep of 6.
						if (Cores.Count > 0)
						{
							AO.SystemKillCount++;

							if (Systems.Count + BrokenSystems.Count - AO.SystemKillCount < AO.NumSystemsToKeep)
							{
								AO.Complete = false;
								AO.CanBeComplete = false;
							}
						}
					}
				}
			}

			// Clear alarm and shield
			foreach (GameObject Ch in Systems)
			{
				// Releases every system that this one alarmed or shielded.
				if (Ch.AlarmBy == System)
				{
					Ch.AlarmBy = null;
					Ch.HighlightDescDirty = true;
				}
				if (Ch.ShieldedBy == System)
				{
					Ch.ShieldedBy = null;
					Ch.HighlightDescDirty = true;
				}
			}

			// The new failsafe joins the level only after the old links have been cleared.
			if (NewFailsafe != null)
			{
				Engine.instance.AddEntity(NewFailsafe);

				FailsafeSystems.Add(NewFailsafe);
				Engine.instance.AddConsoleText("Failsafe changed to " + NewFailsafe.Class.Displayname);
				Engine.instance.PlaySound("UI_ST_System_Notification", NewFailsafe);
			}

		}



		public void RemoveSystem(GameObject Object)
		{
			// Core destroyed
			if (Object.Class.Type == GameObjectType.CORE)
			{
				bool AllCoresDestroyed = false;
				if (Object.Class.Type == GameObjectType.CORE)
					Cores.Remove(Object);
				// Losing the last core ends the level.
				if (Cores.Count == 0)
					AllCoresDestroyed = true;


				if (AllCoresDestroyed)
				{
					// Destroying a mothership's last core completes the mode being played and
					// unlocks its special artifact. The trigger is added only when no dialog event
					// is queued.
					if (Ship.Mothership)
					{
						if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
						{
							ScreenManager.instance.Profile.RoguemodeComplete = true;

							ScreenManager.instance.UnlockArtifact("Special\\manifest", false);
						}
						else
						{
							ScreenManager.instance.Profile.CampaignComplete = true;

							ScreenManager.instance.UnlockArtifact("Special\\fuelrod", false);
						}


						if( ScreenManager.instance.DialogEvents.Count == 0 )
							ScreenManager.instance.CurrentCampaign.AddTrigger("cryptarkcore_destroyed");
					}
					else
					{
						ScreenManager.instance.CurrentCampaign.AddTrigger("core_destroyed");
					}


					// Kill all enemy characters
					foreach (Character Character in Engine.instance.CharacterList)
					{
						// Non-player characters within 120 units of the player get negative
						// health.
						if (Character.Player || Vector2.Distance(Character.Position, Engine.instance.Player.Position) >= 120)
							continue;

						Character.Health = -1;
					}

					// Remove all projectiles
					foreach (GameObject GameObject in Engine.instance.GameObjectsList)
					{
						if (GameObject.Projectile)
						{
							Engine.instance.RemoveEntity(GameObject);
						}
						else if (GameObject.Class.Type == GameObjectType.HAZARD_MINE)
						{
							GameObject.Health = 0;
						}
					}




					// Update ends the level 7 seconds of real time after this.
					Engine.instance.EndedGame = true;
					Engine.instance.EndedGameTime = Engine.instance.RealTime;
				}

			}
			// System::sentry destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_SENTRY)
			{
				SentrySystems.Remove(Object);
			}
			// System::door destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_DOOR)
			{
				DoorSystems.Remove(Object);

				// Destroying any door system unlocks every door and unseals the core doors.
				foreach (GameObject G in Engine.instance.DoorsList)
				{
					G.Locked = false;

					if (G.Class.CoreDoor)
						G.Sealed = false;
				}
			}
			// System::shield destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_SHIELD)
			{
				Shields.Remove(Object);
			}
			// System::alarm destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_ALARM )
			{
				// Removes the alarm effects shown above the systems this alarm guarded.
				foreach (GameObject Cs in Systems)
				{
					if (Cs.AlarmBy == Object)
					{
						// Clear out alarmed texts above systems
						if (Cs.AlarmedByEffects != null)
						{
							Engine.instance.RemoveEntity(Cs.AlarmedByEffects);
							Cs.AlarmedByEffects = null;
						}
					}
				}

				Alarms.Remove(Object);
			}
			// System::factory destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_FACTORY)
			{
				Factories.Remove(Object);



				// Factories flagged for it take down every character they produced.
				if (Object.Class.FactoryKillCreationsOnDestroy)
				{
					// Kill all creations
					foreach (Character Character in Engine.instance.CharacterList)
					{
						if (Character.OriginFactory == Object)
							Character.Health = -1;
					}
				}
			}
			// System::jammer destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_JAMMER)
				Jammers.Remove(Object);
			// System::repair destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_REPAIR)
				RepairSystems.Remove(Object);
			// System::flakcannon destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_FLAKCANNON)
				FlakCannonSystems.Remove(Object);
			// System::dronehealth destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_DRONEHEALTH)
			{
				DroneHealthSystems.Remove(Object);

				// Lower health of all enemies
				foreach (Character C in Engine.instance.CharacterList)
				{
					if (C.Player)
						continue;


					// Lowers each enemy's health to the new cap with one fewer drone health
					// system; health under the cap is left alone.
					if (C.Health > C.Class.Health + DroneHealthSystems.Count * C.Class.Health * DroneHealthScale)
						C.Health = C.Class.Health + DroneHealthSystems.Count * C.Class.Health * DroneHealthScale;
				}

			}
			else if (Object.Class.Type == GameObjectType.SYSTEM_DRONEREPAIR)
				DroneRepairSystems.Remove(Object);
			// System::destruct destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_DESTRUCT)
				DestructSystems.Remove(Object);
			// System::failsafe destroyed
			else if (Object.Class.Type == GameObjectType.SYSTEM_FAILSAFE)
				FailsafeSystems.Remove(Object);
			else if (Object.Class.Type == GameObjectType.SYSTEM_TANKER)
			{
				TankerSystems.Remove(Object);


				// Every hazard mine is destroyed without exploding.
				foreach (GameObject G in Engine.instance.GameObjectsList)
				{
					if( G.Class.Type == GameObjectType.HAZARD_MINE )
					{
						G.DisableExplodeOnRemove = true;
						G.Health = 0;
					}
				}

			}
			else if (Object.Class.Type == GameObjectType.SYSTEM_SHUFFLE)
				ShuffleSystems.Remove(Object);
			else if (Object.Class.Type == GameObjectType.SYSTEM_HAZARD)
				HazardSystems.Remove(Object);
			else if (Object.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
				AdvancedFactories.Remove(Object);


			// A failsafe copy is removed by its IsFailsafe mark, whatever its class type.
			if (Object.IsFailsafe)
				FailsafeSystems.Remove(Object);



			if (Object.Class.System)
			{
				Systems.Remove(Object);

				// The codename key is created in SetupFunctions, so this needs the object to have
				// been registered there.
				SystemsByCodename[Object.Class.Codename].Remove(Object);
			}


			// If the removed system was guarded, its alarm or shield is freed and reassigned.
			if (Object.AlarmBy != null)
			{
				GameObject A = Object.AlarmBy;

				Object.AlarmBy = null;
				Object.HighlightDescDirty = true;
				AssignAlarm(A);
			}

			if (Object.ShieldedBy != null)
			{
				GameObject S = Object.ShieldedBy;

				Object.ShieldedBy = null;
				Object.HighlightDescDirty = true;
				AssignShield(S);
			}
		}


		public override void Update(Medusa.Engine Engine)
		{
			// Seven seconds of real time after the game ends, the level closes, unless the first
			// dialog event's current line has an empty OffTrigger.
			if (Engine.EndedGame == true && Engine.EndedGameTime < Engine.RealTime - 7)
			{
				if (ScreenManager.instance.DialogEvents.Count > 0 && String.IsNullOrEmpty(ScreenManager.instance.DialogEvents[0].CurrentDialogLine.OffTrigger))
				{
				}
				else
				{
					Engine.EndedGame = false;
					CryptarkGame.instance_crypt.EndLevel(ScreenManager.instance.LastEnemyOption, true, false);
				}

			}



			// Handle system repair
			for (int i = 0; i < RepairSystems.Count; i++)
			{
				GameObject Repair = RepairSystems[i];

				// Each repair system works on the most recently broken system. With N repair
				// systems the same target advances N times per frame.
				if (BrokenSystems != null && BrokenSystems.Count > 0)
				{
					GameObject Broken = BrokenSystems[BrokenSystems.Count - 1];


					if (!Medusa.Engine.instance.OtherScreenHasFocus)
						Broken.RepairedPercentage += Medusa.Engine.instance.ElapsedTime * 0.01f;
					Repair.LastRepairing = Broken;

					if (Broken.RepairedPercentage >= 1)
					{
						GameObject NewSpawner = new GameObject();

						Entity RepairEntity = null;

						bool TankerRepair = false;


						// A failsafe comes back as a plain failsafe, a tanker comes back as a
						// Tanker character, and any other system comes back as a clone of the
						// broken object.
						if (Broken.IsFailsafe)
						{
							RepairEntity = new GameObject();
							(RepairEntity as GameObject).Classfile = "System\\failsafe";

						}
						else if (Broken.Class.Type == GameObjectType.SYSTEM_TANKER)
						{
							Character C = new Character();
							C.Classname = "Tanker";
							C.Position = Broken.Position;
							RepairEntity = C;
							TankerRepair = true;



							Engine.AddConsoleText("Tanker System Repaired");
							Engine.PlaySound("UI_ST_System_Notification", C);
						}
						else
						{
							RepairEntity = SerializeHelper.CloneObject(Broken);
						}

						if (TankerRepair == false)
						{
							GameObject System = (RepairEntity as GameObject);


							// The class is looked up again from its class file, and the clone
							// keeps the broken system's position and rotation.
							System.Class = Classes.GameObjectClasses[System.Classfile];

							// Repair system at exact same pos and rotation as it got broken
							System.Position = Broken.Position;
							System.Rotation = Broken.Rotation;

							// Anticheat measures
							System.ID = Broken.ID + (int)MiscFunc.RandomBetween(-10, 10);
							// The ID is shifted by a random amount from -10 to 10 and kept from
							// going below zero.
							if (System.ID < 0)
								System.ID = 0;

							System.Color = Color.White;


							Engine.AddConsoleText(System.Class.Displayname + " Repaired");
							Engine.PlaySound("UI_ST_System_Notification", Engine.Player);
							ScreenManager.instance.PlayUIVoiceSound(System.Class.VoiceUIName, true, "Repaired", System.Class.VoiceUINameTime);
						}

						if (RepairEntity is GameObject)
						{

							GameObject GameObject = RepairEntity as GameObject;

							// Repairing a jammer clears the current waypoint.
							if( GameObject.Class.Type == GameObjectType.SYSTEM_JAMMER )
								CryptarkGame.instance_crypt.ClearWaypoint();

						}

						BrokenSystems.Remove(Broken);

						Repair.LastRepairing = null;

						// Clear all repairs that was going for this unit
						foreach (GameObject R in RepairSystems)
						{
							// Every repair system still pointing at the finished target is
							// cleared.
							if (R.LastRepairing == Broken)
								R.LastRepairing = null;
						}



						// Spawn warp spawner for the system
						// Find the offset for where to spawn the system 
						float Rotation = Broken.Rotation - MathHelper.PiOver2;

						// The warp spawner appears 15 units from the broken system, at its
						// rotation minus a quarter turn; for rotation 0 that is (0,-15).
						Vector2 Offset = new Vector2((float)Math.Cos(Rotation), (float)Math.Sin(Rotation)) * 15;



						// Spawn warp spawner that shows up when you repair system
						NewSpawner.Classfile = "Spawn\\warp_spawner";
						NewSpawner.WarpSpawnerScale = 1.5f;
						NewSpawner.Position = Broken.Position + Offset;
						NewSpawner.WarpEntityToSpawn = RepairEntity;



						Engine.AddEntity(NewSpawner);

						if (Enemy != null)
						{
							// Clear from has system count for additional objectives

							foreach (AdditionalObjective AO in Enemy.Objectives)
							{
								if (AO.ObjectiveType == ObjectiveType.KeepNumSystems)
								{
									// A repaired system undoes one kill for KeepNumSystems
									// objectives.
									AO.SystemKillCount--;
								}
							}
						}
					}
				}
			}

			if (Enemy != null)
			{
				// Update additional objective complete info
				if (Systems.Count == 0)
				{
					foreach (AdditionalObjective AO in Enemy.Objectives)
					{
						if (AO.ObjectiveType == ObjectiveType.DestroyAllSystems)
						{
							AO.Complete = true;
						}
					}
				}
				else
				{
					foreach (AdditionalObjective AO in Enemy.Objectives)
					{
						if (AO.ObjectiveType == ObjectiveType.DestroyAllSystems)
						{
							AO.Complete = false;
						}
					}
				}
			}
		}

	}
}
