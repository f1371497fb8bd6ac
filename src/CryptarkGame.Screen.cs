/*
 * Decides whether the in-game menu and the map may be opened, and orders the per-frame drawing
 * around the base engine. PreDraw renders HUD and minimap glow passes only in normal detail while
 * a mission runs. Draw prepares the minimap, draws the world through the base class, then the HUD
 * and minimap, and rebuilds the map background when it is missing or its content is lost.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Medusa;

namespace Medusa
{
    public partial class CryptarkGame : Engine
    {

#region CAN_OPEN 

        public override bool CanPlayerOpenIngameMenu()
        {
            if (Player.State == CharacterState.DEAD) return false;
            return true;
        }

        public bool CanPlayerOpenMap()
        {
            // With no LastEnemyOption the map is allowed before the tutorial or death checks run;
            // in a tutorial campaign it stays locked until "use_map" is triggered.
            if (Medusa.ScreenManager.instance.LastEnemyOption == null) return true;
            if (Medusa.ScreenManager.instance.CurrentCampaign.GiveTutorial && !Medusa.ScreenManager.instance.CurrentCampaign.IsTriggered("use_map")) return false;
            if (Player.State == CharacterState.DEAD) return false;
            return true;
        }

#endregion

        public override void HandleInput(InputHelper input, GameTime gameTime)
        {
            base.HandleInput(input, gameTime);
        }

        public override void PreDraw(GameTime gameTime)
        {
            if (ScreenManager.GameConfig.LowDetailMode) return;

            if (MissionStarted)
            {
                // The map glow must be prepared before Minimap.GlowDraw uses it.
                if (Minimap.Enabled) Minimap.PrepareMapGlow();
                Hud.GlowDraw();
                if (Minimap.Enabled) Minimap.GlowDraw();
            }
        }

        public override void Draw(GameTime gameTime)
        {
            Minimap.PrepareMap();

            base.Draw(gameTime);
            Hud.Draw();
            Minimap.Draw();

            // The log line is written only when an existing background lost its content, not on
            // first creation.
            if (ScreenManager.MapForeground == null || ScreenManager.MapForeground.IsContentLost)
            {
                if (ScreenManager.MapForeground != null) ScreenManager.console.AddToLog("Redrawing map background");
                ScreenManager.SetupMapBackgroundDraw();
                ScreenManager.DrawMapBackgroundGlow();
                ScreenManager.DrawMapBackground();
            }
        }

        public override void IngameMenu()
        {
            // Clears console text before the menu screen is pushed.
            ConsoleText.Clear();
            var menu = MenuScreen.CreateIngameMenu();
            ScreenManager.AddScreen(menu);
            ScreenManager.PlayUISound("UI_ST_Menu_SelectA");
        }

    }

}
