/*
 * Draws the in-game HUD for the local player: weapon and item panels, health and charge bars,
 * powerup timers, interaction prompts, cursors, floating character texts, a core or artifact
 * locator, and tech-pickup notices. A single instance registers itself in the static field when
 * built, caching the sprite batch, fonts and texture-sheet regions it draws from. Update runs once
 * per frame to ease the fade alpha, blink the low-ammo flag, age tech-pickup notices and drop
 * expired character texts. Draw renders the normal pass and GlowDraw renders the same elements
 * into the interface-glow render target. Most Draw* helpers take an isGlow flag that swaps white
 * for the UI accent colours, and they must run between Begin and End calls made by those two
 * passes.
 */
using System.Collections.Generic;
using System;
using Nuclex.UserInterface;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Input;
using TexturePackingRuntime;

namespace Medusa
{
    public class Hud
    {
        /// <summary>
        /// Classfile of the empty inventory slot; DrawItems and DrawItem skip any slot whose class
        /// has this classfile.
        /// </summary>
        const string noneClassfile = "Items\\none_item";

        /// <summary>
        /// Set by the constructor to the most recently built Hud, so other code can reach the HUD
        /// without holding a reference.
        /// </summary>
        public static Hud instance;

        private SpriteBatch spriteBatch;
        private ScreenManager screenManager;

        /// <summary>
        /// The three accent colours are read from the screen manager on every access, so changes
        /// there show up on the next frame without rebuilding the HUD.
        /// </summary>
        private Color red { get { return screenManager.UiRed; } }
        private Color green { get { return screenManager.UiGreen; } }
        private Color blue { get { return screenManager.UiBlue; } }

        /// <summary>
        /// Fill colour for both the locator arrow and the panel behind its label in
        /// DrawCoreIndicator.
        /// </summary>
        private Color coreIndicatorBgColor = new Color(1f, 0f, 0f, 1f);

        /// <summary>
        /// Default label for the locator panel when it points at the first core. DrawCoreIndicator
        /// swaps in the next string when the current mission is a finale.
        /// </summary>
        private String coreIndicatorText = "摧毁核心";
        private String finalepodIndicatorText = "占领神器";
        /// <summary>
        /// Applied on top of ScreenScale when the locator label is measured and drawn, so the panel
        /// size and the text always match.
        /// </summary>
        private float coreIndicatorTextScale = 0.8f;

        private Vector2 screenSize { get { return screenManager.ScreenSize; } }
        private float screenScale{ get { return screenManager.ScreenScale; } }

        private Texture2D texSheet;
        /// <summary>
        /// Regions inside texSheet, looked up by name once in the constructor. pixel is a white
        /// texel that is stretched over rectangles to draw solid bars.
        /// </summary>
        private TextureBounds weaponBox, itemBox, dPad, minimapBorder, powerupBox, pixel;
        private SpriteFont vcrFont;

        /// <summary>
        /// Floating texts above characters, in insertion order. DrawCharacterTexts uses the list
        /// index to stack them vertically, and UpdateCharacterTexts removes entries whose end time
        /// has passed.
        /// </summary>
        private List<IngameCharacterText> characterTexts;

        /// <summary>
        /// targetAlpha is where the HUD fade is heading (0 or 1). currentAlpha is the eased value
        /// that the draw helpers multiply into their colours. UpdateAlpha moves the second toward
        /// the first.
        /// </summary>
        private float targetAlpha;
        private float currentAlpha;
        /// <summary>
        /// Draw and GlowDraw only render while this is true. Enable sets it, and UpdateAlpha clears
        /// it once a fade-out has reached (near) zero.
        /// </summary>
        private bool enabled;
        public bool Enabled { get { return enabled; } }
        public float TargetAlpha { get { return targetAlpha; } set { targetAlpha = value; } }

        /// <summary>
        /// Captured once at construction. DrawHealthBar reads this field, while the other helpers
        /// read Engine.instance.Player each time they run.
        /// </summary>
        private Character player;

        /// <summary>
        /// Blink state for weapons that are low on ammo. While this flag is true, DrawWeapon skips
        /// those weapons, and Update flips the flag on the schedule held in nextAmmoFlash.
        /// </summary>
        bool ammoFlash;
        float nextAmmoFlash;

        /// <summary>
        /// Arrow sprite for the locator. coreArrowOrigin is the pivot it rotates about, given in
        /// the sprite's own pixels.
        /// </summary>
        Texture2D coreArrow;
        Vector2 coreArrowOrigin = new Vector2(15, 15);
        /// <summary>
        /// Pending tech-pickup notices. ShowTechPickup appends to this list, Update advances their
        /// timers and fades them, and DrawTechPickups stacks them above the bottom of the screen.
        /// </summary>
        public List<TechPickup> TechPickups;

        /// <summary>
        /// Requires ScreenManager.instance and Engine.instance to exist already, because every
        /// cached resource and the player reference are pulled from them here. The named texture
        /// regions are indexed directly, so each name must be present in the UI dictionary.
        /// </summary>
        public Hud()
        {
            ContentManager content = ScreenManager.instance.Content;
            TextureDictionary dict = ScreenManager.instance.UIDict;

            // Registered before any other work, so Hud.instance points at this object from here
            // on.
            instance = this;
            
            screenManager = ScreenManager.instance;
            spriteBatch = Engine.instance.Spritebatch;

            characterTexts = new List<IngameCharacterText>();

            player = Engine.instance.Player;

            vcrFont = ScreenManager.instance.Fonts.VCR_28;

            texSheet = dict.Texture;
            weaponBox = dict.TextureCollection["Hud\\weapon-box"];
            itemBox = dict.TextureCollection["Hud\\item-box"];
            dPad = dict.TextureCollection["Hud\\dpad"];
            minimapBorder = dict.TextureCollection["Hud\\minimap-border"];
            powerupBox = dict.TextureCollection["Hud\\powerup-box"];
            pixel = dict.TextureCollection["white_pixel"];
            TechPickups = new List<TechPickup>();
            coreArrow = content.Load<Texture2D>("UI\\Ingame\\map-core-arrow");

        }

        /// <summary>
        /// Visibility becomes true at once, but the HUD fades in: currentAlpha rises toward 1 over
        /// the following updates instead of jumping there.
        /// </summary>
        public void Enable()
        {
            enabled = true;
            targetAlpha = 1;
        }

        /// <summary>
        /// Only starts a fade-out. The enabled flag stays true until UpdateAlpha sees currentAlpha
        /// fall below its threshold, so the HUD keeps drawing while it fades.
        /// </summary>
        public void Disable()
        {
            targetAlpha = 0;
        }

        /// <summary>
        /// Every call queues a separate notice, so several pickups in quick succession are shown
        /// stacked rather than replacing one another. time is the total display time in seconds,
        /// including the half-second fade at each end.
        /// </summary>
        public void ShowTechPickup(GameObjectClass objClass, float time)
        {
            TechPickup techPickup = new TechPickup();
            techPickup.techPickup = objClass;
            techPickup.techPickupDisplayTime = time;
            TechPickups.Add(techPickup);
        }

        /// <summary>
        /// Start and end are stamped in Engine.instance.Time. UpdateCharacterTexts removes the
        /// entry once that clock reaches the end, so the default lasts three seconds.
        /// </summary>
        public void AddCharacterText(Character c, string text, float timeToLive = 3f)
        {
            characterTexts.Add(new IngameCharacterText(c, text, (float)Engine.instance.Time, (float)Engine.instance.Time + timeToLive));
        }

        /// <summary>
        /// Eases currentAlpha by a tenth of the remaining gap per call, so the speed depends on the
        /// update rate. From 0 toward 1 it goes 0.1, 0.19, 0.271, and so on.
        /// </summary>
        private void UpdateAlpha()
        {
            currentAlpha += (targetAlpha - currentAlpha) / 10;

            // Once the value is effectively zero, the HUD switches itself off and snaps to the
            // target. In a fade-out this sets both to 0. After Enable the first step already
            // yields 0.1, so a fresh fade-in is not cut short here.
            if (currentAlpha <= 0.0001f)
            {
                enabled = false;
                currentAlpha = targetAlpha;
            }
        }

        public void Update(GameTime gameTime)
        {
            // time is total game time and drives the ammo blink schedule. elapsed is the frame
            // delta used for scanlines and pickup timers.
            float time = (float)gameTime.TotalGameTime.TotalSeconds;
            float elapsed = (float)gameTime.ElapsedGameTime.TotalSeconds;

            UpdateAlpha();

            screenManager.UpdateScanlines(elapsed, false);

            // Expired character texts are only removed while a mission is running. Outside a
            // mission they stay in the list until one starts.
            if (CryptarkGame.instance_crypt.MissionStarted)
            {
                UpdateCharacterTexts();
            }

            for (int i = 0; i < TechPickups.Count; i++)
            {
                TechPickup techPickup = TechPickups[i];

                // Fade-in covers the first half second: the expression reduces to currentTime /
                // 0.5, so at 0.2 s the alpha is 0.4. This branch is checked first, so it wins when
                // the display time is under one second.
                if (techPickup.techPickupCurrentTime < 0.5f)
                {
                    techPickup.techPickupAlpha = 1 - MathHelper.Clamp((0.5f - techPickup.techPickupCurrentTime) / 0.5f, 0f, 1);
                }
                else if (techPickup.techPickupDisplayTime - techPickup.techPickupCurrentTime < 0.5f)
                {
                    techPickup.techPickupAlpha = MathHelper.Clamp((techPickup.techPickupDisplayTime - techPickup.techPickupCurrentTime) / 0.5f, 0f, 1);
                }
                else
                {
                    techPickup.techPickupAlpha = 1f;
                }

                // The alpha above is computed before the timer advances, so each frame shows the
                // value for the start of that frame.
                techPickup.techPickupCurrentTime += elapsed;

                if (techPickup.techPickupCurrentTime >= techPickup.techPickupDisplayTime)
                {
                    TechPickups.Remove(techPickup);
                }
            }

            //LOW AMMO WARNING
            if (nextAmmoFlash < time)
            {
                // The interval is picked from the state before it flips. A true state is followed
                // by a 1 s false phase, and a false state is followed by a 0.3 s true phase, so
                // low-ammo weapons are visible for 1 s and hidden for 0.3 s.
                nextAmmoFlash = time + ((ammoFlash == true) ? 1 : 0.3f);
                ammoFlash = !ammoFlash;
            }
        }

        /// <summary>
        /// Removes every text whose end time is at or before the engine clock.
        /// </summary>
        private void UpdateCharacterTexts()
        {
            for (int i = 0; i < characterTexts.Count; i++)
            {
                IngameCharacterText itc = characterTexts[i];

                if (itc.EndTime <= Engine.instance.Time)
                {
                    characterTexts.RemoveAt(i);
                    // Steps the index back after RemoveAt so the element that slid into slot i is
                    // checked too.
                    i--;
                }
            }
        }

        void DrawHealthBar(bool isGlow)
        {
            // Centred horizontally, 100 scaled pixels above the bottom edge. The screen manager
            // does the actual drawing.
            Vector2 healthPosition = new Vector2(screenManager.ScreenCenter.X, screenManager.ScreenSize.Y - 100f * screenScale);

            float alpha = currentAlpha;
            // Before the loadout has been paid for, the bar is drawn at half of the current fade
            // alpha to mark it as inactive.
            if (!CryptarkGame.instance_crypt.LoadoutPaid)
            {
                alpha *= 0.5f;
            }

            screenManager.DrawHealthBar(isGlow, healthPosition.X, healthPosition.Y, true, (int)player.Health, (int)player.MaxHealth, alpha);
        }

        /// <summary>
        /// Must run inside the camera-transformed batch: the position comes from world units, and
        /// only the vertical offset is scaled by the screen. Only objects with a positive Timer get
        /// a readout.
        /// </summary>
        private void DrawTimers()
        {
            for (int i = 0; i < Engine.instance.TimersList.Count; i++)
            {
                GameObject go = Engine.instance.TimersList[i];

                if (go.Timer > 0)
                {
                    // The readout sits 100 scaled pixels above the object's display-unit position.
                    Vector2 barPosition = ConvertUnits.ToDisplayUnits(go.Position) + new Vector2(0, -100f * screenScale);
                    // The loop index is passed along with the seconds, presumably for the time
                    // formatter's own use. The formatted string is measured below to size the
                    // backing box.
                    string textString = ScreenManager.instance.ConvertTimeToMinutesSeconds(i, go.Timer, 2);

                    float textSize = 1.8f;
                    float textSpacing = 4f * screenScale;
                    // The backing box is the text's measured size plus barPadding on each side
                    // horizontally and textSpacing above and below. It is drawn by stretching the
                    // white pixel in 70% black.
                    float barPadding = 12f * screenScale;

                    Vector2 textSizes = vcrFont.MeasureString(textString);

                    Rectangle barRect = new Rectangle((int)barPosition.X, (int)barPosition.Y, (int)(textSizes.X + barPadding * 2f), (int)(textSizes.Y + textSpacing * 2f));
                    spriteBatch.Draw(screenManager.UIDict.Texture,
                                     barRect,
                                     screenManager.Pixel.Location,
                                     Color.Black * 0.7f,
                                     0f,
                                     new Vector2(barRect.Width, barRect.Height) * 0.5f,
                                     SpriteEffects.None,
                                     0f);

                    // The origin is half of the unscaled measured size, so the scaled text is
                    // centred on barPosition.
                    spriteBatch.DrawString(vcrFont, textString, barPosition, Color.White, 0f,
                        textSizes * 0.5f, textSize * screenScale, SpriteEffects.None, 0f);
                }
            }
        }

        /// <summary>
        /// Glow pass: the same HUD elements as Draw, rendered with accent colours into the
        /// interface-glow source target, which is presumably composited by the screen effects. It
        /// does not test MissionStarted, and it never draws the locator or the character texts.
        /// </summary>
        public void GlowDraw()
        {
            if(ScreenManager.instance.NoHud)
                return;

            if (Enabled)
            {
                // The current render targets are pushed here and popped at the end, so the
                // caller's target is restored after the glow content is drawn.
                GraphicsDeviceHelpers.PushRenderTargets(screenManager.GraphicsDevice);
                screenManager.GraphicsDevice.SetRenderTarget(screenManager.ScreenEffects.InterfaceGlow.GlowSource);

                // Waypoints open and close a batch of their own, so they are drawn before the
                // camera batch begins.
                DrawMapWaypoints(true);

                //DRAW THINGS WITH CAMERA TRANSFORM MATRIX
                spriteBatch.Begin(SpriteSortMode.Deferred,
                                  BlendState.AlphaBlend,
                                  SamplerState.LinearClamp,
                                  null,
                                  null,
                                  null,
                                  Engine.instance.Camera.transform);

                // Health, charge bars and timers are positioned in world display units, so they
                // share the batch that carries the camera transform.
                DrawIngameHealth();
                DrawChargeBars();
                DrawTimers();

                spriteBatch.End();

                //DRAW THINGS WITHOUT CAMERA MATRIX
                spriteBatch.Begin();
                // Screen-space elements go in a plain default batch. Their positions come either
                // from Camera.ConvertWorldToScreen or from fixed screen layouts.
                foreach (Character c in Engine.instance.Players)
                {
                    DrawInteractions(c, true);
                }
                
                DrawLoadout(true);
                DrawItems(true);
                DrawHealthBar(true);

                DrawPowerups(true);

                // Keys are only drawn once the loadout is paid, matching the same gate in Draw.
                if (CryptarkGame.instance_crypt.LoadoutPaid)
                {
                    DrawKeys(true);
                }

                DrawTechPickups(true);

                spriteBatch.End();

                // Cursors are drawn after this method's batch has ended, through
                // screenManager.DrawCursor.
                foreach (Character c in Engine.instance.Players)
                {
                    DrawCursor(true, c);
                }

                GraphicsDeviceHelpers.PopRenderTargets(screenManager.GraphicsDevice);
            }
        }

        /// <summary>
        /// Each notice is placed 300 scaled pixels above the bottom. The box-plus-name group is
        /// centred by shifting left by half the box width and half the scaled name width. Later
        /// notices move down by the box height plus 10 unscaled pixels per entry.
        /// </summary>
        public void DrawTechPickups(bool isGlow)
        {
            Vector2 drawtextPos = Vector2.Zero;

            foreach (TechPickup techPickup in TechPickups)
            {
                // The name is measured with VCR_16 and scaled by screenScale, so the centring
                // offset matches how the name is drawn beside the box.
                Vector2 displaynameSize = ScreenManager.instance.Fonts.VCR_16.MeasureString(techPickup.techPickup.Displayname) * screenScale;

                Vector2 boxpos = new Vector2((screenManager.ScreenCenter.X - screenManager.ItemBox.Width * 0.5f) - displaynameSize.X * 0.5f, screenManager.ScreenSize.Y - 300f * screenScale) + drawtextPos;

                //DRAW ITEM BOX
                screenManager.DrawItemBox(techPickup.techPickup, boxpos, ((isGlow == true) ? ScreenManager.instance.UiGreen : Color.White) * techPickup.techPickupAlpha * currentAlpha);

                //DRAW INFO TEXT
                spriteBatch.DrawString(ScreenManager.instance.Fonts.VCR_16, techPickup.techPickup.Displayname, boxpos + new Vector2(screenManager.ItemBox.Width + 20 * screenScale, 5 * screenScale), (isGlow == true) ? ScreenManager.instance.UiGreen : Color.White, 0f, Vector2.Zero, screenScale, SpriteEffects.None, 0f);
                // Offsets accumulate in list order, so the oldest notice sits highest.
                drawtextPos += new Vector2(0, screenManager.ItemBox.Height + 10);
            }
        }

        /// <summary>
        /// Does nothing unless waypoints are enabled in the game config. The isGlow argument does
        /// not change what is drawn.
        /// </summary>
        void DrawMapWaypoints(bool isGlow)
        {
            if(screenManager.GameConfig.ShowWaypointsIngame)
            {
                // Opens and closes a batch of its own. Callers must therefore call this outside
                // any active Begin/End pair, as Draw and GlowDraw both do.
                spriteBatch.Begin(SpriteSortMode.Deferred,
                                                      BlendState.AlphaBlend,
                                                      SamplerState.LinearWrap,
                                                      null,
                                                      null);

                screenManager.DrawMapWaypointPath(Engine.instance.Camera);

                spriteBatch.End();
            }
        }

        /// <summary>
        /// Normal pass. It renders only while a mission is running and the HUD is enabled, and the
        /// NoHud flag suppresses everything.
        /// </summary>
        public void Draw()
        {
            if (ScreenManager.instance.NoHud)
                return;

            // Besides Enabled, this pass also requires MissionStarted. Before a mission starts
            // nothing is drawn here, even if the HUD is enabled.
            if (CryptarkGame.instance_crypt.MissionStarted && Enabled)
            {
                DrawMapWaypoints(false);

                //DRAW THINGS WITH CAMERA TRANSFORM MATRIX
                spriteBatch.Begin(SpriteSortMode.Deferred,
                                  BlendState.AlphaBlend,
                                  SamplerState.LinearClamp,
                                  null,
                                  null,
                                  null,
                                  Engine.instance.Camera.transform);

                DrawIngameHealth();
                DrawChargeBars();
                DrawTimers();

                spriteBatch.End();

                //DRAW THINGS WITHOUT CAMERA MATRIX
                spriteBatch.Begin(SpriteSortMode.Deferred,
                                  BlendState.AlphaBlend,
                                  SamplerState.LinearWrap,
                                  null,
                                  null);

                // The screen-space batch uses LinearWrap, which lets the spy trail's source
                // rectangle run past the line texture's width and tile along its length.
                foreach (Character c in Engine.instance.Players)
                {
                    DrawInteractions(c, false);

                    // Ability Trail
                    if (c.Class.PlayerType == PlayerType.Spy && c.Inventory.Items[InventorySlot.ABILITY].Projectiles.Count > 0)
                    {
                        Vector2 p1 = c.Position;
                        Vector2 p2 = c.Inventory.Items[InventorySlot.ABILITY].Projectiles[0].Position;
                        Vector2 diff = p2 - p1;
                        float length = diff.Length();
                        float rotation = (float)Math.Atan2(diff.Y, diff.X);

                        // The source width is the world distance converted to display pixels and
                        // multiplied by the current zoom, so it matches the on-screen distance.
                        // The 4-pixel height gives the line's thickness.
                        Rectangle trailRect = new Rectangle(0, 0, (int)(ConvertUnits.ToDisplayUnits(length) * Engine.instance.Camera._currentZoom), 4);
                        // The start point is transformed by the camera matrix by hand, because
                        // this batch has no transform of its own.
                        Vector2 trailPos = Vector2.Transform(ConvertUnits.ToDisplayUnits(p1), Engine.instance.Camera.transform);
                        Color trailColor = ScreenManager.instance.UiBlue * 0.5f;

                        // The origin (0, 2) puts the line's vertical middle on the start point,
                        // and the rotation from Atan2 points it at the projectile.
                        spriteBatch.Draw(
                            ScreenManager.instance.WaypointLine,
                            trailPos,
                            trailRect,
                            trailColor,
                            rotation,
                            new Vector2(0, 2),
                            1f,
                            SpriteEffects.None,
                            0
                        );
                    }
                }

                DrawCharacterTexts();
                DrawLoadout(false);
                DrawHealthBar(false);
                DrawPowerups(false);
                DrawItems(false);

                if (CryptarkGame.instance_crypt.LoadoutPaid)
                {
                    DrawKeys(false);
                }

                // The locator is shown only while the local player is in space mode, and only in
                // this normal pass.
                if(Engine.instance.Player.CharPlayer.Spacemode == true)
                {
                    DrawCoreIndicator(false);
                }

                DrawTechPickups(false);

                spriteBatch.End();

                // As in GlowDraw, cursors are drawn after the batch has ended.
                foreach (Character c in Engine.instance.Players)
                {
                    DrawCursor(false, c);
                }
            }
        }

        /// <summary>
        /// Draws one player's cursor. It is skipped in space mode, when the player is dead, when
        /// cursors are turned off, and during the first two seconds of map time.
        /// </summary>
        void DrawCursor(bool isGlow, Character player)
        {
            if (player.CharPlayer.Spacemode)
                return;

            if (player.Health <= 0)
                return;

            if (ScreenManager.instance.NoCursor)
                return;

            if (Engine.instance.MapTime < 2)
                return;

            // Gamepad mode places the cursor at the player's focus point on screen. Mouse mode
            // replaces this with the mouse position further down.
            Vector2 playerScreenPos = Engine.instance.Camera.ConvertWorldToScreen(player.Focus);

            Color cursorColor = ((isGlow == true) ? green : screenManager.GameConfig.CursorColor) * currentAlpha;

            // screenManager.Cursor is shared state. Other players are temporarily drawn with the
            // fifth cursor sprite, and the saved sprite is restored at the end of this method.
            TextureBounds oldCursor = screenManager.Cursor;

            if (player != Engine.instance.Player)
            {
                // Outside the glow pass, players other than the local one get a fixed yellow
                // cursor, and the fade alpha is not applied to it.
                if (!isGlow)
                {
                    cursorColor = Color.Yellow;
                }

                screenManager.Cursor = screenManager.Cursors[4];
            }

            if (InputHelper.instance.GamepadMode == false)
            {
                //DRAW MOUSE CURSOR
                playerScreenPos = InputHelper.instance.Cursor;
            }

            screenManager.DrawCursor(cursorColor, playerScreenPos);

            screenManager.Cursor = oldCursor;
        }

        //===================================================
        //  Drawing Functions
        //===================================================
        void DrawIngameHealth()
        {
            for (int i = 0; i < Engine.instance.ShowHealthEntities.Count; i++)
            {
                Entity e = Engine.instance.ShowHealthEntities[i];

                if (e != null)
                {
                    if (e != Engine.instance.Player)
                    {
                        // Bounds
                        int standardWidth = 220;
                        int standardHeight = 14;

                        // Percentages
                        float percentage = 0f;
                        float percentageRemainder = 0f;

                        // Scale
                        float percentageRemainderScale = 0.5f;

                        // The size floors keep bars readable at small scales. A bar scale of 0.5
                        // with screenScale 1 gives 110 by 7, which becomes 110 by 12 after the
                        // minimum height.
                        int minWidth = 60;
                        int minHeight = 12;

                        // Color
                        Color fillColor = Color.Red;

                        // Objects are skipped when their class has zero base health, when they are
                        // gibs or debris, or when the class hides health. The zero check also
                        // prevents the division by class health further down.
                        if (e.Type == EntityType.OBJECT &&
                            (e.GameObject.Class.Health == 0f ||
                        e.GameObject.Class.Type == GameObjectType.GIB ||
                        e.GameObject.Class.Type == GameObjectType.DEBRIS ||
                        e.GameObject.Class.HideHealth))
                        {
                            continue;
                        }

                        if (e.Type == EntityType.CHARACTER)
                        {
                            percentage = e.Character.Health / e.Character.MaxHealth;
                            // A character class with HealthBarScale 0 keeps the default scale of
                            // 0.5.
                            if (e.Character.Class.HealthBarScale != 0f)
                            {
                                percentageRemainderScale = e.Character.Class.HealthBarScale;
                            }
                        }
                        else if (e.Type == EntityType.OBJECT && e.GameObject.Health > 0)
                        {
                            // A system child takes its parent's bar scale, unless that scale is
                            // exactly 1. In that case, and for every other object, the object's
                            // own class scale is used.
                            if (e.GameObject.Class.Type == GameObjectType.SYSTEM_CHILD &&
                                e.Parent != null &&
                                e.Parent.GameObject.Class.HealthBarScale != 1f)
                            {
                                percentageRemainderScale = e.Parent.GameObject.Class.HealthBarScale;
                            }
                            else
                            {
                                percentageRemainderScale = e.GameObject.Class.HealthBarScale;
                            }

                            percentage = e.GameObject.Health / e.GameObject.Class.Health;
                        }
                        else
                        {
                            // Objects at or below zero health, and any other entity type, get no
                            // bar.
                            continue;
                        }

                        // Health above the maximum spills into a second bar. At 150 of 100 the
                        // percentage is 1.5, so the main bar is full and the second bar is half
                        // full. Any excess beyond double the maximum is clamped away.
                        percentageRemainder = MathHelper.Clamp(percentage - 1, 0f, 1f);
                        percentage = MathHelper.Clamp(percentage, 0f, 1f);

                        // Position
                        Vector2 position = ConvertUnits.ToDisplayUnits(e.Position);

                        // A child of a shield system is anchored at its parent's "shields" bone
                        // rather than at its own position.
                        if (e.Type == EntityType.OBJECT && e.GameObject.Parent != null && e.GameObject.Parent.Type == EntityType.OBJECT && e.GameObject.Parent.GameObject.Class.Type == GameObjectType.SYSTEM_SHIELD)
                        {
                            position = ConvertUnits.ToDisplayUnits(SpineFunc.GetBonePosition(e.GameObject.Parent, "shields"));
                        }

                        Rectangle back = new Rectangle();
                        Rectangle fill = new Rectangle();

                        int width = (int)Math.Max(standardWidth * percentageRemainderScale * screenScale, (float)minWidth);
                        int height = (int)Math.Max(standardHeight * percentageRemainderScale * screenScale, (float)minHeight);

                        // The bar is centred horizontally on the position, and its top edge sits
                        // at the position.
                        float offsetX = -width * 0.5f;

                        back.X = (int)(position.X + offsetX);
                        back.Y = (int)position.Y;
                        back.Width = width;
                        back.Height = height;

                        // The fill is inset 2 pixels on each side, so its width is back width ×
                        // percentage − 4, floored at 0 so that low health does not produce a
                        // negative width.
                        fill.X = back.X + 2;
                        fill.Y = back.Y + 2;
                        fill.Width = (int)Math.Max(back.Width * percentage - 4, 0);
                        fill.Height = back.Height - 4;

                        spriteBatch.Draw(texSheet,
                            back,
                            pixel.Location,
                            Color.Black * e.ShowHealthAlpha,
                            0f,
                            Vector2.Zero,
                            SpriteEffects.None,
                            0f);

                        spriteBatch.Draw(texSheet,
                            fill,
                            pixel.Location,
                            fillColor * e.ShowHealthAlpha,
                            0f,
                            Vector2.Zero,
                            SpriteEffects.None,
                            0f);

                        // The overflow bar sits one bar height plus 10 scaled pixels below the
                        // main bar. It has the same size and insets and a cyan fill.
                        if (percentageRemainder > 0)
                        {
                            Rectangle back2 = new Rectangle();
                            Rectangle fill2 = new Rectangle();

                            back2.X = back.X;
                            back2.Y = back.Y + (int)(height + 10 * screenScale);
                            back2.Width = back.Width;
                            back2.Height = back.Height;

                            fill2.X = back2.X + 2;
                            fill2.Y = back2.Y + 2;
                            fill2.Width = (int)Math.Max(back2.Width * percentageRemainder - 4, 0);
                            fill2.Height = back2.Height - 4;

                            spriteBatch.Draw(texSheet,
                                back2,
                                pixel.Location,
                                Color.Black * e.ShowHealthAlpha,
                                0f,
                                Vector2.Zero,
                                SpriteEffects.None,
                                0f);

                            spriteBatch.Draw(texSheet,
                                fill2,
                                pixel.Location,
                                Color.Cyan * e.ShowHealthAlpha,
                                0f,
                                Vector2.Zero,
                                SpriteEffects.None,
                                0f);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Draws one charge bar under each player, in the camera batch. It shows dash cooldown
        /// progress, or otherwise the charge of the first inventory item whose class asks for a
        /// charge bar.
        /// </summary>
        void DrawChargeBars()
        {
            foreach (var player in Engine.instance.Players)
            {
                InventoryItem chargeItem = null;
                // Only the first matching item is used, in the order that the inventory dictionary
                // enumerates its values.
                foreach(var itemslot in player.Inventory.Items.Values)
                {
                    if(itemslot.GameObjectClass.DrawChargeBar == true)
                    {
                        chargeItem = itemslot;
                        break;
                    }
                }

                // The bar appears while a dash cooldown is running with a non-zero total, or while
                // the charge item is still fading, meaning its bar alpha is above zero.
                if (player.CharPlayer.NextDash > Engine.instance.Time && player.CharPlayer.TotalDashTime != 0 ||
                    (chargeItem != null && chargeItem.CurrentChargeBarAlpha > 0))
                {
                    // Bounds
                    int standardWidth = 220;

                    // Colors
                    Color fillColor = screenManager.UiGreen;

                    // Percentages
                    float percentage = 1.0f;

                    // Scale
                    float scale = 1f;

                    int minWidth = 60;
                    int minHeight = 6;

                    // Dash progress takes priority. With a total of 2 s and 0.5 s remaining, the
                    // bar is 1 − 0.25 = 0.75 full.
                    if (player.CharPlayer.NextDash > Engine.instance.Time)
                    {
                        percentage = 1.0f - (float)((player.CharPlayer.NextDash - Engine.instance.Time) / player.CharPlayer.TotalDashTime);
                    }
                    else
                    {
                        // This branch runs only when no dash is pending. The visibility test above
                        // therefore must have passed on the charge item, so chargeItem is non-null
                        // here.
                        percentage = chargeItem.CurrentItemCharge / chargeItem.GameObjectClass.MaxCharge;
                    }

                    // Position
                    Vector2 position = ConvertUnits.ToDisplayUnits(player.Position - new Vector2(0, 5));

                    percentage = MathHelper.Clamp(percentage, 0f, 1f);

                    Rectangle back = new Rectangle();
                    Rectangle fill = new Rectangle();
                    // Sizes include 4 extra pixels for a 2-pixel frame. With screenScale 1 the
                    // back is 224 by 18.
                    back.Width = Math.Max((int)(standardWidth * scale * screenScale), minWidth) + 4;
                    back.Height = Math.Max((int)(14 * scale * screenScale), minHeight) + 4;

                    fill.Width = (int)(back.Width * percentage);
                    fill.Height = back.Height - 4;

                    // Shifts left by half the back width, so the bar is centred on the player.
                    position.X -= (back.Width) * 0.5f;

                    back.X = (int)(position.X) - 2;
                    back.Y = (int)(position.Y) - 2;

                    fill.X = back.X + 2;
                    fill.Y = back.Y + 2;

                    // Without a charge item, which means the dash case, the bar is fully opaque.
                    // Otherwise it follows the item's fade.
                    float chargeFadeAlpha = 1f;
                    if (chargeItem != null)
                    {
                        chargeFadeAlpha = chargeItem.CurrentChargeBarAlpha;
                    }

                    spriteBatch.Draw(texSheet,
                        back,
                        pixel.Location,
                        Color.Black * chargeFadeAlpha,
                        0f,
                        Vector2.Zero,
                        SpriteEffects.None,
                        0f);

                    spriteBatch.Draw(texSheet,
                        fill,
                        pixel.Location,
                        fillColor * chargeFadeAlpha,
                        0f,
                        Vector2.Zero,
                        SpriteEffects.None,
                        0f);
                }
            }
        }

        /// <summary>
        /// Points the player toward the mission target. In a finale this is the alien pod;
        /// otherwise it is the first core. If there is no target, nothing is drawn. A labelled
        /// panel stays within a margin of the screen edges, and an arrow on it turns toward the
        /// target.
        /// </summary>
        private void DrawCoreIndicator(bool isGlow)
        {
             
            GameObject target;
            String indicatorText = coreIndicatorText;

            // The finale choice also switches the label to the second string. A finale with no pod
            // returns before anything is drawn.
            if (screenManager.LastEnemyOption!=null&&screenManager.LastEnemyOption.ShipOption.Finale){
                target = CryptarkGame.instance_crypt.AlienPod;
                if (target==null) return;
                indicatorText = finalepodIndicatorText;
            }else{
                if (Nemesis.instance.Cores.Count==0) return;
                target = Nemesis.instance.Cores[0];
            }

            ScreenManager sm = ScreenManager.instance;

            float ScreenScale = sm.ScreenScale;
            // The margin keeps the panel 300 scaled pixels from every screen edge, even when the
            // target is off-screen.
            float margin = 300*ScreenScale;
            float panelPadding = 4;

            Vector2 targetScreenPosition = Engine.instance.Camera.ConvertWorldToScreen(target.Position);
            Vector2 screenSize = sm.ScreenSize;

            Vector2 textSize = sm.Fonts.VCR_28.MeasureString(indicatorText);
            Vector2 textSizeScaled = textSize * coreIndicatorTextScale * ScreenScale;

            Vector2 panelSize = textSizeScaled + Vector2.One * panelPadding * 2;

            // The panel centre is placed 60 pixels below the target on screen, then clamped. On a
            // 1920-wide screen with scale 1 and a 200-wide panel, X is held between 400 and 1520,
            // so a target at X=100 pins the panel at 400.
            Vector2 panelPosition = targetScreenPosition + new Vector2(0,60);
            panelPosition = Vector2.Max(panelPosition, panelSize / 2 + new Vector2(margin, margin));
            panelPosition = Vector2.Min(panelPosition, (screenSize - new Vector2(margin, margin)) - panelSize/2);


            Rectangle panelRect = new Rectangle((int)(panelPosition.X - panelSize.X / 2), (int)(panelPosition.Y - panelSize.Y / 2), (int)panelSize.X, (int)panelSize.Y);

            // A component-wise clamp: X slides between 14 pixels inside the panel's left and right
            // edges toward the target, and Y always equals the panel's centre line. The arrow then
            // rotates to face the target from that point.
            Vector2 arrowPos = Vector2.Min(Vector2.Max(panelPosition - new Vector2(panelSize.X/2-14, 0), targetScreenPosition) ,panelPosition + new Vector2(panelSize.X/2-14, 0));
            Vector2 dir = targetScreenPosition - arrowPos;
            float arrowRot = (float)Math.Atan2(dir.Y, dir.X);

            // The glow branch restarts the batch with opaque blending to overwrite the panel area
            // with transparent pixels. It then reopens a default batch, so the caller's End still
            // matches.
            if (isGlow)
            {
                spriteBatch.End();
                spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.Opaque);
                spriteBatch.Draw(sm.UIDict.Texture, panelRect, sm.Pixel.Location, Color.Transparent);
                spriteBatch.End();
                spriteBatch.Begin();
            }
            else
            {
                spriteBatch.Draw(coreArrow, arrowPos, null, coreIndicatorBgColor, arrowRot, coreArrowOrigin, 1f, SpriteEffects.None, 0.0f);
                spriteBatch.Draw(screenManager.UIDict.Texture, panelRect, pixel.Location, coreIndicatorBgColor);
                // The label is centred on the panel using half of its unscaled size as the origin.
                spriteBatch.DrawString(sm.Fonts.VCR_28, indicatorText, panelPosition, Color.White, 0f, textSize * 0.5f, coreIndicatorTextScale * ScreenScale, SpriteEffects.None, 0f);
            }
        }

        /// <summary>
        /// Draws the interaction prompt for whatever the player is focusing on: an optional name or
        /// price label, the interaction code row, and a button icon. The icon can show a
        /// hold-to-interact fill.
        /// </summary>
        void DrawInteractions(Character player, bool isGlow)
        {
            CharPlayer charPlayer = player.CharPlayer;
            Texture2D shipTexture = screenManager.UIDict.Texture;

            if (player.CharPlayer.FocusEntity != null)
            {
                Vector2 focusPosition = charPlayer.FocusEntity.Position;
                // Terminals and tech pickups anchor their prompt 5 world units along their own
                // rotated axis, so the icon follows the object's orientation.
                if (charPlayer.FocusEntity.Type == EntityType.OBJECT && charPlayer.FocusEntity.GameObject.Class.Type == GameObjectType.TERMINAL)
                {
                    focusPosition -= ProjectMercury.Util.RotateZ(new Vector2(0, 5), charPlayer.FocusEntity.Rotation);
                }

                if (charPlayer.FocusEntity.Type == EntityType.OBJECT && charPlayer.FocusEntity.GameObject.Class.Type == GameObjectType.TECH_PICKUP)
                {
					focusPosition -= ProjectMercury.Util.RotateZ(new Vector2(0, 5), charPlayer.FocusEntity.Rotation);
                }

                Vector2 focusScreenPos = Engine.instance.Camera.ConvertWorldToScreen(focusPosition);

                TextureBounds controllerTex = null;

                // SHOW DISPLAY NAME
                if (player.CharPlayer.FocusEntity.Type == EntityType.OBJECT)
                {
                    GameObject focus = player.CharPlayer.FocusEntity.GameObject;

                    if (!isGlow && focus.Class.ShowsInteractDisplayname)
                    {
                        String displayName = focus.Class.Displayname.ToUpper();
                        // In arcade mode a tech pickup is renamed by what it contains: passive
                        // items as suit upgrades, item-category classes as item pods, and anything
                        // else as a weapon pod named by its loadout category.
                        if (ScreenManager.instance.CurrentCampaign.ArcadeMode && focus.Class.Type == GameObjectType.TECH_PICKUP)
                        {
                            if (Classes.GameObjectClasses.ContainsKey(focus.TechPickup))
                            {
                                GameObjectClass c = Classes.GameObjectClasses[focus.TechPickup];
                                if (c.PassiveItem)
                                {
                                    displayName = ("Suit Upgrade - " + c.Displayname).ToUpper();
                                }
                                else if (c.LoadoutCategory == LoadoutCategory.Item)
                                {
                                    displayName = ("Item Pod - " + c.Displayname).ToUpper();
                                }
                                else 
                                {
                                    displayName = ("Weapon Pod - " + MiscFunc.GetLoadoutCategoryDisplayName(c.LoadoutCategory)).ToUpper();
                                }
                            }
                            else
                            {
                                // An unknown pickup class only logs to the developer console, and
                                // the plain display name is kept.
                                Engine.instance.AddDevConsoleText("Can't find TechPickup: "+focus.TechPickup);
                            }
                        }

                        Engine.instance.DrawGameText(displayName, focusScreenPos - new Vector2(0, 50), true, false, 1f);
                    }

                    if (!isGlow)
                    {
                        // The loadout price prompt appears outside tutorials, on the unlocked
                        // starting-ship object tagged "g1", and only in a single-player,
                        // non-arcade campaign. It is drawn at the same spot as the name label.
                        if (ScreenManager.instance.LastEnemyOption == null || !ScreenManager.instance.LastEnemyOption.ShipOption.Tutorial)
                        {
                            if (!focus.Locked && focus.PlayerStartingShip && focus.Tag == "g1" && !ScreenManager.instance.CurrentCampaign.ArcadeMode && !ScreenManager.instance.CurrentCampaign.Coop)
                            {
                                Engine.instance.DrawGameText("确认装配：-$" + ScreenManager.instance.CurrentCampaign.GetLoadPrice(Engine.instance.Player) + "k", focusScreenPos - new Vector2(0, 50), true, false, 1f, true);
                            }
                        }

                        // A starting-ship object tagged "xhold" shows a hold prompt on gamepad,
                        // and the bound interact key when a mouse is used.
                        if (focus.PlayerStartingShip && focus.Tag=="xhold")
                        {
                            if (InputHelper.instance.GamepadMode)
                            {
                                Engine.instance.DrawGameText("按住", focusScreenPos - new Vector2(0, 50), true, false, 1f, true);
                            }
                            else
                            {
                                // Indexes KeysBinds directly, so that action name must have a
                                // binding.
                                Engine.instance.DrawGameText("互动：" + MiscFunc.KeybindToString(ScreenManager.instance.KeysBinds["互动"]), focusScreenPos - new Vector2(0, 50), true, false, 1f, true);
                            }                            
                        }
                    }

                    if (charPlayer.IsInteractCode)
                    {
                        DrawCodeInteraction(focus, isGlow);
                    }
                }

                // The icon defaults to the gamepad X button, is replaced by the open graphic in
                // mouse mode, and may be replaced again by the locked graphic below.
                controllerTex = ScreenManager.instance.ButtonTextures[Buttons.X];

                Color arrowColor = ((isGlow == true) ? blue : Color.White);

                if (!InputHelper.instance.GamepadMode)
                {
                    controllerTex = ScreenManager.instance.OpenGraphic;
                }

                // Is Locked
                if (player.CharPlayer.FocusEntity.Type == EntityType.OBJECT && player.CharPlayer.FocusEntity.GameObject.Locked)
                {
                    // A locked object shows the lock icon only when the local player has no keys.
                    // The glow tint turns red whenever the object is locked, with or without keys.
                    if (!Engine.instance.Player.Inventory.Items.ContainsKey(InventorySlot.KEYS) ||
                        Engine.instance.Player.Inventory.Items[InventorySlot.KEYS].ItemQuantity <= 0)
                    {
                        controllerTex = ScreenManager.instance.LockedGraphic;
                    }

                    arrowColor = ((isGlow == true) ? red : Color.White);
                }

                float opacity = 1f;

                // Hold-to-interact: while the wait runs, the icon is drawn dark, and a lit copy is
                // revealed from the top down as time passes.
                if (charPlayer.InteractWaitTime > Engine.instance.RealTime)
                {
                    Vector2 drawPos = focusScreenPos - new Vector2(controllerTex.Width / 2, controllerTex.Height / 2);
                    spriteBatch.Draw(shipTexture,
                                drawPos,
                                controllerTex.Location,
                                new Color(0.1f * opacity, 0.1f * opacity, 0.1f * opacity, opacity));

                    float timepercentage = (float)((charPlayer.InteractWaitTime - Engine.instance.RealTime) / charPlayer.InteractWaitTimeTotal);

                    float fillheight = controllerTex.Height + 10;
                    // The fill target is 10 pixels taller than the icon, and the result is capped
                    // at the icon height. With height 40, total 1 s and 0.5 s left, the fill is 50
                    // − 25 = 25. It reaches the full 40 once 20% of the time remains.
                    float fillamount = fillheight - (fillheight * timepercentage);
                    if (fillamount > controllerTex.Height)
                        fillamount = controllerTex.Height;

                    Rectangle displayRect = new Rectangle((int)drawPos.X, (int)drawPos.Y, controllerTex.Width, (int)fillamount);
                    Rectangle uv = controllerTex.Location;
                    // The source rectangle is trimmed to the same height, so the icon is cropped
                    // rather than squashed.
                    uv.Height = (int)fillamount;

                    spriteBatch.Draw(shipTexture,
                                displayRect,
                                uv,
                                arrowColor * opacity);
                }
                else
                {
                    // This path uses the HUD fade alpha, while the hold-to-interact path above
                    // does not.
                    spriteBatch.Draw(shipTexture,
                        focusScreenPos - new Vector2(controllerTex.Width / 2, controllerTex.Height / 2),
                        controllerTex.Location,
                        arrowColor * opacity * currentAlpha);
                }
            }
        }

        /// <summary>
        /// Draws the row of direction prompts that must be entered to use an object. Entered steps
        /// are green and the rest are red in glow or white normally. Objects without codes, and
        /// doors that are already unlocked, show nothing.
        /// </summary>
        void DrawCodeInteraction(GameObject obj, bool isGlow)
        {
            if (obj.InteractionCodes == null)
                return;          
            
            if (obj.Class.Type==GameObjectType.DOOR && !obj.Locked)
                return;

            Texture2D shipTexture = screenManager.UIDict.Texture;

                // The row is centred 100 screen pixels above the object. Icons are spaced 48 ×
                // 1.25 × screenScale, which is 60 pixels at scale 1.
                Vector2 posPad = Engine.instance.Camera.ConvertWorldToScreen(obj.Position) + new Vector2(0, -100);
                float padding = 48 * 1.25f * screenScale;

                // With three codes at scale 1, offsetX is 120, which puts the icons at −60, 0 and
                // +60 around the centre.
                float offsetX = (obj.InteractionCodes.Length - 1) * (padding);

                for (int i = 0; i < obj.InteractionCodes.Length; i++)
                {
                    TextureBounds b;
                    InteractionCode code = obj.InteractionCodes[i];

                    int progress = obj.InteractionCodeProgress;

                    Vector2 iconpos = posPad + new Vector2(-offsetX * 0.5f + (i * padding), 0);
                    Color c;
                    if (isGlow)
                    {
                        // InteractionCodeProgress counts entered steps, so indices below it are
                        // drawn as done.
                        c = obj.InteractionCodeProgress > i ? green : red;

                        if (code == InteractionCode.UP)
                        {
                            b = screenManager.InteractCodeUp;
                        }
                        else if (code == InteractionCode.DOWN)
                        {
                            b = screenManager.InteractCodeDown;
                        }
                        else if (code == InteractionCode.LEFT)
                        {
                            b = screenManager.InteractCodeLeft;
                        }
                        else
                        {
                            // Any code other than up, down or left falls through to the right
                            // arrow.
                            b = screenManager.InteractCodeRight;
                        }

                        spriteBatch.Draw(shipTexture,
                            iconpos,
                            b.Location,
                            c,
                            0f,
                            new Vector2(b.Width, b.Height) * 0.5f,
                            1*screenScale,
                            SpriteEffects.None,
                            0f);
                    }
                    else
                    {
                        c = obj.InteractionCodeProgress > i ? green : Color.White;

                        if (code == InteractionCode.UP)
                        {
                            b = screenManager.InteractCodeUp;
                        }
                        else if (code == InteractionCode.DOWN)
                        {
                            b = screenManager.InteractCodeDown;
                        }
                        else if (code == InteractionCode.LEFT)
                        {
                            b = screenManager.InteractCodeLeft;
                        }
                        else
                        {
                            b = screenManager.InteractCodeRight;
                        }

                        spriteBatch.Draw(shipTexture,
                            iconpos,
                            b.Location,
                            c,
                            0f,
                            new Vector2(b.Width, b.Height) * 0.5f,
                            screenScale,
                            SpriteEffects.None,
                            0f);
                    }
                }
        }

        /// <summary>
        /// Top row: WEAPON_1 on the right and WEAPON_3 on the left. Engineers have no second row;
        /// everyone else also gets WEAPON_2 on the right and WEAPON_4 on the left, one row lower.
        /// </summary>
        private void DrawLoadout(bool isGlow)
        {
            DrawWeapon(InventorySlot.WEAPON_1, MiscFunc.GetSlotName(InventorySlot.WEAPON_1), false, true, isGlow);
            DrawWeapon(InventorySlot.WEAPON_3, MiscFunc.GetSlotName(InventorySlot.WEAPON_3), true, true, isGlow);

            if (Engine.instance.Player.Class.PlayerType != PlayerType.Engineer)
            {
                DrawWeapon(InventorySlot.WEAPON_2, MiscFunc.GetSlotName(InventorySlot.WEAPON_2), false, false, isGlow);
                DrawWeapon(InventorySlot.WEAPON_4, MiscFunc.GetSlotName(InventorySlot.WEAPON_4), true, false, isGlow);
            }
        }

        /// <summary>
        /// Draws one weapon panel in one of four corners: slot label, icon, short name, box frame
        /// and ammo count. Left and Top pick the corner, and the second row sits 100 scaled pixels
        /// below the first. Right-side elements are measured so they line up with the right margin.
        /// </summary>
        private void DrawWeapon(InventorySlot Slot, string ButtonLabel, bool Left, bool Top, bool IsGlow)
        {
            Character p = Engine.instance.Player;

            // Indexes the inventory directly, so the slot must exist for the local player.
            GameObjectClass goClass = p.Inventory.Items[Slot].GameObjectClass;
            TextureBounds slotTexture = goClass.HudTexture;

            float margin = screenManager.UiMarginSides * screenScale;

            Vector2 buttonPos;
            Vector2 iconPos;
            Vector2 panelPos;
            Vector2 boxPos;
            Vector2 countPos;

            InventoryItem inventoryItem = p.Inventory.Items[Slot];
            String ammoLabel = inventoryItem.AmmoLabel;

            float gapBetweenWeaponRows = 100f * screenScale;

            Color textColor = ((IsGlow == true) ? green : Color.White) * currentAlpha;

            bool lowAmmo = inventoryItem.AmmoLabelLowAmmo;

            // Slots holding a class with no loadout category are not drawn.
            if (goClass.LoadoutCategory == LoadoutCategory.None)
            {
                return;
            }

            // Together with Update's blink schedule, this hides a low-ammo weapon for 0.3 s out of
            // every 1.3 s.
            if (lowAmmo && ammoFlash)
            {
                return;
            }

            // The panel turns red when a box-fed weapon has no ammo, or when a percentage-based
            // weapon has less than one shot's worth left.
            if ((goClass.AmmoBoxQuantity != 0 && inventoryItem.Ammo <= 0) || (goClass.AmmoAsPercent && inventoryItem.Ammo < goClass.AmmoPerShot))
            {
                textColor = red * currentAlpha;
            }

            if (Top && Left == true)
            {
                buttonPos = new Vector2(margin, margin);
                iconPos = new Vector2(margin, margin + 40 * screenScale);
                panelPos = new Vector2(margin + 60 * screenScale, margin + 50 * screenScale);
                boxPos = new Vector2(margin, margin + 40 * screenScale);
                countPos = new Vector2(margin + (weaponBox.Width + 5) * screenScale, margin + 50 * screenScale);
            }
            else if (Top && Left == false)
            {
                // Right-side positions subtract the scaled widths of the label and ammo text from
                // the screen width, so both end at the right margin.
                buttonPos = new Vector2(screenSize.X - margin - vcrFont.MeasureString(ButtonLabel).X * 0.8f * screenScale, margin);
                iconPos = new Vector2(screenSize.X - margin - weaponBox.Width * screenScale, margin + 40 * screenScale);
                panelPos = new Vector2(screenSize.X - margin - (weaponBox.Width - 60) * screenScale, margin + 50 * screenScale);
                boxPos = new Vector2(screenSize.X - margin - weaponBox.Width * screenScale, margin + 40 * screenScale);
                countPos = new Vector2(screenSize.X - margin - (weaponBox.Width + 5 + vcrFont.MeasureString(ammoLabel).X * 0.65f) * screenScale, margin + 50 * screenScale);


            }
            else if (!Top && Left == true)
            {
                buttonPos = new Vector2(margin, margin + gapBetweenWeaponRows);
                iconPos = new Vector2(margin, margin + gapBetweenWeaponRows + 40 * screenScale);
                panelPos = new Vector2(margin + 60 * screenScale, margin + gapBetweenWeaponRows + 50 * screenScale);
                boxPos = new Vector2(margin, margin + gapBetweenWeaponRows + 40 * screenScale);
                countPos = new Vector2(margin + (weaponBox.Width + 5) * screenScale, margin + gapBetweenWeaponRows + 50 * screenScale);
            }
            else
            {
                buttonPos = new Vector2(screenSize.X - margin - vcrFont.MeasureString(ButtonLabel).X * 0.8f * screenScale, margin + gapBetweenWeaponRows);
                iconPos = new Vector2(screenSize.X - margin - weaponBox.Width * screenScale, margin + 40 * screenScale + gapBetweenWeaponRows);
                panelPos = new Vector2(screenSize.X - margin - (weaponBox.Width - 60) * screenScale, margin + 50 * screenScale + gapBetweenWeaponRows);
                boxPos = new Vector2(screenSize.X - margin - weaponBox.Width * screenScale, margin + 40 * screenScale + gapBetweenWeaponRows);
                countPos = new Vector2(screenSize.X - margin - (weaponBox.Width + 5 + vcrFont.MeasureString(ammoLabel).X * 0.65f) * screenScale, margin + 50 * screenScale + gapBetweenWeaponRows);
            }

            if (!IsGlow)
            {
                // Scanlines are drawn under the box only in the normal pass.
                screenManager.DrawScanlines(boxPos.X, boxPos.Y, weaponBox.Width*screenScale, weaponBox.Height*screenScale, 0.15f, currentAlpha);
            }

            // The low-ammo console message is sent once per inventory item, tracked by a flag
            // stored on the item. Items that refill and shields never send it.
            if (lowAmmo && !inventoryItem.ShownLowAmmoWarning && inventoryItem.GameObjectClass.RefillRate == 0 && inventoryItem.GameObjectClass.Type != GameObjectType.SHIELD)
            {
                Engine.instance.AddConsoleText(inventoryItem.GameObjectClass.Displayname + ": Low Ammo");
                inventoryItem.ShownLowAmmoWarning = true;
            }

            spriteBatch.DrawString(vcrFont,
                ButtonLabel,
                buttonPos,
                textColor,
                0f,
                Vector2.Zero,
                0.8f * screenScale,
                SpriteEffects.None,
                0f);

            spriteBatch.Draw(texSheet,
                iconPos,
                slotTexture.Location,
                textColor,
                0f,
                Vector2.Zero,
                screenScale,
                SpriteEffects.None,
                0f);

            spriteBatch.DrawString(vcrFont,
                p.Inventory.Items[Slot].GameObjectClass.ShortDisplayName,
                panelPos,
                textColor,
                0f,
                Vector2.Zero,
                0.75f * screenScale,
                SpriteEffects.None,
                0f);

            spriteBatch.Draw(texSheet,
                boxPos,
                weaponBox.Location,
                textColor,
                0f,
                Vector2.Zero,
                screenScale,
                SpriteEffects.None,
                0f);

            spriteBatch.DrawString(vcrFont,
                ammoLabel,
                countPos,
                textColor,
                0f,
                Vector2.Zero,
                0.65f * screenScale,
                SpriteEffects.None,
                0f);
        }

        /// <summary>
        /// Lays out the active item slots: a d-pad cluster in gamepad mode, or a vertical column
        /// otherwise. Engineers also get two extra slots near the top corners. Empty and passive
        /// slots are skipped.
        /// </summary>
        private void DrawItems(bool isGlow)
        {
            Character p = Engine.instance.Player;
            InputHelper input = InputHelper.instance;

            float s = ScreenManager.instance.ScreenScale;

            float uiMarginVertical = ScreenManager.instance.UiMargin*s;
            float uiMarginHorizontal = ScreenManager.instance.UiMarginSides*s;

            // Only used to place the d-pad cluster: half the panel size fixes its centre above the
            // bottom margin.
            Vector2 panelSize = new Vector2(390, 190)*s;

            GameObjectClass item1Class = p.Inventory.Items[InventorySlot.ITEM_1].GameObjectClass;
            GameObjectClass item2Class = p.Inventory.Items[InventorySlot.ITEM_2].GameObjectClass;
            GameObjectClass item3Class = p.Inventory.Items[InventorySlot.ITEM_3].GameObjectClass;
            GameObjectClass item4Class = p.Inventory.Items[InventorySlot.ITEM_4].GameObjectClass;

            bool drawItem1 = item1Class.Classfile != noneClassfile && !item1Class.PassiveItem;
            bool drawItem2 = item2Class.Classfile != noneClassfile && !item2Class.PassiveItem;
            bool drawItem3 = item3Class.Classfile != noneClassfile && !item3Class.PassiveItem;
            bool drawItem4 = item4Class.Classfile != noneClassfile && !item4Class.PassiveItem;

            if (drawItem1 || drawItem2 || drawItem3 || drawItem4)
            {
                if (input.GamepadMode)
                {
                    // The centre's X works out to three side margins plus 195 scaled pixels.
                    Vector2 center = new Vector2(
                                    (uiMarginHorizontal + panelSize.X * 0.5f) + uiMarginHorizontal * 2,
                                    (screenManager.ScreenSize.Y - uiMarginVertical - panelSize.Y * 0.5f));


                    spriteBatch.Draw(screenManager.UIDict.Texture,
                                     center,
                                     dPad.Location,
                                     ((isGlow == true) ? green : Color.White) * currentAlpha,
                                     0f,
                                     new Vector2(dPad.Width, dPad.Height) * 0.5f,
                                     s,
                                     SpriteEffects.None,
                                     0f);

                    // Items sit around the d-pad at up, right, down and left. Only the left item,
                    // ITEM_4, is right-aligned, so its count appears on its left side.
                    if (drawItem1) DrawItem(InventorySlot.ITEM_1, center + new Vector2(-75, -95) * s, true, isGlow);
                    if (drawItem2) DrawItem(InventorySlot.ITEM_2, center + new Vector2(45, -25) * s, true, isGlow);
                    if (drawItem3) DrawItem(InventorySlot.ITEM_3, center + new Vector2(-75, 45) * s, true, isGlow);
                    if (drawItem4) DrawItem(InventorySlot.ITEM_4, center + new Vector2(-195, -25) * s, false, isGlow);
                }
                else
                {
                    // In mouse mode the column starts 360 scaled pixels above the bottom margin,
                    // and each item is 100 scaled pixels below the one before.
                    Vector2 anchor = new Vector2(uiMarginHorizontal, screenManager.ScreenSize.Y - uiMarginVertical - 360 * s);
                    float gap = 100 * s;

                    if (drawItem1) DrawItem(InventorySlot.ITEM_1, anchor, true, isGlow);
                    if (drawItem2) DrawItem(InventorySlot.ITEM_2, anchor + new Vector2(0f, gap), true, isGlow);
                    if (drawItem3) DrawItem(InventorySlot.ITEM_3, anchor + new Vector2(0f, gap * 2), true, isGlow);
                    if (drawItem4) DrawItem(InventorySlot.ITEM_4, anchor + new Vector2(0f, gap * 3), true, isGlow);
                }
            }

            // Engineers get ITEM_5 at the top left and ITEM_6 right-aligned at the top right, 175
            // scaled pixels down.
            if (Engine.instance.Player.Class.PlayerType == PlayerType.Engineer)
            {
                GameObjectClass item5Class = p.Inventory.Items[InventorySlot.ITEM_5].GameObjectClass;
                GameObjectClass item6Class = p.Inventory.Items[InventorySlot.ITEM_6].GameObjectClass;

                Vector2 buildItemPos = new Vector2(uiMarginHorizontal, 175 * s);
                Vector2 walkItemPos = new Vector2(screenSize.X - uiMarginHorizontal - itemBox.Width * s, 175 * s);

                if (item5Class.Classfile != noneClassfile && !item5Class.PassiveItem) DrawItem(InventorySlot.ITEM_5, buildItemPos, true, isGlow);
                if (item6Class.Classfile != noneClassfile && !item6Class.PassiveItem) DrawItem(InventorySlot.ITEM_6, walkItemPos, false, isGlow);

            }
        }

        /// <summary>
        /// Draws one item box at a screen position: icon, short name, frame, quantity label, and,
        /// where no d-pad shows the binding, the slot name above it. LeftAlign controls which side
        /// the quantity and slot name are on.
        /// </summary>
        private void DrawItem(InventorySlot Slot, Vector2 Position, bool LeftAlign, bool IsGlow)
        {
            Character p = Engine.instance.Player;

            float s = ScreenManager.instance.ScreenScale;

            InventoryItem inventoryitem = p.Inventory.Items[Slot];

            TextureBounds itemTexture = inventoryitem.GameObjectClass.HudTexture;


            Vector2 countPos;

            Color drawColor = ((IsGlow) ? green : Color.White) * currentAlpha;

            Texture2D shipTexture = screenManager.UIDict.Texture;

            // Items are dimmed to half while the loadout is unpaid. After it is paid, they are
            // dimmed during the no-use cooldown, and in space mode when the item cannot be used
            // there.
            if (CryptarkGame.instance_crypt.LoadoutPaid)
            {
                if (p.CharPlayer.NoItemUseTime > Engine.instance.Time || ((Engine.instance.Player.CharPlayer.Spacemode == true) && !inventoryitem.GameObjectClass.UseInSpace))
                {
                    drawColor *= 0.5f;
                }
            }
            else
            {
                drawColor *= 0.5f;
            }

            // A key item with no keys left is not drawn at all.
            if (inventoryitem.ItemQuantity <= 0 && inventoryitem.GameObjectClass.ItemType == ItemType.Key)
            {
                return;
            }

            // For active items, the dimmed colour is replaced outright: red when none are left,
            // red for recharging items until they are fully charged, and yellow for single-use
            // items once used.
            if (inventoryitem.GameObjectClass.Type == GameObjectType.ITEM && !inventoryitem.GameObjectClass.PassiveItem)
            {
                if (inventoryitem.ItemQuantity == 0)
                {
                    drawColor = red * currentAlpha;
                }
                else if (inventoryitem.GameObjectClass.ItemRecharges)
                {
                    if (inventoryitem.CurrentItemCharge < inventoryitem.GameObjectClass.MaxCharge)
                    {
                        drawColor = red * currentAlpha;
                    }
                }
                else
                {
                    if (inventoryitem.ItemUsed)
                    {
                        drawColor = ScreenManager.instance.UiYellow * currentAlpha;
                    }
                }
            }

            // Left-aligned counts start 160 pixels right of the box. Right-aligned counts end 10
            // pixels left of it, measured with the same 0.65 text scale used to draw them.
            countPos = ((LeftAlign) ? new Vector2(160, 13) : new Vector2(-vcrFont.MeasureString(inventoryitem.AmmoLabel).X * 0.65f - 10, 13));
            countPos *= s;

            spriteBatch.Draw(shipTexture,
            Position,
                             itemTexture.Location,
            drawColor,
                             0f,
                             Vector2.Zero,
                             s,
                             SpriteEffects.None,
                             0f);

            spriteBatch.DrawString(vcrFont,
                inventoryitem.GameObjectClass.ShortDisplayName,
                Position + new Vector2(58, 10)*s,
                drawColor,
                             0f,
                             Vector2.Zero,
                             0.75f * s,
                             SpriteEffects.None,
                             0f);

            spriteBatch.Draw(shipTexture,
                Position,
                             itemBox.Location,
                drawColor,
                             0f,
                             Vector2.Zero,
                             s,
                             SpriteEffects.None,
                             0f);


            spriteBatch.DrawString(vcrFont,
                inventoryitem.AmmoLabel,
                Position + countPos,
                drawColor,
                             0f,
                             Vector2.Zero,
                             0.65f * s,
                             SpriteEffects.None,
                             0f);

            // The slot name is shown in mouse mode, and for the engineer slots in every mode,
            // since those are not on the d-pad.
            if (!InputHelper.instance.GamepadMode || Slot == InventorySlot.ITEM_5 || Slot == InventorySlot.ITEM_6)
            {
                String slotName = MiscFunc.GetSlotName(Slot);
                float textScale = 0.8f;
                Vector2 textSize = vcrFont.MeasureString(slotName);
                Vector2 position;

                Vector2 scaledTextSize = textSize * textScale * s;

                if (LeftAlign)
                {
                    position = new Vector2(Position.X, Position.Y - scaledTextSize.Y - 5*s);
                }
                else
                {
                    // A right-aligned name ends at the box's right edge and sits 5 scaled pixels
                    // above it.
                    position = new Vector2(Position.X + itemBox.Width * s - scaledTextSize.X, Position.Y - (vcrFont.MeasureString(slotName).Y * textScale + 5) * s);
                }

                spriteBatch.DrawString(vcrFont,
                    slotName,
                    position,
                drawColor,
                                 0f,
                                 Vector2.Zero,
                textScale * s,
                                 SpriteEffects.None,
                                 0f);
            }
        }

        /// <summary>
        /// Shows active powerups as icons in a row extending left from 300 scaled pixels inside the
        /// right edge, each 80 scaled pixels apart. Timed powerups also get a darkening overlay and
        /// a countdown. Only powerups with a HUD texture advance the slot counter.
        /// </summary>
        private void DrawPowerups(bool isGlow)
        {
            List<PowerupEffect> powerupEffects = Engine.instance.Player.PowerupEffects;

            float iconDividerScaled = 80f * screenScale;

            int activePowerups = 0;

            Texture2D shipTexture = screenManager.UIDict.Texture;

            for (int i = 0; i < powerupEffects.Count; i++)
            {
                PowerupEffect pe = powerupEffects[i];

                if (pe.Class.HudDraw && pe.Class.PowerupTexture != null)
                {
                    TextureBounds tex = pe.Class.PowerupTexture;

                    int posX = (int)(screenSize.X - 300f * screenScale - screenManager.UiMargin - activePowerups * iconDividerScaled);
                    int posY = (int)(screenManager.UiMarginSides);

                    int standardHeight = tex.Height;
                    int standardWidth = tex.Width;

                    Rectangle iconDestination = new Rectangle(posX,
                                                              posY,
                                                              (int)(standardHeight * screenScale),
                                                              (int)(standardWidth * screenScale));

                    Color color = ((isGlow == true) ? green : Color.White) * currentAlpha;

                    spriteBatch.Draw(shipTexture, iconDestination, tex.Location, color);

                    // percentage holds the remaining seconds and percentage2 the remaining
                    // fraction. The dark overlay covers the top (1 − fraction) of the icon: a
                    // 64-pixel icon at 0.75 remaining gets 16 rows.
                    if (pe.HasDuration)
                    {
                        float percentage = pe.TimeToExpire - (float)Engine.instance.Time;
                        float percentage2 = percentage / pe.Class.Duration;
                        int timeLeft = standardHeight - (int)(standardHeight * percentage2);
                        String minSecs = ScreenManager.instance.ConvertTimeToMinutesSeconds(i, percentage, 1);

                        float scale = 0.6f;

                        // Between a quarter and a half remaining, the glow turns yellow; below a
                        // quarter it turns red. The normal pass keeps white, and the frame drawn
                        // after this uses the same colour.
                        if (percentage2 < 0.5f && percentage2 > 0.25f)
                        {
                            color = (isGlow == true) ? Color.Yellow : Color.White;
                        }
                        else if (percentage2 < 0.25f)
                        {
                            color = ((isGlow == true) ? red : Color.White);
                        }

                        if (timeLeft > 0)
                        {
                            spriteBatch.Draw(shipTexture,
                                             new Rectangle(posX, posY, (int)(standardWidth * screenScale), (int)(timeLeft * screenScale)),
                                             pixel.Location, Color.Black * 0.7f);
                        }

                        // The countdown is centred under the icon, 12 scaled pixels below its
                        // bottom edge.
                        spriteBatch.DrawString(vcrFont, minSecs,
                                              new Vector2(posX + standardWidth * 0.5f * screenScale, posY + (standardHeight + 12) * screenScale),
                            color, 0f, vcrFont.MeasureString(minSecs) * 0.5f, screenScale * scale, SpriteEffects.None, 0f);
                    }

                    spriteBatch.Draw(shipTexture, iconDestination, powerupBox.Location, color);

                    activePowerups++;
                }
            }
        }

        /// <summary>
        /// Draws the key count box right-aligned at 270 scaled pixels down, and only when the
        /// player has a key slot.
        /// </summary>
        private void DrawKeys(bool isGlow)
        {
            if (Engine.instance.Player.Inventory.Items.ContainsKey(InventorySlot.KEYS))
            {
                DrawItem(InventorySlot.KEYS, new Vector2(screenSize.X - screenManager.UiMarginSides - itemBox.Width * screenScale, 270 * screenScale), false, isGlow);
            }
        }

        /// <summary>
        /// Each text floats 50 pixels above its character, and the list index moves it up a further
        /// 25 pixels. The offset comes from the position in the whole list, so texts for different
        /// characters also step upward.
        /// </summary>
        private void DrawCharacterTexts()
        {
            float textHeightGap = 25;
            for (int i = 0; i < characterTexts.Count; i++)
            {
                IngameCharacterText characterText = characterTexts[i];

                Vector2 charPos = Engine.instance.Camera.ConvertWorldToScreen(characterText.Character.Position) + new Vector2(0f, -50f);
                Vector2 vertOffset = new Vector2(0f, -i * textHeightGap);

                Engine.instance.DrawGameText(
                    characterText.Text,
                    charPos + vertOffset,
                    false, true,
                    false,
                    1.0f,
                    -1,
                    false,
                    true,
                    screenManager.Fonts.VCR_16,
                    0.5f,
                    false
                );
            }
        }
    }
}
