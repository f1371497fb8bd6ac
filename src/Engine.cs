/*
 * Holds the state of a running level and the work done around each physics step. The fields are
 * the level's entity lists, lookup tables, render queues, render targets and mode flags. The
 * constructor picks the level seed. StartLevel prepares a loaded level: it queues players for
 * drawing, assigns brush depths, rebuilds waypoint connections, disables bodies that are
 * off-screen and composes a debug string. Entities and waypoints can be bucketed into square cells
 * whose coordinates pack into one long key. PhysicsThreadProc runs on its own thread in lockstep
 * with a waiting thread, exchanging turns through Monitor.Pulse and Monitor.Wait on
 * physicsSimLock.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
using Medusa.Physics.DebugViews;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Dynamics.Joints;
using Medusa.Physics.Common.PhysicsLogic;
using Medusa.Physics.Common.Decomposition;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa.Physics;
using Nuclex.UserInterface;
using Nuclex.UserInterface.Controls.Desktop;

namespace Medusa
{
	public partial class Engine : GameScreen
	{
		#region Variables

		// public stuff
		public bool EnableCameraControl { get; set; }
		public bool ControllerDisconnectGoToMenu = true;

		public Vector2 CameraVelocity;

		/// <summary>
		/// Side length of the square entity cells in world units. For example, position (160, -10)
		/// falls in cell (2, -1), because 160/75 floors to 2 and -10/75 floors to -1.
		/// </summary>
		public const float ENTITY_CELL_SIZE = 75f;
		/// <summary>
		/// Cell size for the waypoint grid, kept separate from ENTITY_CELL_SIZE. Keys from the two
		/// grids coincide only while both sizes are equal.
		/// </summary>
		public const float WAYPOINT_CELL_SIZE = 75f;

		private const string STR_waypoint = "waypoint";
		private const string STR_outside = "outside";
		private const string STR_cover = "cover";
		private const string STR_all = "all";

		//XNA_Variables
		public static Engine instance;
		public bool OtherScreenHasFocus = false;
		public SpriteBatch Spritebatch;
		public Camera2D Camera;
		public DebugViewXNA DebugView;
		public World World;
		public Explosion Explosion;
		public GameType GameType;
		public double NextOffscreenCheck;
		public double NextLogsSent = 60 * 30;
		public double NextMinimapOffscreenCheck;

		public float ElapsedTime;
		public FluidSimulation FluidSimulation;
		public DebugFluidRenderer DebugFluidRenderer;

		public SwarmManager SwarmManager;
		public DebugSwarmRenderer DebugSwarmRenderer;

		public Dictionary<long, List<Entity>> EntityGrid;
		public Dictionary<long, List<GameObject>> WaypointGrid;
		public List<Entity> MovableEntities;
		public List<Entity> OffScreenRemoveEntities;
		public List<Brush> BrushEntities;
		public List<GameObject> NonSpatialSystemObjects;
		public List<Entity> OnScreenSpatialEntities;
		public List<CustomBoundingBox> DebugBoundingBoxes;
		public List<GibbedSkeleton> GibbedSkeletons;
		public LevelSection LevelSection;

		// All entities
		public List<Entity> Entities;
		public List<Entity> OnScreenUpdatableEntities;
		public List<Entity> OffscreenUpdateEntities;
		public List<Character> OffscreenChasingCharacters;
		public List<Entity> AllUpdateEntities;
		public List<Entity> LevelEntities;
		public List<Entity> EntitiesToRemove;
		public Dictionary<Layer, List<Entity>> EntityLayers;
		public Dictionary<long, Entity> EntityDict;
		public Dictionary<string, List<Entity>> EntityTagDict;
		public Dictionary<string, List<Character>> CharacterClassTagDict;
		public List<SoundEffectEnt> SoundEffectEntities;
		public List<GameObject> GameObjectsList;
		public List<GameObject> GameObjectsOnMapList;
		public List<GameObject> SpawnLocationsList;
		public List<GameObject> ProjectilesList;
		public List<GameObject> TargetsList;
		public List<GameObject> DoorsList;
		public List<GameObject> DoorsOutsideList;
		public List<GameObject> DoorsInsideList;
		public List<GameObject> WaypointList;
		public List<GameObject> SystemLocations;
		public List<GameObject> TimersList;
		public List<Character> Blacksuits;
		public List<Entity> ShowHealthEntities;
		
		private List<int> ParticlesAffectingToRemove;
		private readonly List<Entity> ParticlesAffectingEntities = new List<Entity>(100);
		/* Entity Rendering Lists */
		private readonly List<Entity> RenderableEntities = new List<Entity>(2000);
		/// <summary>
		/// These capacities are only starting sizes, set so the lists do not have to reallocate
		/// early. A List grows past them when more entities are queued.
		/// </summary>
		private readonly List<Entity> RenderableBackground = new List<Entity>(2000);
		private readonly List<Entity> RenderableBackgroundSkeletons = new List<Entity>(200);
		private readonly List<Entity> RenderableOpaqueBackground = new List<Entity>(2000);
		private readonly List<Entity> RenderableForeground = new List<Entity>(2000);
		private readonly List<Entity> RenderableForegroundSkeletons = new List<Entity>(200);
		private readonly List<Entity> RenderableGameEntities = new List<Entity>(2000);
		private readonly List<Entity> RenderableEmissives = new List<Entity>(200);
		private readonly List<GameObject> RenderableLights = new List<GameObject>(200);
		private readonly List<GameObject> RenderableRefractives = new List<GameObject>(200);
		private readonly List<GameObject> RenderableAdditives = new List<GameObject>(200);
		/* Debugging stuff */
		public List<DebugText> DebugText;
		public List<ConsoleText> ConsoleText;
		public List<DebugCircle> DebugCircle;
		public List<SoundCircle> SoundCircle;
		public List<Decal> Decals;
		public List<Character> CharacterList;
		public List<Character> CharacterListOnSystemsIconsMap;
		public List<Entity> SelectedEntities;
		private List<Vector2> RaycastHits = new List<Vector2>();
		public bool Mouse_Moving = false;
		public bool Mouse_Rotating = false;
		public bool Mouse_Scaling = false;
		public float OriginalRotation;
		public List<SavedChanges> UndoStates;
		public List<long> AddedEntitiesSinceSavedUndo;
		public Brush VertexEditing;
		public List<Vector2> EditorVertices;
		public Vector2 EditorVertices_Selected = Vector2.Zero;
		public string Levelname;
		public List<long> RemovedEntities;
		public Layer HideLayers;
		public bool NormalMapOverlay = false;
		public bool NormalMapDrawing = false;
		public bool EmissiveMapDrawing = false;
		public bool RefractionMapDrawing = false;
		public bool LightingOverlay = false;
		public bool RefractionMapOverlay = false;
		public Stopwatch CheckOffscreenTimer = new Stopwatch();
		public int CheckOffscreenCounter = -1;
		public int CheckOffscreenCounterMax = 40;
		public float CheckOffscreenAverage;
		public List<Character> EnemyWaypointsNeeded;
		public AudioListener listener = new AudioListener();
		
		/// <summary>
		/// Monitor shared by the physics thread and whichever thread hands it work. The physics
		/// thread holds it while stepping and waits on it between steps. It also guards the writing
		/// of PhysicsException.
		/// </summary>
		private object physicsSimLock = new object();
		/// <summary>
		/// Read by the physics thread each time it reacquires physicsSimLock. Once it is false, the
		/// thread returns at its next turn instead of stepping.
		/// </summary>
		private bool stillRunning = true;

		/// <summary>
		/// Compared against Thread.CurrentThread by IsMainThread. While it is unassigned, that
		/// comparison is simply false.
		/// </summary>
		private Thread mainThread;
		private Thread physicsThread;
		private Vector2 LastSoundCirclePosition;
		internal bool ClearingLevel;
		public int TotalFails;
		private bool SectionPlaced_AlienPod;
		private bool SectionPlaced_CryptarkCore;
		public Stopwatch StopWatch;
		public string LevelDeveloperDebugText = "";

		protected RenderTarget2D GameLayer;
		protected RenderTarget2D ScreenLayer;
		
		//Parallax
		protected RenderTarget2D Horizon3Layer;
		protected RenderTarget2D Horizon2Layer;
		protected RenderTarget2D Horizon1Layer;
		protected RenderTarget2D HorizonsLayer;
		
		protected RenderTarget2D BackgroundLayer;
		protected RenderTarget2D OpaqueLayer;
		protected RenderTarget2D HorizonNormals;
		protected RenderTarget2D ForegroundLayer;
		protected RenderTarget2D DecalLayer;
		protected RenderTarget2D SceneUnlitLayer;
		protected RenderTarget2D SceneLitLayer;
		
		protected RenderTarget2D SceneUnlitWithFluidLayer;
		
		public Texture2D White;
		public Texture2D Black;
		public Texture2D HalfWhite;
		
		public Texture2D Editor_Lightbulb;
		public Texture2D Editor_Particle;
		public Texture2D Editor_Sound;
		public GameTime GameTime;
		public double Time;
		public double LoadoutConfirmedTime = 0;
		public bool LoadoutPaid = false;
		public double LastNoAmmoText = 0;
		public bool NoCameraUpdate = false;
		public double TotalGameTime = 0;
		public double RealTime;
		public double LastOtherScreenHasFocus = 0;
		
		public double MapTime;
		
		public bool NoLighting = false;

		public bool StartedGame = false;
		public bool EndedGame = false;
		public bool EndedGameAlienPod = false;
		public bool WaitingForClientClassPick = false;
		public double EndedGameTime;

		public double SlowmoEventTime;
		public string TriggeredMusic;
		public bool TriggeredMusicKeepOnReturn;
		public bool IntenseCombatMusic;
		
		private BasicEffect effect;

		public int WaypointSearchesInFrame;
		public double NextEnemyWaypointSearch;

		public bool AiTestMode;
		public bool ObserveMode = false;
		public bool ObserveModeNoViewChange = false;
		public FixedMouseJoint ObserveMode_Joint;

		public Effect DecalShader;
		public Effect BackgroundShader;
		public Effect NormalMapHorizon;
		public Effect BrushShader;
		private EffectParameter Lightmap;
		public Effect LightingShader;

		public float HudFadeIn = 0;
		public float OverlayFadeIn = 0;

		public bool GameScreenFade = false;
		public bool GameScreenFadeLong = false;
		public bool GameScreenFadeLongMinimap = false;
		public float GameScreenFadeTransition = 0;

		public SamplerState SamplerStateCurrent;
		public SamplerState Clamp;
		public SamplerState ClampVertical;
		public SamplerState ClampHorizontal;

		public bool PhysicsThreadLock;
		public Character Player;

		public List<Character> Players;
		public Vector2 LookAroundPosition;

		public bool LevelLoaded = false;
		public float Levelfade = 0f;
		public int InventoryID;

		private VertexPositionColorTexture[] points;
		private int vertexCount;
		private int[] indices;
		private int triangleCount;

		private GraphicsDevice graphicsDevice;

		public Vector2 MapOffset;
		public string StartpointTag;

		public List<Character> SavedPlayers;
		public string LevelSwitch;

		public List<OnCollision> OnCollision;

		public bool MarkBlockers = false;

		/// <summary>
		/// Set by the physics thread when its loop throws. While it is non-null, PhysicsThreadProc
		/// returns at once without stepping.
		/// </summary>
		public Exception PhysicsException;

		public int Seed;

		public Random EntIDRandom;

		public int COBrushIndex, CONonSpatialIndex;

		#endregion
		#region Methods

		/// <summary>
		/// The seed is chosen in priority order: SetSeed, then LastEnemyOption.Seed, then a random
		/// value. Zero means "not set" at every stage. For example, an option seed of 42 with
		/// SetSeed 7 gives 7, and both at zero logs "No Seed set" and draws a random one.
		/// </summary>
		protected Engine()
		{
			Seed = 0;
			// LastEnemyOption may be null, so it is checked before its seed is read.
			if (ScreenManager.instance.LastEnemyOption != null && ScreenManager.instance.LastEnemyOption.Seed != 0)
			{
				Seed = ScreenManager.instance.LastEnemyOption.Seed;
			}
			if (ScreenManager.instance.SetSeed != 0)
			{
				Seed = ScreenManager.instance.SetSeed;
			}
			if (Seed == 0)
			{
				ScreenManager.instance.console.AddToLog("No Seed set");
				Seed = (int)MiscFunc.RandomBetween(0, 10000);
			}
			TransitionBlack = 0.5f;
			TransitionOnTime = TimeSpan.FromSeconds(4);
			TransitionOffTime = TimeSpan.FromSeconds(0.25);
			HasCursor = true;
			EnableCameraControl = true;
			World = null;
			Camera = null;
			DebugView = null;
			Players = new List<Character>();
			GibbedSkeletons = new List<GibbedSkeleton>();
            // Only this list gets a preset capacity here; the other entity lists stay null until
            // they are assigned elsewhere in this class.
            OnScreenSpatialEntities = new List<Entity>(50);
		}

		/// <summary>
		/// Thread.CurrentThread is never null, so this is false until physicsThread is assigned. It
		/// throws if the static instance has not been set.
		/// </summary>
		public static bool IsPhysicsThread { get { return Thread.CurrentThread == instance.physicsThread; } }
		public static bool IsMainThread { get { return Thread.CurrentThread == instance.mainThread; } }
		
		#region Game Screen Navigation

		/* Setup methods */
		
		public virtual void SetPlayer(Entity player)
		{
		}

		/// <summary>
		/// Expects EntityDict, WaypointList, BrushEntities, GameObjectsList and a World to be
		/// populated already. The waypoint pass calls World.TestPointAll, and connections are
		/// resolved through EntityDict.
		/// </summary>
		public virtual void StartLevel()
		{
			// Players are forced on-screen and added straight to the render queue, without going
			// through any off-screen test.
			if (Players != null && Players.Count > 0)
			{
				foreach (Character player in Players)
				{
					player.OffScreen = false;
					RenderableEntities.Add(player);
				}
			}
			else if (GameType == GameType.Editor)
			{
				foreach (Character ch in CharacterList)
				{
					if (ch.Player)
					{
						ch.OffScreen = false;
						RenderableEntities.Add(ch);
					}
				}
			}
			
			{
				foreach (Brush r in BrushEntities)
				{
					// Spreads brushes over depths from 1 downwards by their number. For example,
					// with 4 brushes, BrushNum 0 gets 1.0 and BrushNum 3 gets 0.25, so a higher
					// number means a smaller depth.
					r.BrushLayerDepth = 1f - (float)r.BrushNum / (float)BrushEntities.Count;
				}
                
				// Every waypoint is placed in the grid before any connections are rebuilt.
				foreach (GameObject wp in instance.WaypointList)
				{
					UpdateWaypointGrid(wp);
				}

				// Each waypoint's resolved neighbour list starts empty and is refilled from
				// WaypointIDList below.
				foreach (GameObject wp in instance.WaypointList)
				{
					wp.WaypointList = new List<GameObject>();
					
					// In the editor, the saved connection IDs are kept as they are. Outside it
					// they are discarded and rebuilt from distance and CheckWaypoints.
					if (instance.GameType != GameType.Editor)
					{
						wp.WaypointIDList.Clear();

						var skip = false;
						// A waypoint whose position lies inside any brush fixture gets no
						// connections at all. The loop keeps scanning after a hit, but the result
						// is the same.
						foreach (var fixture in instance.World.TestPointAll(wp.Position))
						{
							if ((int)fixture.Body.UserData.Type == (int)EntityType.BRUSH)
							{
								skip = true;
							}
						}

						if (!skip)
						{
							foreach (GameObject wp2 in instance.WaypointList)
							{
								// The reach is 100 units normally, 300 when both waypoints are
								// space waypoints, and 500 if either of that pair is on the
								// player's starting ship. For example, two space waypoints 350
								// apart link only when one belongs to the starting ship.
								var distancemax = 100f;
								if (wp2.Class.SpaceWaypoint && wp.Class.SpaceWaypoint)
								{
									if (wp2.PlayerStartingShip || wp.PlayerStartingShip)
										distancemax = 500f;
									else
										distancemax = 300f;
								}
								// Links are added one way only: wp gains wp2 here. The reverse
								// link is added when the outer loop reaches wp2, so it is missing
								// if wp2 sits inside a brush. Every pair of waypoints is tested,
								// so the cost grows with the square of the waypoint count.
								if (wp2 != wp && Vector2.Distance(wp2.Position, wp.Position) <= distancemax && CheckWaypoints(wp2, wp))
								{
									wp.WaypointIDList.Add(wp2.ID);
								}
							}
						}
					}
					
					// Missing IDs are gathered first and removed after the loop, because removing
					// from WaypointIDList while enumerating it would throw
					// InvalidOperationException.
					var remove = new List<long>();
					if (wp.WaypointIDList != null)
					{
						foreach (var id in wp.WaypointIDList)
						{
							if (!instance.EntityDict.ContainsKey(id))
							{
								remove.Add(id);
								instance.AddDevConsoleText("Ent " + id.ToString() + " has missing connection");
							}
							else
							{
								var ent = instance.EntityDict[id];
								// Only GameObjects are resolved. Level sections are resolved only
								// in the editor. IDs of other kinds stay in WaypointIDList but
								// never reach WaypointList.
								if (ent.Type == EntityType.OBJECT)
								{
									var entObj = (GameObject)ent;
									if (entObj.Class.Type == GameObjectType.LEVELSECTION)
									{
										if (instance.GameType == GameType.Editor)
										{
											wp.WaypointList.Add(entObj);
										}
									}
									else if (entObj.Class.Type == GameObjectType.WAYPOINT)
									{
										wp.WaypointList.Add(entObj);
									}
								}
							}
						}
					}
					
					foreach (var id in remove)
					{
						wp.WaypointIDList.Remove(id);
					}
				}

				//Set bodies inactive
				
				//Set brush body enabled = false;
				foreach (Brush r in BrushEntities)
				{
					// Every brush that has a body starts disabled and is marked culled, whether or
					// not it is on-screen.
					if (r.Body != null)
					{
						r.Body.Enabled = false;
						r.BodyCulled = true;
					}
				}

				//Set gameobject body enabled = false;
				
				foreach (GameObject gameobj in GameObjectsList)
				{
					// Objects flagged NoOffscreen keep their bodies enabled even when they start
					// off-screen.
					if (gameobj.OffScreen && !gameobj.NoOffscreen && gameobj.Body != null)
					{
						gameobj.Body.Enabled = false;
						gameobj.BodyCulled = true;
					}
				}
				
				if (Nemesis.instance != null && Nemesis.instance.ShipClass != null && Nemesis.instance.Ship != null)
				{
					// Composed as version-level-seed-ship file-ship option. Developer mode appends
					// the enemy's flips and its rotation in degrees.
					LevelDeveloperDebugText = SingleplayerSettings.Instance.CurrentVersion + "-" + instance.Levelname + "-" + instance.Seed + "-" + Nemesis.instance.ShipClass.File + "-" + Nemesis.instance.Ship.OptionName;
					
					if (ScreenManager.GameConfig.DeveloperMode)
					{
						LevelDeveloperDebugText += "-FlipH:" + Nemesis.instance.Enemy.FlipH + "-FlipV:" + Nemesis.instance.Enemy.FlipV + "-Rotation:" + MathHelper.ToDegrees(Nemesis.instance.Enemy.Rotation);
					}
				}
				else
				{
					LevelDeveloperDebugText = SingleplayerSettings.Instance.CurrentVersion + "-" + instance.Levelname + "-" + instance.Seed;
				}

				// The previous level's content manager is unloaded only at this point, once the
				// new level has been set up.
				if (ScreenManager.LevelContentManager_Old != null)
				{
					ScreenManager.LevelContentManager_Old.Unload();
				}
			}
		}

		/// <summary>
		/// Builds an oriented box from half-extents around the entity's position, with the rotation
		/// wrapped into [-π, π] and negated. Brushes always get a box. Objects get one only when
		/// they are outside the spatial system, and other entity types are left untouched.
		/// </summary>
		public virtual void SetupBody(Entity Ent)
		{
			if (Ent.Type == EntityType.BRUSH)
			{
				var brush = Ent.Brush;
				
				float width = brush.Width * 0.5f;
				float height = brush.Height * 0.5f;
				
				// For example, a 200 by 100 brush gets half-extents 100 and 50. Its corners are
				// listed from (-w, h) and run in the opposite order to the object boxes below.
				brush.BoundingBox = new CustomBoundingBox(brush.Position, new Vector2(-width, height), new Vector2(-width, -height), new Vector2(width, -height), new Vector2(width, height), -MathHelper.WrapAngle(brush.Rotation));
			}
			else if (Ent.Type == EntityType.OBJECT)
			{
				var gameObj = Ent.GameObject;
				if (!gameObj.UseSpatialSystem)
				{
					var width = 0f;
					var height = 0f;
					
					// The explicit bounding-box size wins when both of its dimensions are
					// non-zero. Otherwise the class Width and Height are used. If neither pair is
					// complete, the box has zero size.
					if (gameObj.Class.BoundingBoxWidth != 0 && gameObj.Class.BoundingBoxHeight != 0)
					{
						width = gameObj.Class.BoundingBoxWidth * 0.5f;
						height = gameObj.Class.BoundingBoxHeight * 0.5f;
					}
					else if (gameObj.Class.Width != 0 && gameObj.Class.Height != 0)
					{
						width = gameObj.Class.Width * 0.5f;
						height = gameObj.Class.Height * 0.5f;
					}
					
					// Lights with BoundingBoxUpdateRate 0 get a square box with sides of 2 ×
					// Light.Radius, ignoring the class size.
					if (gameObj.Class.Type == GameObjectType.LIGHT && gameObj.BoundingBoxUpdateRate == 0)
					{
						gameObj.BoundingBox = new CustomBoundingBox(gameObj.Position, new Vector2(-gameObj.Light.Radius, -gameObj.Light.Radius), new Vector2(gameObj.Light.Radius, -gameObj.Light.Radius), new Vector2(gameObj.Light.Radius, gameObj.Light.Radius), new Vector2(-gameObj.Light.Radius, gameObj.Light.Radius), -MathHelper.WrapAngle(gameObj.Rotation));
					}
					else
					{
						gameObj.BoundingBox = new CustomBoundingBox(gameObj.Position, new Vector2(-width, -height), new Vector2(width, -height), new Vector2(width, height), new Vector2(-width, height), -MathHelper.WrapAngle(gameObj.Rotation));
					}
				}
			}
		}

		public virtual void DrawLevelnameLabel(string Text, float Alpha)
		{
		}

		#endregion
		#region Getter stuff

		/// <summary>
		/// Math.Floor is used instead of a plain cast so that negative coordinates land in the
		/// right cell. For example, x = -1 gives cell -1, while truncation would give 0 and merge
		/// cells -1 and 0.
		/// </summary>
		public static int GetEntityGridI(float x)
		{
			return (int)Math.Floor(x / ENTITY_CELL_SIZE);
		}

		public static int GetEntityGridJ(float y)
		{
			return (int)Math.Floor(y / ENTITY_CELL_SIZE);
		}

		/// <summary>
		/// i fills the high 32 bits. j is reinterpreted as uint so that a negative j does not
		/// sign-extend over them. For example, i = 2 and j = -1 give 0x00000002FFFFFFFF.
		/// </summary>
		public static long GetEntityGridKey(int i, int j)
		{
			// Combine upper and lower 32 bits of key into a single value
			return ((long)i << 32) | (uint)j;
		}

		/// <summary>
		/// Same result as passing GetEntityGridI(pos.X) and GetEntityGridJ(pos.Y) to the other
		/// overload.
		/// </summary>
		public static long GetEntityGridKey(Vector2 pos)
		{
			int i = (int)Math.Floor(pos.X / ENTITY_CELL_SIZE);
			int j = (int)Math.Floor(pos.Y / ENTITY_CELL_SIZE);
			// Combine upper and lower 32 bits of key into a single value
			return ((long)i << 32) | (uint)j;
		}

		/// <summary>
		/// Inverse of GetEntityGridKey. The arithmetic shift keeps the sign of i, and casting the
		/// low 32 bits back to int restores a negative j: 0xFFFFFFFF becomes -1.
		/// </summary>
		public static void GetEntityGridIJ(long key, out int i, out int j)
		{
			// Unpack upper and lower ends of long into 32 bits respectively
			i = (int)(key >> 32);
			j = (int)(key & uint.MaxValue);
		}

		/// <summary>
		/// Mirrors GetEntityGridI with WAYPOINT_CELL_SIZE. The floor keeps negative coordinates in
		/// their own cells.
		/// </summary>
		public static int GetWaypointGridI(float x)
		{
			return (int)Math.Floor(x / WAYPOINT_CELL_SIZE);
		}

		public static int GetWaypointGridJ(float y)
		{
			return (int)Math.Floor(y / WAYPOINT_CELL_SIZE);
		}

		/// <summary>
		/// Uses the same packing as GetEntityGridKey: i in the high bits, j as uint in the low
		/// bits.
		/// </summary>
		public static long GetWaypointGridKey(int i, int j)
		{
			// Combine upper and lower 32 bits of key into a single value
			return ((long)i << 32) | (uint)j;
		}

		public static long GetWaypointGridKey(Vector2 pos)
		{
			int i = (int)Math.Floor(pos.X / WAYPOINT_CELL_SIZE);
			int j = (int)Math.Floor(pos.Y / WAYPOINT_CELL_SIZE);
			// Combine upper and lower 32 bits of key into a single value
			return ((long)i << 32) | (uint)j;
		}

		/// <summary>
		/// Inverse of GetWaypointGridKey, decoding the same way as GetEntityGridIJ.
		/// </summary>
		public static void GetWaypointGridIJ(long key, out int i, out int j)
		{
			// Unpack upper and lower ends of long into 32 bits respectively
			i = (int)(key >> 32);
			j = (int)(key & uint.MaxValue);
		}

		#endregion
		#region Physics thread

		/// <summary>
		/// Runs one step per turn. It takes the lock, does the game-side work, steps the world and
		/// the fluid, sets PhysicsStepDone, pulses the waiter, then waits for the next pulse. The
		/// two threads therefore never run a step at the same time. Any exception ends the thread,
		/// after being stored in PhysicsException.
		/// </summary>
		public void PhysicsThreadProc(Object ThreadArgs)
		{
			if (PhysicsException != null)
				return;

			try
			{
				// Fixed step read once from Start.TimeStep. World.SlowMo scales only the physics
				// world step, not the fluid update.
				float timeStep = (float)Start.TimeStep.TotalSeconds; //elapsed time
				while (true)
				{
					bool lockTaken = false;
					try
					{
						Monitor.Enter(physicsSimLock, ref lockTaken);
						// Returning here still passes through the finally block, which releases
						// the lock.
						if (!stillRunning)
							return;

						// do the simulation
						PhysicsGameThread();
						// In the editor the world is never stepped, but projectile, skeleton and
						// waypoint work and the fluid update still run.
						if (GameType != GameType.Editor)
							World.Step(timeStep * World.SlowMo);

						if (FluidSimulation != null)
							FluidSimulation.Update(timeStep);

						PhysicsStepDone = true;
						Monitor.Pulse(physicsSimLock);
						// Wait releases the lock while blocked and reacquires it before returning.
						// The finally block then exits, and the loop enters again for the next
						// step.
						Monitor.Wait(physicsSimLock); //Wait until the physics thread is called again
					}
					finally
					{
						if (lockTaken)
							Monitor.Exit(physicsSimLock);
					}
				}
			}
			catch (Exception e)
			{
				// The exception is stored under the lock and a pulse is sent, so that a thread
				// waiting on physicsSimLock for this step's result is woken.
				lock (physicsSimLock)
				{
					PhysicsException = e;
					Monitor.Pulse(physicsSimLock);
				}
			}
		}
		
		/// <summary>
		/// Called on the physics thread while it holds physicsSimLock, just before World.Step.
		/// </summary>
		public void PhysicsGameThread()
		{
			int p;
			for (p = 0; p < ProjectilesList.Count; ++p)
			{
				GameObject proj = ProjectilesList[p];
				if (proj.Removed || proj.Body == null)
					continue;
				// The body is turned to face its velocity, plus a quarter turn and the class
				// offset. For example, moving along +X gives rotation π/2 + offset. Below a speed
				// of 1 the rotation is left alone.
				if (!proj.Class.ProjAllowSpin)
				{
					Vector2 l = proj.Body.LinearVelocity;
					if (l.Length() > 1f)
					{
						proj.Body.Rotation = (float)Math.Atan2(proj.Body.LinearVelocity.Y, proj.Body.LinearVelocity.X) + MathHelper.PiOver2 + proj.Class.ProjectileRotationOffset;
						proj.Rotation = proj.Body.Rotation;
					}
				}
				if (proj.Class.ProjKeepVelocity)
				{
					if (proj.Body.LinearVelocity.Length() > 0)
					{
						// Keeps the speed equal to the length of ProjectileStartVelocity while
						// keeping the direction. Zero velocity is skipped because normalizing a
						// zero vector yields NaN.
						proj.Body.LinearVelocity = Vector2.Normalize(proj.Body.LinearVelocity) * proj.ProjectileStartVelocity.Length();
					}
				}
			}

			for (var i = 0; i < CharacterList.Count; i++)
			{
				var c = CharacterList[i];
				
				// Skeleton bounds are refreshed only for characters that have bounds.
				if (c.bounds != null)
				{
					c.bounds.Update(c.skeleton, true);
				}
			}
			
			// update waypoint
			for (var i = 0; i < EnemyWaypointsNeeded.Count; i++)
			{
				var chars = EnemyWaypointsNeeded[i];
				EnemyFunc.GetWaypointList(chars, chars.LastWaypointNeededGoal);
			}
			// The queue is cleared after the loop, so each queued character gets one search per
			// step.
			EnemyWaypointsNeeded.Clear();
		}
			#endregion
		#endregion
	}
}
