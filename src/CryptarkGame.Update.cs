/*
 * Runs the per-frame game logic for a level and the setup steps around it: map waypoints, enemy
 * ship images, player registration and loadouts, tutorial and campaign triggers, slow motion,
 * audio, bloom, camera placement and queued teleports. Update is the hub. It fires campaign
 * triggers, equips every player once the mission has started, and charges for the loadout the
 * first time the player reaches space mode. It also eases slow motion, audio and bloom toward
 * their targets, rebuilds the system link list and keeps any map waypoint route current before
 * calling the base update. PhysicsThreadLocked runs separately to place the camera and start
 * teleports that TeleportPlayer has queued.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using ProjectMercury.Renderers;
using ProjectMercury;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Input;
namespace Medusa
{
    public partial class CryptarkGame : Engine
    {
        /// <summary>
        /// Refuses while any jammer exists. Otherwise it computes a route to the waypoint and
        /// stores it as a polyline that starts at the player and ends at the waypoint.
        /// </summary>
        public void SetWaypoint(Vector2 waypoint)
        {

            if (Medusa.Nemesis.instance.Jammers.Count > 0)
            {
                AddConsoleText("Can't set Waypoint - Jammer system active in level", true);
                return;
            }

            // The search counter is saved here and restored after UseWaypoints, so this route
            // search leaves WaypointSearchesInFrame as the rest of the frame sees it.
            int waypints = WaypointSearchesInFrame;
            MapWaypoint = waypoint;
            MapWaypointSet = true;
            // Zeroing the next search time lets UseWaypoints search at once instead of waiting for
            // a scheduled time.
            Player.NextWaypointSearch = 0;
            EnemyFunc.UseWaypoints(Player, waypoint);
          
            WaypointSearchesInFrame = waypints;          
            // Player.WaypointList is read right after UseWaypoints as the route just found. The
            // capacity is two more than its count for the player start point and the final
            // waypoint: 3 route points give 5 positions.
            MapWaypointPositions = new List<Vector2>(Player.WaypointList.Count + 2);
            MapWaypointPositions.Add(Player.Position);
            for (int q = 0; q < Player.WaypointList.Count; q++)
            {
                MapWaypointPositions.Add(Player.WaypointList[q].Position);
            }
            MapWaypointPositions.Add(MapWaypoint);
            // Update compares this time against Time to decide when to start a fresh background
            // route search.
            NextMapWaypointUpdate = (float)Time + MapWaypointUpdateDelay;
        }

        /// <summary>
        /// Clearing both the flag and the positions makes Update skip route upkeep and leaves
        /// nothing to draw.
        /// </summary>
        public void ClearWaypoint()
        {
            MapWaypointSet = false;
            MapWaypoint = Vector2.Zero;
            MapWaypointPositions = null;
        }

        /// <summary>
        /// Fills in an enemy's ship images, seeding every random choice from enemy.Seed, so the
        /// same seed always gives the same layout. If the images already exist, it only reloads
        /// their textures.
        /// </summary>
        public static void LoadShipImage(EnemyOption enemy)
        {
            var manager = ScreenManager.instance;
            // Images are built only when none exist yet and there is at least one image name to
            // pick from. With no names and no EnemyImage, nothing is set.
            if (enemy.EnemyImage == null && enemy.ShipOption.ShipImages.Count > 0)
            {
                enemy.EnemyImage = new EnemyImage();
                enemy.EnemyImage.ShipImages = new List<ShipImage>();
                for (int q=0;q<enemy.ShipOption.ShipImagesNumber;q++)
                {
                    ShipImage shipimg = new ShipImage();
                    // Each index q uses its own seed offset (Seed+q for the image, +2 and +3 for
                    // the rotations). Images picked this way are independent but repeatable.
                    shipimg.Image = enemy.ShipOption.ShipImages.RandomElement(enemy.Seed + q);
                    // Every image needs a matching "_norm" normal-map texture under the same Ships
                    // folder.
                    shipimg.Texture = manager.Content.Load<Texture2D>("Ships\\" + shipimg.Image);
                    shipimg.NormalTexture = manager.Content.Load<Texture2D>("Ships\\" + shipimg.Image + "_norm");
                    // The random value is cast to int before it is multiplied by pi/2, so the
                    // rotation is always a whole number of quarter turns.
                    shipimg.Rotation = (float)((int)MiscFunc.RandomBetween(enemy.Seed + q + 2, 0f, 11f) * (Math.PI / 2));
                    
                    // The first image stays centred. Each later image is pushed out from the
                    // centre in a quarter-turn direction.
                    if (q > 0)
                    {
                        float rot2 = (float)((int)MiscFunc.RandomBetween(enemy.Seed + q + 3, 0f, 11f) * (Math.PI / 2));
                        // The distance grows with q. At q=1 the scale is 1 (half the texture
                        // width), at q=2 it is 1.25, and at q=3 it is 1.5.
                        float scale = (1 + (q-1) * 0.25f);
                        shipimg.Offset = Util.RotateZ(new Vector2(shipimg.Texture.Width / 2 * scale, 0), rot2);
                    }
                    enemy.EnemyImage.ShipImages.Add(shipimg);
                }
            }
            else if (enemy.EnemyImage != null)
            {

                // The chosen image names, rotations and offsets are kept. Only the textures are
                // loaded again.
                for (int q = 0; q < enemy.EnemyImage.ShipImages.Count; q++)
                {
                    var shipimg = enemy.EnemyImage.ShipImages[q];
                    shipimg.Texture = manager.Content.Load<Texture2D>("Ships\\" + shipimg.Image);
                    shipimg.NormalTexture = manager.Content.Load<Texture2D>("Ships\\" + shipimg.Image + "_norm");
                }
            }
        }

        /// <summary>
        /// The first character passed in becomes the main Player. Every later one is flagged as a
        /// clone. All of them go into Players, which EquipLoadout and the camera code iterate.
        /// </summary>
        public override void SetPlayer(Entity player)
        {
            var ch = player.Character;
            if (Player == null)
            {
                Player = ch;
            }
            else
            {
                ch.PlayerClone = true;
            }

            Players.Add(ch);
        }

        /// <summary>
        /// Empties every weapon, item and key slot first, so the loadout never stacks on top of
        /// what the character already holds. It then refills the slots either from the saved arcade
        /// inventory or from the campaign's purchase settings.
        /// </summary>
        public void EquipLoadout(Character player)
        {
            var camp = ScreenManager.CurrentCampaign;
            // Each character takes its loadout from its own active player properties.
            var props = camp.GetActivePlayerProperties(player);
            player.RemoveItem(InventorySlot.WEAPON_1);
            player.RemoveItem(InventorySlot.WEAPON_2);
            player.RemoveItem(InventorySlot.WEAPON_3);
            player.RemoveItem(InventorySlot.WEAPON_4);
            player.RemoveItem(InventorySlot.ITEM_1);
            player.RemoveItem(InventorySlot.ITEM_2);
            player.RemoveItem(InventorySlot.ITEM_3);
            player.RemoveItem(InventorySlot.ITEM_4);
            player.RemoveItem(InventorySlot.ITEM_5);
            player.RemoveItem(InventorySlot.ITEM_6);
            player.RemoveItem(InventorySlot.KEYS);

            // Arcade runs carry the last inventory over unchanged, including its keys slot. The
            // else branch builds a fresh loadout from the campaign properties.
            if (camp.ArcadeMode && camp.LastPlayerInventory != null)
            {
                foreach (var inv in camp.LastPlayerInventory.Items.Keys)
                {
                    var item = camp.LastPlayerInventory.Items[inv];
                    var gameObjectClass = item.GameObjectClass;
                    // Consumable items are restored by quantity. Everything else is treated as a
                    // weapon and keeps its current and full ammo.
                    if (gameObjectClass.Type == GameObjectType.ITEM)
                    {
                        player.AddItem(inv, gameObjectClass.Classfile, item.ItemQuantity);
                    }
                    else
                    {
                        player.AddItem(inv, gameObjectClass.Classfile, (int)item.Ammo, (int)item.FullAmmo);
                    }
                }

                if(camp.LastPlayerInventory.PassiveItems != null)
                foreach (var passive in camp.LastPlayerInventory.PassiveItems)
                {
                    player.AddItem(InventorySlot.PASSIVES, passive.GameObjectClass.Classfile);
                }
            }
            else
            {
                // The keys slot is created empty, so keys picked up later have a slot to count
                // into.
                player.AddItem(InventorySlot.KEYS, "Items\\key", 0);

                // Starting ammo is the number of ammo boxes bought times the class's box size: 3
                // boxes of 20 give 60 rounds. Each weapon class name must exist in
                // Classes.GameObjectClasses.
                player.AddItem(InventorySlot.WEAPON_1, props.Weapon1, (int)(props.Weapon1AmmoBox * Classes.GameObjectClasses[props.Weapon1].AmmoBoxQuantity));
                player.AddItem(InventorySlot.WEAPON_3, props.Weapon3, (int)(props.Weapon3AmmoBox * Classes.GameObjectClasses[props.Weapon3].AmmoBoxQuantity));
                // Engineers get only weapon slots 1 and 3. In exchange they get item slots 5 and 6
                // below.
                if (player.Class.PlayerType != PlayerType.Engineer)
                {
                    player.AddItem(InventorySlot.WEAPON_2, props.Weapon2, (int)(props.Weapon2AmmoBox * Classes.GameObjectClasses[props.Weapon2].AmmoBoxQuantity));
                    player.AddItem(InventorySlot.WEAPON_4, props.Weapon4, (int)(props.Weapon4AmmoBox * Classes.GameObjectClasses[props.Weapon4].AmmoBoxQuantity));
                }

                player.AddItem(InventorySlot.ITEM_1, props.Item1);
                player.AddItem(InventorySlot.ITEM_2, props.Item2);
                player.AddItem(InventorySlot.ITEM_3, props.Item3);
                player.AddItem(InventorySlot.ITEM_4, props.Item4);
                if (player.Class.PlayerType == PlayerType.Engineer)
                {
                    player.AddItem(InventorySlot.ITEM_5, props.Item5);
                    player.AddItem(InventorySlot.ITEM_6, props.Item6);
                }
            }


            ScreenManager.console.AddToLog(BuildLoadoutString(player));
        }

        /// <summary>
        /// Builds a one-line summary of the purchase from the active player properties: price,
        /// armor level, ammo boxes and names for weapons 1 to 4, and items 1 to 4. Items 5 and 6
        /// are not listed.
        /// </summary>
        public string BuildLoadoutString(Character player)
        {
            var camp = ScreenManager.CurrentCampaign;
            string loadout = "Loadout: $" + camp.GetLoadPrice(player) + " --- ";
            var props = camp.GetActivePlayerProperties(player);
            loadout += "Health:" + props.ArmorLevel;
            loadout += " WEPS: " + props.Weapon1AmmoBox + "x " + props.Weapon1 + " --- ";
            loadout += props.Weapon2AmmoBox + "x " + props.Weapon2 + " --- ";
            loadout += props.Weapon3AmmoBox + "x " + props.Weapon3 + " --- ";
            loadout += props.Weapon4AmmoBox + "x " + props.Weapon4 + " --- ";
            loadout += "ITEMS: " + props.Item1 + " - " + props.Item2 + " - " + props.Item3 + " - " + props.Item4;
            return loadout;
        }

        /// <summary>
        /// Turns the HUD and minimap back on after a controller has exited.
        /// </summary>
        public void OnControllerExit()
        {
            Hud.Enable();
            Minimap.Enable();
        }

        public override void Update(GameTime gameTime, bool otherScreenHasFocus, bool coveredByOtherScreen)
        {
            // Pitch is reset to its normal value of 50 here. Later in this method it is set again
            // from the slow-motion factor.
            ScreenManager.AudEngine.SetGlobalVariable(ScreenManager.AudioVarPitch, 50);

            // A non-null LastEnemyOption means the level is an enemy ship, and only then do the
            // campaign and tutorial triggers run. Otherwise the mission simply starts.
            if (ScreenManager.LastEnemyOption != null)
            {
                if (Player.CharPlayer.Spacemode && !ScreenManager.LastEnemyOption.ShipOption.Tutorial)
                {
                    Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger("captain_time");
                }
                // A wave count of at most one marks the start of a run. Tutorial_Rogue makes sure
                // only one of the finale, rogue tutorial or rogue start triggers fires per level.
                if (!Tutorial_Rogue && ScreenManager.CurrentCampaign.ArcadeMode && ScreenManager.CurrentCampaign.Waves.Count <= 1)
                {
                    if (ScreenManager.CurrentCampaign.Finale)
                    {
                        ScreenManager.CurrentCampaign.AddTrigger("finale_start");
                    }
                    else if (ScreenManager.GameConfig.RogueModeTutorialLastShown < DateTime.UtcNow.Subtract(new TimeSpan(30, 0, 0, 0)).ToFileTimeUtc()) //30 days to re-take the tutorial
                    {
                        ScreenManager.CurrentCampaign.AddTrigger("rogue_tutorial");
                        ScreenManager.GameConfig.RogueModeTutorialLastShown = DateTime.UtcNow.ToFileTimeUtc();
                    }
                    else
                    {
                        ScreenManager.CurrentCampaign.AddTrigger("rogue_start");
                    }
                    Tutorial_Rogue = true;
                }
                if (!Tutorial_Coop && ScreenManager.CurrentCampaign.Coop && ScreenManager.CurrentCampaign.Waves.Count <= 1)
                {
                    ScreenManager.CurrentCampaign.AddTrigger("engineer_coop");
                    Tutorial_Coop = true;
                }
                // Scripted tutorial run: two doors named by trigger, a map step, then
                // shooting-range targets that advance one weapon at a time.
                if (ScreenManager.CurrentCampaign.Waves.Count <= 1 && ScreenManager.CurrentCampaign.GiveTutorial)
                {
                    // The doors are looked up once by trigger name. The steps below dereference
                    // both, so the level must contain "door1" and "door2".
                    if (tutorialdoor == null)
                    {
                        foreach (var door in DoorsList)
                        {
                            if (door.Trigger == "door1") tutorialdoor = door;
                            if (door.Trigger == "door2") tutorialdoor2 = door;
                        }
                    }
                    if (MapTime > 1 && !Tutorial_MissionStart)
                    {
                        ScreenManager.CurrentCampaign.AddTrigger("mission_start");
                        Tutorial_MissionStart = true;
                    }
                    // On the first tutorial frame the HUD is shown and both doors are sealed.
                    // Later frames test the map and space steps instead.
                    if (!MissionStarted)
                    {
                        MissionStarted = true;
                        Hud.instance.Enable();
                        Minimap.Enable();
                        tutorialdoor.GameObject.Sealed = true;
                        tutorialdoor2.GameObject.Sealed = true;
                    }
                    else if (MapScreen.instance != null)
                    {
                        if (!Tutorial_Map)
                        {
                            ScreenManager.CurrentCampaign.AddTrigger("MapUsed");
                            ScreenManager.CurrentCampaign.AddTrigger("in_map");
                            Tutorial_Map = true;
                        }
                    }
                    else if (Player.CharPlayer.Spacemode && !Tutorial_Space)
                    {
                        ScreenManager.CurrentCampaign.AddTrigger("in_space");
                        ScreenManager.Profile.TutorialCompleted = true;
                        Tutorial_Space = true;
                    }
                    // Opening the map (the MapUsed trigger) unseals the first door.
                    if (ScreenManager.CurrentCampaign.IsTriggered("MapUsed"))
                    {
                        tutorialdoor.GameObject.Sealed = false;
                    }
                    // Until TargetsUp, each target's LastHit is kept just ahead of the current
                    // time on every frame. When TargetsUp fires, LastHit is zeroed once and
                    // TargetsReady is set.
                    if (!ScreenManager.CurrentCampaign.IsTriggered("TargetsUp"))
                    {
                        foreach (var target in TargetsList)
                        {
                            target.LastHit = CryptarkGame.instance.Time + 0.1f;
                        }
                    }
                    else if (!ScreenManager.CurrentCampaign.IsTriggered("TargetsReady"))
                    {
                        foreach (var target in TargetsList)
                        {
                            target.LastHit = 0;
                        }
                        ScreenManager.CurrentCampaign.AddTrigger("TargetsReady");
                    }
                    else if (!ScreenManager.CurrentCampaign.IsTriggered("Wep3Used"))
                    {
                        // During the weapon drills the targets are healed every frame so they
                        // can't be destroyed. A target counts as hit once it has been struck, its
                        // custom animation has ended and it is playing "closed".
                        int hits = 0;
                        foreach (var target in TargetsList)
                        {
                            target.Health = target.Class.Health;
                            if (target.LastHit != 0 && target.CustomAnimationTime < CryptarkGame.instance.Time)
                            {
                                if (target.AnimationState.GetCurrent(0).Animation.Name == "closed")
                                    hits++;
                            }
                        }
                        // Exactly two closed targets complete the next drill in the order Wep1,
                        // Wep2, Wep4. Zeroing LastHit reopens the targets for the following drill,
                        // up to the point where Wep4Used is set.
                        if (hits == 2)
                        {
                            if (!ScreenManager.CurrentCampaign.IsTriggered("Wep1Used"))
                            {
                                ScreenManager.CurrentCampaign.AddTrigger("Wep1Used");
                            }
                            else if (!ScreenManager.CurrentCampaign.IsTriggered("Wep2Used"))
                            {
                                ScreenManager.CurrentCampaign.AddTrigger("Wep2Used");
                            }
                            else if (!ScreenManager.CurrentCampaign.IsTriggered("Wep4Used"))
                            {
                                ScreenManager.CurrentCampaign.AddTrigger("Wep4Used");
                            }
                            if (!ScreenManager.CurrentCampaign.IsTriggered("Wep4Used"))
                            {
                                foreach (var target in TargetsList)
                                {
                                    target.LastHit = 0;
                                }

                            }
                        }
                    }
                    else if (!LoadoutPaid && ScreenManager.CurrentCampaign.IsTriggered("Wep3Used"))
                    {
                        tutorialdoor2.GameObject.Sealed = false;
                    }
                }
                else
                {
                    // Outside the tutorial wave, the loadout door stays sealed until exit_loadout
                    // fires. A level without a "door2" door leaves door2 null at the line after
                    // the loop.
                    if (ScreenManager.CurrentCampaign.GiveTutorial && !ScreenManager.LastEnemyOption.ShipOption.Tutorial)
                    {
                        GameObject door2 = null;
                        foreach (var door in DoorsList)
                        {
                            if (door.Trigger == "door2") door2 = door;
                        }
                        door2.Sealed = !Medusa.ScreenManager.instance.CurrentCampaign.IsTriggered("exit_loadout");
                    }

                    if (MapTime > 1 && !MissionStarted)
                    {
                        MissionStarted = true;
                        Hud.instance.Enable();
                        Minimap.Enable();
                    }
                }
            }
            else
            {
                if (!MissionStarted)
                {
                    MissionStarted = true;
                    Hud.Enable();
                    Minimap.Enable();
                }
            }

            // Death waits until TimeToShowDeathMenu. Demo enemies show the death menu and set
            // DeathHandled. Any other level goes to EndLevel as a loss.
            if (!DeathHandled && Player != null && (Player.State == CharacterState.DEAD) && TotalGameTime >= TimeToShowDeathMenu)
            {
                if (ScreenManager.LastEnemyOption != null && ScreenManager.LastEnemyOption.DemoEnemy)
                {
                    Medusa.ScreenManager.instance.AddScreen(MenuScreen.CreateDeathMenu());
                    DeathHandled = true;
                }
                else
                    EndLevel(ScreenManager.LastEnemyOption, false, false);
            }
            // Runs once, on the first frame after MissionStarted is set. It equips every player,
            // so items and their triggers exist before the loadout is charged in space mode.
            if (MissionStarted && !IsLoadoutSetup)
            {
                foreach (Character ch in Players)
                {
                    EquipLoadout(ch);
                    ch.SetupLoadoutRendering();
                }
                foreach (var target in TargetsList)
                {
                    target.LastHit = 0;
                }

                Medusa.ScreenManager.instance.FogTextureScale = 4; //zoom out!
                // The fog texture scale defaults to 4, or 18 if any inventory item is a sensor
                // suite.
                foreach (var item in Player.Inventory.Items.Values)
                {
                    if (item.GameObjectClass.ItemType == ItemType.SensorSuite)
                    {
                        Medusa.ScreenManager.instance.FogTextureScale = 18; //zoom out!
                    }
                    // A loadout trigger fires only outside arcade mode and only for items that are
                    // in neither of the class's starting loadouts, that is, items the player chose
                    // to add.
                    if (!string.IsNullOrEmpty(item.GameObjectClass.OnLoadoutTrigger) && !Medusa.ScreenManager.instance.CurrentCampaign.ArcadeMode && !Player.Class.StartItemLoadOut.Contains(item.GameObjectClass.Classfile) && !Player.Class.StartLoadOut.Contains(item.GameObjectClass.Classfile))
                    {
                        Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger(item.GameObjectClass.OnLoadoutTrigger);
                    }
                }

                if (Medusa.ScreenManager.instance.CurrentCampaign.WaveNumber == 3 && !Medusa.ScreenManager.instance.CurrentCampaign.ArcadeMode)
                {
                    Medusa.ScreenManager.instance.CurrentCampaign.AddTrigger("engineer_testfire");
                }

                IsLoadoutSetup = true;
            }

            // Each frame, slow motion moves this fraction of the way toward its target. The
            // fraction drops to 0.04 once the game has ended.
            var mult = 0.1f;

            if (Player != null)
            {
                // Death, an active death slow-motion window or the slow-motion class ability each
                // ask for 0.35 speed. Otherwise the target is normal speed.
                if (Player.State == CharacterState.DEAD)
                {
                    TargetSlowMo = 0.35f;
                }
                else if (SlowmoDeathTime > Time)
                {
                    TargetSlowMo = 0.35f;
                }
                else if (Player.Class.PlayerType == PlayerType.Slowmo && Player.CharPlayer.SlowmoOn)
                {
                    TargetSlowMo = 0.35f;
                }
                else
                {
                    TargetSlowMo = 1;
                }
            }
            // Three real-time seconds after the game ends, the alien pod artifact is unlocked once
            // and the world eases toward an almost frozen 0.01 speed.
            if (EndedGame && EndedGameTime < RealTime - 3)
            {
                if (EndedGameAlienPod)
                {
                    ScreenManager.UnlockArtifact("Special\\alienpod", true);
                    EndedGameAlienPod = false;
                }
                SlowmoDeathTime = 0;
                TargetSlowMo = 0.01f;
                mult = 0.04f;
            }
            // Runs only while slowed, and only within half a second of SlowmoDeathTime being four
            // seconds ahead of Time. It then removes the fluid particles listed as affecting the
            // player.
            if (FluidSimulation != null && World.SlowMo < 1 && SlowmoDeathTime > 0 && Player.ParticlesAffecting != null && Math.Abs(SlowmoDeathTime - (Time + 4)) < 0.5)
            {
                for (int p = 0; p < Player.ParticlesAffecting.Count; p++)
                {
                    FluidSimulation.KillParticle(FluidSimulation.Particles[Player.ParticlesAffecting[p]]);
                }
            }

            // A non-zero ScreenManager.Slowmo overrides the eased value. Otherwise the speed eases
            // from 1 toward 0.35: 1 + (0.35 - 1) × 0.1 = 0.935 after one frame.
            if (ScreenManager.Slowmo != 0)
            {
                World.SlowMo = ScreenManager.Slowmo;
            }
            else
            {
                World.SlowMo = MathHelper.Lerp(World.SlowMo, TargetSlowMo, mult);
            }

            // Audio pitch is inversely proportional to world speed and capped at 100. A speed of 1
            // gives 50, 0.5 gives 100, and 0.35 would give about 143, so it is held at 100.
            float speed = 50.0f * (1f / World.SlowMo);
            if (speed > 100.0f) speed = 100.0f;
            ScreenManager.AudEngine.SetGlobalVariable(ScreenManager.AudioVarPitch, speed);

            Nemesis.Update(Medusa.Engine.instance);

            // Screen shake decays by 20% per frame: 10, then 8, then 6.4.
            ScreenOffset *= 0.8f;

            if (Player != null)
            {
                // The branches are tested in order, so the first match decides. Death or zero
                // health gives 0, an unfocused or covered screen gives 0.1, and lower health gives
                // smaller values. Health 4, for example, gives 0.01.
                if (SlowmoDeathTime > Time)
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0;
                }
                else if(Player.Health < 1)
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0;
                }
                else if (otherScreenHasFocus || coveredByOtherScreen)
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0.1f;
                }
                else if (Player.Health < 3)
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0.005f;
                }
                else if (Player.Health < 5)
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0.01f;
                }
                else if (Player.Health < 8)
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0.03f;
                }
                else
                {
                    ScreenEffects.Instance.Bloom.SettingsLerp = 0.1f;
                }
            }

            GameScreenFadeTransition = 1;


            // Unless something has asked to keep the current view distance, looking around or
            // being in space widens it to 90 from the normal 70.
            if (!ScreenManager.KeepViewDistance)
            {
                if (LookAroundOn || (Player != null && Player.CharPlayer.Spacemode))
                {
                    ScreenManager.ViewDistance = 90;
                }
                else
                {
                    ScreenManager.ViewDistance = 70;
                }
            }


            // The list is rebuilt from scratch every frame. Shield and alarm links point from the
            // source to the system. Repair links point from the system to its last repairer.
            LinkedSystems.Clear();
            foreach (var nsys in Medusa.Nemesis.instance.Systems)
            {
                if (nsys.ShieldedBy != null)
                {
                    LinkedSystems.Add(new SystemLink() { Obj1 = nsys.ShieldedBy, Obj2 = nsys });
                }
                if (nsys.AlarmBy != null)
                {
                    LinkedSystems.Add(new SystemLink() { Obj1 = nsys.AlarmBy, Obj2 = nsys });
                }

                if (nsys.LastRepairing != null)
                {
                    LinkedSystems.Add(new SystemLink() { Obj1 = nsys, Obj2 = nsys.LastRepairing});
                }
            }
            Hud.Update(gameTime);
            Minimap.Update(gameTime);
            // On a ship that had a jammer, player positions are recorded after three seconds of
            // map time, at least 10 units apart. A point 8 units from a stored one gives 64, which
            // is below 100, so it is skipped.
            if (Nemesis.instance.HadJammerSystem && MapTime > 3 && Player != null)
            {
                bool add = true;
                foreach (var p in ScreenManager.FoundPositions)
                {
                    if (Vector2.DistanceSquared(Player.Position, p) < 100) { add = false; break; }
                }
                if (add)
                {
                    ScreenManager.FoundPositions.Add(Player.Position);
                }
            }

            // The "in water" audio variable eases 10% per frame toward 100 in space, or when the
            // enemy ship is breached and another screen has focus. Otherwise it eases toward 0.
            // Both the effects engine and the soundtrack receive it.
            if (Player.CharPlayer.Spacemode || (EnemyShipBreached && (OtherScreenHasFocus || coveredByOtherScreen)))
            {
                InSpaceSound = MathHelper.Lerp(InSpaceSound, 100, 0.1f);
            }
            else
            {
                InSpaceSound = MathHelper.Lerp(InSpaceSound, 0, 0.1f);
            }
            ScreenManager.AudEngine.SetGlobalVariable(ScreenManager.AudioVarInWater, InSpaceSound);
            ScreenManager.Soundtrack.AudEngine.SetGlobalVariable(ScreenManager.AudioVarInWater, InSpaceSound);
            // Runs once, on the first frame in space mode. It charges for the loadout, resets the
            // inventory, sets the objective states and shuffle timers, and then saves.
            if (Player.CharPlayer.Spacemode && !LoadoutPaid)
            {
                Player.CharPlayer.LoadOutMode = true;
                // Tutorial ships and arcade runs equip for free. Otherwise the price is taken from
                // Money, shown on the minimap and the HUD, and added to the bank graph.
                if (ScreenManager.LastEnemyOption != null && !ScreenManager.LastEnemyOption.ShipOption.Tutorial && !ScreenManager.CurrentCampaign.ArcadeMode)
                {
                    var ccampaign = ScreenManager.CurrentCampaign;

                    ccampaign.TotalLoadout = ccampaign.GetLoadPrice(Player);
                    ccampaign.Money -= (int)ccampaign.TotalLoadout;
                    Minimap.AddBankCost((int)ccampaign.TotalLoadout);
                    ccampaign.BankGraphData.Add(new GraphData((float)ccampaign.TotalGameTime, ccampaign.Money));
                    ccampaign.ClearNewTechAdvances();
                    instance_crypt.Hud.AddCharacterText(Player, "-$" + ccampaign.TotalLoadout.ToString() + "k", 3);
                }
                //reset keys and ammoboxes on landing pad
                foreach (var inv in Player.Inventory.Items.Values)
                {
                    // Each key held outside the keys slot adds one to the keys slot count, and its
                    // own quantity is zeroed. This needs a KEYS entry in the inventory.
                    if (inv.GameObjectClass.ItemType == ItemType.Key && inv.Slot != InventorySlot.KEYS)
                    {
                        Player.Inventory.Items[InventorySlot.KEYS].ItemQuantity += 1;
                        inv.ItemQuantity = 0;
                    }
                    // For weapons that recover ammo, live projectiles are removed with
                    // spawn-on-remove disabled, so removing them produces nothing. Every item is
                    // then refilled to full ammo.
                    if (inv.GameObjectClass.RecoverAmmoOnSecondFire)
                    {
                        foreach (var proj in inv.Projectiles)
                        {
                            proj.DisableSpawnOnRemove = true;
                            Engine.instance.RemoveEntity(proj);
                        }
                    }
                    inv.Ammo = inv.FullAmmo;
                    inv.ShownLowAmmoWarning = false;
                }
                if (ScreenManager.LastEnemyOption != null)
                {
                    SetInitialObjectiveStates();
                }
                foreach (var sys in Nemesis.ShuffleSystems)
                {
                    // Shuffles are spread out. With a rate of 10, the first shuffle comes 10 to 20
                    // seconds from now.
                    sys.NextShuffle = (float)Engine.instance.Time + sys.Class.ShuffleRate + MiscFunc.RandomBetween(0f, sys.Class.ShuffleRate);
                }
                Player.CharPlayer.LoadOutMode = false;
                LoadoutPaid = true;
                // The flag is set before SaveGame, so the saved game already has it set from this
                // point on.
                ScreenManager.CurrentCampaign.FailMissionOnContinueGame = true;
                ScreenManager.SaveGame();
                Minimap.instance.Enable();

                AnalyticsManager.Instance.AddEvent(
                    "Ingame", "LoadoutPaid", "Money:" + ScreenManager.CurrentCampaign.Money + ", " + BuildLoadoutString(Player));
            }

            // The first polyline point follows the player every frame. When NextMapWaypointUpdate
            // has passed, a new background search starts; otherwise a finished search's result is
            // applied.
            if (MapWaypointSet && MapWaypointPositions != null)
            {
                MapWaypointPositions[0] = Player.Position;

                if (NextMapWaypointUpdate < Time)
                {
                    StartWaypointTask(MapWaypoint);
                }
                else if (WaypointTask.IsCompleted)
                {
                    EnemyFunc.UseWaypoints(Player, MapWaypoint);
                }

                // Arriving within 10 units of the waypoint clears it.
                if (Vector2.Distance(Player.Position, MapWaypoint) < 10)
                {
                    ClearWaypoint();
                }
            }

            // Campaign play time counts only after the loadout has been paid.
            if (LoadoutPaid)
            {
                ScreenManager.CurrentCampaign.TotalGameTime += ElapsedTime;
            }
            base.Update(gameTime, otherScreenHasFocus, coveredByOtherScreen);

            // When no cores remain outside the finale, the player is set back to 1 health after
            // the base update, so they cannot die at that stage.
            if (Nemesis != null && Nemesis.Cores.Count == 0 && Player.Health <= 0 && !ScreenManager.CurrentCampaign.Finale)
        {
                Player.Health = 1;
            }
        }

        /// <summary>
        /// Sets objective states at loadout time. Objectives that count things that must not happen
        /// start complete. Limits on loadout price and armor are checked now, and a failed check
        /// sets CanBeComplete to false.
        /// </summary>
        private void SetInitialObjectiveStates()
        {
            foreach (var obj in ScreenManager.LastEnemyOption.Objectives)
            {
                if (obj.ObjectiveType == ObjectiveType.NoTrippedAlarms)
                {
                    obj.Complete = true;
                }
                else if (obj.ObjectiveType == ObjectiveType.KeepNumSystems)
                {
                    obj.Complete = true;
                }
                else if (obj.ObjectiveType == ObjectiveType.KeepSystem)
                {
                    obj.Complete = true;
                }
                else if (obj.ObjectiveType == ObjectiveType.NoRepairKits)
                {
                    obj.Complete = true;
                }
                else if (obj.ObjectiveType == ObjectiveType.NoStations)
                {
                    obj.Complete = true;
                }
                else if (obj.ObjectiveType == ObjectiveType.NoWeaponClass)
                {
                    obj.Complete = true;
                    // just in case we already have one of these weapons, we must set CanBeComplete to false
                    foreach (var inv in Player.Inventory.Items.Values)
                    {
                        if (inv.GameObjectClass.LoadoutCategory == obj.NoOfCategory)
                        {
                            obj.Complete = false;
                            obj.CanBeComplete = false;
                        }
                    }
                }
                else if (obj.LoadoutMax > 0)
                {
                    if (ScreenManager.CurrentCampaign.TotalLoadout <= obj.LoadoutMax)
                    {
                        obj.Complete = true;
                    }
                    else
                    {
                        obj.CanBeComplete = false;
                    }
                }
                else if (obj.MaxArmor > 0)
                {
                    // Max health is truncated to an int before it is compared with the armor
                    // limit.
                    if ((int)Engine.instance.Player.MaxHealth <= obj.MaxArmor)
                    {
                        obj.Complete = true;
                    }
                    else
                    {
                        obj.CanBeComplete = false;
                    }
                }
            }
        }

        /// <summary>
        /// Only queues the teleport, due at Time plus initialDelay. PhysicsThreadLocked carries it
        /// out when it is due and no other teleport is in progress.
        /// </summary>
        public void TeleportPlayer(Character player, Vector2 destination, float initialDelay = 0f, float cameraRange = 20f, Action outro = null)
        {
            Teleports.Add(new Teleport(player, (float)Engine.instance.Time + initialDelay, destination, cameraRange, outro));
        }

        public override void PhysicsThreadLocked()
        {
            // place camera
            if (Player != null)
            {
                // Only living players count. The shared camera is used when at least two are
                // alive; otherwise the single-player camera follows.
                int alivePlayers = 0;
                foreach (var ch in Players)
                {
                    if (ch.Health > 0) alivePlayers++;
                }
                if (alivePlayers > 1)
                {
                    UpdateMultiplayerCamera();
                }
                else
                {
                    UpdateSinglePlayerCamera();
                }
            }

            // process teleports            
            if (Camera.CurrentTeleport == null)
            {
                foreach (Teleport teleport in Teleports)
                {
                    if (teleport.Player != null && teleport.Time <= Engine.instance.Time)
                    {
                        // The body is moved and disabled while the teleport runs. The camera's
                        // speed is saved in SpeedCache first.
                        teleport.Player.Teleporting = true;
                        teleport.Player.Body.Position = teleport.Destination;
                        teleport.Player.Body.Enabled = false;
                        Camera.SpeedCache = Camera.Speed;
                        // The camera speed grows with the jump distance in display units × 0.08,
                        // capped at 400: 2000 units gives 160, and 6000 would give 480, so it is
                        // capped.
                        Camera.Speed = Math.Min(ConvertUnits.ToDisplayUnits((Camera._currentPosition - teleport.Destination).Length()) * 0.08f, 400);
                        Camera.CurrentTeleport = teleport;
                        TeleportsToRemove.Add(teleport);
                    }
                }
            }

            // Started teleports are collected and removed after the loop, so the list isn't
            // changed while it is being enumerated.
            foreach (Teleport toRemove in TeleportsToRemove)
            {
                Teleports.Remove(toRemove);
            }
            TeleportsToRemove.Clear();
        }
    }
}
