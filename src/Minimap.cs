/*
 * Renders a minimap panel in the bottom-right corner with a mission timer, a money readout and a
 * short-lived cost popup. Each Update eases a shared alpha, moves the camera to the player, fades
 * the popup and steps the shown money. PrepareMap and PrepareMapGlow render the map into offscreen
 * targets. Draw and GlowDraw then stretch those targets onto the screen or the interface glow
 * source and add text and a border. The constructor sets the static instance, and UnloadContent
 * disposes the three render targets.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class Minimap
    {
        //Singleton, meh
        public static Minimap instance;

        //Our RenderTargets
        RenderTarget2D renderTarget;
        /// <summary>
        /// In this class this target is only handed to DrawMap as an argument.
        /// </summary>
        RenderTarget2D renderTargetFogOfWar;
        RenderTarget2D glowRT;

        //For convenience
        ScreenManager screenManager;

        SpriteBatch spriteBatch;

        SpriteFont titleFont;

        Engine engine;

        //Used to draw Credits display
        float titleTextScale = 0.8f;
        /// <summary>
        /// targetAlpha is the fade goal; currentAlpha is eased toward it in UpdateAlpha and
        /// multiplies every colour drawn.
        /// </summary>
        float targetAlpha;
        float currentAlpha;
        bool enabled;
        /// <summary>
        /// displayMoney is the shown figure, stepped each Update until it equals targetMoney; the
        /// text is cached so it is rebuilt only when the figure changes.
        /// </summary>
        int displayMoney;
        string displayMoneyText = "";
        int targetMoney;
        /// <summary>
        /// Set to 2 by AddBankCost and lowered by 0.01 per Update; draws clamp it to 1, so the
        /// popup stays opaque for about 100 updates and then fades over about 100 more.
        /// </summary>
        float bankCostAlpha;
        int costAmount;

        public bool Enabled
        {
            get
            {
                return enabled;
            }
        }

        //for fading back in from death
        public float TargetAlpha
        {
            get
            {
                return targetAlpha;
            }

            set
            {
                targetAlpha = value;
            }
        }

        //Self-explanatory
        public Vector2 Size = new Vector2(384, 218);

        //The camera used for rendering this
        public Camera2D Camera;

        //Construct it all, with rendertargets the size of the minimap
        public Minimap()
        {
            //Convenience
            PresentationParameters pp = ScreenManager.instance.GraphicsDevice.PresentationParameters;
            SurfaceFormat format = pp.BackBufferFormat;
            ContentManager content = ScreenManager.instance.Content;

            instance = this;

            screenManager = ScreenManager.instance;

            spriteBatch = screenManager.SpriteBatch;

            //Engine for drawing
            engine = Engine.instance;

            // Contents are not kept across render target switches, so the prepare methods redraw
            // the whole map each time.
            RenderTargetUsage usage = RenderTargetUsage.DiscardContents;

            renderTarget = new RenderTarget2D(screenManager.GraphicsDevice, (int)Size.X, (int)Size.Y, false, format, pp.DepthStencilFormat, pp.MultiSampleCount, usage);
            glowRT = new RenderTarget2D(screenManager.GraphicsDevice, (int)Size.X, (int)Size.Y, false, format, pp.DepthStencilFormat, pp.MultiSampleCount, usage);
            renderTargetFogOfWar = new RenderTarget2D(screenManager.GraphicsDevice, (int)Size.X, (int)Size.Y, false, format, pp.DepthStencilFormat, pp.MultiSampleCount, usage);

            Camera = new Camera2D(screenManager.GraphicsDevice, new Vector2(renderTarget.Width, renderTarget.Height));

            // Zoom follows the screen scale, e.g. ScreenScale 1.5 gives 0.05.
            Camera.Zoom = screenManager.ScreenScale / 30f;

            titleFont = screenManager.Fonts.VCR_28;

            // Shown and target money start equal, so no count animation plays on construction.
            displayMoney = screenManager.CurrentCampaign.Money;
            displayMoneyText = "$" + displayMoney + "k";
            targetMoney = screenManager.CurrentCampaign.Money;
        }
        #region Display Functions
        public void UnloadContent()
        {
            renderTarget.Dispose();
            glowRT.Dispose();
            renderTargetFogOfWar.Dispose();
        }
        public void Enable()
        {
            enabled = true;
            targetAlpha = 1f;
        }
        /// <summary>
        /// Only the goal changes; enabled is cleared later by UpdateAlpha once the fade nears zero,
        /// so the panel fades out rather than vanishing.
        /// </summary>
        public void Disable()
        {
            targetAlpha = 0f;
        }
        public void AddBankCost(int amount)
        {
            // Only targetMoney is lowered here; the shown figure counts toward it in Update.
            // Setting bankCostAlpha to 2 restarts the popup.
            costAmount = amount;
            targetMoney -= amount;
            bankCostAlpha = 2f;

            // The low funds check reads the campaign's own Money, not targetMoney, and adds the
            // trigger only once.
            if (ScreenManager.instance.CurrentCampaign.Money < 100 && !ScreenManager.instance.CurrentCampaign.IsTriggered("low_funds"))
            {
                ScreenManager.instance.CurrentCampaign.AddTrigger("low_funds");
            }
        }
        //Prepare function, will be called before anything else regarding this
        public void PrepareMap()
        {
            // Must run before Draw each frame, since the render target discards its contents.
            // Render targets are pushed and popped so the caller's targets are restored
            // afterwards.
            //Prepare our rendertargets, set off sprite batch
            GraphicsDeviceHelpers.PushRenderTargets(screenManager.GraphicsDevice);
            screenManager.GraphicsDevice.SetRenderTarget(renderTarget);
            // Clearing to transparent keeps empty map areas see-through when the target is later
            // drawn with alpha blending.
            screenManager.GraphicsDevice.Clear(Color.Transparent);

            //Draw the base map
            screenManager.DrawMap(Camera, currentAlpha, renderTargetFogOfWar, false, true);

            spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearWrap, null, null);

            screenManager.DrawMapWaypointPath(Camera, true);

            //Draw all icons for systems
            screenManager.DrawMapSystemIcons(Camera, currentAlpha, true, false);

            //Draw links between systems
            screenManager.DrawSystemLinks(Camera, 1f, true);

            //Draw our player
            screenManager.DrawMapPlayerIcons(Camera, false, currentAlpha);

            spriteBatch.End();
            
            GraphicsDeviceHelpers.PopRenderTargets(screenManager.GraphicsDevice);

            // After the pop, the restored target is the one cleared to black, so anything drawn to
            // it earlier in the frame is lost.
            screenManager.GraphicsDevice.Clear(Color.Black);
        }

        //New version used for the glow, we don't want the city icons base at all
        public void PrepareMapGlow()
        {
            //Prepare our rendertargets, set off sprite batch
            GraphicsDeviceHelpers.PushRenderTargets(screenManager.GraphicsDevice);
            // The glow pass reverses DrawMap's two flags and draws no waypoint path or system
            // links.
            screenManager.GraphicsDevice.SetRenderTarget(glowRT);
            screenManager.GraphicsDevice.Clear(Color.Transparent);

            //Draw the base map
            screenManager.DrawMap(Camera, currentAlpha, renderTargetFogOfWar, true, false);

            spriteBatch.Begin(SpriteSortMode.Deferred, null, SamplerState.LinearWrap, null, null);

            //Draw all icons for systems without usless city icons
            screenManager.DrawMapSystemIcons(Camera, currentAlpha, true, true);

            //Draw our player
            screenManager.DrawMapPlayerIcons(Camera, true, currentAlpha);

            spriteBatch.End();
            
            GraphicsDeviceHelpers.PopRenderTargets(screenManager.GraphicsDevice);

            screenManager.GraphicsDevice.Clear(Color.Black);
        }
        /// <summary>
        /// Draws nothing in arcade mode, without a last enemy option, for a tutorial ship, or when
        /// the remaining time is negative.
        /// </summary>
        void DrawTime(bool isGlow)
        {
            if (ScreenManager.instance.CurrentCampaign.ArcadeMode)
            {
                return;
            }

            if (ScreenManager.instance.LastEnemyOption == null)
            {
                return;
            }

            if (ScreenManager.instance.LastEnemyOption.ShipOption.Tutorial)
            {
                return;
            }

            // Remaining time is the goal time minus the time the loadout was confirmed.
            double time = ScreenManager.instance.LastEnemyOption.GoalTime - Engine.instance.LoadoutConfirmedTime;

            if (time < 0)
            {
                return;
            }

            string timeText = ScreenManager.instance.ConvertTimeToMinutesSeconds(1, time, 2);

            Vector2 timePos;
            Color drawColor = Color.White;
            if (isGlow)
            {
                drawColor = time < 0 ? screenManager.UiRed : screenManager.UiGreen;
            }

            float scale = screenManager.ScreenScale;
            Vector2 screenSize = screenManager.ScreenSize;
            float margin = screenManager.UiMarginSides;
            int rt = 5;


            // Right-aligned to the margin and lifted above the scaled minimap by the border
            // allowance (rt * 2 = 10) plus 14 and one line height; "扫描" is measured only for its
            // height.
            timePos = new Vector2(
                screenSize.X - margin - titleFont.MeasureString(timeText).X * titleTextScale * scale,
                screenSize.Y - margin - Size.Y * scale - rt * 2 - 14 - titleFont.MeasureString("扫描").Y * titleTextScale * scale);

            spriteBatch.DrawString(titleFont, timeText, timePos, drawColor * currentAlpha, 0f, Vector2.Zero, titleTextScale * scale, SpriteEffects.None, 0f);
        }
        public void DrawBankAmount(bool isGlow, Rectangle Minimap)
        {
            // During a tutorial the money stays hidden until the "ShowMoney" trigger exists.
            if (screenManager.CurrentCampaign.GiveTutorial && !ScreenManager.instance.CurrentCampaign.IsTriggered("ShowMoney"))
            {
                return;
            }

            var screenSize = screenManager.ScreenSize;
            var scale = screenManager.ScreenScale;
            var margin = screenManager.UiMarginSides * scale;
            // The right edge sits one scaled margin left of the minimap, and the baseline sits 3 *
            // scale above the bottom margin.
            Vector2 creditPos = new Vector2(
                Minimap.Left - titleFont.MeasureString(displayMoneyText).X * titleTextScale * scale - margin,
                screenSize.Y - margin - 3f * scale - titleFont.MeasureString(displayMoneyText).Y * titleTextScale * scale);

            Color drawColor = Color.White;
            if (isGlow)
            {
                drawColor = screenManager.UiGreen;
            }

            spriteBatch.DrawString(titleFont, displayMoneyText, creditPos, drawColor * currentAlpha, 0f, Vector2.Zero, titleTextScale * scale, SpriteEffects.None, 0f);
        }
        public void DrawBankCost(bool isGlow, Rectangle rect)
        {
            if (bankCostAlpha < 0.001f)
            {
                return;
            }

            var screenSize = screenManager.ScreenSize;
            var scale = screenManager.ScreenScale;
            var margin = scale * screenManager.UiMarginSides;

            Color drawColor = Color.White;
            if (isGlow)
            {
                drawColor = screenManager.UiRed;
            }

            // The clamp keeps the popup fully opaque while bankCostAlpha is between 1 and 2.
            float fade = Math.Min(bankCostAlpha, 1f);
            string costText = "-$" + costAmount + "k";

            // Placed 40 * scale higher than the money line, so the cost appears above the amount.
            Vector2 costPos = new Vector2(
                rect.Left - titleFont.MeasureString(costText).X * titleTextScale * scale - margin, 
                screenSize.Y - margin - 40f * scale - titleFont.MeasureString(costText).Y * titleTextScale * scale);
            spriteBatch.DrawString(titleFont, costText, costPos, drawColor * currentAlpha * fade, 0f, Vector2.Zero, titleTextScale * scale, SpriteEffects.None, 0f);
        }
        public void GlowDraw()
        {
            if (ScreenManager.instance.NoHud)
            {
                return;
            }

            //Only if enabled, abort otherwise!
            if (Enabled)
            {
                
                // The push and pop bracket the swap to the glow source, so the previous targets
                // come back afterwards.
                GraphicsDeviceHelpers.PushRenderTargets(screenManager.GraphicsDevice);
                //Find out where to draw
                var screenSize = screenManager.ScreenSize;
                var scale = screenManager.ScreenScale;
                var margin = screenManager.UiMarginSides;
                // The same panel rectangle as Draw, e.g. a 1920x1080 screen with scale 1 and
                // margin 20 gives left 1516, top 842, size 384x218.
                var rect = new Rectangle((int)(screenSize.X - margin - Size.X * scale), (int)(screenSize.Y - margin - Size.Y * scale), (int)(Size.X * scale), (int)(Size.Y * scale));

                screenManager.GraphicsDevice.SetRenderTarget(screenManager.ScreenEffects.InterfaceGlow.GlowSource);
                spriteBatch.Begin();

                spriteBatch.Draw(glowRT, rect, Color.White * currentAlpha);

                DrawTime(true);

                if (!ScreenManager.instance.CurrentCampaign.ArcadeMode)
                {
                    DrawBankAmount(true, rect);
                    DrawBankCost(true, rect);
                }

                screenManager.DrawBorderedBox(rect.Left, rect.Top, rect.Width, rect.Height, screenManager.UiGreen * currentAlpha, 5, false);

                spriteBatch.End();
                
                GraphicsDeviceHelpers.PopRenderTargets(screenManager.GraphicsDevice);
            }
        }
        public void Draw()
        {
            if (ScreenManager.instance.NoHud)
            {
                return;
            }

            // Draw needs a started mission, while GlowDraw checks only NoHud and Enabled.
            if (CryptarkGame.instance_crypt.MissionStarted)
            {
                //Only if enabled, abort otherwise!
                if (Enabled)
                {
                    //Find out where to draw
                    var screenSize = screenManager.ScreenSize;
                    var scale = screenManager.ScreenScale;
                    var margin = screenManager.UiMarginSides;
                    var left = screenSize.X - margin - Size.X * scale;
                    var top = screenSize.Y - margin - Size.Y * scale;
                    var width = Size.X * scale;
                    var height = Size.Y * scale;
                    var rect = new Rectangle((int)left, (int)top, (int)width, (int)height);

                    // Alpha blending lets the transparent parts of the prepared target show what
                    // lies beneath.
                    spriteBatch.Begin(SpriteSortMode.Deferred, BlendState.AlphaBlend, SamplerState.LinearWrap, null, null);

                    spriteBatch.Draw(renderTarget, rect, Color.White * currentAlpha);

                    DrawTime(false);
                    
                    if (!ScreenManager.instance.CurrentCampaign.ArcadeMode)
                    {
                        DrawBankAmount(false, rect);
                        DrawBankCost(false, rect);
                    }

                    screenManager.DrawScanlines(left, top, width, height, 0.04f, currentAlpha);

                    // The border is drawn after the scanlines, so it is not covered by them.
                    screenManager.DrawBorderedBox(rect.Left, rect.Top, rect.Width, rect.Height, Color.White * currentAlpha, 5, false);

                    spriteBatch.End();
                }
            }
        }
        #endregion
        #region Update Loop
        void UpdateAlpha()
        {
            // Each update closes 10% of the gap, e.g. from 0 toward 1: 0.1, 0.19, 0.271. At or
            // below 0.0001 it snaps to the goal and clears enabled, so the panel stays disabled
            // until Enable is called.
            currentAlpha += (targetAlpha - currentAlpha) / 10;
            if (currentAlpha <= 0.0001f)
            {
                enabled = false;
                currentAlpha = targetAlpha;
            }
        }
        public void Update(GameTime gameTime)
        {
            screenManager.UpdateScanlines((float)gameTime.ElapsedGameTime.TotalSeconds, false);
            //Do the fade stuff
            UpdateAlpha();

            //Reposition the camera accordingly
            Camera._currentPosition = Engine.instance.Player.Position;

            if (bankCostAlpha > 0.001f)
            {
                bankCostAlpha -= 0.01f;
            }
            else
            {
                bankCostAlpha = 0f;
            }

            if (displayMoney != targetMoney)
            {
                // Each update that changes the figure sets the money sound time 0.1 seconds past
                // the current real time.
                ScreenManager.instance.PlayMoneySound = ScreenManager.instance.RealTime + 0.1f;

                // The step is 1 for gaps of 50 or less and 3% of the gap otherwise, truncated,
                // e.g. a gap of 200 gives 6 and a gap of 51 gives 1.
                int pct = 1;
                int dif = Math.Abs(targetMoney - displayMoney);
                if (dif > 50)
                {
                    pct = Math.Max((int)((float)dif * 0.03f), 1);
                }
                displayMoney -= pct;

                displayMoneyText = "$" + displayMoney + "k";
            }
        }
        #endregion
    }
}
