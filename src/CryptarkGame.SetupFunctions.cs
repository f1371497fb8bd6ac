/*
 * Wires each newly created entity to the routines it runs on each event, and sets its starting
 * stats, inventory, team and AI state from its class data. The engine's base setup runs first.
 * Characters and objects then take separate branches: shared handlers are attached, then a chain
 * of type checks picks one block of type-specific handlers. Handlers are appended to multicast
 * delegates, so each event calls them in the order they are attached here. Some steps read slots
 * or fields that earlier steps filled, so the order matters, and the Nemesis setup runs last on
 * the fully configured entity.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Microsoft.Xna.Framework.Graphics;
using Nuclex.UserInterface;
using Microsoft.Xna.Framework.Input;

namespace Medusa
{
    public partial class CryptarkGame : Medusa.Engine
    {
        /// <summary>
        /// Every handler is appended with +=, so running this twice on one entity attaches every
        /// handler twice and each one then runs twice per event. A second run would also add a
        /// chasing character to the offscreen list again. Entities that are neither characters nor
        /// objects get only the base setup and the Nemesis setup.
        /// </summary>
        public override void SetupFunctions(Entity Ent)
        {
            // The base setup runs before anything here, so any handlers it attaches come first in
            // each delegate and run ahead of the ones added below.
            base.SetupFunctions(Ent);

            if (Ent.Type == EntityType.CHARACTER)
            {
                // Read once from the shared Nemesis instance, only for the drone health bonus
                // below.
                Nemesis nemesis = Medusa.Nemesis.instance;
                Character ch = Ent.Character;

                // These shared handlers are attached first, so each frame CFunc.Update and then
                // the powerup update run before any type-specific update added further down.
                ch.Update += new EntityFunc(CFunc.Update);
                ch.Update += new EntityFunc(ItemsFunc.PowerupsUpdate);
                ch.Die += new EntityFunc(CFunc.Die);
                // Each character gets a new empty list of its own, so powerup effects are never
                // shared between characters.
                ch.PowerupEffects = new List<PowerupEffect> { };
                // Health starts from the class value; for players the campaign may replace it
                // next.
                ch.Health = ch.Class.Health;

                if (ch.Player)
                {
                    // When the campaign has properties for this player character, its armor level
                    // replaces the class health; when the lookup returns null, the class value
                    // stays.
                    PlayerProperties pp = ScreenManager.CurrentCampaign.GetActivePlayerProperties(ch);
                    if (pp != null)
                        ch.Health = pp.ArmorLevel;                        
                }
                // MaxHealth is taken before the drone factory bonus is added, so a drone factory
                // starts with Health above MaxHealth by the bonus. With class health 100, two
                // drone health systems and a scale of 0.5, MaxHealth is 100 and Health is 100 + 2
                // × 100 × 0.5 = 200.
                ch.MaxHealth = ch.Health;

                // The bonus grows with the number of entries in the Nemesis drone health system
                // list; when that list is empty, health is unchanged.
                if (ch.Class.DroneFactory)
                    ch.Health += nemesis.DroneHealthSystems.Count * ch.Class.Health * Nemesis.DroneHealthScale;

                // A DieAfter of zero means no timed death, and DieAt is not set here.
                if (ch.Class.DieAfter != 0)
                {
                    // DieAt is an absolute time: with Time at 30 and DieAfter 10 it becomes 40. A
                    // nonzero RandDieAfter then adds MiscFunc.RandomBetween(0, RandDieAfter), so
                    // characters of one class that spawn together expire at different times.
                    ch.DieAt = (float)Time + ch.Class.DieAfter;
                    if (ch.Class.RandDieAfter != 0)
                        ch.DieAt += MiscFunc.RandomBetween(0, ch.Class.RandDieAfter);
                }

                // Only classes flagged for item recovery answer interaction with
                // RecoverItemInteract; it is appended after any Interact handlers the base setup
                // added.
                if (ch.Class.RecoverItemOnInteract)
                    ch.Interact += new InteractFunc(CFunc.RecoverItemInteract);

                // Each of the four weapon slots is filled only when its class weapon name is
                // non-empty; an empty name leaves that slot alone.
                if (!string.IsNullOrEmpty(ch.Class.Weapon1))
                {
                    // The weapon's own class is looked up by its name to size the starting ammo.
                    GameObjectClass classof = Classes.GameObjectClasses[ch.Class.Weapon1];
                    // Starting ammo is boxes times box size, and the int cast truncates. Three
                    // boxes of 20 give 60; 1.5 boxes of 5 give 7.5, which becomes 7.
                    InventoryFunc.AddItem(ch, InventorySlot.WEAPON_1, ch.Class.Weapon1, (int)( classof.StartingAmmoBoxes * classof.AmmoBoxQuantity));
                }

                if (!string.IsNullOrEmpty(ch.Class.Weapon2))
                {
                    GameObjectClass classof = Classes.GameObjectClasses[ch.Class.Weapon2];
                    InventoryFunc.AddItem(ch, InventorySlot.WEAPON_2, ch.Class.Weapon2, (int)(classof.StartingAmmoBoxes * classof.AmmoBoxQuantity));
                }

                if (!string.IsNullOrEmpty(ch.Class.Weapon3))
                {
                    GameObjectClass classof = Classes.GameObjectClasses[ch.Class.Weapon3];
                    InventoryFunc.AddItem(ch, InventorySlot.WEAPON_3, ch.Class.Weapon3, (int)(classof.StartingAmmoBoxes * classof.AmmoBoxQuantity));
                }

                if (!string.IsNullOrEmpty(ch.Class.Weapon4))
                {
                    GameObjectClass classof = Classes.GameObjectClasses[ch.Class.Weapon4];
                    InventoryFunc.AddItem(ch, InventorySlot.WEAPON_4, ch.Class.Weapon4, (int)(classof.StartingAmmoBoxes * classof.AmmoBoxQuantity));
                }

                // At most one ability is granted, because the chain stops at the first match.
                // Player types are checked before character types, so a class with a matching
                // PlayerType that is also, say, a Blacksuit gets only the player ability.
                if (ch.Class.PlayerType == PlayerType.Enforcer)
                {
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\shieldstop", 1);
                }
                else if (ch.Class.PlayerType == PlayerType.Spy)
                {
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\translocator_gun", 1);
                }
                else if (ch.Class.PlayerType == PlayerType.Teleporter)
                {
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\blink", 1);
                }
                else if (ch.Class.PlayerType == PlayerType.Slowmo)
                {
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\slowmo", 1);
                    // This must follow AddItem, because it reads the item that AddItem just put in
                    // the ability slot. The slowmo ability starts at its class MaxCharge, while
                    // the other abilities keep whatever charge AddItem gives them.
                    ch.Inventory.Items[InventorySlot.ABILITY].CurrentItemCharge = ch.Inventory.Items[InventorySlot.ABILITY].GameObjectClass.MaxCharge;
                }
                else if (ch.Class.Type == CharacterType.Blacksuit)
                {
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\blacksuit_shield", 1);
                }
                else if (ch.Class.Type == CharacterType.Tank)
                {
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\tank_shield", 1);
                }
                else if (ch.Class.Type == CharacterType.Picket && ch.Class.ShieldedTurret == true)
                {
                    // A picket gets a shield ability only when its class marks it as a shielded
                    // turret; other pickets get no ability.
                    InventoryFunc.AddItem(ch, InventorySlot.ABILITY, "Abilties\\picket_shield", 1);
                }
                

                // Only the Player character type receives a Control handler for input. Every other
                // type, including Pirates that reuse player animation, is set up as a non-player
                // below.
                if (ch.Class.Type == CharacterType.Player)
                {
                    // Team 0 is the player's side. Every non-player starts on team 1 below, and
                    // only the helper branches switch back to 0.
                    ch.Team = 0;
                    // A factory's vortex may take the player along (VortexTeleport moves it).
                    ch.AllowVortexWarp = true;
                    // Input comes in through Control, and the player's own movement, update, bone
                    // rotation, animation and start handlers complete the set. The humanoid
                    // rotation is the same one most walking enemies use.
                    ch.Control += new EntityFunc(PlayerFunc.PlayerInput);
                    ch.Movement += new EntityFunc(PlayerFunc.PlayerMovement);
                    ch.Update += new EntityFunc(PlayerFunc.PlayerUpdate);
                    ch.BoneRotation += new BoneRotationFunc(PlayerFunc.PlayerBoneRotation);
                    ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    ch.Animation += new EntityFunc(PlayerFunc.PlayerAnimation);
                    ch.Start += new EntityFunc(PlayerFunc.PlayerStart);
                }
                else
                {
                    // Set before the type chain, so every non-player type is on team 1 unless its
                    // branch overrides it, as the helper branches do.
                    ch.Team = 1;

                    // Picket, flak turret and jockey share the turret AI, offscreen update and
                    // rotation. They differ only in their own update, animation and start
                    // handlers.
                    if (ch.Class.Type == CharacterType.Picket)
                    {
                        // Each frame the picket's own update runs before the shared turret AI,
                        // because it is attached first.
                        ch.Update += new EntityFunc(PicketFunc.PicketUpdate);
                        ch.Update += new EntityFunc(TurretFunc.TurretAI);
                        // Turrets also get an OffScreenUpdate handler, which the walking enemy
                        // types below do not.
                        ch.OffScreenUpdate += new EntityFunc(TurretFunc.TurretOffscreenUpdate);
                        ch.Animation += new EntityFunc(PicketFunc.PicketAnimation);
                        ch.AnimationRotate += new EntityFunc(TurretFunc.TurretAnimationRotate);
                        ch.Start += new EntityFunc(PicketFunc.PicketStart);
                    }
                    else if (ch.Class.Type == CharacterType.FlakTurret)
                    {
                        // Same turret layout as the picket, with the flak turret's own update,
                        // animation and start.
                        ch.Update += new EntityFunc(FlakTurretFunc.FlakTurretUpdate);
                        ch.Update += new EntityFunc(TurretFunc.TurretAI);
                        ch.OffScreenUpdate += new EntityFunc(TurretFunc.TurretOffscreenUpdate);
                        ch.Animation += new EntityFunc(FlakTurretFunc.FlakTurretAnimation);
                        ch.AnimationRotate += new EntityFunc(TurretFunc.TurretAnimationRotate);
                        ch.Start += new EntityFunc(FlakTurretFunc.FlakTurretStart);
                    }
                    else if (ch.Class.Type == CharacterType.Jockey)
                    {
                        // Same turret layout again, for the jockey.
                        ch.Update += new EntityFunc(JockeyFunc.JockeyUpdate);
                        ch.Update += new EntityFunc(TurretFunc.TurretAI);
                        ch.OffScreenUpdate += new EntityFunc(TurretFunc.TurretOffscreenUpdate);
                        ch.Animation += new EntityFunc(JockeyFunc.JockeyAnimation);
                        ch.AnimationRotate += new EntityFunc(TurretFunc.TurretAnimationRotate);
                        ch.Start += new EntityFunc(JockeyFunc.JockeyStart);
                    }
                    else if (ch.Class.Type == CharacterType.Juggernaut)
                    {
                        // Walking enemies mostly follow one pattern. Their own update runs first,
                        // then the shared EnemyAI, and the shared Hear and EnemyMovement handlers
                        // are added too. Each type adds its own animation, start and bone
                        // rotation.
                        ch.Update += new EntityFunc(JuggernautFunc.JuggernautUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(JuggernautFunc.JuggernautAnimation);
                        ch.Start += new EntityFunc(JuggernautFunc.JuggernautStart);
                        ch.BoneRotation += new BoneRotationFunc(JuggernautFunc.JuggernautBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Gundog)
                    {
                        // The gundog follows the same walking pattern as the juggernaut, with its
                        // own handlers.
                        ch.Update += new EntityFunc(GundogFunc.GundogUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(GundogFunc.GundogAnimation);
                        ch.Start += new EntityFunc(GundogFunc.GundogStart);
                        ch.BoneRotation += new BoneRotationFunc(GundogFunc.GundogBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Bomber)
                    {
                        // BomberUpdate runs before EnemyAI, and BomberAI runs after it, so the
                        // bomber's AI sees the state that EnemyAI left that frame.
                        ch.Update += new EntityFunc(BomberFunc.BomberUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(BomberFunc.BomberAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(BomberFunc.BomberAnimation);
                        ch.Start += new EntityFunc(BomberFunc.BomberStart);
                        ch.BoneRotation += new BoneRotationFunc(BomberFunc.BomberBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Jackal)
                    {
                        // The jackal has the same three-step update order as the bomber: its own
                        // update, then EnemyAI, then JackalAI.
                        ch.Update += new EntityFunc(JackalFunc.JackalUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(JackalFunc.JackalAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(JackalFunc.JackalAnimation);
                        ch.Start += new EntityFunc(JackalFunc.JackalStart);
                        ch.BoneRotation += new BoneRotationFunc(JackalFunc.JackalBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Pirate)
                    {
                        // Pirates run EnemyAI and then PirateAI, but reuse the player's bone
                        // rotation, animation and start handlers. They get no Control handler, so
                        // no player input reaches them.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Update += new EntityFunc(PirateFunc.PirateAI);
                        ch.BoneRotation += new BoneRotationFunc(PlayerFunc.PlayerBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                        ch.Animation += new EntityFunc(PlayerFunc.PlayerAnimation);
                        ch.Start += new EntityFunc(PlayerFunc.PlayerStart);
                    }
                    else if (ch.Class.Type == CharacterType.Blacksuit)
                    {
                        // Blacksuits have no start handler; EnemyAI runs before BlacksuitAI each
                        // frame.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Update += new EntityFunc(BlacksuitFunc.BlacksuitAI);
                        // This second Die handler runs after the CFunc.Die attached to every
                        // character earlier.
                        ch.Die += new EntityFunc(BlacksuitFunc.BlacksuitDie);
                        ch.BoneRotation += new BoneRotationFunc(BlacksuitFunc.BoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                        ch.Animation += new EntityFunc(BlacksuitFunc.Animation);
                        // The attack animation names that the blacksuit handlers work with.
                        ch.Animations = new string[] { "attack_guns", "attack_rocketpods", "lunge" };
                        // This reads the WEAPON_2 item filled by the Weapon2 step above, so it
                        // relies on the blacksuit class naming a second weapon.
                        ch.Inventory.Items[InventorySlot.WEAPON_2].ProjectileUseMuzzleAngle = true;
                    }
                    else if (ch.Class.Type == CharacterType.Entrencher)
                    {
                        // Entrenchers reuse every jackal handler unchanged; only their class data
                        // sets them apart.
                        ch.Update += new EntityFunc(JackalFunc.JackalUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(JackalFunc.JackalAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(JackalFunc.JackalAnimation);
                        ch.Start += new EntityFunc(JackalFunc.JackalStart);
                        ch.BoneRotation += new BoneRotationFunc(JackalFunc.JackalBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Bee)
                    {
                        // Bees have no Animation or Start handler, and they rotate through
                        // BeeRotate instead of the humanoid rotation.
                        ch.Update += new EntityFunc(BeeFunc.BeeUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.AnimationRotate += new EntityFunc(BeeFunc.BeeRotate);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                    }
                    else if (ch.Class.Type == CharacterType.Tanker)
                    {
                        // Tankers get no HearSound handler, so sounds do not reach them through
                        // Hear. They run EnemyAI, then TankerAI, then TankerUpdate.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(TankerFunc.TankerAI);
                        ch.Update += new EntityFunc(TankerFunc.TankerUpdate);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        // Tankers and tattletales start in PATROL, and MrFixit and seeker
                        // launchers start STATIONARY. The other types here leave AIState_Start
                        // unchanged.
                        ch.AIState_Start = AIState.PATROL;
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Sawblade)
                    {
                        // Sawblades have their own animation and rotation handlers; EnemyAI runs
                        // before SawbladeUpdate each frame.
                        ch.Animation += new EntityFunc(SawbladeFunc.SawbladeAnimation);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(SawbladeFunc.SawbladeUpdate);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.AnimationRotate += new EntityFunc(SawbladeFunc.SawbladeAnimationRotate);
                        // The last AI state is cleared to NONE before the first update.
                        ch.AIStateLast = AIState.NONE;
                    }
                    else if (ch.Class.Type == CharacterType.Sentinel)
                    {
                        // Sentinels run the shared EnemyAI before SentinelAI each frame.
                        ch.Start += new EntityFunc(SentinelFunc.SentinalStart);
                        ch.Animation += new EntityFunc(SentinelFunc.SentinalAnimation);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(SentinelFunc.SentinelAI);
                        ch.BoneRotation += new BoneRotationFunc(SentinelFunc.SentinalBoneRotation);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Tattletale)
                    {
                        // Tattletales have no Animation handler; EnemyAI runs before TattletaleAI.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(TattletaleFunc.TattletaleAI);
                        ch.Start += new EntityFunc(TattletaleFunc.TattletaleStart);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.AIState_Start = AIState.PATROL;
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.MrFixit)
                    {
                        // MrFixit runs its own AI without the shared EnemyAI and has no hearing
                        // handler, but it still moves through EnemyMovement.
                        ch.Start += new EntityFunc(MrFixitFunc.MrFixitStart);
                        ch.Update += new EntityFunc(MrFixitFunc.MrFixitAI);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(MrFixitFunc.MrFixitAnimation);
                        ch.AIState_Start = AIState.STATIONARY;
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Bully)
                    {
                        // The bully follows the walking pattern, except that EnemyAI runs before
                        // BullyUpdate.
                        ch.Start += new EntityFunc(BullyFunc.BullyStart);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(BullyFunc.BullyUpdate);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(BullyFunc.BullyAnimation);
                        ch.BoneRotation += new BoneRotationFunc(BullyFunc.BullyBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.HelperDrone)
                    {
                        // Helpers fight on the player's side unless their class file name contains
                        // "Pirate". That check is case-sensitive; on a match the helper goes back
                        // to team 1 and runs EnemyAI and Hear instead of the helper AI.
                        ch.Team = 0;
                        if (ch.Class.Classfile.Contains("Pirate"))
                        {
                            ch.Team = 1;
                            ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                            ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        }
                        else
                        {
                            ch.Update += new EntityFunc(HelperDroneFunc.HelperDroneAI);
                        }
                        // Both kinds of helper drone use the drone rotation and move through
                        // EnemyMovement, whichever team they end up on.
                        ch.AnimationRotate += new EntityFunc(HelperDroneFunc.HelperDroneRotate);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                    }
                    else if (ch.Class.Type == CharacterType.HelperSentry)
                    {
                        // Same team rule as the drone, but sentries get no Movement handler.
                        ch.Team = 0;
                        if (ch.Class.Classfile.Contains("Pirate"))
                        {
                            ch.Team = 1;
                            ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                            ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        }
                        else
                        {
                            ch.Update += new EntityFunc(HelperSentryFunc.HelperSentryAI);
                        }
                        ch.AnimationRotate += new EntityFunc(HelperSentryFunc.HelperSentryRotate);
                    }
                    else if (ch.Class.Type == CharacterType.SeekerLauncher)
                    {
                        // Seeker launchers have no movement or hearing handlers and start
                        // stationary.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(SeekerLauncherFunc.SeekerLauncherAI);
                        ch.AIState_Start = AIState.STATIONARY;
                    }
                    else if (ch.Class.Type == CharacterType.Slimer)
                    {
                        // Slimers run EnemyAI before SlimerAI and have no start or bone rotation
                        // handler.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Update += new EntityFunc(SlimerFunc.SlimerAI);
                        ch.Animation += new EntityFunc(SlimerFunc.SlimerAnimation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Hunter)
                    {
                        // Hunters borrow the jackal animation and bone rotation, but have no
                        // hearing or start handler.
                        ch.Update += new EntityFunc(HunterFunc.HunterUpdate);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(JackalFunc.JackalAnimation);
                        ch.BoneRotation += new BoneRotationFunc(JackalFunc.JackalBoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Viper)
                    {
                        // Vipers have no hearing handler; ViperFunc.Update runs before EnemyAI.
                        ch.Update += new EntityFunc(ViperFunc.Update);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(ViperFunc.Animation);
                        ch.BoneRotation += new BoneRotationFunc(ViperFunc.BoneRotation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                    else if (ch.Class.Type == CharacterType.Leviathan)
                    {
                        // The Leviathan has no Animation handler; its animation events go through
                        // the assigned callback below instead.
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.Update += new EntityFunc(LeviathanFunc.LeviathanAI);
                        ch.Update += new EntityFunc(LeviathanFunc.LeviathanUpdate);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                        // AnimationEvent is assigned, not added, so it replaces any callback set
                        // earlier. The lambda captures this character and passes on only the
                        // event, dropping state and track.
                        ch.AnimationEvent = (state, track, e) => LeviathanFunc.LeviathanAnimationEvent(ch, e);
                    }
                    else if (ch.Class.Type == CharacterType.Tank)
                    {
                        // Tanks also received the tank_shield ability in the ability chain above,
                        // unless a player type matched first.
                        ch.Update += new EntityFunc(TankFunc.Update);
                        ch.Update += new EntityFunc(EnemyFunc.EnemyAI);
                        ch.HearSound += new HearSoundFunc(EnemyFunc.Hear);
                        ch.Movement += new EntityFunc(EnemyFunc.EnemyMovement);
                        ch.Animation += new EntityFunc(TankFunc.Animation);
                        ch.AnimationRotate += new EntityFunc(CFunc.HumanoidAnimationRotate);
                    }
                }
            }
            else if (Ent.Type == EntityType.OBJECT)
            {
                GameObject ob = Ent.GameObject;
				
                // Object stats start from the class values, and the type branches below build on
                // these.
                ob.Scale = ob.Class.Scale;
                ob.VortexForce = ob.Class.VortexForce;
                ob.VortexRadius = ob.Class.VortexRadius;
                ob.Health = ob.Class.Health;

                // ObjectUpdate is attached first, so it runs before any system or type-specific
                // update each frame.
                ob.Update += new EntityFunc(OFunc.ObjectUpdate);
                // The System flag is separate from the type chain, so a system object gets these
                // handlers, team 1, and its type's handlers as well.
                if (ob.Class.System)
                {
                    ob.Update += new EntityFunc(SystemsFunc.SystemUpdate);
                    ob.OffScreenUpdate += new EntityFunc(SystemsFunc.SystemOffscreenUpdate);
                    ob.Animation += new EntityFunc(SystemsFunc.SystemAnimation);
                    ob.Team = 1;
                }

                // Each code is drawn on its own and with equal odds from the enum's member count,
                // so duplicates are possible. With a length of 3 and four members, {2, 0, 2} is a
                // possible result. The index-to-enum cast matches the members only when they are
                // numbered 0 to n-1.
                if (ob.Class.InteractionCodeLength > 0)
                {
                    // A length of zero or less skips this step, so InteractionCodes is not set
                    // here.
                    ob.InteractionCodes = new InteractionCode[ob.Class.InteractionCodeLength];
                    for (int i = 0; i < ob.Class.InteractionCodeLength; i++)
                        ob.InteractionCodes[i] = (InteractionCode)MiscFunc.mRandom.Next(Enum.GetValues(typeof(InteractionCode)).Length);
                }

                // Object weapons are added without the ammo-box count that characters get.
                if (!string.IsNullOrEmpty(ob.Class.Weapon1))
                {
                    InventoryFunc.AddItem(ob, InventorySlot.WEAPON_1, ob.Class.Weapon1, null);
                }

                if (!string.IsNullOrEmpty(ob.Class.Weapon2))
                {
                    InventoryFunc.AddItem(ob, InventorySlot.WEAPON_2, ob.Class.Weapon2);
                }

                if (!string.IsNullOrEmpty(ob.Class.Weapon3))
                {
                    InventoryFunc.AddItem(ob, InventorySlot.WEAPON_3, ob.Class.Weapon3);
                }

                if (!string.IsNullOrEmpty(ob.Class.Weapon4))
                {
                    InventoryFunc.AddItem(ob, InventorySlot.WEAPON_4, ob.Class.Weapon4);
                }

                // One branch of this chain runs at most for each object; types not listed keep
                // only the handlers above.
                if (ob.Class.Type == GameObjectType.SYSTEM_CHILD)
                {
                    ob.Team = 1;
                }
                else if (ob.Class.Type == GameObjectType.DOOR)
                {
                    // CodeInteract is attached before DoorInteract, so on each interaction it runs
                    // first.
                    ob.Interact += new InteractFunc(LevelObjects.CodeInteract);
                    ob.Interact += new InteractFunc(LevelObjects.DoorInteract);
                    ob.Update += new EntityFunc(LevelObjects.DoorUpdate);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.WEAPON && ob.Projectile)
                {
                    // A WEAPON object whose Projectile is false matches none of the branches and
                    // keeps only ObjectUpdate.
                    ob.Update += new EntityFunc(WeaponsFunc.ProjectileUpdate);
                }
                else if (ob.Class.Type == GameObjectType.TRIGGER)
                {
                    ob.Update += new EntityFunc(LevelObjects.TriggerUpdate);
                }
                else if (ob.Class.Type == GameObjectType.TRIPWIRE)
                {
                    // Tripwires run their logic through OffScreenUpdate instead of Update.
                    ob.OffScreenUpdate += new EntityFunc(LevelObjects.TripwireUpdate);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.FIREHAZARD)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // Fire hazards get the generic object rotation and their own update.
                    ob.Update += new EntityFunc(LevelObjects.FireHazardUpdate);
                }
                else if (ob.Class.Type == GameObjectType.TERMINAL)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // Terminals only respond to interaction; they have no update of their own.
                    ob.Interact += new InteractFunc(Stations.TerminalInteract);
                }
                else if(ob.Class.Type == GameObjectType.TECH_PICKUP)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.Interact += new InteractFunc(Stations.TechPickupInteract);
                }
                else if(ob.Class.Type == GameObjectType.ARTIFACT_POD)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // Artifact pods share the tech pickup interaction.
                    ob.Interact += new InteractFunc(Stations.TechPickupInteract);
                }
                else if(ob.Class.Type == GameObjectType.ALIEN_POD)
                {
                    // The game keeps a reference to the alien pod. If a level has several, the one
                    // held is the last one set up.
                    AlienPod = ob;
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.Interact += new InteractFunc(Stations.TechPickupInteract);
                    ob.Update += new EntityFunc(Stations.AlienPodUpdate);
                }
                else if (ob.Class.Type == GameObjectType.STATION)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // Stations only respond to interaction.
                    ob.Interact += new InteractFunc(Stations.StationInteract);
                }
                else if (ob.Class.Type == GameObjectType.ARMOURY)
                {
                    // Armouries get both an interaction and a per-frame update.
                    ob.Interact += new InteractFunc(LevelObjects.ArmouryInteract);
                    ob.Update += new EntityFunc(LevelObjects.ArmouryUpdate);
                }
                else if (ob.Class.Type == GameObjectType.GIB)
                {
                    ob.Update += new EntityFunc(LevelObjects.GibUpdate);
                }
                else if (ob.Class.Type == GameObjectType.VORTEX)
                {
                    // Each vortex gets a new list of entities to teleport, created here before
                    // FactoryVortexUpdate can run, so vortices never share one list.
                    ob.VortexTeleportEntities = new List<Entity>();
                    ob.Update += new EntityFunc(SystemsFunc.FactoryVortexUpdate);
                }
                else if (ob.Class.Type == GameObjectType.CORE)
                {
                    // HEART and CHOIR cores get their own AI and rotation; every other core type
                    // falls to the generic core system handlers.
                    if (ob.Class.CoreType == CoreType.HEART)
                    {
                        ob.Update += new EntityFunc(SystemsFunc.CoreHeartAI);
                        ob.AnimationRotate += new EntityFunc(SystemsFunc.CoreHeartAnimationRotate);
                    }
                    else if (ob.Class.CoreType == CoreType.CHOIR)
                    {
                        ob.Update += new EntityFunc(SystemsFunc.CoreChoirAI);
                        ob.AnimationRotate += new EntityFunc(SystemsFunc.CoreChoirAnimationRotate);
                    }
                    else
                    {
                        ob.Update += new EntityFunc(SystemsFunc.CoreSystemAI);
                        ob.AnimationRotate += new EntityFunc(SystemsFunc.CoreAnimationRotate);
                    }
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_SHIELD)
                {
                    // The shield system gets only a rotation handler here, with no update.
                    ob.AnimationRotate += new EntityFunc(SystemsFunc.ShieldSystemAnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_ALARM)
                {
                    // The alarm AI reads AlarmCanFire, which the callback below sets true on an
                    // event named "fire" and false on any other event.
                    ob.Update += new EntityFunc(SystemsFunc.AlarmSystemAI);
                    ob.AnimationRotate += new EntityFunc(SystemsFunc.AlarmSystemAnimationRotate);
                    // The rig's "fire" (in "open") starts the beams, its "hold" (in "close") ends them.
                    ob.AnimationEvent = (state, track, e) => ob.AlarmCanFire = e.Name == "fire";
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_SENTRY)
                {
                    // Sentry systems and flak cannon systems get the same AI, rotation and event
                    // callback.
                    ob.Update += new EntityFunc(SystemsFunc.SentrySystemAI);
                    ob.AnimationRotate += new EntityFunc(SystemsFunc.SentrySystemAnimationRotate);
                    ob.AnimationEvent = (state, track, e) => SystemsFunc.SentrySystemAnimationEvent(ob, e);
                }
                else if(ob.Class.Type == GameObjectType.SYSTEM_FLAKCANNON)
                {
                    ob.Update += new EntityFunc(SystemsFunc.SentrySystemAI);
                    ob.AnimationRotate += new EntityFunc(SystemsFunc.SentrySystemAnimationRotate);
                    ob.AnimationEvent = (state, track, e) => SystemsFunc.SentrySystemAnimationEvent(ob, e);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_FACTORY)
                {
                    // Plain factories run their AI through both Update and OffScreenUpdate, and
                    // their event callback only ever sets FactoryCanFire to true, whatever the
                    // event.
                    ob.Update += new EntityFunc(SystemsFunc.FactorySystemAI);
                    ob.OffScreenUpdate += new EntityFunc(SystemsFunc.FactorySystemAIOffscreen);
                    // Each "fire" of the rig's open_close asks for one volley from the spikes.
                    ob.AnimationEvent = (state, track, e) => ob.FactoryCanFire = true;
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_DOOR)
                {
                    // The door system AI works on the three lock flags set next.
                    ob.Update += new EntityFunc(SystemsFunc.DoorSystemAI);
                    // Its three doors start locked; each code opens one.
                    ob.Door1Locked = ob.Door2Locked = ob.Door3Locked = true;
                }
                else if (ob.Class.Type == GameObjectType.TARGET)
                {
                    // Targets get only their own update.
                    ob.Update += new EntityFunc(LevelObjects.TargetUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_REPAIR)
                {
                    // The repair system callback records the muzzle index from the event before
                    // raising RepairFireDrone, so the AI can read both together.
                    ob.Update += new EntityFunc(LevelObjects.RepairSystemAI);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // Each "fire" of the rig's "fire" releases drones from the muzzle its Int names.
                    ob.AnimationEvent = (state, track, e) => { ob.RepairCurrentMuzzleIndex = e.Int; ob.RepairFireDrone = true; };
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_DRONEREPAIR)
                {
                    // Drone repair systems get only their AI.
                    ob.Update += new EntityFunc(SystemsFunc.DroneRepairSystemAI);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_SHUFFLE)
                {
                    // Nine warp animation names, warp1 through warp9, for the shuffle system's
                    // handlers.
                    ob.Animations = new string[] { "warp1", "warp2", "warp3",  "warp4",  "warp5", "warp6", "warp7",  "warp8",  "warp9" };
                    ob.Update += new EntityFunc(SystemsFunc.ShuffleSystemAI);
                    ob.OffScreenUpdate += new EntityFunc(SystemsFunc.ShuffleSystemAIOffscreen);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_HAZARD)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // Hazard systems run their AI through OffScreenUpdate and stack two rotation
                    // handlers: first the generic object rotation, then the sawblade rotation.
                    ob.OffScreenUpdate += new EntityFunc(SystemsFunc.HazardSystemAI);
                    ob.AnimationRotate += new EntityFunc(LevelObjects.SawbladeHazardRotate);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED)
                {
                    // Advanced factories add a Start handler; as with plain factories, any
                    // animation event sets FactoryCanFire.
                    ob.Start += new EntityFunc(SystemsFunc.FactoryAdvancedStart);
                    ob.Update += new EntityFunc(SystemsFunc.FactoryAdvancedAI);
                    ob.OffScreenUpdate += new EntityFunc(SystemsFunc.FactoryAdvancedAIOffscreen);
                    ob.AnimationEvent = (state, track, e) => ob.FactoryCanFire = true;
                }
                else if (ob.Class.Type == GameObjectType.DOOR_CODE_INTERACTION)
                {
                    // Code-interaction doors run CodeInteract on interaction and the door system's
                    // code update each frame.
                    ob.Interact += new InteractFunc(LevelObjects.CodeInteract);
                    ob.Update += new EntityFunc(SystemsFunc.DoorSystemCodeUpdate);
                }
                else if (ob.Class.Type == GameObjectType.ZAPCABLE)
                {
                    ob.Update += new EntityFunc(LevelObjects.ZapCableUpdate);
                    // Zap cables are put on the enemy team.
                    ob.Team = 1;
                }
                else if (ob.Class.Type == GameObjectType.HAZARD_MINE)
                {
                    // Mines, det packs, slow explosions, EMPs and knockbacks each get only their
                    // own update.
                    ob.Update += new EntityFunc(LevelObjects.HazardMineAI);
                }
                else if (ob.Class.Type == GameObjectType.HAZARD_POD)
                {
                    // Hazard pods get only the generic rotation.
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.DEMO_BOMB)
                {
                    ob.Update += new EntityFunc(LevelObjects.DetPackUpdate);
                }
                else if (ob.Class.Type == GameObjectType.DEMO_BOMB_REMOTE)
                {
                    ob.Update += new EntityFunc(LevelObjects.DetPackRemoteUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SLOW_EXPLOSION)
                {
                    ob.Update += new EntityFunc(LevelObjects.SlowExplosionUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SAW)
                {
                    // Saws get their update and the generic rotation.
                    ob.Update += new EntityFunc(LevelObjects.SawUpdate);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.EMP)
                {
                    ob.Update += new EntityFunc(LevelObjects.EmpUpdate);
                }
                else if (ob.Class.Type == GameObjectType.KNOCKBACK)
                {
                    ob.Update += new EntityFunc(LevelObjects.KnockbackUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SHIELD)
                {
                    ob.Update += new EntityFunc(OFunc.AnimationRotate);
                    // Shields run two handlers through Update, OFunc.AnimationRotate and then
                    // ShieldUpdate, in that order.
                    ob.Update += new EntityFunc(WeaponsFunc.ShieldUpdate);
                }
                else if (ob.Class.Type == GameObjectType.WARP_SPAWNER)
                {
                    ob.Update += new EntityFunc(LevelObjects.WarpSpawnerUpdate);
                    // NextAbility starts 3 after the current time: with Time at 12 it becomes 15.
                    ob.NextAbility = (float)Time + 3;
                }
                else if (ob.Class.Type == GameObjectType.TRANSLOCATOR)
                {
                    ob.Update += new EntityFunc(LevelObjects.TranslocatorStart);
                }
                else if (ob.Class.Type == GameObjectType.STASIS_ARM)
                {
                    // Stasis arms, incinerators, cage generators and crushers all send animation
                    // events to the shared hazard callback, passing only the event.
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.Update += new EntityFunc(LevelObjects.StasisArmUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                }
                else if (ob.Class.Type == GameObjectType.INCINERATOR_WHEEL)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // The wheel has its own update, which the fork below reuses.
                    ob.Update += new EntityFunc(LevelObjects.IncineratorWheelUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                }
                else if (ob.Class.Type == GameObjectType.INCINERATOR_STATIONARY)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // The stationary incinerator has its own update but the same event routing.
                    ob.Update += new EntityFunc(LevelObjects.IncineratorStationaryUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                }
                else if (ob.Class.Type == GameObjectType.INCINERATOR_FORK)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    // The fork reuses the wheel's update.
                    ob.Update += new EntityFunc(LevelObjects.IncineratorWheelUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                }
                else if (ob.Class.Type == GameObjectType.CAGE_GENERATOR)
                {
                    // Cage generators update only through OffScreenUpdate and have no rotation
                    // handler.
                    ob.OffScreenUpdate += new EntityFunc(LevelObjects.CageGeneratorUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                }
                else if (ob.Class.Type == GameObjectType.CRUSHER_SINGLE)
                {
                    // Single and triple crushers get the same update, event routing and rotation.
                    ob.Update += new EntityFunc(LevelObjects.CrusherHazardUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.CRUSHER_TRIPLE)
                {
                    ob.Update += new EntityFunc(LevelObjects.CrusherHazardUpdate);
                    ob.AnimationEvent = (state, track, e) => LevelObjects.HazardAnimationEvent(ob, e);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.SAWBLADE_SINGLE)
                {
                    // Sawblade hazards stack rotation handlers, which run in the order added: the
                    // generic object rotation first, then the sawblade rotation.
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.AnimationRotate += new EntityFunc(LevelObjects.SawbladeHazardRotate);
                    ob.Update += new EntityFunc(LevelObjects.SawbladeHazardUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SAWBLADE_TRIPLE)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.AnimationRotate += new EntityFunc(LevelObjects.SawbladeHazardRotate);
                    // The triple adds a third rotation after those two.
                    ob.AnimationRotate += new EntityFunc(LevelObjects.SawbladeTripleRotate);
                    ob.Update += new EntityFunc(LevelObjects.SawbladeHazardUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SAWBLADE_WALLARM)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.AnimationRotate += new EntityFunc(LevelObjects.SawbladeHazardRotate);
                    ob.Update += new EntityFunc(LevelObjects.SawbladeHazardUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SAWBLADE_TRIANGLE)
                {
                    // Triangle sawblades get only the generic rotation and no sawblade update.
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.SAWBLADE_BOTTLENECK)
                {
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.AnimationRotate += new EntityFunc(LevelObjects.SawbladeHazardRotate);
                    ob.Update += new EntityFunc(LevelObjects.SawbladeHazardUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SPIKEWALL)
                {
                    // Spike walls get only the generic rotation.
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.FAN_DOODAD)
                {
                    // Fan doodads rotate through their own handler instead of the generic one.
                    ob.AnimationRotate += new EntityFunc(LevelObjects.FanDoodadRotate);
                }
                else if (ob.Class.Type == GameObjectType.VERLET_TAIL)
                {
                    // Verlet tails use Update, OffScreenUpdate and a Start handler.
                    ob.Update += new EntityFunc(LevelObjects.VerletTailUpdate);
                    ob.OffScreenUpdate += new EntityFunc(LevelObjects.VerletTailOffScreen);
                    ob.Start += new EntityFunc(LevelObjects.VerletTailStart);
                    // Each tail gets its own random start value from the shared generator; Next()
                    // returns a non-negative int.
                    ob.RandStartValue = MiscFunc.mRandom.Next();
                }
                else if (ob.Class.Type == GameObjectType.ARM_DOODAD)
                {
                    ob.Update += new EntityFunc(LevelObjects.ArmDoodadUpdate);
                }
                else if (ob.Class.Type == GameObjectType.PLAYERSHIP_DOODAD)
                {
                    ob.Update += new EntityFunc(LevelObjects.PlayershipDoodadUpdate);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_DRONEHEALTH)
                {
                    // Drone health systems get only their AI.
                    ob.Update += new EntityFunc(SystemsFunc.DroneHealthSystemAI);
                }
                else if (ob.Class.Type == GameObjectType.SYSTEM_FAILSAFE)
                {
                    // Failsafe systems get only the generic rotation.
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                }
                else if (ob.Class.Type == GameObjectType.PLAYERSHIP_PLAYER)
                {
                    ob.Update += new EntityFunc(LevelObjects.PlayershipPlayerUpdate);
                }
                else if (ob.Class.Type == GameObjectType.BEE_HIVE)
                {
                    ob.Update += new EntityFunc(LevelObjects.BeeHiveUpdate);
                }
                else if (ob.Class.Type == GameObjectType.MULE_SKIFF)
                {
                    // MuleUpdate is attached, and the generic rotation runs before the mule's own
                    // rotation.
                    ob.Update += new EntityFunc(LevelObjects.MuleUpdate);
                    ob.AnimationRotate += new EntityFunc(OFunc.AnimationRotate);
                    ob.AnimationRotate += new EntityFunc(LevelObjects.MuleAnimationRotate);
                    // The mule's two turret bone names.
                    ob.BoneTargets = new string[] { "turret","turret_rear" };
                }

                // Ammo recovery on interaction is attached only when the class does not defer it
                // until after attaching. Because this runs after the type branch, it follows that
                // branch's Interact handlers.
                if (ob.Class.RecoverAmmoOnInteract && !ob.Class.RecoverAmmoAfterAttach)
                {
                    ob.Interact += new InteractFunc(WeaponsFunc.RecoverAmmoInteract);
                }

                // Doors and code-interaction doors already got CodeInteract in their own branches, so
                // they are left out here to keep the handler from being added twice and running twice
                // on each interaction.
                if (ob.InteractionCodes != null && ob.InteractionCodes.Length > 0 && ob.Class.Type != GameObjectType.DOOR && ob.Class.Type != GameObjectType.DOOR_CODE_INTERACTION)
                {
                    // Objects with a null or empty code array get no CodeInteract from this step.
                    ob.Interact += new InteractFunc(LevelObjects.CodeInteract);
                }
            }

            if (Ent.Type == EntityType.CHARACTER)
            {
                // A second character check, after the object branch, registers the chasing types.
                Character ch = Ent.Character;

                // Only Juggernaut, Viper and Leviathan are added to the engine's offscreen chasing
                // list, one entry for each setup call.
                if (ch.Class.Type == CharacterType.Juggernaut || ch.Class.Type == CharacterType.Viper || ch.Class.Type == CharacterType.Leviathan)
                     Medusa.Engine.instance.OffscreenChasingCharacters.Add(ch);
            }

            // Runs last for every entity type, so it sees all stats and handlers set above and any
            // handlers it adds come after them.
            Nemesis.SetupFunctions(Ent);
        }
    }
}
