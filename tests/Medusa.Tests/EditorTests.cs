/*
 * The tests drive an Editor with simulated frames that write InputHelper's private mouse and
 * keyboard state through reflection. They then check saving to the shipped level file and undo.
 * Each test puts the shipped level back or deletes the prefab it wrote in a finally block, so the
 * content folder is left as it was found.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using Medusa.Edit;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Xunit;

namespace Medusa.Tests
{
	public class EditorTests
	{
		/// <summary>
		/// Ctrl+S overwrites this shipped file, which is why the save test restores its text
		/// afterwards.
		/// </summary>
		const string LevelFile = "Content/Levels/test.xml";
		/// <summary>
		/// Every frame advances a fixed sixtieth of a second.
		/// </summary>
		static readonly GameTime frame = new GameTime(TimeSpan.Zero, TimeSpan.FromSeconds(1 / 60.0));

		/// <summary>
		/// One editor frame with the mouse at the world point (button down or up) and the keys
		/// held; the previous frame's input becomes the last state, as InputHelper.Update does.
		/// </summary>
		static void Frame(Editor editor, Vector2 world, bool down, params Keys[] keys)
		{
			InputHelper input = InputHelper.instance;
			// The world point goes through the editor camera, so the mouse lands on that point
			// whatever the camera's position.
			Vector2 mouse = editor.Camera.ConvertWorldToScreen(world);
			ButtonState left = down ? ButtonState.Pressed : ButtonState.Released;
			// The previous current state is copied to the last state before being replaced, so a
			// press shows up as Released then Pressed across two frames.
			Set(input, "_lastMouseState", input.MouseState);
			Set(input, "_currentMouseState", new MouseState((int)mouse.X, (int)mouse.Y, 0, left, ButtonState.Released, ButtonState.Released, ButtonState.Released, ButtonState.Released));
			Set(input, "_lastKeyboardState", input.KeyboardState);
			Set(input, "_currentKeyboardState", new KeyboardState(keys));
			StartupTests.Frame(editor, frame);
		}

		static void Set(InputHelper input, string field, object value)
		{
			// GetField returns null for a renamed field, and SetValue then throws.
			typeof(InputHelper).GetField(field, BindingFlags.NonPublic | BindingFlags.Instance).SetValue(input, value);
		}

		/// <summary>
		/// The editor on the shipped level with its first update done and the foreground layer
		/// chosen, its top middle wall (at 60, -65) grabbed and dragged 10 units to the right.
		/// </summary>
		static Editor EditorWithWallMoved(out Brush wall, out Vector2 start)
		{
			ScreenManager manager = StartupTests.Loaded();
			Editor editor = new Editor("test");
			manager.AddScreen(editor);
			// A first frame with nothing held runs the editor's first update and leaves the last
			// input state released.
			Frame(editor, Vector2.Zero, false);
			editor.World.SelectLayer = Layer.FOREGROUND;

			start = new Vector2(60, -65);
			Vector2 at = start;
			// Single throws unless exactly one entity sits at exactly (60, -65).
			wall = (Brush)editor.Entities.Single(e => e.Position == at);
			// These three frames press on the wall, drag with the button held, and release.
			Frame(editor, start, true);
			Frame(editor, start + new Vector2(10, 0), true);
			Frame(editor, start + new Vector2(10, 0), false);
			return editor;
		}

		[Fact]
		public void TheLevelIsSavedAsEditedAndReadsBackWithTheWallMovedAndTheDeletedEntityGone()
		{
			// The file's text is kept so the finally block can write it back.
			string saved = File.ReadAllText(LevelFile);
			try
			{
				Editor editor = EditorWithWallMoved(out Brush wall, out Vector2 start);
				// Some other foreground entity, distinct from the moved wall.
				Entity deleted = editor.Entities.First(e => e.Layer == Layer.FOREGROUND && e != wall);
				// The click selects the entity, and Delete comes on the next frame with the button
				// released.
				Frame(editor, deleted.Position, true);
				Frame(editor, deleted.Position, false, Keys.Delete);
				// The width is typed straight into the entry box and is picked up by the save.
				editor.WorldEditor.widthEntryBox.Text = "150";
				Frame(editor, Vector2.Zero, false, Keys.LeftControl, Keys.S);
				editor.ScreenManager.RemoveScreen(editor);

				// Ten units in whole steps of the 50-pixel grid.
				Assert.Equal(start.X + ConvertUnits.ToSimUnits(250), wall.Position.X, 3);
				// The drag was horizontal, so Y is unchanged.
				Assert.Equal(start.Y, wall.Position.Y);
				LevelSection section = ProjectMercury.Util.DeserializeObject<LevelSection>(LevelFile);
				Brush read = (Brush)section.Entities.Single(e => e.ID == wall.ID);
				Assert.Equal(wall.Position, read.Position);
				Assert.Equal(wall.TextureName, read.TextureName);
				Assert.Equal(150, section.Width);
				Assert.DoesNotContain(section.Entities, e => e.ID == deleted.ID);
				// Split gives one more piece than there are markers. For example, 5 entities give
				// 6 pieces, minus 1 is 5; after deleting one, the file gives 5 pieces, which
				// matches.
				Assert.Equal(saved.Split("<Entity ").Length - 1, File.ReadAllText(LevelFile).Split("<Entity ").Length);
				Assert.Null(Editor.instance_editor);
			}
			finally
			{
				// The shipped level is restored even when an assert fails.
				File.WriteAllText(LevelFile, saved);
			}
		}

		[Fact]
		public void UndoRemovesWhatWasAddedSinceTheLastStepThenPutsMovedAndDeletedEntitiesBack()
		{
			// The prefab holds one 4 by 4 foreground brush and is deleted in the finally block.
			string prefab = "Content/Prefabs/Game/undo-test.xml";
			File.WriteAllText(prefab, "<Prefab xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"><Entities>" +
				"<Entity xsi:type=\"Brush\"><Layer>FOREGROUND</Layer><Width>4</Width><Height>4</Height></Entity></Entities></Prefab>");
			try
			{
				Editor editor = EditorWithWallMoved(out Brush wall, out Vector2 start);
				Entity deleted = editor.Entities.First(e => e.Layer == Layer.FOREGROUND && e != wall);
				// The count is taken after the move and before the delete.
				int count = editor.Entities.Count;
				Frame(editor, deleted.Position, true);
				Frame(editor, deleted.Position, false, Keys.Delete);
				// The list is reloaded so it includes the new file, and the prefab is selected by
				// its index. P then places it at (30, -40).
				editor.WorldEditor.LoadPrefabList();
				editor.WorldEditor.prefabList.SelectedItems.Add(editor.WorldEditor.prefabList.Items.IndexOf("undo-test"));
				Frame(editor, new Vector2(30, -40), false, Keys.P);
				// One entity was deleted and one added, so the count is unchanged.
				Assert.Equal(count, editor.Entities.Count);

				// The first undo removes only the placed prefab brush.
				Frame(editor, Vector2.Zero, false, Keys.LeftControl, Keys.Z);
				Assert.Equal(count - 1, editor.Entities.Count);
				// A frame with no keys between the undos makes the next Ctrl+Z a new press instead
				// of a held key.
				Frame(editor, Vector2.Zero, false);
				Frame(editor, Vector2.Zero, false, Keys.LeftControl, Keys.Z);
				// The deleted entity returns under its old ID.
				Entity back = editor.EntityDict[deleted.ID];
				Assert.Equal(deleted.Position, back.Position);
				Assert.Contains(back, editor.Entities);
				// After two undos the wall is still at its dragged position.
				Assert.NotEqual(start, wall.Position);
				Frame(editor, Vector2.Zero, false);
				Frame(editor, Vector2.Zero, false, Keys.LeftControl, Keys.Z);
				// The third undo moves the wall back, and its physics body with it.
				Assert.Equal(start, wall.Position);
				Assert.Equal(start, wall.Body.Position);
				Assert.Equal(count, editor.Entities.Count);
				editor.ScreenManager.RemoveScreen(editor);
			}
			finally
			{
				File.Delete(prefab);
			}
		}
	}
}
