/*
 * Drives the game camera and sets physics collision filters for entity bodies. The single-player
 * path picks a target zoom from the player's state, builds a look-around offset from the cursor,
 * stick or body velocity, and eases a focus peek toward where the player aims before setting the
 * tracking position. The multiplayer path averages the enabled players, frames the host between
 * itself and the others, and pulls any player outside a fixed box back to the host. Both camera
 * paths share GetFocusPeek, and the smoothed peek fields keep their values across calls.
 * SetCollision maps each body's entity type and class flags to a collision category and mask.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Medusa.Physics.Dynamics;
using System.Xml.Serialization;
using System.Xml.Linq;

namespace Medusa{
    //FUNCTIONS CLASS
    public partial class CryptarkGame{

        #region UPDATE_CAMERA

        /// <summary>
        /// LookAround and CurrentFocusPeekP1 keep their values between calls, and the easing below
        /// works across successive calls.
        /// </summary>
        private void UpdateSinglePlayerCamera()
        {
            InputHelper m = InputHelper.instance;

            // The first matching state wins: slow-motion scales the base zoom by 1.3, death by
            // 1.2, and look-around or space mode by 0.75. With ScreenScale 1 and Zoom 1, death
            // gives 1.2, which the clamp below cuts to 1.
            if (Player.State == CharacterState.DEAD) Camera.TargetZoom = ScreenManager.ScreenScale * (ScreenManager.GameConfig.Zoom * 1.2f);
            else if (Player.Class.PlayerType == PlayerType.Slowmo && Player.CharPlayer.SlowmoOn) Camera.TargetZoom = ScreenManager.ScreenScale * (ScreenManager.GameConfig.Zoom * 1.3f);
            else if (LookAroundOn) Camera.TargetZoom = ScreenManager.ScreenScale * (ScreenManager.GameConfig.Zoom * 0.75f);
            else if (Player.CharPlayer.Spacemode) Camera.TargetZoom = ScreenManager.ScreenScale * (ScreenManager.GameConfig.Zoom * 0.75f);
            else Camera.TargetZoom = ScreenManager.ScreenScale * ScreenManager.GameConfig.Zoom;
            // Caps zoom at 1 whatever the state multiplier was.
            if (Camera.TargetZoom > 1f) Camera.TargetZoom = 1f;

            // In observe mode the left stick moves the tracking point directly, and all player
            // tracking below is skipped.
            if (ObserveMode)
            {
                Camera.TrackingPosition += new Vector2(InputHelper.instance.GamePadState.ThumbSticks.Left.X, -InputHelper.instance.GamePadState.ThumbSticks.Left.Y);
                Camera.Speed = 100f;
                return;
            }

            // Reset on each call so look-around stays on only while the bound key is held.
            LookAroundOn = false;
            if (PlayerFunc.IsDown(InputHelper.instance, ScreenManager.KeysBinds["查看四周"]))
            {
                LookAroundOn = true;
                if (!m.GamepadMode)
                {
                    LookAround = new Vector2(0f, 0f);
                    // The dead zone scales with the screen. The cursor's vertical offset is
                    // stretched by 1.77 before measuring, so vertical moves leave the dead zone
                    // sooner.
                    float deadZone = 300f * ScreenManager.ScreenScale;
                    Vector2 cursor = m.Cursor;
                    Vector2 screenCenter = ScreenManager.ScreenCenter;
                    Vector2 cursorOffset = cursor - screenCenter;
                    Vector2 scaledOffset = new Vector2(cursorOffset.X, cursorOffset.Y * 1.77f);
                    if (scaledOffset.Length() > deadZone)
                    {
                        // Only the distance beyond the dead zone counts, and it is multiplied by
                        // 1.9. At ScreenScale 1, a cursor 400 px right of centre gives (400 - 300)
                        // * 1.9 = 190.
                        LookAround = (scaledOffset - (Vector2.Normalize(scaledOffset) * deadZone)) * 1.9f;
                        // Once the offset is longer than WAVE_SPAWN_X, it is cut to length 1300
                        // along the same direction.
                        if (LookAround.Length() > WAVE_SPAWN_X) LookAround = Vector2.Normalize(LookAround) * 1300f;
                    }
                }
                else LookAround = new Vector2(InputHelper.instance.GamePadState.ThumbSticks.Left.X, -InputHelper.instance.GamePadState.ThumbSticks.Left.Y) * 1300f;
            }
            else
            {
                // When not looking around, the offset decays to 80% on each call. Outside space
                // mode it is then pushed by the body's velocity, capped at length 400, so the view
                // leads the player's movement.
                LookAround *= 0.8f;
                if (!Player.CharPlayer.Spacemode)
                {
                    Vector2 velocity = new Vector2(Player.Body.LinearVelocity.X, Player.Body.LinearVelocity.Y);
                    if (velocity.Length() > 400f) velocity = Vector2.Normalize(velocity) * 400f;
                    LookAround += velocity;
                }
            }

            // Allows a 10-unit lag only while vertical velocity exceeds 70. Otherwise the camera
            // holds the tracking position exactly.
            Camera.MaxFromTrackingPosition = 0f;
            if (Player.Body.LinearVelocity.Y > 70f) Camera.MaxFromTrackingPosition = 10f;
            if (Player.State == CharacterState.DEAD) LookAround = Vector2.Zero;

            TargetFocusPeekP1 = GetFocusPeek(Player);
            // Moves the current peek a fifth of the remaining gap toward the target on each call.
            // From 0 toward 15 it goes 3, then 5.4, then 7.32. The NaN check resets it if the
            // arithmetic ever yields NaN.
            CurrentFocusPeekP1 += (TargetFocusPeekP1-CurrentFocusPeekP1) / 5f;
            if (float.IsNaN(CurrentFocusPeekP1.X)) CurrentFocusPeekP1 = Vector2.Zero;

            // LookAround is in display units and is converted to simulation units before adding.
            // The body position is raised by a quarter of the player's height.
            Camera.TrackingPosition = Player.Body.Position - new Vector2(0f, Player.Height / 4f) + ConvertUnits.ToSimUnits(LookAround) + ScreenOffset + CurrentFocusPeekP1;
            Camera.Speed = 100f;

            // Speed is chosen after the tracking point: slower while looking around, faster in
            // space mode.
            if (LookAroundOn) Camera.Speed = 50f;
            else if (Player.CharPlayer.Spacemode) Camera.Speed = 500f;
        }

        /// <summary>
        /// Reads Players[1], so at least two players are expected. Each player's own peek fields
        /// are eased here, while the host and second player also ease the separate P1 and P2
        /// fields.
        /// </summary>
        public void UpdateMultiplayerCamera()
        {
            //Find average position of all players.
            Vector2 centerPosition = Vector2.Zero;
            Vector2 LookAround = Vector2.Zero;
            float maxZoom = ScreenManager.ScreenScale * ScreenManager.GameConfig.Zoom;
            float minZoom = ScreenManager.ScreenScale * ScreenManager.GameConfig.Zoom * 0.75f;
            int numAlivePlayers = 0;
            foreach (Character player in Players)
            {
                if (player.Body.Enabled == false) continue;
                player.CamTargetFocusPeek = GetFocusPeek(player);
                player.CamCurrentFocusPeek += (player.CamTargetFocusPeek - player.CamCurrentFocusPeek) / 5f;
                centerPosition += player.Position;
                LookAround += player.CamCurrentFocusPeek;
                numAlivePlayers++;
            }
            // Averages over enabled bodies only, so disabled players neither shift the centre nor
            // dilute the peek.
            centerPosition /= numAlivePlayers;
            LookAround /= numAlivePlayers;

            // With a second enabled player, the camera sits 40% of the way from the host's framing
            // point toward theirs. Otherwise it blends 40% toward the group centre plus the
            // averaged peek.
            if (Players[1].Body.Enabled)
            {
                TargetFocusPeekP1 = GetFocusPeek(Player);
                if (float.IsNaN(TargetFocusPeekP1.X)) TargetFocusPeekP1 = Vector2.Zero;
                CurrentFocusPeekP1 += (TargetFocusPeekP1 - CurrentFocusPeekP1) / 5f;
                Vector2 positionForCenteringP1 = Player.Body.Position - new Vector2(0f, Player.Height / 4f) + ScreenOffset + CurrentFocusPeekP1;

                TargetFocusPeekP2 = GetFocusPeek(Players[1]);
                if (float.IsNaN(TargetFocusPeekP2.X)) TargetFocusPeekP2 = Vector2.Zero;
                CurrentFocusPeekP2 += (TargetFocusPeekP2 - CurrentFocusPeekP2) / 5f;
                Vector2 positionForCenteringP2 = Players[1].Body.Position - new Vector2(0f, Players[1].Height / 4f) + ScreenOffset + CurrentFocusPeekP2;
                Camera.TrackingPosition = Vector2.Lerp(positionForCenteringP1, positionForCenteringP2, 0.4f);
            }
            else
            {
                Vector2 positionForCentering = Player.Body.Position - new Vector2(0f, Player.Height / 4f) + ScreenOffset;
                Camera.TrackingPosition = Vector2.Lerp(positionForCentering, centerPosition + LookAround, 0.4f);
            }
            
            //Zoom the camera to keep all players on the screen.
            Vector2 cameraToCenterDistance = centerPosition - Player.Position;
            //This is the velocity or 'length' of the 2D vector.
            //When the player is further away, this will increase.
            float cameraToCenterDistanceLength = cameraToCenterDistance.Length();
            if (cameraToCenterDistanceLength > 0)
            {
                //Clamp this between 2 numbers.
                float zoomRequired = 15f;
                // Zoom is 15 divided by the host's distance from the centre, clamped between 0.75
                // and 1 times the base zoom. With base 1, a distance of 30 gives 0.5, clamped up
                // to 0.75; a distance of 10 gives 1.5, clamped down to 1.
                float zoomFactor = zoomRequired / cameraToCenterDistanceLength;
                zoomFactor = Math.Min(Math.Max(zoomFactor, minZoom), maxZoom);
                Camera.TargetZoom = zoomFactor;
            }
            else Camera.TargetZoom = (minZoom + maxZoom) * 0.5f;
            // Half-extents of 115 by 80 around the host. Another player beyond either extent is
            // moved to the host.
            Vector2 screenBoundary = new Vector2(230f, 160f) / 2f;

            foreach (Character player in Players)
            {
                // Skips the host itself and any player already in an offscreen teleport.
                if (player == Player || player.IsOffscreenTeleporting) continue;
                Vector2 DistFromHost = Player.Position - player.Position;
                if (Math.Abs(DistFromHost.X) > screenBoundary.X || Math.Abs(DistFromHost.Y) > screenBoundary.Y)
                {
                    // Before StartedGame is set, the player lands 6 units to the host's right;
                    // after it, exactly on the host.
                    if (StartedGame == false) player.Body.Position = Player.Position + new Vector2(6, 0);
                    else player.Body.Position = Player.Position;
                    // Space mode is copied from the host, and a teleport effect plays at the
                    // host's position.
                    player.CharPlayer.Spacemode = Player.CharPlayer.Spacemode;
                    Particles.GameParticles["_new_explosion_teleport"].Trigger(Player.Position);
                }
            }
        }
        /// <summary>
        /// Returns an aim offset of at most length 15 in world units, or zero in space mode. A
        /// gamepad player reads their own pad, or the default pad when GamepadPlayer is -1. In
        /// mouse mode the offset runs from the host's position to the cursor in world space.
        /// </summary>
        Vector2 GetFocusPeek(Character C)
        {
            InputHelper m = InputHelper.instance;
            float distance = 15f;
            if (C.CharPlayer.Spacemode) return Vector2.Zero;
            Vector2 vector;
            if (m.GamepadMode)
            {
                GamePadState gamepadState = C.CharPlayer.GamepadPlayer == -1 ? m.GamePadState : m.CurrentGamePadStates[C.CharPlayer.GamepadPlayer];
                GamePadThumbSticks gamepadThumbSticks = gamepadState.ThumbSticks;
                vector = new Vector2(gamepadThumbSticks.Right.X, -gamepadState.ThumbSticks.Right.Y) * distance;
            }
            else
            {
                Vector2 targetFocusPeekP1 = Camera.ConvertScreenToWorld(m.Cursor) - Player.Position;
                // A cursor 30 units away is normalised and scaled to length 15; closer cursors
                // pass through unchanged.
                if (targetFocusPeekP1.Length() > distance)
                {
                    targetFocusPeekP1.Normalize();
                    targetFocusPeekP1 *= distance;
                }
                vector = targetFocusPeekP1;
            }
            return vector;
        }
        #endregion
        
        #region COLLISION
        /// <summary>
        /// Sets the category and mask from the body's entity, and leaves bodies without UserData
        /// unchanged. Brushes go in Cat1, characters in Cat2, projectiles and shields in Cat3,
        /// other live objects in Cat4 and broken objects in Cat5.
        /// </summary>
        public override void SetCollision(Body body)
        {
            #region Custom Collision
            if (body != null && body.UserData != null)
            {
                Entity Entity = body.UserData as Entity;

                #region BRUSH
                if (Entity.Type == EntityType.BRUSH)
                {
                    Brush brush = (Brush)Entity;
                    Entity.Body.CollisionCategories = Category.Cat1;
                    // Brushes marked CharacterCollideOnly narrow their mask to characters. Other
                    // brushes keep whatever mask they already had.
                    if (brush.CharacterCollideOnly) Entity.Body.CollidesWith = Category.Cat2;
                }
                #endregion

                #region CHARACTER
                else if (Entity.Type == EntityType.CHARACTER)
                {
                    Character C = Entity.Character;
                    Entity.Body.CollisionCategories = Category.Cat2;
                    // The ignore-brush mask names every category from Cat2 to Cat31 and leaves out
                    // Cat1, so brushes are passed through. Dead characters, and classes that
                    // ignore all collision, get a mask holding only the int sign bit.
                    if (C.Class.IgnoreBrushCollision) Entity.Body.CollidesWith = Category.Cat2 | Category.Cat3 | Category.Cat4 | Category.Cat5 | Category.Cat6 | Category.Cat7 | Category.Cat8 | Category.Cat9 | Category.Cat10 | Category.Cat11 | Category.Cat12 | Category.Cat13 | Category.Cat14 | Category.Cat15 | Category.Cat16 | Category.Cat17 | Category.Cat18 | Category.Cat19 | Category.Cat20 | Category.Cat21 | Category.Cat22 | Category.Cat23 | Category.Cat24 | Category.Cat25 | Category.Cat26 | Category.Cat27 | Category.Cat28 | Category.Cat29 | Category.Cat30 | Category.Cat31;
                    else if (C.Class.IgnoreAllCollision) Entity.Body.CollidesWith = (Category)int.MinValue;
                    else if (C.State == CharacterState.DEAD) Entity.Body.CollidesWith = (Category)int.MinValue;
                    else Entity.Body.CollidesWith = Category.All;
                }
                #endregion

                #region OBJECT
                else if (Entity.Type == EntityType.OBJECT)
                {
                    GameObject gameobj = Entity.GameObject;
                    if (gameobj.Broken)
                    {
                        body.CollidesWith = Category.All;
                        body.CollisionCategories = Category.Cat5; //_brushCat
                    }
                    else if (gameobj.Projectile)
                    {
                        Entity.Body.CollisionCategories = Category.Cat3;
                        Entity.Body.CollidesWith = Category.All;
                    }
                    //Force shield to drop and not be choppable
                    else if (gameobj.Class.Type == GameObjectType.SHIELD)
                    {
                        Entity.Body.CollisionCategories = Category.Cat3;
                        Entity.Body.CollidesWith = Category.All;
                    }
                    else
                    {
                        body.CollisionCategories = Category.Cat4;
                        // Flags are checked in order and the first match sets the mask. The
                        // player-related flags restrict the mask to Cat2. The default mask covers
                        // Cat1 to Cat31 except Cat2, so such objects pass through characters.
                        if (gameobj.Class.IgnoreBrushCollision) body.CollidesWith = Category.Cat2 | Category.Cat3 | Category.Cat4 | Category.Cat5 | Category.Cat6 | Category.Cat7 | Category.Cat8 | Category.Cat9 | Category.Cat10 | Category.Cat11 | Category.Cat12 | Category.Cat13 | Category.Cat14 | Category.Cat15 | Category.Cat16 | Category.Cat17 | Category.Cat18 | Category.Cat19 | Category.Cat20 | Category.Cat21 | Category.Cat22 | Category.Cat23 | Category.Cat24 | Category.Cat25 | Category.Cat26 | Category.Cat27 | Category.Cat28 | Category.Cat29 | Category.Cat30 | Category.Cat31;
                        else if (gameobj.Class.IgnoreCollision) body.CollidesWith = (Category)int.MinValue;
                        else if (gameobj.Class.CollideNonScriptedCharacters || gameobj.Class.CollideNonPlayer || gameobj.Class.CollidePlayer) body.CollidesWith = Category.Cat2;
                        else if (gameobj.Class.CharacterCollide) body.CollidesWith = Category.All;
                        else body.CollidesWith = Category.Cat1 | Category.Cat3 | Category.Cat4 | Category.Cat5 | Category.Cat6 | Category.Cat7 | Category.Cat8 | Category.Cat9 | Category.Cat10 | Category.Cat11 | Category.Cat12 | Category.Cat13 | Category.Cat14 | Category.Cat15 | Category.Cat16 | Category.Cat17 | Category.Cat18 | Category.Cat19 | Category.Cat20 | Category.Cat21 | Category.Cat22 | Category.Cat23 | Category.Cat24 | Category.Cat25 | Category.Cat26 | Category.Cat27 | Category.Cat28 | Category.Cat29 | Category.Cat30 | Category.Cat31;
                        // Runs after the mask choice and clears Cat4, so this object ignores other
                        // ordinary objects. It reads the mask back from the first fixture, so
                        // FixtureList must not be empty.
                        if (gameobj.Class.IgnoreGameobjectCollision) body.CollidesWith = body.FixtureList[0].CollidesWith & ~Category.Cat4;
                    }
                }
                #endregion
            }

            #endregion
        }
        #endregion
    }

}
