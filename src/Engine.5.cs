using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Medusa.Physics.Dynamics;

namespace Medusa
{
	/// <summary>
	/// Engine's content, loop, entity and sound services and the hooks the game mode overrides.
	/// </summary>
	public partial class Engine : GameScreen
	{
		#region Screen

		public override void LoadContent()
		{
			throw new NotImplementedException();
		}

		public override void UnloadContent()
		{
			throw new NotImplementedException();
		}

		public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
		{
			throw new NotImplementedException();
		}

		public override void HandleInput(InputHelper input, GameTime gameTime)
		{
			throw new NotImplementedException();
		}

		#endregion
		#region Game mode hooks

		public virtual void SetupFunctions(Entity Ent)
		{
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

		public void AddConsoleText(string Text, bool Warning = false, bool Objective = false)
		{
			throw new NotImplementedException();
		}

		public void AddDevConsoleText(string Text, bool Warning = false)
		{
			throw new NotImplementedException();
		}

		public void DrawGameText(string Text, Vector2 Position, bool Centered, bool Shadow, float Fade, bool TopLeft = false, bool Glow = false)
		{
			throw new NotImplementedException();
		}

		public void DrawGameText(string Text, Vector2 Position, bool Centered, bool Shadow, bool TopLeft, float Fade, int MaxWidth, bool Glow, bool Outline, SpriteFont Font, float Scale, bool Background)
		{
			throw new NotImplementedException();
		}

		public void AddDebugCircle(Vector2 Position, float Radius, bool Sound)
		{
			throw new NotImplementedException();
		}

		public void DrawDebug()
		{
			throw new NotImplementedException();
		}

		#endregion
		#region Entities

		public void SetNewEntityID(Entity Ent)
		{
			do
			{
				Ent.ID = EntIDRandom.Next(1, int.MaxValue);
			}
			while (EntityDict.ContainsKey(Ent.ID));
		}

		public void RemoveEntity(Entity Ent, bool Immediate = false)
		{
			throw new NotImplementedException();
		}

		public GameObject SpawnObject(string Classfile, Vector2 Position)
		{
			GameObject obj = new GameObject();
			obj.Classfile = Classfile;
			obj.Position = Position;
			AddEntity(obj);
			return obj;
		}

		public void FindEntitiesInRange(Vector2 Position, float Range, List<Entity> Results)
		{
			throw new NotImplementedException();
		}

		public static bool ObjectZoneCheckContains(GameObject Obj, Vector2 Position)
		{
			throw new NotImplementedException();
		}

		public void UpdateEntityGrid(Entity Ent)
		{
			throw new NotImplementedException();
		}

		public void UpdateWaypointGrid(GameObject Waypoint)
		{
			throw new NotImplementedException();
		}

		public bool CheckWaypoints(GameObject From, GameObject To)
		{
			throw new NotImplementedException();
		}

		/// <summary>
		/// Returns the first hit point between From and To, or Vector2.Zero when nothing is hit.
		/// </summary>
		public Vector2 Raycast(Vector2 From, Vector2 To, Body Ignore1, Body Ignore2 = null, bool WallsOnly = false)
		{
			throw new NotImplementedException();
		}

		#endregion
		#region Level

		public LevelSection LoadLevelSection(string Filename)
		{
			return ProjectMercury.Util.DeserializeObject<LevelSection>(Filename);
		}

		public List<Entity> OrderEntitySpawnList(List<Entity> Entities)
		{
			throw new NotImplementedException();
		}

		public bool TestSection(GameObject Section)
		{
			throw new NotImplementedException();
		}

		public void LoadLighting(ClassLighting Lighting)
		{
			throw new NotImplementedException();
		}

		#endregion
		#region Sound

		public void PlaySound(string Sound, Entity Ent)
		{
			throw new NotImplementedException();
		}

		public void PlaySound(string Sound, Entity Ent, Vector2 Position)
		{
			throw new NotImplementedException();
		}

		public void PlaySound(string Sound, Entity Ent, float Distance, bool Stereo = false, bool Loud = false)
		{
			throw new NotImplementedException();
		}

		public void CreateSoundCircle(string Sound, Entity Source, Vector2 Position, float Radius, bool Alarm = false)
		{
			throw new NotImplementedException();
		}

		#endregion
	}
}
