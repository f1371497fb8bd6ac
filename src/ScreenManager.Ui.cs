using System;
using System.Collections.Generic;
using System.Text;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using TexturePackingRuntime;

namespace Medusa
{
	/// <summary>
	/// The shared helpers a level uses: radio voice, dialog text, the HUD's health bar and item
	/// boxes, and the level map the minimap and the map screen draw.
	/// </summary>
	public partial class ScreenManager
	{
		/// <summary>
		/// Map pixels per simulation unit of the level map, and the level point at its top left.
		/// </summary>
		private float MapScale;
		private Vector2 MapOrigin;
		private BasicEffect MapEffect;

		/// <summary>
		/// Keeps what is drawn under it only where the source is opaque: the fog mask.
		/// </summary>
		private static readonly BlendState KeepUnderFog = new BlendState
		{
			ColorSourceBlend = Blend.Zero,
			ColorDestinationBlend = Blend.SourceAlpha,
			AlphaSourceBlend = Blend.Zero,
			AlphaDestinationBlend = Blend.SourceAlpha,
		};

		private Cue VoiceCue;
		private string NextVoiceCue;
		private double NextVoiceCueTime;

		/// <summary>
		/// Breaks the text into lines no wider than Width at the font's size.
		/// </summary>
		public static string WrapText(SpriteFont Font, string Text, float Width)
		{
			StringBuilder wrapped = new StringBuilder();
			foreach (string paragraph in Text.Split('\n'))
			{
				if (wrapped.Length > 0)
					wrapped.Append('\n');
				string line = "";
				foreach (string word in paragraph.Split(' '))
				{
					string candidate = line.Length == 0 ? word : line + " " + word;
					if (line.Length > 0 && Font.MeasureString(candidate).X > Width)
					{
						wrapped.Append(line).Append('\n');
						line = word;
					}
					else
					{
						line = candidate;
					}
				}
				wrapped.Append(line);
			}
			return wrapped.ToString();
		}

		/// <summary>
		/// The line's text as the dialog box shows it, broken to the box's width.
		/// </summary>
		public string GetDialogWrappedText(DialogLine line)
		{
			return WrapText(Fonts.VCR_22, line.Text, 600);
		}

		/// <summary>
		/// Plays a radio announcement from the dialog bank; interrupt cuts off the one playing. A
		/// second cue ("Neutralized", "Repaired") follows after its delay.
		/// </summary>
		public void PlayUIVoiceSound(string cueName, bool interrupt = false, string secondCueName = null, double secondCueDelay = 0)
		{
			if (String.IsNullOrEmpty(cueName))
				return;

			if (VoiceCue != null && VoiceCue.IsPlaying)
			{
				if (!interrupt)
					return;
				VoiceCue.Stop(AudioStopOptions.Immediate);
			}
			VoiceCue = SoundBankDialog.GetCue(cueName);
			VoiceCue.Play();

			NextVoiceCue = secondCueName;
			NextVoiceCueTime = RealTime + secondCueDelay;
		}

		/// <summary>
		/// Plays the announcement's second cue once its time has come.
		/// </summary>
		public void UpdateUIVoiceSound()
		{
			if (NextVoiceCue != null && NextVoiceCueTime <= RealTime)
			{
				VoiceCue = SoundBankDialog.GetCue(NextVoiceCue);
				VoiceCue.Play();
				NextVoiceCue = null;
			}
		}

		/// <summary>
		/// The hull bar: one cell per point of maximum hull, filled up to the current hull, with
		/// the count above it. The HUD centres it on x; the loadout screen starts it at x.
		/// </summary>
		public void DrawHealthBar(bool isGlow, float x, float y, bool showText, int health, int maxHealth, float alpha, bool isSelected = false, bool isLoadout = false)
		{
			float cellWidth = 12 * ScreenScale;
			float cellHeight = 20 * ScreenScale;
			float gap = 3 * ScreenScale;
			float width = maxHealth * (cellWidth + gap) - gap;
			float left = isLoadout ? x : x - width / 2;

			Color color = Color.White;
			if (isGlow)
				color = health <= 2 ? UiRed : UiGreen;
			else if (isSelected)
				color = UiYellow;

			if (showText)
			{
				string text = "HULL " + health + "/" + maxHealth;
				SpriteBatch.DrawString(Fonts.VCR_16, text, new Vector2(left, y - Fonts.VCR_16.LineSpacing * ScreenScale), color * alpha, 0, Vector2.Zero, ScreenScale, SpriteEffects.None, 0);
			}

			for (int i = 0; i < maxHealth; i++)
			{
				Rectangle cell = new Rectangle((int)(left + i * (cellWidth + gap)), (int)y, (int)cellWidth, (int)cellHeight);
				SpriteBatch.Draw(UIDict.Texture, cell, Pixel.Location, color * alpha * (i < health ? 1f : 0.25f));
			}
		}

		/// <summary>
		/// An item's HUD picture in its box, top left at position.
		/// </summary>
		public void DrawItemBox(GameObjectClass item, Vector2 position, Color color, float scale = 1f)
		{
			float s = scale * ScreenScale;
			SpriteBatch.Draw(UIDict.Texture, position, ItemBox.Location, color, 0, Vector2.Zero, s, SpriteEffects.None, 0);
			if (item.HudTexture != null)
			{
				Vector2 center = position + new Vector2(ItemBox.Width, ItemBox.Height) * s / 2;
				SpriteBatch.Draw(UIDict.Texture, center, item.HudTexture.Location, color, 0, new Vector2(item.HudTexture.Width, item.HudTexture.Height) / 2, s, SpriteEffects.None, 0);
			}
		}

		#region Level map

		/// <summary>
		/// Makes the level map's target (MapForeground), covering every brush of the level and the
		/// player's ship, at up to four pixels per unit.
		/// </summary>
		public void SetupMapBackgroundDraw()
		{
			Vector2 lower = new Vector2(float.MaxValue);
			Vector2 upper = new Vector2(float.MinValue);
			foreach (Brush brush in Engine.instance.BrushEntities)
			{
				if (brush.BoundingBox == null)
					continue;
				lower = Vector2.Min(lower, brush.BoundingBox.Lower);
				upper = Vector2.Max(upper, brush.BoundingBox.Upper);
			}
			if (lower.X > upper.X)
			{
				lower = Vector2.Zero;
				upper = Vector2.One;
			}

			Vector2 size = upper - lower;
			MapScale = Math.Min(4f, 4096 / Math.Max(size.X, size.Y));
			MapOrigin = lower;
			MapForeground = new RenderTarget2D(GraphicsDevice, Math.Max(1, (int)(size.X * MapScale)), Math.Max(1, (int)(size.Y * MapScale)), false, SurfaceFormat.Color, DepthFormat.None, 0, RenderTargetUsage.PreserveContents);

			if (MapEffect == null)
			{
				MapEffect = new BasicEffect(GraphicsDevice);
				MapEffect.VertexColorEnabled = true;
			}

			GraphicsDeviceHelpers.PushRenderTargets(GraphicsDevice);
			GraphicsDevice.SetRenderTarget(MapForeground);
			GraphicsDevice.Clear(Color.Transparent);
			GraphicsDeviceHelpers.PopRenderTargets(GraphicsDevice);
		}

		/// <summary>
		/// The floors of the level map: the background brushes, dim.
		/// </summary>
		public void DrawMapBackgroundGlow()
		{
			DrawMapBrushes(false, UiBlue * 0.35f);
		}

		/// <summary>
		/// The walls of the level map: the solid brushes, over the floors.
		/// </summary>
		public void DrawMapBackground()
		{
			DrawMapBrushes(true, Color.White * 0.8f);
		}

		private void DrawMapBrushes(bool solid, Color color)
		{
			List<VertexPositionColor> triangles = new List<VertexPositionColor>();
			foreach (Brush brush in Engine.instance.BrushEntities)
			{
				if (brush.Solid != solid || (!solid && brush.Layer != Layer.BACKGROUND))
					continue;

				if (brush.TexturePolygon != null)
				{
					VertexPositionColorTexture[] points;
					int vertexCount, triangleCount;
					int[] indices;
					brush.TexturePolygon.GetTriangleList(brush.Position, brush.Rotation, out points, out vertexCount, out indices, out triangleCount);
					foreach (int index in indices)
						triangles.Add(new VertexPositionColor(points[index].Position, color));
				}
				else if (brush.BoundingBox != null)
				{
					CustomBoundingBox box = brush.BoundingBox;
					foreach (Vector2 corner in new[] { box.WorldP1, box.WorldP2, box.WorldP3, box.WorldP1, box.WorldP3, box.WorldP4 })
						triangles.Add(new VertexPositionColor(new Vector3(corner, 0), color));
				}
			}
			if (triangles.Count == 0)
				return;

			GraphicsDeviceHelpers.PushRenderTargets(GraphicsDevice);
			GraphicsDevice.SetRenderTarget(MapForeground);
			GraphicsDevice.BlendState = BlendState.AlphaBlend;
			GraphicsDevice.DepthStencilState = DepthStencilState.None;
			GraphicsDevice.RasterizerState = RasterizerState.CullNone;
			MapEffect.World = Matrix.CreateTranslation(-MapOrigin.X, -MapOrigin.Y, 0) * Matrix.CreateScale(MapScale);
			MapEffect.View = Matrix.Identity;
			MapEffect.Projection = Matrix.CreateOrthographicOffCenter(0, MapForeground.Width, MapForeground.Height, 0, 0, 1);
			foreach (EffectPass pass in MapEffect.CurrentTechnique.Passes)
			{
				pass.Apply();
				GraphicsDevice.DrawUserPrimitives(PrimitiveType.TriangleList, triangles.ToArray(), 0, triangles.Count / 3);
			}
			GraphicsDeviceHelpers.PopRenderTargets(GraphicsDevice);
		}

		/// <summary>
		/// Draws the level map with the camera, after building the camera's view from where the
		/// map screens put it (they move and zoom it without updating it); the icons drawn after
		/// the map use that view too. The minimap passes its fog target: then only the ground
		/// around the players (FogTextureScale times the circle) and the places they have been
		/// stays visible.
		/// </summary>
		public void DrawMap(Camera2D camera, float alpha, RenderTarget2D fogOfWar, bool isGlow, bool isMinimap)
		{
			camera.SetView();
			if (MapForeground == null)
				return;

			if (fogOfWar != null)
			{
				GraphicsDeviceHelpers.PushRenderTargets(GraphicsDevice);
				GraphicsDevice.SetRenderTarget(fogOfWar);
				GraphicsDevice.Clear(Color.Transparent);
				SpriteBatch.Begin();
				Vector2 origin = new Vector2(Circle64.Width, Circle64.Height) / 2;
				foreach (Vector2 position in FoundPositions)
					SpriteBatch.Draw(Circle64, camera.ConvertWorldToScreen(position), null, Color.White, 0, origin, FogTextureScale, SpriteEffects.None, 0);
				foreach (Character player in Engine.instance.Players)
					SpriteBatch.Draw(Circle64, camera.ConvertWorldToScreen(player.Position), null, Color.White, 0, origin, FogTextureScale, SpriteEffects.None, 0);
				SpriteBatch.End();
				GraphicsDeviceHelpers.PopRenderTargets(GraphicsDevice);
				GraphicsDevice.Clear(Color.Transparent);
			}

			Vector2 topLeft = ConvertUnits.ToDisplayUnits(MapOrigin);
			Vector2 size = ConvertUnits.ToDisplayUnits(new Vector2(MapForeground.Width, MapForeground.Height) / MapScale);
			SpriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearClamp, null, null, null, camera.transform);
			SpriteBatch.Draw(MapForeground, new Rectangle((int)topLeft.X, (int)topLeft.Y, (int)size.X, (int)size.Y), (isGlow ? UiGreen : Color.White) * alpha);
			SpriteBatch.End();

			if (fogOfWar != null)
			{
				SpriteBatch.Begin(SpriteSortMode.Deferred, KeepUnderFog);
				SpriteBatch.Draw(fogOfWar, Vector2.Zero, Color.White);
				SpriteBatch.End();
			}
		}

		/// <summary>
		/// A marker for every player, turned to where the player aims. Drawn into the running batch.
		/// </summary>
		public void DrawMapPlayerIcons(Camera2D camera, bool isGlow, float alpha)
		{
			TextureBounds icon = UIDict["Ingame\\map-helper"];
			foreach (Character player in Engine.instance.Players)
			{
				float rotation = (float)Math.Atan2(player.FocusDistance.Y, player.FocusDistance.X);
				SpriteBatch.Draw(UIDict.Texture, camera.ConvertWorldToScreen(player.Position), icon.Location, (isGlow ? UiGreen : UiBlue) * alpha, rotation,
					new Vector2(icon.Width, icon.Height) / 2, 0.4f * ScreenScale, SpriteEffects.None, 0);
			}
		}

		/// <summary>
		/// The map pictures of the systems and of the objects shown on the map (projectiles, mines,
		/// vortices). Drawn into the running batch, smaller on the minimap.
		/// </summary>
		public void DrawMapSystemIcons(Camera2D camera, float alpha, bool isMinimap, bool isGlow)
		{
			float scale = (isMinimap ? 0.5f : 1f) * ScreenScale;
			foreach (GameObject obj in Engine.instance.GameObjectsOnMapList)
			{
				TextureBounds icon = obj.Class.MinimapTexture ?? obj.Class.ProjectileMapTexture;
				if (icon == null || obj.Removed)
					continue;
				Color color = Color.White;
				if (isGlow)
					color = obj.Team == 1 ? UiRed : UiGreen;
				SpriteBatch.Draw(UIDict.Texture, camera.ConvertWorldToScreen(obj.GetMapOffset()), icon.Location, color * alpha, 0,
					new Vector2(icon.Width, icon.Height) / 2, scale, SpriteEffects.None, 0);
			}
		}

		/// <summary>
		/// The route to the map waypoint, segment by segment. Drawn into the running batch with the
		/// camera it is given (the map's, or the level's for the in-level path).
		/// </summary>
		public void DrawMapWaypointPath(Camera2D camera, bool isGlow = false)
		{
			CryptarkGame game = CryptarkGame.instance_crypt;
			if (game == null || !game.MapWaypointSet || game.MapWaypointPositions == null)
				return;

			List<Vector2> path = game.MapWaypointPositions;
			for (int i = 0; i + 1 < path.Count; i++)
			{
				DrawMapLine(WaypointLine, camera.ConvertWorldToScreen(path[i]), camera.ConvertWorldToScreen(path[i + 1]), isGlow ? UiGreen : UiYellow, 4);
			}
		}

		/// <summary>
		/// Lines between linked systems (shield, alarm, repair). Drawn into the running batch.
		/// </summary>
		public void DrawSystemLinks(Camera2D camera, float alpha, bool isMinimap)
		{
			foreach (SystemLink link in CryptarkGame.instance_crypt.LinkedSystems)
			{
				DrawMapLine(UIDict.Texture, camera.ConvertWorldToScreen(link.Obj1.Position), camera.ConvertWorldToScreen(link.Obj2.Position), UiRed * 0.6f * alpha, isMinimap ? 1 : 2, Pixel.Location);
			}
		}

		private void DrawMapLine(Texture2D texture, Vector2 from, Vector2 to, Color color, int thickness, Rectangle? source = null)
		{
			Vector2 line = to - from;
			if (line.Length() < 1)
				return;
			Rectangle rect = source ?? new Rectangle(0, 0, (int)line.Length(), texture.Height);
			Vector2 scale = new Vector2(line.Length() / rect.Width, thickness / (float)rect.Height);
			SpriteBatch.Draw(texture, from, rect, color, (float)Math.Atan2(line.Y, line.X), new Vector2(0, rect.Height / 2f), scale, SpriteEffects.None, 0);
		}

		#endregion
	}
}
