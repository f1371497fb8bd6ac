/*
 * Lets the user set a direction by pressing on a square pane, and draws that direction back as a
 * white dot offset from the pane's centre. Draw rebuilds paneRect each frame from the window's
 * position, and HandleInput hit-tests the mouse against the rectangle left by the last Draw, so no
 * press is picked up before the first Draw. Update runs HandleInput and then, for light-direction
 * edits, copies Direction into the game object's light. The Done button exists only after
 * AddControls has been called.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using Nuclex.UserInterface.Controls.Desktop;

namespace Medusa.Edit
{
    public class DirectionEditor : WindowControl
    {
        private Rectangle paneRect;
        private SpriteBatch spriteBatch = ScreenManager.instance.SpriteBatch;

        private ButtonControl doneButton;

        public EditValueType EditType;

        public Entity Entity;

        public GameObject GameObject;

        public Character Character;

        public Vector3 Direction;

        /// <summary>
        /// Pixel distance from the centre at which a press gives a direction with zero Z; presses
        /// farther out give a negative Z before normalising.
        /// </summary>
        private float zLength = 50;

        public void AddControls()
        {
            doneButton = new ButtonControl();
            doneButton.Bounds = new Nuclex.UserInterface.UniRectangle(10, Medusa.Edit.Editor.LightDirectionPaneSize + 40, Medusa.Edit.Editor.LightDirectionPaneSize, 30);
            doneButton.Text = "Done";
            // Closing also clears the editor's reference, so the editor no longer holds this
            // window once it is gone.
            doneButton.Pressed += delegate(object sender, EventArgs e)
            {
                Close();
                Medusa.Edit.Editor.instance_editor.DirectionEditor = null;
            };
            this.Children.Add(doneButton);
        }

        public void HandleInput()
        {
            InputHelper input = InputHelper.instance;

            bool mouseDown = input.MouseState.LeftButton == ButtonState.Pressed;
            // True only on the frame the button goes up, wherever the cursor is, so dragging comes
            // back even when the release happens outside the pane.
            bool mouseReleased = mouseDown == false && input.PreviousMouseState.LeftButton == ButtonState.Pressed;

            if (mouseDown)
            {
                if (paneRect.Contains(input.MouseState.X, input.MouseState.Y))
                {
                    Vector2 mouse = new Vector2(input.MouseState.X, input.MouseState.Y);
                    Vector2 center = new Vector2((paneRect.Left + paneRect.Right) * 0.5f,
                        (paneRect.Bottom + paneRect.Top) * 0.5f);

                    Vector2 offset = mouse - center;
                    float offsetLength = offset.Length();

                    Vector3 dir = new Vector3();

                    // Within a tenth of a pixel of the centre, the stored Direction is kept as it
                    // was.
                    if (offset.Length() > 0.1f)
                    {
                        // An offset of (30, 40) has length 50, giving (0.6, 0.8, 0). An offset of
                        // (0, 25) gives (0, 0.5, 0.5), which normalises to about (0, 0.71, 0.71).
                        dir.X = offset.X / zLength;
                        dir.Y = offset.Y / zLength;
                        dir.Z = 1.0f - offsetLength / zLength;

                        dir.Normalize();

                        Direction = dir;
                    }
                    else
                    {
                        dir = new Vector3(0, 0, 1);
                    }

                    // Stops the window from moving while the press edits the direction.
                    this.EnableDragging = false;
                }
            }

            if (mouseReleased == true)
            {
                this.EnableDragging = true;
            }
        }

        public void Update()
        {
            HandleInput();

            if (EditType == EditValueType.GO_LIGHT_DIRECTION)
            {
                GameObject.Light.Direction = this.Direction;
            }
        }
        public void Draw()
        {
            int left = (int)Bounds.Left.Offset + 78;
            int top = (int)(Bounds.Top.Offset) + 75;

            // The dot sits (1 - Z) * zLength pixels from the centre: Z = 1 puts it at the centre
            // and Z = 0 puts it 50 pixels out, so (0.6, 0.8, 0) lands at (30, 40).
            float zOffset = (1.0f - Direction.Z) * zLength;

            Vector2 center = new Vector2((paneRect.Left + paneRect.Right) * 0.5f, 
                (paneRect.Top + paneRect.Bottom) * 0.5f);

            Vector2 offset = Vector2.Zero;
            // A direction with no X or Y part has no length to normalise, so the offset stays
            // zero.
            if (Direction.X != 0 || Direction.Y != 0)
            {
                offset = Vector2.Normalize(new Vector2(Direction.X, Direction.Y));
            }
            offset *= zOffset;

            paneRect = new Rectangle(
                                        left,
                                        top, 
                                        Medusa.Edit.Editor.LightDirectionPaneSize, 
                                        Medusa.Edit.Editor.LightDirectionPaneSize);

            spriteBatch.Begin();

            spriteBatch.Draw(
                ScreenManager.instance.UIDict.Texture,
                paneRect,
                ScreenManager.instance.Pixel.Location,
                Color.Black);

            // The origin is at half the texture size, which centres the scaled sprite on the
            // point.
            spriteBatch.Draw(
                ScreenManager.instance.Circle64,
                new Vector2(left + (paneRect.Width * 0.5f), top + (paneRect.Height * 0.5f)) + offset,
                null,
                Color.White,
                0.0f,
                new Vector2(ScreenManager.instance.Circle64.Width, ScreenManager.instance.Circle64.Height) * 0.5f,
                0.1f,
                SpriteEffects.None,
                0.0f);

            spriteBatch.Draw(
                ScreenManager.instance.Circle64,
                center,
                null,
                Color.Red,
                0.0f,
                new Vector2(ScreenManager.instance.Circle64.Width, ScreenManager.instance.Circle64.Height) * 0.5f,
                0.05f,
                SpriteEffects.None,
                0.0f);

            spriteBatch.End();
        }
    }
}
