using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;
using Nuclex.UserInterface;
using ProjectMercury;

namespace Medusa.Edit
{
	/// <summary>
	/// The world editor: runs a level with GameType Editor and lets the designer select, move,
	/// rotate, scale and delete its entities, place prefabs, edit a brush's vertices, undo, set the
	/// level colours and a light's direction, and save the level. The settings window, the colour
	/// and direction editors are windows of its GUI.
	/// </summary>
	public class Editor : Engine
	{
		public static Editor instance_editor;

		/// <summary>
		/// Side in pixels of the direction editor's pad: twice its tilt radius, so the pad holds
		/// every direction that faces the viewer.
		/// </summary>
		public static int LightDirectionPaneSize = 100;

		/// <summary>
		/// Grid step in simulation units; 0 turns snapping off.
		/// </summary>
		public float SnapToGrid;
		public bool RotationSnap;

		public ColorEditor ColorEditor;
		public DirectionEditor DirectionEditor;
		public WorldEditor WorldEditor;
		public GuiManager Gui;

		/// <summary>
		/// The entity the mouse holds while moving, rotating or scaling the selection, with the
		/// mouse position, its own position and size when it was grabbed (the position is the
		/// vertex's when a vertex is held), and whether the grab has changed anything yet.
		/// </summary>
		private Entity grabbed;
		private Vector2 grabMouse;
		private Vector2 grabPosition;
		private Vector2 grabSize;
		private bool grabChanged;

		public Editor(string Levelname)
		{
			instance_editor = this;
			this.Levelname = Levelname;
			this.GameType = GameType.Editor;
			// The settings window's grid list starts on "50".
			SnapToGrid = ConvertUnits.ToSimUnits(50);
			UndoStates = new List<SavedChanges>();
			AddedEntitiesSinceSavedUndo = new List<long>();
			RemovedEntities = new List<long>();
		}

		public override void LoadContent()
		{
			base.LoadContent();

			// The view opens on the whole level, whose centre is (Width / 2, -Height / 2).
			Camera.MoveCamera(new Vector2(LevelSection.Width / 2, -LevelSection.Height / 2));
			Camera.Zoom = Math.Min(ScreenManager.ScreenSize.X / ConvertUnits.ToDisplayUnits(LevelSection.Width), ScreenManager.ScreenSize.Y / ConvertUnits.ToDisplayUnits(LevelSection.Height));

			// The settings window's lists start on the Game layer and on "All".
			World.SelectLayer = Layer.GAME;
			World.GameLayerEntityType = EntityType.BRUSH;

			Editor_Lightbulb = ScreenManager.Content.Load<Texture2D>("Editor\\lightbulb");
			Editor_Particle = ScreenManager.Content.Load<Texture2D>("Editor\\particle");
			Editor_Sound = ScreenManager.Content.Load<Texture2D>("Editor\\sound");

			Gui = new GuiManager(ScreenManager.Game, ScreenManager.Fonts.VCR_16);
			WorldEditor = new WorldEditor(this);
			Gui.Screen.Desktop.Children.Add(WorldEditor);
		}

		public override void UnloadContent()
		{
			base.UnloadContent();
			instance_editor = null;
		}

		#region Input

		/// <summary>
		/// Escape leaves the editor, unless a text box of the GUI has the keys.
		/// </summary>
		public override bool CanPlayerOpenIngameMenu()
		{
			return Gui.Screen.FocusedControl == null;
		}

		public override void IngameMenu()
		{
			ExitScreen();
		}

		/// <summary>
		/// The editing runs here, under the physics lock, as it adds, removes and reshapes bodies.
		/// </summary>
		public override void PhysicsThreadLocked()
		{
			InputHelper input = InputHelper.instance;
			Gui.Update();

			Point mouse = new Point(input.MouseState.X, input.MouseState.Y);
			Vector2 mouseWorld = Camera.ConvertScreenToWorld(new Vector2(mouse.X, mouse.Y));
			bool overGui = false;
			foreach (var window in Gui.Screen.Desktop.Children)
			{
				if (window.GetAbsoluteBounds().Contains(mouse))
					overGui = true;
			}

			// Keys go to a focused text box instead.
			if (Gui.Screen.FocusedControl == null)
				HandleKeys(input, mouseWorld);

			int wheel = input.MouseState.ScrollWheelValue - input.PreviousMouseState.ScrollWheelValue;
			if (wheel != 0 && !overGui)
			{
				Camera.Zoom *= (float)Math.Pow(1.1, wheel / 120.0);
				Camera.TargetZoom = Camera.Zoom;
			}

			if (input.IsNewMouseButtonPress(MouseButtons.LeftButton) && !overGui)
			{
				if (VertexEditing != null)
					GrabVertex(mouseWorld);
				else
					Select(input, mouseWorld);
			}
			else if (input.IsMouseButtonDown(MouseButtons.LeftButton))
			{
				if (EditorVertices_Selected != Vector2.Zero)
					MoveVertex(mouseWorld);
				else if (grabbed != null)
					Drag(mouseWorld);
			}
			else
			{
				grabbed = null;
				Mouse_Moving = false;
				Mouse_Rotating = false;
				Mouse_Scaling = false;
				EditorVertices_Selected = Vector2.Zero;
			}
		}

		private void HandleKeys(InputHelper input, Vector2 mouseWorld)
		{
			KeyboardState keys = input.KeyboardState;
			bool control = keys.IsKeyDown(Keys.LeftControl) || keys.IsKeyDown(Keys.RightControl);

			if (control && input.IsNewKeyPress(Keys.S))
				SaveLevel();
			else if (control && input.IsNewKeyPress(Keys.Z))
				Undo();
			else if (input.IsNewKeyPress(Keys.Delete))
				DeleteSelected();
			else if (input.IsNewKeyPress(Keys.P))
				PlacePrefab(mouseWorld);
			else if (input.IsNewKeyPress(Keys.V))
				ToggleVertexEditing();
			else if (input.IsNewKeyPress(Keys.L))
				OpenDirectionEditor();
			else if (input.IsNewKeyPress(Keys.H))
				HideLayers ^= World.SelectLayer;

			// Arrow keys pan the camera by 10 pixels of the screen a frame.
			Vector2 pan = Vector2.Zero;
			if (keys.IsKeyDown(Keys.Left)) pan.X -= 1;
			if (keys.IsKeyDown(Keys.Right)) pan.X += 1;
			if (keys.IsKeyDown(Keys.Up)) pan.Y -= 1;
			if (keys.IsKeyDown(Keys.Down)) pan.Y += 1;
			if (pan != Vector2.Zero)
				Camera.MoveCamera(pan * ConvertUnits.ToSimUnits(10) / Camera.Zoom);
		}

		/// <summary>
		/// A click selects the topmost entity under the mouse (Shift adds or takes it away) and
		/// grabs it: a drag then moves the selection, with R held rotates it and with S held scales
		/// it.
		/// </summary>
		private void Select(InputHelper input, Vector2 mouseWorld)
		{
			KeyboardState keys = input.KeyboardState;
			Entity ent = EntityAt(mouseWorld);

			if (keys.IsKeyDown(Keys.LeftShift) || keys.IsKeyDown(Keys.RightShift))
			{
				if (ent != null && !SelectedEntities.Remove(ent))
					SelectedEntities.Add(ent);
			}
			else if (ent == null || !SelectedEntities.Contains(ent))
			{
				SelectedEntities.Clear();
				if (ent != null)
					SelectedEntities.Add(ent);
			}

			if (ent == null || !SelectedEntities.Contains(ent))
				return;

			grabbed = ent;
			grabChanged = false;
			grabMouse = mouseWorld;
			grabPosition = ent.Position;
			grabSize = new Vector2(ent.Width, ent.Height);
			OriginalRotation = ent.Rotation;
			Mouse_Rotating = keys.IsKeyDown(Keys.R);
			Mouse_Scaling = !Mouse_Rotating && keys.IsKeyDown(Keys.S);
			Mouse_Moving = !Mouse_Rotating && !Mouse_Scaling;
		}

		/// <summary>
		/// The last entity in the list (drawn on top) on a selected layer whose body holds the
		/// point. On the Game layer the settings window's type list narrows the choice.
		/// </summary>
		private Entity EntityAt(Vector2 point)
		{
			for (int i = Entities.Count - 1; i >= 0; i--)
			{
				Entity ent = Entities[i];
				if ((ent.Layer & World.SelectLayer) == 0 || ent.Body == null)
					continue;
				if (ent.Layer == Layer.GAME && World.GameLayerEntityType != EntityType.BRUSH)
				{
					if (ent.Type != World.GameLayerEntityType)
						continue;
					if (ent.Type == EntityType.OBJECT && World.GameLayerGameObjectType != GameObjectType.BASIC && ent.GameObject.Class.Type != World.GameLayerGameObjectType)
						continue;
				}
				foreach (Fixture fixture in ent.Body.FixtureList)
				{
					if (fixture.TestPoint(ref point))
						return ent;
				}
			}
			return null;
		}

		private void Drag(Vector2 mouseWorld)
		{
			if (Mouse_Moving)
			{
				// The selection moves in whole grid steps, so a click alone leaves it in place.
				Vector2 delta = grabPosition + Snap(mouseWorld - grabMouse) - grabbed.Position;
				if (delta == Vector2.Zero)
					return;
				BeginChange();
				foreach (Entity ent in SelectedEntities)
				{
					ent.Position += delta;
					UpdateEntity(ent, false);
				}
			}
			else if (Mouse_Rotating)
			{
				float angle = OriginalRotation + Angle(mouseWorld - grabPosition) - Angle(grabMouse - grabPosition);
				if (RotationSnap)
				{
					// Steps of 15 degrees.
					float step = MathHelper.Pi / 12;
					angle = (float)Math.Round(angle / step) * step;
				}
				float delta = angle - grabbed.Rotation;
				if (delta == 0)
					return;
				BeginChange();
				// The selection turns as one piece about the grabbed entity.
				foreach (Entity ent in SelectedEntities)
				{
					ent.Rotation += delta;
					ent.Position = grabbed.Position + Util.RotateZ(ent.Position - grabbed.Position, delta);
					UpdateEntity(ent, false);
				}
			}
			else if (Mouse_Scaling)
			{
				// The grabbed entity's size follows the mouse along its own axes; the others are
				// scaled by the same factors.
				Vector2 from = Util.RotateZ(grabMouse - grabPosition, -OriginalRotation);
				Vector2 to = Util.RotateZ(mouseWorld - grabPosition, -OriginalRotation);
				Vector2 size = grabSize;
				if (Math.Abs(from.X) > 0.01f) size.X = Math.Max(grabSize.X * Math.Abs(to.X / from.X), 0.1f);
				if (Math.Abs(from.Y) > 0.01f) size.Y = Math.Max(grabSize.Y * Math.Abs(to.Y / from.Y), 0.1f);
				Vector2 scale = size / new Vector2(grabbed.Width, grabbed.Height);
				if (scale == Vector2.One)
					return;
				BeginChange();
				foreach (Entity ent in SelectedEntities)
				{
					ent.Width *= scale.X;
					ent.Height *= scale.Y;
					if (ent.Type == EntityType.BRUSH && ent.Brush.PolygonPoints != null)
					{
						for (int i = 0; i < ent.Brush.PolygonPoints.Length; i++)
							ent.Brush.PolygonPoints[i] *= scale;
					}
					UpdateEntity(ent, true);
				}
			}
		}

		/// <summary>
		/// The first change after a grab keeps the undo step, so a click alone adds none.
		/// </summary>
		private void BeginChange()
		{
			if (!grabChanged)
				SaveUndoState(SelectedEntities);
			grabChanged = true;
		}

		private static float Angle(Vector2 v)
		{
			return (float)Math.Atan2(v.Y, v.X);
		}

		private float Snap(float value)
		{
			if (SnapToGrid == 0)
				return value;
			return (float)Math.Round(value / SnapToGrid) * SnapToGrid;
		}

		private Vector2 Snap(Vector2 value)
		{
			return new Vector2(Snap(value.X), Snap(value.Y));
		}

		/// <summary>
		/// Brings the body, bounding box, grid cell and brush drawing in line with the entity's
		/// placed fields; a changed size or outline needs a new body.
		/// </summary>
		private void UpdateEntity(Entity ent, bool shapeChanged)
		{
			if (shapeChanged)
			{
				World.RemoveBody(ent.Body);
				if (ent.Type == EntityType.BRUSH && ent.Brush.PolygonPoints != null)
					ent.Body = BodyFactory.CreatePolygon(World, new Vertices(ent.Brush.PolygonPoints), 1);
				else
					ent.Body = BodyFactory.CreateRectangle(World, ent.Width, ent.Height, 1);
				ent.Body.BodyType = BodyType.Static;
				ent.Body.UserData = ent;

				if (ent.Type == EntityType.BRUSH)
				{
					ent.Brush.displayWidth = (int)ConvertUnits.ToDisplayUnits(ent.Width);
					ent.Brush.displayHeight = (int)ConvertUnits.ToDisplayUnits(ent.Height);
					if (ent.Brush.PolygonPoints != null)
						ent.Brush.SetTexturePolygon();
				}
			}
			ent.Body.SetTransform(ref ent.Position, ent.Rotation);
			SetupBody(ent);
			UpdateEntityGrid(ent);
			// A waypoint is filed under the cell of its position only.
			if (ent.Type == EntityType.OBJECT && WaypointList.Contains(ent.GameObject))
			{
				foreach (List<GameObject> cell in WaypointGrid.Values)
					cell.Remove(ent.GameObject);
				UpdateWaypointGrid(ent.GameObject);
			}
		}

		#endregion
		#region Vertex editing

		/// <summary>
		/// Starts editing the outline of the one selected brush (a rectangle brush first gets its
		/// four corners as points), or ends it.
		/// </summary>
		private void ToggleVertexEditing()
		{
			if (VertexEditing != null)
			{
				VertexEditing = null;
				EditorVertices = null;
				return;
			}
			if (SelectedEntities.Count != 1 || SelectedEntities[0].Type != EntityType.BRUSH)
				return;

			Brush brush = SelectedEntities[0].Brush;
			if (brush.PolygonPoints == null)
			{
				SaveUndoState(SelectedEntities);
				float w = brush.Width / 2, h = brush.Height / 2;
				brush.PolygonPoints = new[] { new Vector2(-w, -h), new Vector2(w, -h), new Vector2(w, h), new Vector2(-w, h) };
				UpdateEntity(brush, true);
			}
			VertexEditing = brush;
			EditorVertices = new List<Vector2>();
			foreach (Vector2 point in brush.PolygonPoints)
				EditorVertices.Add(brush.Position + Util.RotateZ(point, brush.Rotation));
		}

		private void GrabVertex(Vector2 mouseWorld)
		{
			foreach (Vector2 vertex in EditorVertices)
			{
				// Within 8 pixels of the screen.
				if (Vector2.Distance(vertex, mouseWorld) < ConvertUnits.ToSimUnits(8) / Camera.Zoom)
				{
					EditorVertices_Selected = vertex;
					grabChanged = false;
					grabMouse = mouseWorld;
					grabPosition = vertex;
					return;
				}
			}
		}

		private void MoveVertex(Vector2 mouseWorld)
		{
			int index = EditorVertices.IndexOf(EditorVertices_Selected);
			Vector2 vertex = grabPosition + Snap(mouseWorld - grabMouse);
			if (vertex == EditorVertices_Selected)
				return;
			BeginChange();
			EditorVertices[index] = vertex;
			EditorVertices_Selected = vertex;
			VertexEditing.PolygonPoints[index] = Util.RotateZ(vertex - VertexEditing.Position, -VertexEditing.Rotation);
			UpdateEntity(VertexEditing, true);
		}

		#endregion
		#region Undo

		/// <summary>
		/// Keeps copies of the entities about to change, and starts a new list of entities added
		/// after this point.
		/// </summary>
		public void SaveUndoState(List<Entity> changing)
		{
			SavedChanges changes = new SavedChanges();
			changes.Entities = changing.ConvertAll(CopyEntity);
			changes.AddedEntities = AddedEntitiesSinceSavedUndo;
			UndoStates.Add(changes);
			AddedEntitiesSinceSavedUndo = new List<long>();
		}

		/// <summary>
		/// Takes back the last change: entities added since it are removed, removed ones come back
		/// and the others get their saved placement again.
		/// </summary>
		public void Undo()
		{
			if (UndoStates.Count == 0)
				return;
			SavedChanges changes = UndoStates[UndoStates.Count - 1];
			UndoStates.RemoveAt(UndoStates.Count - 1);

			SelectedEntities.Clear();
			VertexEditing = null;
			EditorVertices = null;

			foreach (long id in AddedEntitiesSinceSavedUndo)
			{
				Entity added;
				if (EntityDict.TryGetValue(id, out added))
					RemoveEntity(added, true);
			}
			AddedEntitiesSinceSavedUndo = changes.AddedEntities;

			foreach (Entity saved in changes.Entities)
			{
				if (RemovedEntities.Remove(saved.ID))
				{
					AddEntity(saved);
					continue;
				}
				Entity ent = EntityDict[saved.ID];
				ent.Position = saved.Position;
				ent.Rotation = saved.Rotation;
				ent.Width = saved.Width;
				ent.Height = saved.Height;
				if (ent.Type == EntityType.BRUSH)
					ent.Brush.PolygonPoints = ((Brush)saved).PolygonPoints;
				UpdateEntity(ent, true);
			}
		}

		/// <summary>
		/// A copy of the entity's placed fields, made through the level file's serializer.
		/// </summary>
		private static Entity CopyEntity(Entity ent)
		{
			XmlSerializer serializer = Util.GetXmlSerializer<Entity>();
			StringWriter writer = new StringWriter();
			serializer.Serialize(writer, ent);
			return (Entity)serializer.Deserialize(new StringReader(writer.ToString()));
		}

		private void DeleteSelected()
		{
			if (SelectedEntities.Count == 0)
				return;
			SaveUndoState(SelectedEntities);
			// Removing an entity also takes it out of the selection.
			foreach (Entity ent in SelectedEntities.ToArray())
			{
				RemovedEntities.Add(ent.ID);
				RemoveEntity(ent, true);
			}
		}

		#endregion
		#region Prefabs and saving

		/// <summary>
		/// Places the prefab chosen in the settings window at the mouse: its first entity on the
		/// mouse, the others at their offsets from it. The placed entities become the selection.
		/// </summary>
		private void PlacePrefab(Vector2 mouseWorld)
		{
			var list = WorldEditor.prefabList;
			if (list.SelectedItems.Count == 0)
				return;
			Prefab prefab = Util.DeserializeObject<Prefab>("Content\\Prefabs\\" + WorldEditor.Prefabfolder + "\\" + list.Items[list.SelectedItems[0]] + ".xml");

			SaveUndoState(new List<Entity>());
			SelectedEntities.Clear();
			Vector2 position = Snap(mouseWorld);
			for (int i = 0; i < prefab.Entities.Length; i++)
			{
				Entity ent = prefab.Entities[i];
				ent.Position = i > 0 ? position + ent.PrefabOffset : position;
				AddEntity(ent);
				AddedEntitiesSinceSavedUndo.Add(ent.ID);
				SelectedEntities.Add(ent);
			}
		}

		/// <summary>
		/// Writes the level as it stands, with the size from the settings window, back to its file.
		/// </summary>
		public void SaveLevel()
		{
			LevelSection.Entities = Entities.ToArray();
			LevelSection.Width = WorldEditor.Width;
			LevelSection.Height = WorldEditor.Height;

			using (FileStream file = File.Open("Content/Levels/" + Levelname + ".xml", FileMode.Create))
			{
				Util.GetXmlSerializer<LevelSection>().Serialize(file, LevelSection);
			}
			AddConsoleText("Level saved: " + Levelname);
		}

		#endregion
		#region Colour and direction editors

		public void CloseEditors()
		{
			if (ColorEditor != null)
				ColorEditor.Close();
			ColorEditor = null;
			if (DirectionEditor != null)
				DirectionEditor.Close();
			DirectionEditor = null;
		}

		/// <summary>
		/// Opens the colour editor on the level's ambient or background colour.
		/// </summary>
		public void OpenColorPicker(EditValueType editType, Entity entity)
		{
			ColorEditor = new ColorEditor();
			ColorEditor.EditType = editType;
			ColorEditor.Value = editType == EditValueType.LEVEL_AMBIENT_COLOR ? LevelSection.AmbientColor : LevelSection.BackgroundColor;
			ColorEditor.Title = editType == EditValueType.LEVEL_AMBIENT_COLOR ? "Ambient Light" : "Background Color";
			ColorEditor.Bounds = new UniRectangle(10, 10, 200, 170);
			ColorEditor.EnableDragging = true;
			ColorEditor.AddControls();
			Gui.Screen.Desktop.Children.Add(ColorEditor);
		}

		/// <summary>
		/// Opens the direction editor on the selected directional light.
		/// </summary>
		private void OpenDirectionEditor()
		{
			if (DirectionEditor != null || SelectedEntities.Count != 1 || SelectedEntities[0].Type != EntityType.OBJECT)
				return;
			GameObject obj = SelectedEntities[0].GameObject;
			if (obj.Light == null || obj.Light.Type != LightType.Directional)
				return;

			DirectionEditor = new DirectionEditor();
			DirectionEditor.EditType = EditValueType.GO_LIGHT_DIRECTION;
			DirectionEditor.GameObject = obj;
			DirectionEditor.Direction = obj.Light.Direction;
			DirectionEditor.Title = "Light Direction";
			DirectionEditor.Bounds = new UniRectangle(10, 190, 190, 190);
			DirectionEditor.EnableDragging = true;
			DirectionEditor.AddControls();
			Gui.Screen.Desktop.Children.Add(DirectionEditor);
		}

		public void UpdateColorEditor()
		{
			if (ColorEditor != null)
				ColorEditor.Update();
		}

		public void DrawColorEditor()
		{
			if (ColorEditor != null)
				ColorEditor.Draw();
		}

		public void UpdateDirectionEditor()
		{
			if (DirectionEditor != null)
				DirectionEditor.Update();
		}

		public void DrawDirectionEditor()
		{
			if (DirectionEditor != null)
				DirectionEditor.Draw();
		}

		#endregion
		#region Drawing

		/// <summary>
		/// Over the level: icons for lights, particle and sound entities, outlines of the selection
		/// and the vertices being edited; then the GUI.
		/// </summary>
		public override void Draw(GameTime gameTime)
		{
			base.Draw(gameTime);

			Spritebatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, null, null, null, null, Camera.transform);
			foreach (Entity ent in Entities)
			{
				Texture2D icon = null;
				if (ent.Type == EntityType.OBJECT && ent.GameObject.Class.Type == GameObjectType.LIGHT)
					icon = Editor_Lightbulb;
				else if (ent.Type == EntityType.PARTICLE)
					icon = Editor_Particle;
				else if (ent.Type == EntityType.SOUNDEFFECT)
					icon = Editor_Sound;
				if (icon != null)
					Spritebatch.Draw(icon, ConvertUnits.ToDisplayUnits(ent.Position), null, Color.White, 0, new Vector2(icon.Width, icon.Height) / 2, 1 / Camera.Zoom, SpriteEffects.None, 0);
			}
			foreach (Entity ent in SelectedEntities)
			{
				Vector2[] outline = ent.Type == EntityType.BRUSH && ent.Brush.PolygonPoints != null ? ent.Brush.PolygonPoints :
					new[] { new Vector2(-ent.Width, -ent.Height) / 2, new Vector2(ent.Width, -ent.Height) / 2, new Vector2(ent.Width, ent.Height) / 2, new Vector2(-ent.Width, ent.Height) / 2 };
				for (int i = 0; i < outline.Length; i++)
				{
					DrawLine(ent.Position + Util.RotateZ(outline[i], ent.Rotation), ent.Position + Util.RotateZ(outline[(i + 1) % outline.Length], ent.Rotation), Color.Yellow, 2);
				}
			}
			if (EditorVertices != null)
			{
				// A square of 8 screen pixels on each vertex.
				float half = ConvertUnits.ToSimUnits(4) / Camera.Zoom;
				foreach (Vector2 vertex in EditorVertices)
				{
					DrawLine(vertex - new Vector2(half), vertex + new Vector2(half, -half), vertex == EditorVertices_Selected ? Color.Red : Color.Cyan, 8);
				}
			}
			Spritebatch.End();

			Gui.Draw();
		}

		/// <summary>
		/// A line between two points in simulation units, its width in screen pixels laid off to
		/// its right.
		/// </summary>
		private void DrawLine(Vector2 from, Vector2 to, Color color, float width)
		{
			Rectangle pixel = ScreenManager.Pixel.Location;
			Vector2 start = ConvertUnits.ToDisplayUnits(from);
			Vector2 line = ConvertUnits.ToDisplayUnits(to) - start;
			Vector2 scale = new Vector2(line.Length() / pixel.Width, width / Camera.Zoom / pixel.Height);
			Spritebatch.Draw(ScreenManager.UIDict.Texture, start, pixel, color, Angle(line), Vector2.Zero, scale, SpriteEffects.None, 0);
		}

		#endregion
	}
}
