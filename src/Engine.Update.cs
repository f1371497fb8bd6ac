using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa.Physics;
using Medusa.Physics.DebugViews;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Common.PhysicsLogic;

namespace Medusa
{
	/// <summary>
	/// Engine's content, loop, entity and sound services and the hooks the game mode overrides.
	/// </summary>
	public partial class Engine : GameScreen
	{
		/// <summary>
		/// Grid cells each entity is filed under, so it can be taken out of them again.
		/// </summary>
		private Dictionary<Entity, List<long>> EntityGridKeys = new Dictionary<Entity, List<long>>();
		private HashSet<Entity> OnScreenSpatialSet = new HashSet<Entity>();
		/// <summary>
		/// Set by the physics thread once it has taken its step, cleared by the update that hands
		/// it the next one.
		/// </summary>
		private bool PhysicsStepDone;
		private AudioEmitter SoundEmitter = new AudioEmitter();

		#region Screen

		/// <summary>
		/// Makes the world, camera, targets and lists, then reads the level and adds its entities.
		/// The level starts on the first update unless the game mode started it once its own content
		/// was in.
		/// </summary>
		public override void LoadContent()
		{
			instance = this;
			mainThread = Thread.CurrentThread;
			graphicsDevice = ScreenManager.GraphicsDevice;
			Spritebatch = ScreenManager.SpriteBatch;
			Black = ScreenManager.Black;
			EntIDRandom = new Random(Seed);

			Entities = new List<Entity>();
			EntityDict = new Dictionary<long, Entity>();
			EntityTagDict = new Dictionary<string, List<Entity>>();
			CharacterClassTagDict = new Dictionary<string, List<Character>>();
			EntityLayers = new Dictionary<Layer, List<Entity>>();
			foreach (Layer layer in Enum.GetValues(typeof(Layer)))
			{
				if (layer != Layer.NONE)
					EntityLayers.Add(layer, new List<Entity>());
			}
			EntityGrid = new Dictionary<long, List<Entity>>();
			WaypointGrid = new Dictionary<long, List<GameObject>>();
			MovableEntities = new List<Entity>();
			BrushEntities = new List<Brush>();
			NonSpatialSystemObjects = new List<GameObject>();
			OnScreenUpdatableEntities = new List<Entity>();
			OffscreenUpdateEntities = new List<Entity>();
			OffscreenChasingCharacters = new List<Character>();
			AllUpdateEntities = new List<Entity>();
			EntitiesToRemove = new List<Entity>();
			SoundEffectEntities = new List<SoundEffectEnt>();
			GameObjectsList = new List<GameObject>();
			GameObjectsOnMapList = new List<GameObject>();
			SpawnLocationsList = new List<GameObject>();
			ProjectilesList = new List<GameObject>();
			TargetsList = new List<GameObject>();
			DoorsList = new List<GameObject>();
			DoorsOutsideList = new List<GameObject>();
			DoorsInsideList = new List<GameObject>();
			WaypointList = new List<GameObject>();
			SystemLocations = new List<GameObject>();
			TimersList = new List<GameObject>();
			Blacksuits = new List<Character>();
			ShowHealthEntities = new List<Entity>();
			CharacterList = new List<Character>();
			CharacterListOnSystemsIconsMap = new List<Character>();
			EnemyWaypointsNeeded = new List<Character>();
			SelectedEntities = new List<Entity>();
			ConsoleText = new List<ConsoleText>();
			DebugCircle = new List<DebugCircle>();
			Decals = new List<Decal>();
			OnCollision = new List<OnCollision>();

			World = new World(Vector2.Zero);
			DebugView = new DebugViewXNA(World);
			DebugView.LoadContent(graphicsDevice);
			Explosion = new Explosion(World);
			Camera = new Camera2D(graphicsDevice, ScreenManager.ScreenSize);
			effect = new BasicEffect(graphicsDevice);
			effect.TextureEnabled = true;
			effect.VertexColorEnabled = true;
			FluidSimulation = new FluidSimulation(World);
			SwarmManager = new SwarmManager(this);

			// The path searches take their nodes from these pools; they are filled once, to the
			// capacity their lists were made with.
			while (EnemyFunc._pooledPaths.Count < EnemyFunc._pooledPaths.Capacity)
				EnemyFunc._pooledPaths.Add(new AIPath());
			while (PlayerWaypoints._pooledPaths.Count < PlayerWaypoints._pooledPaths.Capacity)
				PlayerWaypoints._pooledPaths.Add(new AIPath());

			White = new Texture2D(graphicsDevice, 1, 1);
			White.SetData(new[] { Color.White });

			PresentationParameters pp = graphicsDevice.PresentationParameters;
			GameLayer = NewLayer(pp);
			ScreenLayer = NewLayer(pp);
			Horizon3Layer = NewLayer(pp);
			Horizon2Layer = NewLayer(pp);
			Horizon1Layer = NewLayer(pp);
			HorizonsLayer = NewLayer(pp);
			BackgroundLayer = NewLayer(pp);
			OpaqueLayer = NewLayer(pp);
			HorizonNormals = NewLayer(pp);
			ForegroundLayer = NewLayer(pp);
			DecalLayer = NewLayer(pp);
			SceneUnlitLayer = NewLayer(pp);
			SceneLitLayer = NewLayer(pp);

			DecalShader = ScreenManager.Content.Load<Effect>("DecalShader");
			BackgroundShader = ScreenManager.Content.Load<Effect>("BackgroundShader");
			NormalMapHorizon = ScreenManager.Content.Load<Effect>("NormalMapHorizon");
			BrushShader = ScreenManager.Content.Load<Effect>("BrushShader");

			if (Nemesis.instance != null)
				Nemesis.instance.SetupEnemyOption();

			LevelSection = LoadLevelSection("Content\\Levels\\" + Levelname + ".xml");
			foreach (Entity ent in OrderEntitySpawnList(LevelSection.Entities.ToList()))
			{
				AddEntity(ent);
			}
		}

		private RenderTarget2D NewLayer(PresentationParameters pp)
		{
			return new RenderTarget2D(graphicsDevice, pp.BackBufferWidth, pp.BackBufferHeight, false, pp.BackBufferFormat, pp.DepthStencilFormat, 0, RenderTargetUsage.PreserveContents);
		}

		/// <summary>
		/// Stops the physics thread and lets go of what the level made.
		/// </summary>
		public override void UnloadContent()
		{
			if (physicsThread != null)
			{
				lock (physicsSimLock)
				{
					stillRunning = false;
					Monitor.Pulse(physicsSimLock);
				}
				physicsThread.Join();
				physicsThread = null;
			}

			foreach (Entity ent in Entities)
			{
				StopSounds(ent);
			}

			GameLayer.Dispose();
			ScreenLayer.Dispose();
			Horizon3Layer.Dispose();
			Horizon2Layer.Dispose();
			Horizon1Layer.Dispose();
			HorizonsLayer.Dispose();
			BackgroundLayer.Dispose();
			OpaqueLayer.Dispose();
			HorizonNormals.Dispose();
			ForegroundLayer.Dispose();
			DecalLayer.Dispose();
			SceneUnlitLayer.Dispose();
			SceneLitLayer.Dispose();
			White.Dispose();
			effect.Dispose();

			if (instance == this)
				instance = null;
		}

		/// <summary>
		/// One frame of play. Nothing moves while another screen has the focus. The entity work
		/// runs under the physics lock; the pulse at its end lets the physics thread take its step
		/// while the frame is drawn, and the next update waits for that step.
		/// </summary>
		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);
			// The end of the off transition took the screen away, and its level with it.
			if (instance != this)
				return;

			GameTime = gameTime;
			OtherScreenHasFocus = otherScreenHasFocus;
			RealTime += gameTime.ElapsedGameTime.TotalSeconds;

			if (!LevelLoaded)
			{
				// A game mode may have started its level when its content was loaded.
				if (!StartedGame)
					StartLevel();
				LevelLoaded = true;
				physicsThread = new Thread(PhysicsThreadProc);
				physicsThread.IsBackground = true;
				physicsThread.Start();
			}

			PhysicsThreadLock = otherScreenHasFocus || coveredByOtherScreen;
			if (PhysicsThreadLock)
			{
				LastOtherScreenHasFocus = RealTime;
				return;
			}

			lock (physicsSimLock)
			{
				// The step the last update handed on is taken first (the first update waits for
				// the thread's first step).
				while (!PhysicsStepDone && PhysicsException == null)
					Monitor.Wait(physicsSimLock);
				if (PhysicsException != null)
					throw new Exception("Physics thread failed", PhysicsException);

				ElapsedTime = (float)gameTime.ElapsedGameTime.TotalSeconds * World.SlowMo;
				Time += ElapsedTime;
				TotalGameTime += ElapsedTime;
				MapTime += ElapsedTime;
				// The mission's clock (the goal time's) runs once the loadout is paid for.
				if (LoadoutPaid)
					LoadoutConfirmedTime += ElapsedTime;
				WaypointSearchesInFrame = 0;

				for (int i = 0; i < OnCollision.Count; i++)
				{
					OnCollision c = OnCollision[i];
					c.ResultFunction(c.fixA, c.fixB, c.Position, c.Norm);
				}
				OnCollision.Clear();

				PhysicsThreadLocked();
				Camera.Update(gameTime);
				listener.Position = new Vector3(Camera._currentPosition, 0);

				UpdateOnScreen();
				UpdateEntities();

				for (int i = 0; i < EntitiesToRemove.Count; i++)
				{
					RemoveEntityNow(EntitiesToRemove[i]);
				}
				EntitiesToRemove.Clear();

				foreach (var particleEffect in Particles.AllParticles)
				{
					particleEffect.Update(ElapsedTime);
				}
				// The mesh effects (rings, beams, tails) are rebuilt where their owners now are.
				ScreenManager.ScreenEffects.MeshEffects.Update(gameTime);
				FluidSimulation.UpdateLights(ElapsedTime);
				SwarmManager.Update();
				ScreenManager.UpdateUIVoiceSound();

				ConsoleText.RemoveAll(ct => ct.time < RealTime);
				DebugCircle.RemoveAll(dc => dc.Time < RealTime);
				OverlayFadeIn = MathHelper.Lerp(OverlayFadeIn, (GameType == GameType.Editor || DebugView.Flags > 0) ? 1f : 0f, 0.1f);

				PhysicsStepDone = false;
				Monitor.Pulse(physicsSimLock);
			}
		}

		/// <summary>
		/// Hands the frame's input to the players; Esc or Start opens the in-game menu, as does a
		/// gamepad that was unplugged.
		/// </summary>
		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			bool controllerLost = input.GamepadMode && ControllerDisconnectGoToMenu && !input.GamePadState.IsConnected;
			if ((input.IsNewKeyPress(Keys.Escape) || input.IsMenuStart() || controllerLost) && CanPlayerOpenIngameMenu())
			{
				IngameMenu();
				return;
			}

			foreach (Character player in Players)
			{
				if (player.Control != null)
					player.Control(player);
			}
		}

		#endregion
		#region Game mode hooks

		/// <summary>
		/// Loads the entity's look and gives it its drawing; the game mode adds its behaviour on
		/// top.
		/// </summary>
		public virtual void SetupFunctions(Entity Ent)
		{
			if (Ent.Type == EntityType.BRUSH)
			{
				Ent.Draw = DrawBrush;
			}
			else if (Ent.Type == EntityType.CHARACTER)
			{
				SpineFunc.LoadAnimation(Ent);
				if (Ent.skeleton != null)
					Ent.Draw = SpineFunc.DrawAnimation;
			}
			else if (Ent.Type == EntityType.OBJECT)
			{
				GameObject obj = Ent.GameObject;
				if (!String.IsNullOrEmpty(obj.Class.SpineAnimation) || !String.IsNullOrEmpty(obj.FactorySpawnPropAnimation))
				{
					SpineFunc.LoadAnimation(Ent);
					if (Ent.skeleton != null)
						Ent.Draw = SpineFunc.DrawAnimation;
				}
				else
				{
					string textureName = "GameObjects\\" + obj.Classfile;
					if (ContentExists(textureName))
					{
						obj.Texture = ScreenManager.LevelContentManager.Load<Texture2D>(textureName);
						obj.NormalmapTexture = ContentExists(textureName + "_norm") ? ScreenManager.LevelContentManager.Load<Texture2D>(textureName + "_norm") : ScreenManager.BlankNormal;
					}
					Ent.Draw = LevelObjects.DrawGameObject;
				}
				if (!String.IsNullOrEmpty(obj.Class.AmbientSound))
					Ent.Update += LevelObjects.ObjectAmbientSoundUpdate;
			}
		}

		/// <summary>
		/// Whether the content folder holds the asset (a name as Content.Load takes it).
		/// </summary>
		private static bool ContentExists(string assetName)
		{
			return System.IO.File.Exists(System.IO.Path.Combine("Content", assetName.Replace('\\', '/') + ".xnb"));
		}

		public virtual void SetCollision(Body body)
		{
		}

		public virtual void PhysicsThreadLocked()
		{
		}

		public virtual bool CanPlayerOpenIngameMenu()
		{
			return true;
		}

		public virtual void IngameMenu()
		{
		}

		#endregion
		#region Console

		/// <summary>
		/// A message for the player in the middle of the screen. A unique one is not added again
		/// while the same text still shows (refusals repeat on every key press); a long one stays
		/// twice as long.
		/// </summary>
		public void AddConsoleText(string Text, bool Unique = false, bool Long = false)
		{
			ScreenManager.console.AddToLog(Text);
			if (Unique && ConsoleText.Exists(ct => ct.Text == Text))
				return;

			ConsoleText.Add(new ConsoleText { Text = Text, time = RealTime + (Long ? 8 : 4), ConsoleTextType = ConsoleTextType.Normal });
		}

		/// <summary>
		/// A message for the developers: it goes to the log (as an error when asked) and shows on
		/// screen only in developer mode.
		/// </summary>
		public void AddDevConsoleText(string Text, bool Error = false)
		{
			if (Error)
				ScreenManager.console.AddErrorToLog(Text);
			else
				ScreenManager.console.AddToLog(Text);

			if (ScreenManager.GameConfig.DeveloperMode)
				ConsoleText.Add(new ConsoleText { Text = Text, time = RealTime + 4, ConsoleTextType = ConsoleTextType.Normal });
		}

		public void DrawGameText(string Text, Vector2 Position, bool Centered, bool Shadow, float Fade, bool Below = false, bool Glow = false)
		{
			DrawGameText(Text, Position, Centered, Shadow, Below, Fade, -1, Glow, false, ScreenManager.Fonts.IngameFont, 1f, false);
		}

		/// <summary>
		/// Draws text in screen space into the running sprite batch. Centered centres it on the
		/// position; the text stands on the position, or hangs below it when Below is set. Fade
		/// (clamped to 1) is its alpha, MaxWidth (in pixels, -1 for none) wraps it, and Scale is
		/// multiplied by the screen scale. Glow draws it in the glow colour.
		/// </summary>
		public void DrawGameText(string Text, Vector2 Position, bool Centered, bool Shadow, bool Below, float Fade, int MaxWidth, bool Glow, bool Outline, SpriteFont Font, float Scale, bool Background)
		{
			float alpha = MathHelper.Clamp(Fade, 0, 1);
			float scale = Scale * ScreenManager.ScreenScale;
			if (MaxWidth > 0)
				Text = ScreenManager.WrapText(Font, Text, MaxWidth / scale);

			Vector2 size = Font.MeasureString(Text) * scale;
			Vector2 pos = Position;
			if (Centered)
				pos.X -= size.X / 2;
			if (!Below)
				pos.Y -= size.Y;
			pos = new Vector2((int)pos.X, (int)pos.Y);

			if (Background)
				Spritebatch.Draw(White, new Rectangle((int)pos.X - 4, (int)pos.Y - 2, (int)size.X + 8, (int)size.Y + 4), Color.Black * 0.6f * alpha);
			if (Shadow)
				Spritebatch.DrawString(Font, Text, pos + new Vector2(2, 2), Color.Black * alpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
			if (Outline)
			{
				foreach (Vector2 offset in new[] { new Vector2(-1, 0), new Vector2(1, 0), new Vector2(0, -1), new Vector2(0, 1) })
				{
					Spritebatch.DrawString(Font, Text, pos + offset, Color.Black * alpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
				}
			}
			Spritebatch.DrawString(Font, Text, pos, (Glow ? ScreenManager.UiGreen : Color.White) * alpha, 0, Vector2.Zero, scale, SpriteEffects.None, 0);
		}

		/// <summary>
		/// Shows a circle in the debug overlay for a second: a sound's reach or an explosion's.
		/// </summary>
		public void AddDebugCircle(Vector2 Position, float Radius, bool Sound)
		{
			DebugCircle.Add(new DebugCircle { Position = Position, Radius = Radius, Sound = Sound, Time = RealTime + 1 });
		}

		/// <summary>
		/// The debug overlay: the physics outlines and the debug circles, in world space.
		/// </summary>
		public void DrawDebug()
		{
			DebugView.RenderDebugData(Camera.SimProjection, Camera.SimView);

			Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, null, Camera.transform);
			foreach (DebugCircle circle in DebugCircle)
			{
				Color color = circle.Sound ? Color.Yellow : Color.Red;
				const int segments = 32;
				for (int i = 0; i < segments; i++)
				{
					Vector2 a = circle.Position + circle.Radius * new Vector2((float)Math.Cos(MathHelper.TwoPi * i / segments), (float)Math.Sin(MathHelper.TwoPi * i / segments));
					Vector2 b = circle.Position + circle.Radius * new Vector2((float)Math.Cos(MathHelper.TwoPi * (i + 1) / segments), (float)Math.Sin(MathHelper.TwoPi * (i + 1) / segments));
					Vector2 d = ConvertUnits.ToDisplayUnits(b - a);
					Spritebatch.Draw(White, ConvertUnits.ToDisplayUnits(a), null, color, (float)Math.Atan2(d.Y, d.X), new Vector2(0, 0.5f), new Vector2(d.Length(), 2), SpriteEffects.None, 0);
				}
			}
			Spritebatch.End();
		}

		#endregion
		#region Entities

		/// <summary>
		/// Draws a brush in the running pass: a rectangle tiles its texture through the sprite
		/// batch, a polygon is drawn with the pass's view through the basic effect. The normal
		/// pass draws the brush's normal map, or nothing if it has none.
		/// </summary>
		public void DrawBrush(Entity Ent)
		{
			Brush brush = (Brush)Ent;
			Texture2D texture = NormalMapDrawing ? brush.TextureNormalMap : brush.Texture;
			if (texture == null)
				return;

			if (brush.TexturePolygon != null)
			{
				brush.TexturePolygon.GetTriangleList(brush.Position, brush.Rotation, out points, out vertexCount, out indices, out triangleCount);
				effect.World = Matrix.Identity;
				effect.Projection = Camera.SimProjection;
				effect.Texture = texture;
				effect.DiffuseColor = brush.Color.ToVector3();
				effect.Alpha = brush.Color.A / 255f;
				graphicsDevice.BlendState = BlendState.AlphaBlend;
				graphicsDevice.DepthStencilState = DepthStencilState.None;
				graphicsDevice.RasterizerState = RasterizerState.CullNone;
				graphicsDevice.SamplerStates[0] = SamplerState.LinearWrap;
				foreach (EffectPass pass in effect.CurrentTechnique.Passes)
				{
					pass.Apply();
					graphicsDevice.DrawUserIndexedPrimitives(PrimitiveType.TriangleList, points, 0, vertexCount, indices, 0, triangleCount);
				}
				return;
			}

			Vector2 position = ConvertUnits.ToDisplayUnits(brush.Position);
			Rectangle source = new Rectangle(0, 0, brush.displayWidth, brush.displayHeight);
			Spritebatch.Draw(texture, position, source, brush.Color, brush.Rotation, new Vector2(brush.displayWidth, brush.displayHeight) / 2, 1f,
				brush.FlippedHorizontal ? SpriteEffects.FlipHorizontally : SpriteEffects.None, brush.BrushLayerDepth);
		}

		public void SetNewEntityID(Entity Ent)
		{
			do
			{
				Ent.ID = EntIDRandom.Next(1, int.MaxValue);
			}
			while (EntityDict.ContainsKey(Ent.ID));
		}

		/// <summary>
		/// Takes the entity out of the level. Unless Immediate, this waits until the current update
		/// is over, so lists being walked and the physics step are not disturbed.
		/// </summary>
		public void RemoveEntity(Entity Ent, bool Immediate = false)
		{
			if (Ent.Removed)
				return;
			Ent.Removed = true;

			if (Immediate)
				RemoveEntityNow(Ent);
			else
				EntitiesToRemove.Add(Ent);
		}

		private void RemoveEntityNow(Entity Ent)
		{
			if (Ent.Type == EntityType.OBJECT)
			{
				GameObject obj = Ent.GameObject;
				OFunc.CauseExplosion(obj);
				// What the class spawns where the object goes, for the same owner (a translocator
				// disc its translocator), unless this removal was told to spawn nothing.
				if (!obj.DisableSpawnOnRemove && !String.IsNullOrEmpty(obj.Class.SpawnObjectOnRemove))
					AddEntity(new GameObject { Classfile = obj.Class.SpawnObjectOnRemove, Position = obj.Position, Owner = obj.Owner });

				GameObjectsList.Remove(obj);
				GameObjectsOnMapList.Remove(obj);
				SpawnLocationsList.Remove(obj);
				ProjectilesList.Remove(obj);
				TargetsList.Remove(obj);
				DoorsList.Remove(obj);
				DoorsOutsideList.Remove(obj);
				DoorsInsideList.Remove(obj);
				SystemLocations.Remove(obj);
				TimersList.Remove(obj);
				NonSpatialSystemObjects.Remove(obj);
				if (WaypointList.Remove(obj))
					WaypointGrid[GetWaypointGridKey(obj.Position)].Remove(obj);

				if (obj.MeshEffects != null)
				{
					foreach (MeshEffect mesh in obj.MeshEffects)
						ScreenManager.ScreenEffects.MeshEffects.DisableEffect(mesh);
				}
				RemoveLights(obj.ExtraLightObjects);
			}
			else if (Ent.Type == EntityType.CHARACTER)
			{
				Character character = Ent.Character;
				CharacterList.Remove(character);
				CharacterListOnSystemsIconsMap.Remove(character);
				Blacksuits.Remove(character);
				OffscreenChasingCharacters.Remove(character);
				EnemyWaypointsNeeded.Remove(character);
				RemoveLights(character.ExtraLightObjects);
			}
			else if (Ent.Type == EntityType.BRUSH)
			{
				BrushEntities.Remove(Ent.Brush);
			}
			else if (Ent.Type == EntityType.SOUNDEFFECT)
			{
				SoundEffectEntities.Remove((SoundEffectEnt)Ent);
			}

			if (Ent.LightObject != null)
				RemoveEntity(Ent.LightObject, true);
			// The parts an entity carries (a launcher's coffins, tails, beams) go with it.
			foreach (List<GameObject> parts in new[] { Ent.Children, Ent.AimingBeams, Ent.FireBeams })
				if (parts != null)
					foreach (GameObject part in parts)
						RemoveEntity(part, true);
			StopSounds(Ent);

			if (Ent.Body != null)
				World.RemoveBody(Ent.Body);

			Entities.Remove(Ent);
			EntityDict.Remove(Ent.ID);
			List<Entity> tagged;
			if (!String.IsNullOrEmpty(Ent.Tag) && EntityTagDict.TryGetValue(Ent.Tag, out tagged))
				tagged.Remove(Ent);
			if (EntityLayers.ContainsKey(Ent.Layer))
				EntityLayers[Ent.Layer].Remove(Ent);
			RenderableEntities.Remove(Ent);
			OnScreenUpdatableEntities.Remove(Ent);
			OffscreenUpdateEntities.Remove(Ent);
			AllUpdateEntities.Remove(Ent);
			MovableEntities.Remove(Ent);
			ShowHealthEntities.Remove(Ent);
			SelectedEntities.Remove(Ent);
			if (OnScreenSpatialSet.Remove(Ent))
				OnScreenSpatialEntities.Remove(Ent);
			RemoveFromEntityGrid(Ent);
		}

		private void RemoveLights(List<GameObject> Lights)
		{
			if (Lights == null)
				return;
			foreach (GameObject light in Lights)
				RemoveEntity(light, true);
		}

		private static void StopSounds(Entity Ent)
		{
			if (Ent.Type == EntityType.OBJECT)
			{
				GameObject obj = Ent.GameObject;
				foreach (Cue cue in new[] { obj.Sound, obj.Sound2, obj.Sound3, obj.Sound4 })
				{
					if (cue != null && !cue.IsStopped)
						cue.Stop(AudioStopOptions.Immediate);
				}
			}
			else if (Ent.Type == EntityType.CHARACTER)
			{
				Character character = Ent.Character;
				foreach (Cue cue in new[] { character.Sound, character.Sound4, character.CharacterAmbientSound })
				{
					if (cue != null && !cue.IsStopped)
						cue.Stop(AudioStopOptions.Immediate);
				}
			}
		}

		public GameObject SpawnObject(string Classfile, Vector2 Position)
		{
			GameObject obj = new GameObject();
			obj.Classfile = Classfile;
			obj.Position = Position;
			AddEntity(obj);
			return obj;
		}

		/// <summary>
		/// Fills Results with the entities filed in the grid whose position lies within Range.
		/// </summary>
		public void FindEntitiesInRange(Vector2 Position, float Range, List<Entity> Results)
		{
			Results.Clear();
			for (int i = GetEntityGridI(Position.X - Range); i <= GetEntityGridI(Position.X + Range); i++)
			{
				for (int j = GetEntityGridJ(Position.Y - Range); j <= GetEntityGridJ(Position.Y + Range); j++)
				{
					List<Entity> cell;
					if (!EntityGrid.TryGetValue(GetEntityGridKey(i, j), out cell))
						continue;
					foreach (Entity ent in cell)
					{
						if (Vector2.Distance(ent.Position, Position) <= Range && !Results.Contains(ent))
							Results.Add(ent);
					}
				}
			}
		}

		/// <summary>
		/// Whether the position lies inside the object's (turned) bounding box.
		/// </summary>
		public static bool ObjectZoneCheckContains(GameObject Obj, Vector2 Position)
		{
			CustomBoundingBox box = Obj.BoundingBox;
			if (box == null)
				return false;

			Vector2 local = Vector2.Transform(Position - box.Position, Matrix.CreateRotationZ(-box.Rotation));
			Vector2 lower = Vector2.Min(Vector2.Min(box.LocalP1, box.LocalP2), Vector2.Min(box.LocalP3, box.LocalP4));
			Vector2 upper = Vector2.Max(Vector2.Max(box.LocalP1, box.LocalP2), Vector2.Max(box.LocalP3, box.LocalP4));
			return local.X >= lower.X && local.X <= upper.X && local.Y >= lower.Y && local.Y <= upper.Y;
		}

		/// <summary>
		/// Files the entity under every grid cell its bounding box covers, or the cell of its
		/// position when it has none.
		/// </summary>
		public void UpdateEntityGrid(Entity Ent)
		{
			Vector2 lower = Ent.Position;
			Vector2 upper = Ent.Position;
			if (Ent.BoundingBox != null)
			{
				lower = Ent.BoundingBox.Lower;
				upper = Ent.BoundingBox.Upper;
			}

			List<long> keys;
			if (EntityGridKeys.TryGetValue(Ent, out keys))
			{
				if (keys.Count == 1 && lower == upper && keys[0] == GetEntityGridKey(lower))
					return;
				RemoveFromEntityGrid(Ent);
			}

			keys = new List<long>();
			for (int i = GetEntityGridI(lower.X); i <= GetEntityGridI(upper.X); i++)
			{
				for (int j = GetEntityGridJ(lower.Y); j <= GetEntityGridJ(upper.Y); j++)
				{
					long key = GetEntityGridKey(i, j);
					List<Entity> cell;
					if (!EntityGrid.TryGetValue(key, out cell))
					{
						cell = new List<Entity>();
						EntityGrid.Add(key, cell);
					}
					cell.Add(Ent);
					keys.Add(key);
				}
			}
			EntityGridKeys.Add(Ent, keys);
		}

		private void RemoveFromEntityGrid(Entity Ent)
		{
			List<long> keys;
			if (!EntityGridKeys.TryGetValue(Ent, out keys))
				return;
			foreach (long key in keys)
				EntityGrid[key].Remove(Ent);
			EntityGridKeys.Remove(Ent);
		}

		public void UpdateWaypointGrid(GameObject Waypoint)
		{
			long key = GetWaypointGridKey(Waypoint.Position);
			List<GameObject> cell;
			if (!WaypointGrid.TryGetValue(key, out cell))
			{
				cell = new List<GameObject>();
				WaypointGrid.Add(key, cell);
			}
			if (!cell.Contains(Waypoint))
				cell.Add(Waypoint);
		}

		/// <summary>
		/// Two waypoints link when no wall stands between them.
		/// </summary>
		public bool CheckWaypoints(GameObject From, GameObject To)
		{
			return Raycast(From.Position, To.Position, null, null, true) == Vector2.Zero;
		}

		/// <summary>
		/// Returns the first hit point between From and To, or Vector2.Zero when nothing is hit.
		/// Walls (brushes) always stop the ray; objects whose class blocks raycasts stop it unless
		/// WallsOnly. Sensors, disabled bodies and the two ignored bodies never do.
		/// </summary>
		public Vector2 Raycast(Vector2 From, Vector2 To, Body Ignore1, Body Ignore2 = null, bool WallsOnly = false)
		{
			Vector2 hit = Vector2.Zero;
			World.RayCast((fixture, point, normal, fraction) =>
			{
				Body body = fixture.Body;
				Entity ent = body.UserData;
				if (body == Ignore1 || body == Ignore2 || ent == null)
					return -1;
				bool blocks = ent.Type == EntityType.BRUSH || (!WallsOnly && ent.Type == EntityType.OBJECT && ent.GameObject.Class.BlockRaycasts);
				if (!blocks)
					return -1;
				hit = point;
				return fraction;
			}, From, To, true);
			return hit;
		}

		/// <summary>
		/// Brings the entities in view (the screen widened by the settings' off-screen margin) on
		/// screen: their bodies run, they draw and update. Those that left it go off screen.
		/// Entities flagged NoOffscreen and the off-screen chasers stay as they are. The movable
		/// entities are refiled first, on screen or off, so one that code moved (the level start
		/// places the player) is looked for where it now is.
		/// </summary>
		private void UpdateOnScreen()
		{
			foreach (Entity ent in MovableEntities)
			{
				if (ent.Body != null)
					ent.Position = ent.Body.Position;
				ent.UpdateGrid(ent);
			}

			Vector2 half = ConvertUnits.ToSimUnits(ScreenManager.ScreenSize / 2 + new Vector2(SingleplayerSettings.Instance.OffscreenMargin)) / Camera.Zoom;
			Vector2 lower = Camera._currentPosition - half;
			Vector2 upper = Camera._currentPosition + half;

			var visible = new HashSet<Entity>();
			for (int i = GetEntityGridI(lower.X); i <= GetEntityGridI(upper.X); i++)
			{
				for (int j = GetEntityGridJ(lower.Y); j <= GetEntityGridJ(upper.Y); j++)
				{
					List<Entity> cell;
					if (!EntityGrid.TryGetValue(GetEntityGridKey(i, j), out cell))
						continue;
					foreach (Entity ent in cell)
					{
						if (Overlaps(ent, lower, upper))
							visible.Add(ent);
					}
				}
			}
			foreach (GameObject obj in NonSpatialSystemObjects)
			{
				if (Overlaps(obj, lower, upper))
					visible.Add(obj);
			}

			for (int i = OnScreenSpatialEntities.Count - 1; i >= 0; i--)
			{
				Entity ent = OnScreenSpatialEntities[i];
				if (visible.Contains(ent) || ent.NoOffscreen || (ent.Type == EntityType.CHARACTER && OffscreenChasingCharacters.Contains(ent.Character)))
					continue;
				if (ent.Type == EntityType.OBJECT && ent.GameObject.OffScreenRemove && ent.NoOffscreenRemoveUntil < Time)
					RemoveEntity(ent);
				ent.OffScreen = true;
				if (ent.Body != null)
				{
					// Only a body switched off here is switched on again, so one the game keeps
					// off (a lowered shield) stays off when it comes on screen.
					ent.BodyCulled = ent.Body.Enabled;
					ent.Body.Enabled = false;
				}
				RenderableEntities.Remove(ent);
				OnScreenUpdatableEntities.Remove(ent);
				OnScreenSpatialEntities.RemoveAt(i);
				OnScreenSpatialSet.Remove(ent);
			}

			foreach (Entity ent in visible)
			{
				if (OnScreenSpatialSet.Contains(ent) || ent.Removed)
					continue;
				ent.OffScreen = false;
				if (ent.Body != null && !ent.Teleporting && ent.BodyCulled)
					ent.Body.Enabled = true;
				if (!RenderableEntities.Contains(ent))
					RenderableEntities.Add(ent);
				if (ent.ToUpdate && !OnScreenUpdatableEntities.Contains(ent))
					OnScreenUpdatableEntities.Add(ent);
				OnScreenSpatialEntities.Add(ent);
				OnScreenSpatialSet.Add(ent);
			}
		}

		private static bool Overlaps(Entity Ent, Vector2 Lower, Vector2 Upper)
		{
			if (Ent.BoundingBox != null)
				return Ent.BoundingBox.Upper.X >= Lower.X && Ent.BoundingBox.Lower.X <= Upper.X && Ent.BoundingBox.Upper.Y >= Lower.Y && Ent.BoundingBox.Lower.Y <= Upper.Y;
			return Ent.Position.X >= Lower.X && Ent.Position.X <= Upper.X && Ent.Position.Y >= Lower.Y && Ent.Position.Y <= Upper.Y;
		}

		/// <summary>
		/// Runs the behaviour of every entity on screen. The off-screen updates run on and off
		/// screen alike (tripwires and hazard systems have no other); entities kept on screen got
		/// no place in that list, so theirs runs with the rest of their behaviour.
		/// </summary>
		private void UpdateEntities()
		{
			for (int i = 0; i < OnScreenUpdatableEntities.Count; i++)
			{
				Entity ent = OnScreenUpdatableEntities[i];
				if (ent.Removed)
					continue;
				if (ent.RemoveTime > 0 && ent.RemoveTime <= Time)
				{
					RemoveEntity(ent);
					continue;
				}

				if (ent.Body != null)
				{
					ent.Position = ent.Body.Position;
					ent.Rotation = ent.Body.Rotation;
					SetCollision(ent.Body);
				}
				ent.Emitter.Position = new Vector3(ent.Position, 0);

				if (ent.Type == EntityType.CHARACTER)
				{
					Character character = ent.Character;
					if (character.Movement != null)
						character.Movement(character);
					if (character.Update != null)
						character.Update(character);
					if (character.Animation != null)
						character.Animation(character);
					// What the next frame's behaviour compares with: the state this one ended in,
					// and the way the character faces (towards its focus).
					character.AIStateLast = character.AIState;
					character.FocusRotation = (float)Math.Atan2(character.FocusDistance.Y, character.FocusDistance.X);
				}
				else
				{
					if (ent.Update != null)
						ent.Update(ent);
					if (ent.Type == EntityType.OBJECT && ent.GameObject.Animation != null)
						ent.GameObject.Animation(ent);
				}
				if (ent.NoOffscreen && ent.OffScreenUpdate != null && !ent.Removed)
					ent.OffScreenUpdate(ent);

				if (ent.skeleton != null && !ent.Removed)
					SpineFunc.AnimationUpdate(ent);

				if (ent.Type == EntityType.OBJECT && ent.BoundingBox != null && (ent.GameObject.BoundingBoxUpdateRate > 0 || ent.GameObject.ForceBoundingBoxUpdate))
				{
					ent.BoundingBox.Position = ent.Position;
					ent.BoundingBox.Rotation = -MathHelper.WrapAngle(ent.Rotation);
					ent.BoundingBox.Update();
					ent.GameObject.ForceBoundingBoxUpdate = false;
				}
			}

			for (int i = 0; i < OffscreenUpdateEntities.Count; i++)
			{
				Entity ent = OffscreenUpdateEntities[i];
				if (ent.Removed)
					continue;
				if (ent.Body != null)
					ent.Position = ent.Body.Position;
				ent.OffScreenUpdate(ent);
			}

			GibbedSkeletons.RemoveAll(g => g.RemoveTime <= Time);
		}

		#endregion
		#region Level

		public LevelSection LoadLevelSection(string Filename)
		{
			return ProjectMercury.Util.DeserializeObject<LevelSection>(Filename);
		}

		/// <summary>
		/// The order a level's entities are added in: walls first (later checks ray-cast against
		/// them), then waypoints (a section collects the waypoints that link to it), then the
		/// rest, and the level sections last.
		/// </summary>
		public List<Entity> OrderEntitySpawnList(List<Entity> Entities)
		{
			return Entities.OrderBy(ent =>
			{
				if (ent.Type == EntityType.BRUSH)
					return 0;
				if (ent.Type != EntityType.OBJECT)
					return 2;

				string classfile = (ent as GameObject).Classfile;
				ScreenManager.LoadClasses.TryLoadGameObjectClassFile(classfile);
				GameObjectClass objClass;
				if (!Classes.GameObjectClasses.TryGetValue(classfile, out objClass))
					return 2;
				if (objClass.Type == GameObjectType.WAYPOINT)
					return 1;
				if (objClass.Type == GameObjectType.LEVELSECTION)
					return 3;
				return 2;
			}).ToList();
		}

		/// <summary>
		/// A placed section fails when one of the outside waypoints that link to it can reach none
		/// of the section's own waypoints: its doorways don't meet the corridors.
		/// </summary>
		public bool TestSection(GameObject Section)
		{
			foreach (GameObject outside in Section.WaypointList)
			{
				bool reached = false;
				foreach (Entity ent in Section.InSection)
				{
					if (ent.Type == EntityType.OBJECT && ent.GameObject.Class.Type == GameObjectType.WAYPOINT &&
						Vector2.Distance(ent.Position, outside.Position) <= 100 && CheckWaypoints(outside, ent.GameObject))
					{
						reached = true;
						break;
					}
				}
				if (!reached)
					return true;
			}
			return false;
		}

		/// <summary>
		/// Puts a light scheme on the level: its ambient and background colours, and its
		/// directional lights.
		/// </summary>
		public void LoadLighting(ClassLighting Lighting)
		{
			LevelSection.AmbientColor = Lighting.AmbientColor;
			LevelSection.BackgroundColor = Lighting.BackgroundColor;

			Vector2 center = new Vector2(LevelSection.Width / 2, -LevelSection.Height / 2);
			foreach (Light light in Lighting.DirectionalLights)
			{
				ScreenManager.ScreenEffects.Bumpmapping.CreateLightObject(new Light(light), center);
			}
		}

		#endregion
		#region Sound

		public void PlaySound(string Sound, Entity Ent)
		{
			PlaySound(Sound, Ent, Ent.Position);
		}

		/// <summary>
		/// Plays the cue placed at the position, relative to the listener (the camera).
		/// </summary>
		public void PlaySound(string Sound, Entity Ent, Vector2 Position)
		{
			SoundEmitter.Position = new Vector3(Position, 0);
			PlayCue(Sound, true);
		}

		/// <summary>
		/// Plays the cue for the entity unless it is further than Distance (0: any distance) from
		/// the listener. A stereo sound is not placed at all; a loud one is heard as if beside the
		/// listener.
		/// </summary>
		public void PlaySound(string Sound, Entity Ent, float Distance, bool Stereo = false, bool Loud = false)
		{
			if (Stereo)
			{
				PlayCue(Sound, false);
				return;
			}
			if (Distance > 0 && Vector2.Distance(Ent.Position, Camera._currentPosition) > Distance)
				return;
			PlaySound(Sound, Ent, Loud ? Camera._currentPosition : Ent.Position);
		}

		private void PlayCue(string Sound, bool Placed)
		{
			if (String.IsNullOrEmpty(Sound))
				return;
			try
			{
				Cue cue = ScreenManager.SoundBank.GetCue(Sound);
				if (Placed)
					cue.Apply3D(listener, SoundEmitter);
				cue.Play();
			}
			catch (Exception)
			{
				AddDevConsoleText("Error playing cue:" + Sound);
			}
		}

		/// <summary>
		/// Lets the characters within the radius hear a sound made by Source.
		/// </summary>
		public void CreateSoundCircle(string Sound, Entity Source, Vector2 Position, float Radius, bool Alarm = false)
		{
			List<Entity> heard = new List<Entity>();
			FindEntitiesInRange(Position, Radius, heard);
			foreach (Entity ent in heard)
			{
				if (ent != Source && ent.Type == EntityType.CHARACTER && ent.Character.HearSound != null)
					ent.Character.HearSound(ent, Position, Source, Alarm, Sound);
			}
			AddDebugCircle(Position, Radius, true);
		}

		#endregion
	}
}
