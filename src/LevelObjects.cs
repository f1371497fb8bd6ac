using System;
using System.Collections.Generic;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

using Spine;

using Medusa.Physics;
using Medusa.Physics.Collision;
using Medusa.Physics.Collision.Shapes;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Dynamics.Contacts;
using Medusa.Physics.Dynamics.Joints;
using Medusa.Physics.Common;
using TexturePackingRuntime;

using ProjectMercury;

namespace Medusa
{
    /// <summary>
    /// Static holder only: all mutable state lives on the entities passed in and on the engine
    /// singletons, so the routines can be called for any object in any order.
    /// </summary>
    class LevelObjects
    {
        /// <summary>
        /// Draws one object with the engine's shared SpriteBatch, so it must run between that
        /// batch's Begin and End. Physics positions and sizes are turned into pixels with
        /// ConvertUnits, and exactly one of five paths is taken, checked in this order: tiled,
        /// editor-resizeable, beam, texture-sheet region, plain texture.
        /// </summary>
        public static void DrawGameObject(Entity Ent)
        {
            GameObject obj = Ent.GameObject;

            // Editor-only objects are drawn only when the GAME bit is among the editor's selected
            // layers, or, outside the editor, when the Game debug-view flag is set.
            if (obj.Class.EditorOnly)
            {
                if (Engine.instance.GameType == GameType.Editor)
                {
                    if ((Engine.instance.World.SelectLayer & Layer.GAME) != Layer.GAME)
                        return;
                }
                else
                {
                    if ((Engine.instance.DebugView.Flags & Medusa.Physics.DebugViewFlags.Game) != Medusa.Physics.DebugViewFlags.Game)
                        return;
                }
            }

            SpriteBatch spritebatch = Engine.instance.Spritebatch;

            Texture2D SwappedTexture = null;

            // In the normal-map pass the object's Texture is swapped for its normal map so the
            // shared draw paths below pick it up; the swap is undone at the end. No return sits
            // between swap and restore, and adding one would leave the object drawing its normal
            // map in the colour pass.
            if (Engine.instance.NormalMapDrawing)
            {
                SwappedTexture = obj.Texture;
                obj.Texture = obj.NormalmapTexture;
            }

            // The class offset is rotated by the object's rotation before being added, so it stays
            // fixed relative to the sprite as it turns. Only the editor-resizeable and
            // plain-texture paths use this offset; the tiled path uses Ent.Position directly.
            Vector2 textureOffset = obj.Position;
            if (obj.Class.TextureOffset != Vector2.Zero)
            {
                textureOffset = obj.Position + Util.RotateZ(obj.Class.TextureOffset, obj.Rotation);
            }

            SpriteEffects flip = SpriteEffects.None;
            if (obj.FlippedHorizontal)
                flip |= SpriteEffects.FlipHorizontally;
            if (obj.FlipVertical)
                flip |= SpriteEffects.FlipVertically;

            // Tiled objects use a source rectangle as large as the destination, starting at (0,0),
            // so the texture is sampled across the entity's size instead of being stretched.
            // Because source and destination match, the origin of half the size centres the
            // rectangle on Ent.Position and rotates it about that point.
            if (obj.Class.Tile)
            {
                Rectangle SourceRect = new Rectangle(0, 0, (int)ConvertUnits.ToDisplayUnits(Ent.Width), (int)ConvertUnits.ToDisplayUnits(Ent.Height));
                Rectangle DestRect = new Rectangle((int)ConvertUnits.ToDisplayUnits(Ent.Position.X), (int)ConvertUnits.ToDisplayUnits(Ent.Position.Y),
                    (int)ConvertUnits.ToDisplayUnits(Ent.Width), (int)ConvertUnits.ToDisplayUnits(Ent.Height));

                spritebatch.Draw(obj.Texture, DestRect, SourceRect, obj.Color,
                    Ent.Rotation, ConvertUnits.ToDisplayUnits(new Vector2(Ent.Width / 2f, Ent.Height / 2f)), flip, 0f);
            }
            else if (obj.Class.EditorResizeable)
            {
                // Resizeable objects stretch the whole texture into the entity's width and height;
                // obj.Origin is given in texture pixels.
                Rectangle DestRect = new Rectangle((int)ConvertUnits.ToDisplayUnits(textureOffset.X), (int)ConvertUnits.ToDisplayUnits(textureOffset.Y), (int)ConvertUnits.ToDisplayUnits(Ent.Width), (int)ConvertUnits.ToDisplayUnits(Ent.Height));

                spritebatch.Draw(obj.Texture, DestRect, null, obj.Color,
                    Ent.Rotation, obj.Origin, flip, 0f);
            }
            else if (obj.Class.Type == GameObjectType.BEAM)
            {
                // A beam is skipped at zero width, which is how TripwireUpdate hides its aiming
                // beam. The rectangle starts at the beam position, is Width long in display units
                // and one texture high, and the origin (0, half height) makes it extend from its
                // position along its rotation, centred across its thickness.
                if (obj.Width > 0 && obj.Texture != null)
                {
                    GameObject beam = obj;
                    Vector2 DestPos = ConvertUnits.ToDisplayUnits(beam.Position);
                    spritebatch.Draw(beam.Texture, new Rectangle((int)DestPos.X, (int)DestPos.Y, (int)ConvertUnits.ToDisplayUnits(beam.Width), beam.Texture.Height), null, beam.Color,
                        beam.Rotation, new Vector2(0, beam.Texture.Height * .5f), SpriteEffects.None, 0);
                }
            }
            else if (obj.TextureSheet != null && obj.TextureBounds != null && obj.NormalmapTextureBounds != null)
            {
                // The sheet path needs both bounds set, but draws only one: the normal-map region
                // in the normal-map pass, otherwise the colour region. The region is drawn at its
                // native pixel size, centred on the object position, without flipping.
                TextureBounds tb = Engine.instance.NormalMapDrawing ? obj.NormalmapTextureBounds : obj.TextureBounds;

                Vector2 DestPos = ConvertUnits.ToDisplayUnits(obj.Position);
                Rectangle DestRect = new Rectangle((int)DestPos.X,
                    (int)DestPos.Y,
                    tb.Width,
                    tb.Height);

                spritebatch.Draw(obj.TextureSheet, DestRect, tb.Location, obj.Color,
                    obj.Rotation, new Vector2((float)tb.Width, (float)tb.Height) * 0.5f, SpriteEffects.None, 0);
            }
            else if (obj.Texture != null)
            {
                // The plain-texture path is the only one that applies obj.Scale.
                spritebatch.Draw(obj.Texture, ConvertUnits.ToDisplayUnits(textureOffset), null, obj.Color,
                    Ent.Rotation, obj.Origin, obj.Scale, flip, 0f);
            }

            // Restores the colour texture saved before drawing.
            if (Engine.instance.NormalMapDrawing)
            {
                obj.Texture = SwappedTexture;
            }
        }

        /// <summary>
        /// Drives an object's ambient cue each call: an optional silent delay after StartTime, an
        /// optional fade before removal, and lazy creation, pausing, resuming and 3D placement of
        /// the cue. A new cue is created, placed, played and paused in the same call, so it becomes
        /// audible only on the next call, when the IsPaused branch resumes it.
        /// </summary>
        public static void ObjectAmbientSoundUpdate(Entity Ent)
        {
            GameObject obj = Ent.GameObject;

            // The sound stays off until AmbientSoundStart seconds after StartTime. Example:
            // StartTime 10 and a delay of 2 give off at Time 11 (10 > 9) and on at Time 12 (10 >
            // 10 is false). The start sound plays only on the off-to-on change, which needs
            // oldValue to have been true.
            if (obj.Class.AmbientSoundStart != 0)
            {
                bool oldValue = obj.SoundOff;
                if (obj.StartTime > Engine.instance.Time - obj.Class.AmbientSoundStart)
                    obj.SoundOff = true;
                else
                    obj.SoundOff = false;

                if (oldValue == true && obj.SoundOff == false && !string.IsNullOrEmpty(obj.Class.AmbientSoundStartSound))
                {
                    Engine.instance.PlaySound(obj.Class.AmbientSoundStartSound, obj);
                }
            }

            // The fade begins one second before StartTime + RemoveAfterStarted. Example: StartTime
            // 10 and RemoveAfterStarted 5 give 10 <= Time - 4, true from Time 14, after which
            // EaseCue is called on each call with -0.1.
            if (obj.Class.RemoveAfterStarted > 0 && obj.StartTime <= Engine.instance.Time - obj.Class.RemoveAfterStarted + 1)
            {
                MiscFunc.EaseCue(obj, obj.Class.AmbientSound, ref obj.Sound, -.1f);
            }

            // A playing cue is stopped at once, but obj.Sound keeps the stopped cue rather than
            // being cleared.
            if (obj.SoundOff)
            {
                if (obj.Sound != null && !obj.Sound.IsStopped)
                    obj.Sound.Stop(Microsoft.Xna.Framework.Audio.AudioStopOptions.Immediate);

                return;
            }
            else
            {
                if (obj.Sound == null)
                {
                    // The cue comes from the ambient sound bank or the main one, chosen by the
                    // class flag. Any exception while fetching, placing or playing is logged to
                    // the dev console with the cue name, and the class's AmbientSound is set to
                    // null.
                    try
                    {
                        if(obj.Class.AmbientSound_AmbientSoundbank)
                        {
                            obj.Sound = ScreenManager.instance.SoundBank_Ambient.GetCue(obj.Class.AmbientSound);
                        }
                        else
                        {
                            obj.Sound = ScreenManager.instance.SoundBank.GetCue(obj.Class.AmbientSound);
                        }
                        obj.Sound.Apply3D(Engine.instance.listener, obj.Emitter);
                        obj.Sound.Play();
                        obj.Sound.Pause();
                    }
                    catch
                    {
                        Engine.instance.AddDevConsoleText("Error playing cue:" + obj.Class.AmbientSound);
                        obj.Class.AmbientSound = null;
                    }
                }
                else if (!obj.Sound.IsStopped)
                {
                    // A paused cue is resumed; a playing one has its 3D position refreshed from
                    // the engine's listener and the object's emitter. A stopped cue is left alone.
                    if (obj.Sound.IsPaused)
                        obj.Sound.Resume();
                    else
                        obj.Sound.Apply3D(Engine.instance.listener, obj.Emitter);
                }
            }
        }

        /// <summary>
        /// Tags that give two doors special behaviour, compared with Ent.Tag and obj.Tag:
        /// tutorialdoortag1 doors put the player into Spacemode when used, tutorialdoortag2 doors
        /// take the player out of it.
        /// </summary>
        const string tutorialdoortag1 = "g1";
        const string tutorialdoortag2 = "g2"; 

        /// <summary>
        /// Recomputes a door's state on each call. Precedence: a locked door is closed; an unlocked
        /// tag door takes its open state from tutorialCondition; a sealed door is closed whatever
        /// else holds. The result then sets body collision, colour, the lock slot tint and the open
        /// or close animation.
        /// </summary>
        public static void DoorUpdate(Entity Ent)
        {
            GameObject obj = Ent.GameObject;

            if (!obj.Locked)
            {
                // Once the loadout is paid, the tutorialdoortag2 door on the player's starting
                // ship is sealed; nothing in this file unseals it.
                if (Ent.Tag == tutorialdoortag2 && Ent.PlayerStartingShip)
                {
                    if (CryptarkGame.instance_crypt.LoadoutPaid)
                    {
                        obj.Sealed = true;
                    }
                }

                // tutorialCondition is true while the player is in Spacemode, or for a door off
                // the starting ship before the loadout is paid. For the same value the two tags
                // take opposite states: tutorialdoortag1 is open when it holds, tutorialdoortag2
                // when it does not. Doors with other tags keep the Used value set by DoorInteract.
                bool tutorialCondition = (Engine.instance.Player.CharPlayer.Spacemode ||
                    (!Ent.PlayerStartingShip && !CryptarkGame.instance_crypt.LoadoutPaid));

                if (Ent.Tag == tutorialdoortag1)
                {
                    obj.Used = tutorialCondition;
                }
                else if (Ent.Tag == tutorialdoortag2)
                {
                    obj.Used = !tutorialCondition;
                }
            }
            else
            {
                obj.Used = false;
            }

            // The tutorialdoortag1 door on the starting ship seals itself once the player is in
            // Spacemode and more than 25 units from the door.
            if (!obj.Sealed && Ent.Tag == tutorialdoortag1 && Ent.PlayerStartingShip && Engine.instance.Player.CharPlayer.Spacemode)
            {
                if (Vector2.Distance(obj.Position, Engine.instance.Player.Position) > 25)
                {
                    obj.Used = false;
                    obj.Sealed = true;
                }
            }
			
            if (obj.Sealed)
                obj.Used = false;

            // The body collides only while the door is closed, so an open door lets characters and
            // projectiles through.
            obj.Body.Enabled = !obj.Used;

            // Colour priority: sealed is black, then locked is red, closed is dark green (0, 0.5,
            // 0), open is white.
            if (obj.Sealed)
                obj.Color = Color.Black;
            else if(obj.Locked)
                obj.Color = Color.Red;
            else if (!obj.Used)
                obj.Color = new Color(0, .5f, 0, 1);
            else
                obj.Color = Color.White;

            // Only the RGB of the door colour is copied to the "lock_colour" slot, and only while
            // the door is on screen; the slot's alpha is left as it was.
            if (obj.skeleton != null && !obj.OffScreen)
            {
                Slot slot = obj.skeleton.FindSlot("lock_colour");
                if (slot != null)
                {
                    Color c = obj.Color;
                    slot.R = c.R;
                    slot.G = c.G;
                    slot.B = c.B;
                }
            }

            // AnimState records which animation was last started, so "open" or "close" is set only
            // on a change. NoInteractWithTime becomes the time that animation ends. The skeleton
            // is used here without a null check, so a door that changes state needs a skeleton
            // with both animations.
            if (obj.Used)
            {
                if (obj.AnimState != AnimState.ACTIVE)
                {
                    Spine.Animation animation = obj.skeleton.Data.FindAnimation("open");
                    obj.AnimationState.SetAnimation(0, "open", false);
                    obj.AnimState = AnimState.ACTIVE;
                    obj.NoInteractWithTime = Engine.instance.Time + animation.Duration;
                }
            }
            else
            {
                if (obj.AnimState != AnimState.IDLE)
                {
                    Spine.Animation animation = obj.skeleton.Data.FindAnimation("close");
                    obj.AnimationState.SetAnimation(0, "close", false);
                    obj.AnimState = AnimState.IDLE;
                    obj.NoInteractWithTime = Engine.instance.Time + animation.Duration;
                }
            }
        }

        /// <summary>
        /// Handles a character using a door. Order: a spy's unfinished code entry blocks
        /// everything; unlocked tag doors switch the character's Spacemode; tutorial campaigns get
        /// a "DoorUsed" trigger; a locked door needs and uses a key, an unlocked one simply opens;
        /// an opened door then moves the other players along when the main player's Spacemode
        /// matches the tag.
        /// </summary>
        public static void DoorInteract(Entity Ent, Fixture fixture, Character C, bool New)
        {
            GameObject obj = Ent.GameObject;

            Inventory inventory = null;
            bool shouldActivate = false;
            // A spy entering a code on a locked coded door is ignored until
            // InteractionCodeProgress reaches the code length.
            if (C.Class.PlayerType == PlayerType.Spy &&
                C.CharPlayer.IsInteractCode && obj.Locked && obj.InteractionCodes != null && obj.InteractionCodeProgress != obj.InteractionCodes.Length)
                return;

            // Tag effects run only if the door was already unlocked when used; a door unlocked
            // with a key in this call does not run them until it is used again.
            if (!obj.Locked)
            {
                if (Ent.Tag == tutorialdoortag1)
                {
                    C.CharPlayer.Spacemode = true;

                    // A slow-motion death time still in the future is cancelled when entering
                    // Spacemode; one already past is left as it was.
                    if (CryptarkGame.instance_crypt.SlowmoDeathTime > Engine.instance.Time)
                        CryptarkGame.instance_crypt.SlowmoDeathTime = 0;

                    CryptarkGame.instance_crypt.NextMapWaypointUpdate = 0;

                    if (C.GrapplingWith != null)
                    {
                        WeaponsFunc.StopGrapple(C);
                    }
                }
                else if (Ent.Tag == tutorialdoortag2)
                {
                    // Going through a tutorialdoortag2 door that is not on the starting ship
                    // counts as breaching the enemy ship, and in a finale campaign also adds the
                    // "contractor_finale1" trigger.
                    if (!Ent.PlayerStartingShip)
                    {
                        CryptarkGame.instance_crypt.EnemyShipBreached = true;

                        if (ScreenManager.instance.CurrentCampaign.Finale)
                        {
                            ScreenManager.instance.CurrentCampaign.AddTrigger("contractor_finale1");
                        }
                    }

                    C.CharPlayer.Spacemode = false;

                    CryptarkGame.instance_crypt.NextMapWaypointUpdate = 0;
                }
            }

            if (ScreenManager.instance.CurrentCampaign.GiveTutorial)
                ScreenManager.instance.CurrentCampaign.AddTrigger("DoorUsed");

            // A character whose inventory has a SourceInventory draws keys from that source
            // instead of its own inventory.
            if (C != null)
                inventory = C.Inventory.SourceInventory == null ? C.Inventory : C.Inventory.SourceInventory;

            // A locked door opens only with a KEYS item of quantity above zero; one key is used,
            // the door is unlocked and the unlock sound plays alongside the class interact sound.
            // Example: 2 keys leave 1 and an open door; 0 keys leave shouldActivate false, so
            // nothing opens.
            if (obj.Locked && inventory != null)
            {
                InventoryItem keyitem = null;

                if (inventory.Items.TryGetValue(InventorySlot.KEYS, out keyitem))
                {
                    if (keyitem.ItemQuantity > 0)
                    {
                        shouldActivate = true;
                        keyitem.ItemQuantity -= 1;
                        obj.Locked = false;

                        Engine.instance.PlaySound("FX_Door_Unlock", Ent);
                        if (!string.IsNullOrEmpty(obj.Class.InteractSound))
                            Engine.instance.PlaySound(obj.Class.InteractSound, Ent);
                    }
                }
            }
            else
            {
                shouldActivate = true;
                if (!string.IsNullOrEmpty(obj.Class.InteractSound))
                    Engine.instance.PlaySound(obj.Class.InteractSound, Ent);
            }

            // For tag doors, DoorUpdate recomputes Used from Spacemode on its next call, so the
            // value set here mainly matters for doors without a tag.
            if (shouldActivate)
            {
                obj.Used = true;

                //Teleport Allies through the door with us
                if (Engine.instance.Players.Count > 1)
                {
                    // The direction is read from Engine.instance.Player's Spacemode, which the tag
                    // handling above has just changed when that player is the one using the door.
                    bool isTeleportOut = false;
                    bool isTeleportIn = false;

                    if (obj.Tag == tutorialdoortag2 && !Engine.instance.Player.CharPlayer.Spacemode)
                    {
                        isTeleportIn = true;
                    }
                    else if (obj.Tag == tutorialdoortag1 && Engine.instance.Player.CharPlayer.Spacemode)
                    {
                        isTeleportOut = true;
                    }

                    if(isTeleportOut || isTeleportIn)
                    {
                        //Skip bot 0, he's the main player
                        for (int i = 1; i < Engine.instance.Players.Count; i++)
                        {
                            
                            Character ally = Engine.instance.Players[i];
                            Vector2 teleportPos = Vector2.Zero;

                            // Teleporting out moves each ally to the fixed point (-20000, -20000),
                            // disables its body and flags IsOffscreenTeleporting; teleporting in
                            // places it within a unit circle around C and enables its body.
                            if (isTeleportOut)
                            {
                                teleportPos = new Vector2(-20000, -20000);
                            }
                            else if (isTeleportIn)
                            {
                                teleportPos = C.Position + MiscFunc.RandomInUnitCircle();
                            }

                            Engine.instance.PlaySound("Teleport_02", ally);
                            if (isTeleportOut)
                            {
                                // The teleport burst shows where the ally is seen to leave or
                                // arrive: at its old position when going out, at the new position
                                // when coming in.
                                Particles.GameParticles["_new_explosion_teleport"].Trigger(ally.Position);
                            }
                            else
                            {
                                Particles.GameParticles["_new_explosion_teleport"].Trigger(teleportPos);
                            }

                            ally.Body.Position = teleportPos;
                            ally.Body.Enabled = isTeleportIn;
                            ally.IsOffscreenTeleporting = isTeleportOut;
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Starts interaction-code entry for a character. On a door only a spy holding no key
        /// enters a code, so a spy with a key is left to DoorInteract. Unlike DoorInteract, the key
        /// check reads C.Inventory directly, not its SourceInventory.
        /// </summary>
        public static void CodeInteract(Entity Ent, Fixture fixture, Character C, bool New)
        {
            GameObject obj = Ent.GameObject;
            
            InventoryItem rkitem = null;
            if(obj.Class.Type == GameObjectType.DOOR)
            {
                if (C.Class.PlayerType != PlayerType.Spy)
                    return;

                if (C.Inventory.Items.TryGetValue(InventorySlot.KEYS, out rkitem))
                {
                    if (rkitem.ItemQuantity > 0)
                        return;
                }
            }

            // The code state is given a stop time only 0.01 s ahead, and item use is blocked for
            // 0.35 s.
            C.CharPlayer.IsInteractCode = true;
            C.CharPlayer.StopInteractCodeAt = (float)Engine.instance.Time + .01f;
            C.CharPlayer.NoItemUseTime = (float)Engine.instance.Time + 0.35f;
        }

        /// <summary>
        /// Eases a saw's spin toward SawSpinSpeed, or toward zero while stunned, closing 10% of the
        /// gap per call. Example: from 0 toward 20 the spin goes 2, 3.8, 5.42 over three calls.
        /// </summary>
        public static void SawUpdate(Entity Ent)
        {
            GameObject obj = Ent.GameObject;

            bool stunned = false;
            if (obj.StunTime > Engine.instance.Time || Engine.instance.EndedGame)
            {
                stunned = true;
            }
            else if (Nemesis.instance.HadHazardSystem && Nemesis.instance.HazardSystems.Count == 0)
            {
                // When the level had a hazard system and none remain, the saw re-stuns itself for
                // 0.1 s on each call and turns off its emissives. A saw stunned by an earlier
                // StunTime keeps EmissivesDisabled as it was.
                Ent.EmissivesDisabled = true;
                stunned = true;
                obj.StunTime = (float)Engine.instance.Time + .1f;
            }
            else
            {
                Ent.EmissivesDisabled = false;
            }

            if (stunned)
            {
                obj.Body.AngularVelocity = MathHelper.Lerp(obj.Body.AngularVelocity, 0, .1f);
            }
            else
            {
                obj.Body.AngularVelocity = MathHelper.Lerp(obj.Body.AngularVelocity, obj.Class.SawSpinSpeed, .1f);
            }
        }

        /// <summary>
        /// A target dummy cycle: it closes when hit, stays closed at least 3 s, then refills health
        /// and reopens. For a class with visible health, health at or below zero closes it, and
        /// health is refilled once CustomAnimationTime has passed and it is not open, which lets
        /// the next call reopen it. For a class with hidden health, any nonzero LastHit keeps it
        /// closed, and nothing here clears LastHit.
        /// </summary>
        public static void TargetUpdate(Entity Ent)
        {
            GameObject obj = Ent.GameObject;

            if (!obj.Class.HideHealth && obj.CustomAnimationTime < Engine.instance.Time && obj.AnimState != AnimState.ACTIVE)
            {
                obj.Health = obj.Class.Health;
            }

            if ((obj.Class.HideHealth && obj.LastHit != 0) || (!obj.Class.HideHealth && obj.Health <= 0))
            {
                if (obj.AnimState != AnimState.DEACTIVE)
                {
                    obj.AnimationState.SetAnimation(0, "close", false);
                    obj.AnimationState.AddAnimation(0, "closed", true, 0);

                    obj.AnimState = AnimState.DEACTIVE;
                    // CustomAnimationTime marks the end of the 3 s closed period that the health
                    // refill above waits for.
                    obj.CustomAnimationTime = Engine.instance.Time + 3;

                    Engine.instance.PlaySound("FX_M_Target_OpenClose", obj);
                }
            }
            else
            {
                if (obj.AnimState != AnimState.ACTIVE)
                {
                    obj.AnimationState.SetAnimation(0, "open", false);
                    obj.AnimationState.AddAnimation(0, "opened", true, 0);

                    obj.AnimState = AnimState.ACTIVE;

                    Engine.instance.PlaySound("FX_M_Target_OpenClose", obj);
                }
            }
        }

        /// <summary>
        /// Fires the object's campaign trigger the first time the main player's position lies
        /// inside the object's zone, then removes the object so it fires only once. Other players
        /// do not set it off.
        /// </summary>
        public static void TriggerUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            if (Engine.ObjectZoneCheckContains(obj, Engine.instance.Player.Position))
            {
                ScreenManager.instance.CurrentCampaign.AddTrigger(obj.Trigger);
                Engine.instance.RemoveEntity(ent, false);
            }
        }

        public static void FireHazardUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            float elapsedTime = (float)Engine.instance.Time;

            Vector2 muzzlePos = SpineFunc.GetBonePosition(ent, "muzzle");

            // The firing angle is the entity rotation minus pi/2, plus 90 degrees minus the
            // "laser" bone's rotation, read in degrees. Example: entity rotation 0 and bone
            // rotation 0 give an angle of 0 and direction (1, 0); a bone rotation of 90 gives
            // -pi/2 and direction (0, -1).
            float shootRotation = ent.Rotation - MathHelper.PiOver2;
            shootRotation += MathHelper.ToRadians(-ent.skeleton.FindBone("laser").Rotation + 90f);
            Vector2 shootDir = new Vector2((float)Math.Cos(shootRotation), (float)Math.Sin(shootRotation));

            // A stunned hazard neither fires nor updates its animation.
            if(ent.StunTime > elapsedTime)
            {
                return;
            }

            // Burst cycle: while the reload deadline lies ahead, a projectile fires at most once
            // per 0.05 s; after it passes, the hazard waits until 1.5 s past the deadline, then
            // opens a new 0.75 s burst. Example: a burst ends at T, the next starts at the first
            // call after T + 1.5 and lasts 0.75 s, giving up to 15 shots.
            if (obj.NextHazardFireReload > Engine.instance.Time)
            {
                if (obj.NextHazardFire < Engine.instance.Time)
                {
                    WeaponsFunc.CreateProjectile(obj, muzzlePos, obj.Class.ProjectileClassfile, shootDir, 1f);
                    obj.NextHazardFire = (float)Engine.instance.Time + .05f;
                }
            }
            else if (obj.NextHazardFireReload < Engine.instance.Time - 1.5)
            {
                obj.NextHazardFireReload = (float)Engine.instance.Time + .75f;
            }

            // Idle, plus the looping rotation on track 1 for wall-rotating objects, is set once
            // and then guarded by AnimState.
            if (ent.AnimState != AnimState.IDLE)
            {
                if (obj.RotatingWallObject)
                {
                    ent.AnimationState.SetAnimation(1, "rotation", true);
                }

                ent.AnimationState.SetAnimation(0, "idle", true);

                ent.AnimState = AnimState.IDLE;
            }
        }

        /// <summary>
        /// A tripwire whose laser grows from the muzzle until it hits something, raises an alarm at
        /// the first player crossing it, and then switches off. Off screen its laser length is
        /// reset to zero.
        /// </summary>
        public static void TripwireUpdate(Entity ent)
        {
            if (ent.OffScreen)
            {
                ent.LaserLength = 0;
            }

            float shootRotation = ent.Rotation - MathHelper.PiOver2;
            shootRotation += MathHelper.ToRadians(-ent.skeleton.FindBone("laser").Rotation + 90f);

            GameObject obj = ent.GameObject;

            // SoundOff, which ObjectAmbientSoundUpdate reads, is on when the wire is broken,
            // already tripped, or the level had alarm systems and none remain.
            obj.SoundOff = obj.Broken ||
                obj.Used ||
                (Nemesis.instance.Alarms.Count == 0 && Nemesis.instance.HadAlarmSystem);

            bool raycastOn = true;
            if(obj.Broken)
            {
                raycastOn = false;
            }
            // A tripped wire, or one whose alarm systems are all gone, plays "deactivation" once,
            // clears the rotation track and stops casting.
            if (obj.Used || (Nemesis.instance.Alarms.Count == 0 && Nemesis.instance.HadAlarmSystem))
            {
                if (ent.AnimState != AnimState.DEACTIVE)
                {
                    ent.AnimationState.ClearTrack(1);
                    ent.AnimationState.SetAnimation(0, "deactivation", false);

                    ent.AnimState = AnimState.DEACTIVE;
                }

                raycastOn = false;
            }
            // Off screen the ray is skipped only once an end point has been stored, so a tripwire
            // still casts while TripwireEnd is zero.
            if (obj.TripwireEnd != Vector2.Zero && obj.OffScreen)
                raycastOn = false;

            // The aiming beam is created once, with both ends at the entity position; only index 0
            // is used.
            if (ent.AimingBeams == null)
            {
                ent.AimingBeams = new List<GameObject>(new GameObject[] { WeaponsFunc.CreateBeam(obj.Class.AimingBeamClassfile, ent.Position, ent.Position) });
            }
            if (raycastOn)
            {
                // The laser grows by LaserGrowth scaled by slow motion, with a floor of 0.5 for
                // the cast, and is then cut back to the distance of the hit point below. Example:
                // a wall 10 units away and a growth of 1 give a cast to 11 and a length of 10
                // again, so the laser stays at the wall.
                obj.LaserLength += obj.Class.LaserGrowth * Engine.instance.World.SlowMo;

                Vector2 origin = SpineFunc.GetBonePosition(ent, "muzzle");
                Vector2 dest = origin + new Vector2((float)Math.Cos(shootRotation), (float)Math.Sin(shootRotation)) * (Math.Max(ent.LaserLength, 0.5f));
                Vector2 endpos = dest;

                if (ent.AnimState != AnimState.IDLE)
                {
                    if (obj.RotatingWallObject)
                    {
                        ent.AnimationState.SetAnimation(1, "rotation", true);
                    }

                    ent.AnimationState.SetAnimation(0, "idle", true);

                    ent.AnimState = AnimState.IDLE;
                }

                // Any player character on the ray loses invisibility, raises an alarm at its own
                // position and marks the wire tripped, so the deactivation branch takes over on
                // the next call.
                List<Entity> raycastHits = WeaponsFunc.CollectRaycastTargets(origin, dest, true, out endpos, null, ent.Body);
                
                foreach (Entity r in raycastHits)
                {
                    if (r.Type == EntityType.CHARACTER && r.Character.Player && ItemsFunc.HasPowerup(r.Character, PowerupEffectType.Invisible))
                    {
                        ItemsFunc.RemovePowerup(r.Character, PowerupEffectType.Invisible);
                    }
                    if (r.Type == EntityType.CHARACTER && r.Character.Player)
                    {
                        OFunc.ObjectAlarm(obj, r.Position, 5);
                        obj.Used = true;
                    }
                }
                obj.TripwireEnd = endpos;
                obj.LaserLength = Vector2.Distance(origin, endpos);

                // The beam drawn by DrawGameObject's BEAM path starts at the muzzle, spans the
                // laser length and points along the cast angle; each mesh effect is enabled if
                // needed and given the same length as its height.
                float laserWidth = Vector2.Distance(origin, endpos);

                ent.AimingBeams[0].Position = origin;
                ent.AimingBeams[0].Width = laserWidth;
                ent.AimingBeams[0].Rotation = shootRotation;

                foreach (MeshEffect m in ent.AimingBeams[0].MeshEffects)
                {
                    if (!m.Enabled)
                    {
                        ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(m);
                    }
                    m.Height = laserWidth;
                }
            }
            else
            {
                // With casting off, width 0 hides the beam in DrawGameObject, and the mesh effects
                // are disabled and given zero height.
                ent.AimingBeams[0].Width = 0;

                foreach (MeshEffect m in ent.AimingBeams[0].MeshEffects)
                {
                    if (m.Enabled)
                    {
                        ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(m);
                    }
                    m.Height = 0;
                }
            }
        }

        /// <summary>
        /// Turns one Spine bounding-box slot of an entity into a free physics gib and returns it,
        /// or returns null. The slot must hold a BoundingBoxAttachment, its name must contain
        /// "_box", and a slot named without it must exist; e.g. "arm_box" needs a slot "arm".
        /// Replace strips every "_box" in the name, not only a trailing one. The gib is added to
        /// the engine only after these checks, so a null result leaves nothing behind.
        /// </summary>
        public static GameObject CreateGib(Entity ent, Slot slot, Vector2? force, float? angularVelocty, string gibClassfile = null, float timeToLive = 5)
        {
            BoundingBoxAttachment bs = slot.Attachment as BoundingBoxAttachment;
            if (bs == null)
            {
                return null;
            }

            if (!slot.Data.Name.Contains("_box"))
                return null;

            Bone bone = slot.Bone;
            Slot skinnedSlot = slot.Skeleton.FindSlot(slot.Data.Name.Replace("_box", ""));
            GameObject gib = new GameObject();
            float boneRot = -MathHelper.ToRadians(bone.WorldRotation);
            Vector2 bonePos = SpineFunc.GetBonePosition(ent, bone.Data.Name);

            if (skinnedSlot == null)
            {
                return null;
            }

            // A shield whose parent is a drone-health system places its gib at the "helmet_gib"
            // bone instead of the slot's own bone.
            if (ent.GameObject != null && ent.GameObject.Class.Type == GameObjectType.SYSTEM_SHIELD)
            {
                if (ent.GameObject.Parent != null && ent.GameObject.Parent.GameObject != null && ent.GameObject.Parent.GameObject.Class.Type == GameObjectType.SYSTEM_DRONEHEALTH)
                    bonePos = SpineFunc.GetBonePosition(ent, "helmet_gib");
            }

            // With no classfile given, system objects get the system gib class and everything else
            // the generic gib.
            if (string.IsNullOrEmpty(gibClassfile))
            {
                if (ent.Type == EntityType.OBJECT && ent.GameObject.Class.System)
                    gib.Classfile = @"Gibs\system_gib";
                else
                    gib.Classfile = @"Gibs\gib";
            }
            else
            {
                gib.Classfile = gibClassfile;
            }

            // A left-facing entity gives a flipped gib; GibUpdate uses that flag to pick the sign
            // of the bone rotation.
            if (ent.FacingLeft)
            {
                boneRot = -boneRot;
                gib.FlippedHorizontal = true;
            }

            gib.Position = bonePos;
            Engine.instance.AddEntity(gib);

            // The body is built from the bounding box after the gib joins the engine; it is made
            // dynamic and its UserData points back to the gib.
            gib.Body = SpineFunc.CreateBodyFromBoundingBox(slot, ent);
            gib.Body.BodyType = BodyType.Dynamic;
            gib.Body.UserData = gib;

            // With no spin given, the gib spins at a random speed between -10 and 10.
            if (angularVelocty.HasValue)
            {
                gib.Body.AngularVelocity = angularVelocty.Value;
            }
            else
            {
                gib.Body.AngularVelocity = MiscFunc.RandomBetween(-10, 10);
            }

            // With no force given, the gib is pushed away from the entity's body centre with a
            // force of 2000 times its mass, giving the same acceleration whatever its size.
            // Example: offset (3, 4) normalises to (0.6, 0.8); mass 0.5 gives (600, 800). A zero
            // offset is replaced by (1, 1) so Normalize has a direction.
            if (force.HasValue)
            {
                gib.Body.ApplyForce(force.Value);
            }
            else
            {
                Vector2 delta = gib.Body.Position - ent.Body.Position;

                if (delta == Vector2.Zero)
                    delta = Vector2.One;

                gib.Body.ApplyForce(Vector2.Normalize(delta) * 2000 * gib.Body.Mass);
            }

            string name = slot.Attachment.Name;

            // Some parts stay put as static bodies: "base_box" on any entity, "pedestal_box" on
            // sentry, factory and alarm systems, and "root_box" on the core.
            bool isStatic = false;
            if (name == "base_box")
                isStatic = true;
            if (ent.Type == EntityType.OBJECT)
            {
                if (ent.GameObject.Class.Type == GameObjectType.SYSTEM_SENTRY)
                {
                    if (name == "pedestal_box")
                        isStatic = true;
                }

                if (ent.GameObject.Class.Type == GameObjectType.SYSTEM_FACTORY)
                {
                    if (name == "pedestal_box")
                        isStatic = true;
                }

                if (ent.GameObject.Class.Type == GameObjectType.SYSTEM_ALARM)
                {
                    if (name == "pedestal_box")
                        isStatic = true;
                }

                if (ent.GameObject.Class.Type == GameObjectType.CORE)
                {
                    if (name == "root_box")
                        isStatic = true;
                }
            }
            gib.Body.IsStatic = isStatic;

            // Gibs from the main player's own entity get 10000 health.
            if (ent == Engine.instance.Player)
            {
                gib.Health = 10000;
            }

            if (ent.Type == EntityType.CHARACTER)
                gib.Owner = ent.Character;

            // A "tail04" gib records the offsets from its bone to its three ancestor bones, taken
            // from their world positions now, so GibUpdate can drag them along. The bone must have
            // at least three ancestors.
            int gibTailParentCount = 0;
            if (bone.Data.Name == "tail04")
                gibTailParentCount = 3;

            if (gibTailParentCount > 0)
            {
                Bone parent = bone.Parent;
                gib.GibParentOffsets = new List<Vector2>();
                for (int c = 0; c < gibTailParentCount; c++)
                {
                    gib.GibParentOffsets.Add(new Vector2(parent.WorldX, parent.WorldY) - new Vector2(bone.WorldX, bone.WorldY));
                    parent = parent.Parent;
                }
            }


            // Gibs of destroyed systems get 50 health and last 25 s; all others last timeToLive
            // seconds, 5 by default.
            if (ent.Type == EntityType.OBJECT && ent.GameObject.Class.System && ent.GameObject.Health <= 0)
            {
                gib.Health = 50f;
                gib.RemoveTime = Engine.instance.Time + 25f;
            }
            else
            {
                gib.RemoveTime = Engine.instance.Time + timeToLive;
            }
            gib.OffScreenRemove = true;
            gib.GibSlot = slot;

            // The first spark waits a random delay of up to 1.5 s, from the overload that takes
            // the gib's ID.
            gib.NextParticleEffect = (float)Engine.instance.Time + MiscFunc.RandomBetween((int)gib.ID, 0, 1.5f);

            // The gib ignores hits for its first second.
            gib.IgnoreHitsTime = Engine.instance.Time + 1;

            return gib;
        }

        /// <summary>
        /// Opens the loadout screen for the interacting character and disables the HUD and minimap;
        /// nothing here re-enables them.
        /// </summary>
        public static void ArmouryInteract(Entity ent, Fixture fixture, Character C, bool newInteract)
        {
            ScreenManager.instance.PlayUISound("UI_ST_Menu_SelectA");
            ScreenManager.instance.AddScreen(new LoadoutScreen(C));
            CryptarkGame.instance_crypt.Hud.Disable();
            CryptarkGame.instance_crypt.Minimap.Disable();
        }

        /// <summary>
        /// Before the loadout is paid the armoury loops "character" on track 1; afterwards it loops
        /// "idle_closed" on track 0 and clears track 1. AnimState makes each change happen once.
        /// </summary>
        public static void ArmouryUpdate(Entity ent)
        {
            if (Engine.instance.LoadoutPaid)
            {
                if (ent.GameObject.AnimState != AnimState.DEACTIVE)
                {
                    ent.GameObject.AnimationState.SetAnimation(0, "idle_closed", true);
                    ent.GameObject.AnimationState.ClearTrack(1);
                    ent.GameObject.AnimState = AnimState.DEACTIVE;
                }
            }
            else
            {
                if (ent.GameObject.AnimState != AnimState.ACTIVE)
                {
                    ent.GameObject.AnimationState.SetAnimation(1, "character", true);
                    ent.GameObject.AnimState = AnimState.ACTIVE;
                }
            }
        }

        /// <summary>
        /// Makes the gib's skinned attachment follow its physics body by writing the body's pose
        /// back into the source skeleton's bone. The bone's world position is the body position in
        /// display units relative to the skeleton origin, and its rotation is the original rotation
        /// plus the body rotation in degrees, subtracted unless the gib is flipped. Example:
        /// original 30 degrees and a body rotation of pi/6 give 0 unflipped and 60 flipped.
        /// </summary>
        public static void GibUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            if (ent.GameObject.GibSlot != null)
            {
                Bone gibBone = ent.GameObject.GibSlot.Bone;
                Vector2 gibbody = ConvertUnits.ToDisplayUnits(ent.Position);
                Vector2 rV = gibbody - new Vector2(gibBone.Skeleton.X, gibBone.Skeleton.Y);
                gibBone.WorldX = rV.X;
                gibBone.WorldY = rV.Y;
                gibBone.WorldRotation = gibBone.OriginalWorldRotation + MathHelper.ToDegrees(ent.Body.Rotation) * (obj.FlippedHorizontal ? 1f : -1f);

                gibBone.UpdateRotation();

                // Each stored ancestor offset is rotated by the negative body rotation and added
                // to the same gib-bone position, not chained from one ancestor to the next. Each
                // ancestor's rotation shifts by the same amount the gib bone has turned.
                if (obj.GibParentOffsets != null)
                {
                    Bone parentBone = gibBone.Parent;
                    for (int i = 0; i < obj.GibParentOffsets.Count; i++)
                    {
                        Vector2 localOffset = Vector2.Transform(obj.GibParentOffsets[i], Matrix.CreateRotationZ(-ent.Body.Rotation));
                        Vector2 outputVector = rV + localOffset;
                        parentBone.WorldX = outputVector.X;
                        parentBone.WorldY = outputVector.Y;
                        parentBone.WorldRotation = parentBone.OriginalWorldRotation + (gibBone.OriginalWorldRotation - gibBone.WorldRotation);
                        parentBone.UpdateRotation();

                        parentBone = parentBone.Parent;
                    }
                }
            }

            // Only dynamic gibs spark: at a random point inside their Width by Height box, rotated
            // with the gib, a particle and a spark sound fire, then the next spark waits 1 to 2.5
            // s. Static gibs still have their bones updated above.
            if (!obj.Body.IsStatic)
            {
                Vector2 effectPos = new Vector2(MiscFunc.RandomBetween(-obj.Width / 2, obj.Width / 2), MiscFunc.RandomBetween(-obj.Height / 2, obj.Height / 2));
                effectPos = obj.Body.Position + Util.RotateZ(effectPos, obj.Rotation);

                if (!string.IsNullOrEmpty(obj.Class.GibParticleEffect) && obj.NextParticleEffect < Engine.instance.Time)
                {
                    Particles.GameParticles[obj.Class.GibParticleEffect].Trigger(effectPos, true);
                    Engine.instance.PlaySound("Combat_M_Enemy_Spark", ent);
                    obj.NextParticleEffect = (float)Engine.instance.Time + 1 + MiscFunc.RandomBetween(0, 1.5f);
                }
            }
        }

        public static void ZapCableUpdate(Entity Ent)
        {
            GameObject obj = Ent.GameObject;
            float elapsedTime = (float)Engine.instance.Time;

            //Random Flailing
            if (obj.NextZapFlail <= elapsedTime)
            {
                // The outward push points along the object rotation minus pi/2, and the random
                // part is drawn per axis. The two are averaged. Example: random (4, 6), rotation 0
                // and an outward force of 10 give ((4, 6) + (0, -10)) / 2 = (2, -2). Only the last
                // child is pushed, so the cable needs at least one child.
                float objRot = obj.Rotation - MathHelper.PiOver2;

                GameObject child = obj.Children[obj.Children.Count - 1];
                Vector2 modForce = new Vector2(MiscFunc.RandomBetween(obj.Class.ZapFlailForceMin, obj.Class.ZapFlailForceMax),
                    MiscFunc.RandomBetween(obj.Class.ZapFlailForceMin, obj.Class.ZapFlailForceMax));

                Vector2 outwardForce = new Vector2((float)System.Math.Cos(objRot), (float)System.Math.Sin(objRot)) * obj.Class.ZapFlailOutwardForce;
                
                Vector2 force = (modForce + outwardForce) * 0.5f;
                
                child.Body.ApplyForce(force);

                Particles.GameParticles["_new_hit_enemy"].Trigger(child.Position, child.ID);

                obj.NextZapFlail = elapsedTime + MiscFunc.RandomBetween(obj.Class.ZapFlailRandomMin, obj.Class.ZapFlailRandomMax);
            }
        }

        /// <summary>
        /// A proximity mine: it picks a target, lights up, beeps, thrusts toward the target and
        /// arms a countdown when close enough. Once armed it explodes and removes itself when the
        /// countdown ends.
        /// </summary>
        public static void HazardMineAI(Entity Ent)
        {
            GameObject obj = Ent.GameObject;
            // findRay is read before the stun check, but the search deadline is moved only after a
            // search runs.
            bool findRay = Ent.NextFindEnemyRayCast < Engine.instance.Time;

            if(Ent.StunTime > Engine.instance.Time)
            {
                return;
            }

            // A mine owned by a player character looks up the closest character on every call,
            // with no line-of-sight test here.
            if (obj.Owner != null && obj.Owner.Character.Player)
            {
                obj.FindCharacter = WeaponsFunc.FindClosestCharacter(obj, obj.Class.MineTrackRange, false);
            }
            else
            {
                // Other mines search every 0.5 s for the nearest non-invisible target within
                // MineTrackRange that has a clear line; a FocusRay of Vector2.Zero counts as a
                // clear line. A search with no match clears the target.
                OFunc.InitSearchTargets(Ent);

                if (findRay)
                {
                    float minDist = float.MaxValue;
                    Character minsearchChar = null;
                    foreach (SearchTarget st in Ent.SearchTargets)
                    {
                        if (ItemsFunc.HasPowerup(st.Character, PowerupEffectType.Invisible))
                        {
                            continue;
                        }
                        float dist = Vector2.Distance(obj.Position, st.Character.Position);
                        //Inside sight range
                        bool inside = dist < obj.Class.MineTrackRange;
                        bool line = false;

                        st.FocusRay = Engine.instance.Raycast(obj.Position, st.Character.Position, obj.Body, st.Character.Body);

                        if (st.FocusRay == Vector2.Zero)
                        {
                            line = true;
                        }

                        //Inside range, and visible
                        if (inside && line)
                        {
                            if (dist < minDist)
                            {
                                minDist = dist;
                                minsearchChar = st.Character;
                            }
                        }
                    }

                    obj.FindCharacter = minsearchChar;
                    obj.NextFindEnemyRayCast = Engine.instance.Time + 0.5f;
                }
            }

            // With no target the light goes off, but an armed countdown still runs.
            if (obj.FindCharacter == null)
            {
                obj.LightObject.Light.IsEnabled = false;
            }
            else
            {
                Vector2 diff = obj.FindCharacter.Position - obj.Position;
                Vector2 diffnorm = Vector2.Normalize(diff);
                float targetdistance = diff.Length();

                obj.LightObject.Light.IsEnabled = true;

                // The beep repeats at most every 0.25 s while a target is held.
                if (obj.NextHazardFire < Engine.instance.Time)
                {
                    Engine.instance.PlaySound("Combat_M_ProxMine_Beep", Ent);
                    obj.NextHazardFire = (float)Engine.instance.Time + .25f;
                }

                // The mine thrusts toward the target only while farther away than
                // MineDetonateRange.
                if (targetdistance > obj.Class.MineDetonateRange)
                {
                    obj.Body.ApplyForce(diffnorm * obj.Class.MineTrackSpeed);
                }

                // Zero means not armed. The countdown starts once the target is within
                // MineTriggerRange plus half its width; e.g. a trigger range of 2 and a target 1
                // wide arm it under 2.5. Nothing here disarms it, so the mine explodes even if the
                // target leaves.
                if (obj.NextMineDetonate == 0 && targetdistance < obj.Class.MineTriggerRange + obj.FindCharacter.Width / 2)
                {
                    obj.NextMineDetonate = (float)Engine.instance.Time + obj.Class.MineDetonateDelay;
                }
            }

            // This test is true once a detonation time has been set and has passed.
            // The mine explodes after the class detonation delay.
            if (obj.NextMineDetonate != 0 && obj.NextMineDetonate <= Engine.instance.Time)
            {
                OFunc.CauseExplosion(obj);
                Engine.instance.RemoveEntity(obj, false);
            }
        }

        /// <summary>
        /// Spawns repair drones when another part of the game sets RepairFireDrone: two "Bee"
        /// characters per request, both at the current muzzle bone, joined to a swarm group that is
        /// created on first use with RepairMaxSwarm. The flag is cleared afterwards, so each
        /// request yields one pair.
        /// </summary>
        public static void RepairSystemAI(Entity Ent)
        {
            GameObject obj = Ent.GameObject;
            SwarmManager sm = SwarmManager.Instance;
            float elapsedTime = (float)Engine.instance.Time;

            if (Ent.StunTime > Engine.instance.Time)
            {
                return;
            }

            // A stunned repair system keeps its request pending until the stun ends.
            if (obj.RepairFireDrone)
            {
                for(int i = 0; i < 2; i++)
                {
                Character newDrone = new Character();

                // The muzzle index is not advanced here, so both drones start at the same bone.
                string muzzleName = obj.RepairMuzzleNames[obj.RepairCurrentMuzzleIndex];

                Vector2 startPos = SpineFunc.GetBonePosition(obj, muzzleName);
                float boneRot = SpineFunc.GetBoneRotation(obj, muzzleName);

                if (obj.RepairCurrentGroup == null)
                {
                    obj.RepairCurrentGroup = sm.CreateGroup(obj.Class.RepairMaxSwarm);
                }

                newDrone.Classname = "Bee";

                newDrone.Position = startPos;

                Engine.instance.AddEntity(newDrone);
                sm.AddEntityToGroup(obj.RepairCurrentGroup, newDrone);
                }

                Engine.instance.PlaySound("FX_M_RepairSystem_Drones_Eject", obj);

                obj.RepairFireDrone = false;
            }
        }

        /// <summary>
        /// A remote det pack only pulses its light once its timer is set; it is not removed here.
        /// </summary>
        public static void DetPackRemoteUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            if (obj.TimerSet)
            {
                obj.LightObject.Light.OscillateRadius = true;
            }
        }

        /// <summary>
        /// A timed det pack pulses its light once set and is removed once Timer is at or below
        /// zero.
        /// </summary>
        public static void DetPackUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            if (obj.TimerSet)
            {
                obj.LightObject.Light.OscillateRadius = true;

                if (obj.Timer <= 0)
                {
                    Engine.instance.RemoveEntity(obj, false);
                }
            }
        }

        /// <summary>
        /// An expanding explosion field. Its radius grows each call, capped by ExplosionMaxRadius
        /// when that is positive. From half a second before StartTime + RemoveAfterStarted it
        /// shrinks five times as fast down to zero. Example: StartTime 10 and RemoveAfterStarted 4
        /// give shrinking from Time 13.5 and effect shutdown from 13.6. MeshEffects must hold the
        /// shock effect at 0 and the pillar at 1.
        /// </summary>
        public static void SlowExplosionUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            MeshEffect shockEffect = obj.MeshEffects[0];
            MeshEffect pillarEffect = obj.MeshEffects[1];

            float elapsedTime = (float)Engine.instance.Time;

            float explosionincrement = obj.Class.ExplosionGrowRate * Engine.instance.World.SlowMo;
            bool stopping = obj.StartTime - (.5f) + obj.Class.RemoveAfterStarted <= elapsedTime;
            bool stoppingLate = obj.StartTime - (.4f) + obj.Class.RemoveAfterStarted <= elapsedTime;

            // NukeAffectedEnts records every entity this field has hurt, so off-screen casualties
            // can be finished off below.
            if (obj.NukeAffectedEnts == null)
            {
                obj.NukeAffectedEnts = new List<Entity>();
            }
            if (!stopping)
            {
                if (obj.Class.ExplosionMaxRadius > 0)
                {
                    obj.SlowExplosionRadius = Math.Min(obj.SlowExplosionRadius + explosionincrement, obj.Class.ExplosionMaxRadius);
                }
                else
                {
                    obj.SlowExplosionRadius = obj.SlowExplosionRadius + explosionincrement;
                }
            }
            else
            {
                obj.SlowExplosionRadius = Math.Max(obj.SlowExplosionRadius - explosionincrement * 5, 0f);
            }

            pillarEffect.Radius = obj.SlowExplosionRadius;
            // The shock ring is 1.2 times the pillar radius, but at most 20 larger. Example: a
            // pillar of 50 gives 60; a pillar of 200 gives 220, not 240.
            shockEffect.Radius = Math.Min(pillarEffect.Radius * 1.2f, pillarEffect.Radius + 20f);

            // Damage is dealt in ticks every SlowExplosionDamageRate, over the entity-grid cells
            // covering the field's bounding square.
            if (obj.NextSlowExplosionDamage < elapsedTime)
            {
                //Splash Damage
                Dictionary<long, List<Entity>> entGrid = Engine.instance.EntityGrid;

                Vector2 EntGridMin = (ent.Position - new Vector2(obj.SlowExplosionRadius, obj.SlowExplosionRadius));
                Vector2 EntGridMax = (ent.Position + new Vector2(obj.SlowExplosionRadius, obj.SlowExplosionRadius));
                int minI, minj;
                int maxI, maxj;
                minI = Engine.GetEntityGridI(EntGridMin.X);
                minj = Engine.GetEntityGridJ(EntGridMin.Y);
                // The +1 on the upper cell indices pairs with the exclusive loop bounds below, so
                // the cells holding the max corner are still scanned.
                maxI = Engine.GetEntityGridI(EntGridMax.X) + 1;
                maxj = Engine.GetEntityGridJ(EntGridMax.Y) + 1;

                Vector2 chardiff;
                
                for (int ii = minI; ii < maxI; ii++)
                {
                    for (int jj = minj; jj < maxj; jj++)
                    {
                        long sector = Engine.GetEntityGridKey(ii, jj);
                        List<Entity> gridEntities;
                        if (entGrid.TryGetValue(sector, out gridEntities))
                        {
                            for (int i = 0; i < gridEntities.Count; i++)
                            {
                                Entity e = gridEntities[i];
                                // Entities with no type, and waypoints, level sections and spawn
                                // locations, are never hit.
                                if (e.Type == EntityType.NONE)
                                    continue;

                                if (e.Type == EntityType.OBJECT && (e.GameObject.Class.Type == GameObjectType.WAYPOINT || e.GameObject.Class.Type == GameObjectType.LEVELSECTION || e.GameObject.Class.Type == GameObjectType.SPAWN_LOCATION))
                                {
                                    continue;
                                }
                                if (e == ent)
                                {
                                    continue;
                                }

                                chardiff = e.Position - ent.Position;

                                // An entity is a candidate if any of the four class flags matches
                                // it. Inside the radius, characters with MaxHealth above zero are
                                // hurt unless they have a full shield or are Blacksuits. An object
                                // is damaged here only when enemyCondition holds and its class has
                                // health or ForceTakeDamage; the damage is scaled by
                                // ExplodeDamageObjectMultiply.
                                bool enemyCondition     = obj.Class.DamageEnemies   && e.Team == 1;
                                bool systemCondition    = obj.Class.DamageSystems   && e.Type == EntityType.OBJECT && (e.GameObject.Class.System || e.GameObject.Class.SystemHealthProxy);
                                bool playerCondition    = obj.Class.DamagePlayer    && e.Type == EntityType.CHARACTER && e.Character.Player;
                                bool objCondition       = obj.Class.DamageObjects   && e.Type == EntityType.OBJECT;

                                bool hit = false;
                                if (enemyCondition || systemCondition || playerCondition || objCondition)
                                {
                                    if(chardiff.Length() < obj.SlowExplosionRadius)
                                    {
                                        Vector2 power = Vector2.Normalize(e.Position - ent.Position);
                                        if (e.Type == EntityType.CHARACTER)
                                        {
                                            Character ec = e.Character;
                                            //Ignore shield-protected characters
                                            if (ec.CurrentShield != null && ec.CurrentShield.ShieldObject != null && ec.CurrentShield.ShieldObject.Class.FullShield)
                                            {
                                                continue;
                                            }
                                            if (ec.Class.Type == CharacterType.Blacksuit)
                                            {
                                                continue;
                                            }
                                            if (ec.MaxHealth > 0)
                                            {
                                                CFunc.Hurt(ec, ent, ec.Position, obj.Class.ExplodeDamage, power, false);
                                                hit = true;
                                            }
                                        }
                                        else if (e.Type == EntityType.OBJECT)
                                        {
                                            GameObject eo = e.GameObject;
                                            //Ignore self
                                            if (eo == ent)
                                            {
                                                continue;
                                            }
                                            //Ignore shield-protected entities
                                            if (eo.ImmuneToSlowExplosions)
                                            {
                                                continue;
                                            }
                                            if (enemyCondition)
                                            {
                                                if (eo.Class.Health > 0 || eo.Class.ForceTakeDamage)
                                                {
                                                    OFunc.ObjectDamage(eo, obj.Class.ExplodeDamage * obj.Class.ExplodeDamageObjectMultiply, eo.Position, power, false, obj.Class);
                                                    hit = true;
                                                }
                                            }
                                        }

                                        //See if the object was affected
                                        if (hit && !obj.NukeAffectedEnts.Contains(e))
                                        {
                                            // Each hit entity is added once and marked NukedBy
                                            // this field, and so is its parent.
                                            obj.NukeAffectedEnts.Add(e);
                                            e.NukedBy = obj;
                                            if (e.Parent != null)
                                            {
                                                e.Parent.NukedBy = obj;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }

                obj.NextSlowExplosionDamage = elapsedTime + obj.Class.SlowExplosionDamageRate;
            }

            // While shrinking, the light fades by fixed steps; otherwise its radius is twice the
            // field radius in display units and its strength is 0.3 per unit of radius, capped at
            // 15.
            if (stopping)
            {
                obj.LightObject.Light.Radius = Math.Max(obj.LightObject.Light.Radius - 0.5f, 0);
                obj.LightObject.Light.Strength = Math.Max(obj.LightObject.Light.Strength - 0.3f, 0);
            }
            else
            {
                obj.LightObject.Light.Radius = ConvertUnits.ToDisplayUnits(obj.SlowExplosionRadius) * 2;
                obj.LightObject.Light.Strength = Math.Min(obj.SlowExplosionRadius * 0.3f, 15);
            }

            ParticleEffect SlowExplosionCenterEffect = Particles.GameParticles[obj.Class.SlowExplosionCenterEffect];
            SlowExplosionCenterEffect.Trigger(obj.Position);

            // The spark count scales with the radius. Each spark lies at 1 - u^4 of the radius for
            // a random u below 0.6, so between about 87% and 100% of the radius. Sparks more than
            // 60 units from the camera are skipped.
            int SlowExplosionSparkCount = (int)(obj.SlowExplosionRadius * obj.Class.SlowExplosionSparkCountMod);
            for (int s = 0; s < SlowExplosionSparkCount; s++)
            {
                float a = MiscFunc.RandomBetween(-MathHelper.Pi, MathHelper.Pi);
                float lerp = MiscFunc.RandomBetween(0, 0.6f);
                lerp *= lerp;
                lerp *= lerp;
                lerp = 1 - lerp;
                Vector2 pos = obj.Position + new Vector2((float)System.Math.Cos(a), (float)System.Math.Sin(a)) * obj.SlowExplosionRadius * lerp;

                if (Vector2.Distance(Engine.instance.Camera._currentPosition, pos) > 60)
                {
                    continue;
                }

                Particles.GameParticles[obj.Class.SlowExplosionSparkEffect].Trigger(pos, ent.ID + s);
            }

            // Off-screen entities this field hurt are finished once they are dead: objects through
            // ObjectDie, characters by removal. Systems stay in the list and are not finished
            // here. After a removal, n is decremented so the element that moved into slot n is not
            // skipped.
            for (int n = 0; n < obj.NukeAffectedEnts.Count; n++)
            {
                bool shouldRemove = false;
                Entity e = obj.NukeAffectedEnts[n];
                if (e.OffScreen)
                {
                    if (e.Type == EntityType.CHARACTER)
                    {
                        if (e.Character.Health <= 0 && e.Character.MaxHealth > 0)
                        {
                            shouldRemove = true;
                        }
                    }
                    else if (e.Type == EntityType.OBJECT)
                    {
                        if (e.GameObject.Class.System)
                            continue;

                        if (e.GameObject.Health <= 0)
                        {
                            if (e.GameObject.Class.Health > 0 || e.GameObject.Class.ForceTakeDamage)
                            {
                                shouldRemove = true;
                            }
                        }
                    }

                    if (shouldRemove)
                    {
                        if (e.Type == EntityType.OBJECT)
                        {
                            OFunc.ObjectDie(e.GameObject);
                        }
                        else
                        {
                            Engine.instance.RemoveEntity(e, false);
                        }
                        obj.NukeAffectedEnts.Remove(e);
                        e.NukedBy = null;
                        if (e.Parent != null)
                        {
                            e.Parent.NukedBy = null;
                        }
                        n--;
                    }
                }
            }

            // In the late phase both mesh effects are disabled once the shock effect has no
            // transition running; until then the check repeats on each call.
            if (stoppingLate)
            {
                if (shockEffect.TransitionType == MeshEffectTransitionType.None)
                {
                    ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(shockEffect);
                    ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(pillarEffect);
                }
            }
        }

        /// <summary>
        /// An EMP field: its radius only grows, capped when ExplosionMaxRadius is positive, and
        /// every SlowExplosionDamageRate it stuns what lies within it. MeshEffects must hold the
        /// ripple at 0 and the vortex at 1.
        /// </summary>
        public static void EmpUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            MeshEffect rippleEffect = obj.MeshEffects[0];
            MeshEffect vortexEffect = obj.MeshEffects[1];

            float elapsedTime = (float)Engine.instance.Time;

            float explosionincrement = obj.Class.ExplosionGrowRate * Engine.instance.World.SlowMo;
            bool stopping = obj.StartTime - (.5f) + obj.Class.RemoveAfterStarted <= elapsedTime;

            // Unlike SlowExplosionUpdate there is no shrink phase; only the light fades once
            // stopping.
            obj.SlowExplosionRadius = obj.Class.ExplosionMaxRadius > 0 ? Math.Min(obj.SlowExplosionRadius + explosionincrement, obj.Class.ExplosionMaxRadius) : obj.SlowExplosionRadius + explosionincrement;

            rippleEffect.Radius = obj.SlowExplosionRadius;
            vortexEffect.Radius = obj.SlowExplosionRadius;

            if (stopping)
            {
                obj.LightObject.Light.Radius = Math.Max(obj.LightObject.Light.Radius - 0.5f, 0);
                obj.LightObject.Light.Strength = Math.Max(obj.LightObject.Light.Strength - 0.3f, 0);
            }
            else
            {
                obj.LightObject.Light.Radius = ConvertUnits.ToDisplayUnits(obj.SlowExplosionRadius) * 2;
                obj.LightObject.Light.Strength = Math.Min(obj.SlowExplosionRadius * 0.3f, obj.LightObject.Light.MaxStrength);
            }

            ParticleEffect EmpVortex = Particles.GameParticles["_new_vortex"];
            EmpVortex.Trigger(obj.Position);

            if (obj.NextSlowExplosionDamage < elapsedTime)
            {
                // The physics query covers the field's bounding square; the callback then applies
                // the exact radius.
                AABB aabb = new Medusa.Physics.Collision.AABB(ent.Position - new Vector2(obj.SlowExplosionRadius, obj.SlowExplosionRadius),
                    ent.Position + new Vector2(obj.SlowExplosionRadius, obj.SlowExplosionRadius));
                World world = Engine.instance.World;

                world.QueryAABB(delegate(Fixture fixture)
                {
                    Entity other = fixture.Body.UserData as Entity;
                    Vector2 diff = other.Position - ent.Position;

                    // Player characters, untyped entities, casings and doors are never stunned.
                    // Every path of the callback returns true.
                    if (other.Type == EntityType.CHARACTER && other.Character.Player)
                        return true;
                    else if (other.Type == EntityType.NONE)
                        return true;
                    else if (other.Type == EntityType.OBJECT)
                    {
                        if (other.GameObject.Class.Type == GameObjectType.CASING)
                            return true;
                        else if (other.GameObject.Class.Type == GameObjectType.DOOR)
                            return true;
                    }

                    if (diff.Length() < obj.SlowExplosionRadius)
                    {
                        // A stun of Class.StunTime seconds from now is set on the entity, its
                        // parent and each of its children.
                        float stunTime = elapsedTime + (obj.Class.StunTime);
                        other.StunTime = stunTime;
                        if (other.Parent != null)
                        {
                            other.Parent.StunTime = stunTime;
                        }
                        if (other.Children != null)
                        {
                            foreach (GameObject child in other.Children)
                            {
                                child.StunTime = stunTime;
                            }
                        }
                    }
                    return true;
                }, ref aabb);

                obj.NextSlowExplosionDamage = elapsedTime + obj.Class.SlowExplosionDamageRate;
            }

            // Every 0.1 s a zap line runs from the centre to a random point on the rim, with a
            // bleed particle and a spark sound there. Its length arguments are 5% of the radius
            // with a floor of 0.3.
            if (obj.NextAbility < elapsedTime)
            {
                float a = MiscFunc.RandomBetween(-MathHelper.Pi, MathHelper.Pi);
                Vector2 pos = obj.Position + new Vector2((float)Math.Cos(a), (float)Math.Sin(a)) * obj.SlowExplosionRadius;
                float length = Math.Max(obj.SlowExplosionRadius * 0.05f, .3f);
                float wideth = Math.Max(obj.SlowExplosionRadius * 0.2f, 1f);

                Entity empZapLine = ScreenManager.instance.ScreenEffects.ZapRenderer.CreateZapEntity(obj.Position, pos, length, length, 1f);
                
                Particles.GameParticles["_new_bleed_enemy"].Trigger(pos, true);
                Engine.instance.PlaySound("Combat_M_Enemy_Spark", empZapLine);
                obj.NextAbility = elapsedTime + .1f;
            }

            // Only the ripple is disabled here once its transition ends; the vortex is left
            // enabled.
            if (stopping)
            {
                if (rippleEffect.TransitionType == MeshEffectTransitionType.None)
                {
                    ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(rippleEffect);
                }
            }
        }

        /// <summary>
        /// Grows the knockback radius without a cap on each call, scaled by slow motion, and
        /// disables the stasis effect in the last 0.2 s before StartTime + RemoveAfterStarted once
        /// no transition is running. No damage or push happens in this routine.
        /// </summary>
        public static void KnockbackUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            MeshEffect stasisEffect = obj.MeshEffects[0];

            float elapsedTime = (float)Engine.instance.Time;

            float distanceToAdd = obj.Class.ExplosionGrowRate * Engine.instance.World.SlowMo; 
            bool stopping = obj.StartTime - (.2f) + obj.Class.RemoveAfterStarted <= elapsedTime;
            
            obj.SlowExplosionRadius = obj.SlowExplosionRadius + distanceToAdd;
            stasisEffect.Radius = obj.SlowExplosionRadius;

            if (stopping)
            {
                if (stasisEffect.TransitionType == MeshEffectTransitionType.None)
                {
                    ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(stasisEffect);
                }
            }
        }

        /// <summary>
        /// A warp-in effect with a two-second charge phase and a fade phase. MeshEffects must hold
        /// six effects in the order used below.
        /// </summary>
        public static void WarpSpawnerUpdate(Entity ent)
        {
            float elapsedTime = (float)Engine.instance.Time;
            GameObject obj = ent.GameObject;
            float elapsedFromStart = elapsedTime - (float)obj.StartTime;

            MeshEffect fastOuterEffect = obj.MeshEffects[0];
            MeshEffect fastInnerEffect = obj.MeshEffects[1];
            MeshEffect slowFadeEffect = obj.MeshEffects[2];
            
            MeshEffect growEffect0 = obj.MeshEffects[3];
            MeshEffect growEffect1 = obj.MeshEffects[4];
            MeshEffect growEffect2 = obj.MeshEffects[5];

            // Every size scales with WarpSpawnerScale; the light radius is 1200 times it.
            obj.LightObject.Light.Radius = 1200 * obj.WarpSpawnerScale;

            if (elapsedFromStart < 2)
            {
                fastOuterEffect.Radius = 24f * obj.WarpSpawnerScale;
                fastInnerEffect.Radius = 18f * obj.WarpSpawnerScale;
                slowFadeEffect.Radius = 18f * obj.WarpSpawnerScale;

                // During charge, each grow effect closes 1/20 of the gap to its target per call.
                // Example: scale 1 and effect 0 starting at 0 give 0.35, then 0.6825, approaching
                // 7. The light likewise closes 1/10 of its gap to strength 16.
                growEffect0.Radius = growEffect0.Radius + ((7f * obj.WarpSpawnerScale - growEffect0.Radius) / 20f);
                growEffect1.Radius = growEffect1.Radius + ((9f * obj.WarpSpawnerScale - growEffect1.Radius) / 20f);
                growEffect2.Radius = growEffect2.Radius + ((15f * obj.WarpSpawnerScale - growEffect2.Radius) / 20f);

                obj.LightObject.Light.Strength = obj.LightObject.Light.Strength + ((16 - obj.LightObject.Light.Strength) / 10);
            }
            else
            {
                // The spawn happens once, on the first call after two seconds: the held entity is
                // added (and placed on a wall from the seed if asked), or, if none is held, the
                // listed entities are teleported to the warp location.
                if (!obj.WarpObjectSpawned)
                {
                    if (obj.WarpEntityToSpawn != null)
                    {
                        Engine.instance.AddEntity(obj.WarpEntityToSpawn);
                        if (obj.WarpPositionOnWall)
                        {
                            Nemesis.instance.PositionOnWallEntity(obj.WarpEntityToSpawn, obj.WarpEntitySeed);
                        }
                    }
                    else if (obj.WarpTeleportEntities != null)
                    {
                        SystemsFunc.TeleportEntities(obj.WarpTeleportEntities, obj.WarpTeleportLocation.Position);
                    }

                    obj.WarpObjectSpawned = true;
                }

                // Radii then shrink by a fixed fraction per call (1/40, 1/60 or 1/80), not
                // linearly. Example: after 40 calls at 1/40 a radius is about 0.36 of its start,
                // since 0.975^40 is about 0.363.
                fastOuterEffect.Radius = fastOuterEffect.Radius + (-fastOuterEffect.Radius / 40f);
                fastInnerEffect.Radius = fastInnerEffect.Radius + (-fastInnerEffect.Radius / 60f);
                slowFadeEffect.Radius = slowFadeEffect.Radius + (-slowFadeEffect.Radius / 80f);

                growEffect0.Radius = growEffect0.Radius + (-growEffect0.Radius / 40f);
                growEffect1.Radius = growEffect1.Radius + (-growEffect1.Radius / 60f);
                growEffect2.Radius = growEffect2.Radius + (-growEffect2.Radius / 80f);

                // Alpha falls linearly, scaled by slow motion: a drop of 1.0 takes 200 calls at
                // 0.005 or 125 calls at 0.008, floored at 0.
                fastOuterEffect.AlphaMod = Math.Max(fastOuterEffect.AlphaMod - .005f * Engine.instance.World.SlowMo, 0);
                fastInnerEffect.AlphaMod = Math.Max(fastInnerEffect.AlphaMod - .005f * Engine.instance.World.SlowMo, 0);
                slowFadeEffect.AlphaMod = Math.Max(slowFadeEffect.AlphaMod - .005f * Engine.instance.World.SlowMo, 0);

                growEffect0.AlphaMod = Math.Max(growEffect0.AlphaMod - .008f * Engine.instance.World.SlowMo, 0);
                growEffect1.AlphaMod = Math.Max(growEffect1.AlphaMod - .005f * Engine.instance.World.SlowMo, 0);
                growEffect2.AlphaMod = Math.Max(growEffect2.AlphaMod - .005f * Engine.instance.World.SlowMo, 0);

                // The light loses 10% of its strength per call.
                obj.LightObject.Light.Strength = obj.LightObject.Light.Strength + (-obj.LightObject.Light.Strength / 10);
            }
        }

        /// <summary>
        /// Moves the translocator's owner to the translocator's position and removes the
        /// translocator at once. A teleport burst fires at the owner's old position now; a further
        /// burst and the frag damage run later, when TeleportPlayer invokes latterEffects. Nothing
        /// happens once the game has ended.
        /// </summary>
        public static void TranslocatorStart(Entity ent)
        {
            if (Engine.instance.EndedGame)
            {
                return;
            }

            GameObject obj = ent.GameObject;
            
            // The end point is captured now, but the damage area inside the delegate reads
            // obj.Position when the delegate runs.
            Vector2 TranslocatorEnd = obj.Position;
            Vector2 endingPos = obj.Owner.Position;

            Particles.GameParticles["_new_explosion_teleport"].Trigger(endingPos, obj.Owner.ID);

            Action latterEffects = delegate()
            {
                Medusa.Physics.Collision.AABB aabb = new Medusa.Physics.Collision.AABB(obj.Position - new Vector2(obj.Class.TeleportFragRange, obj.Class.TeleportFragRange), 
                    obj.Position + new Vector2(obj.Class.TeleportFragRange, obj.Class.TeleportFragRange));

                Particles.GameParticles["_new_explosion_teleport"].Trigger(TranslocatorEnd, obj.ID);

                Engine.instance.World.QueryAABB(delegate(Fixture fixture)
                {
                    Entity other = fixture.Body.UserData as Entity;

                    // Entities of any team other than the owner's within TeleportFragRange, still
                    // alive, take 5 damage pushed away from the end point.
                    if (Vector2.Distance(other.Position, obj.Position) < obj.Class.TeleportFragRange && other.Team != obj.Owner.Team)
                    {
                        if (other.Type == EntityType.OBJECT)
                        {
                            if (other.GameObject.Health > 0)
                            {
                                Vector2 power = Vector2.Normalize(other.Position - TranslocatorEnd);
                                OFunc.ObjectDamage(other.GameObject, 5f, TranslocatorEnd, power, false);
                            }
                        }
                        else if (other.Type == EntityType.CHARACTER)
                        {
                            if (other.Character.Health > 0)
                            {
                                Vector2 power = Vector2.Normalize(other.Position - TranslocatorEnd);
                                CFunc.Hurt(other.Character, obj.Owner, TranslocatorEnd, 5f, power, false);
                            }
                        }
                    }

                    return true;
                }, ref aabb);
            };

            CryptarkGame.instance_crypt.TeleportPlayer(ent.Owner.Character, obj.Position, 0, 20, latterEffects);

            Engine.instance.RemoveEntity(ent, false);

        }

        /// <summary>
        /// While IsSpraying is on (set by the "spraying" animation event), every SprayerRate the
        /// arm emits SprayerParticlesPerSpray fluid particles near its muzzle. All particles of one
        /// spray share one random direction scaled by SprayerForce, each with its own 0.2 position
        /// jitter.
        /// </summary>
        public static void StasisArmUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float elapsedtime = (float)Engine.instance.Time;
            
            if (obj.IsSpraying)
            {
                if (obj.NextFluidSpray < elapsedtime)
                {
                    Vector2 sprayDir = MiscFunc.RandomInUnitCircle() * obj.Class.SprayerForce;
                    // Without a fluid simulation nothing is spawned, but the spray timer still
                    // advances.
                    if (Engine.instance.FluidSimulation != null)
                    {
                        for(int i = 0; i < obj.Class.SprayerParticlesPerSpray; i++)
                        {
                            Vector2 pos = SpineFunc.GetBonePosition(ent, "muzzle") + MiscFunc.RandomInUnitCircle() * 0.2f;
                            Engine.instance.FluidSimulation.CreateParticle(obj.Class.FluidType, pos, sprayDir, 1, ent);
                        }
                        
                    }

                    obj.NextFluidSpray = elapsedtime + obj.Class.SprayerRate;
                }
            }
            else
            {
                // Resetting the timer lets the next spray start on the first call after IsSpraying
                // turns on.
                obj.NextFluidSpray = 0f;
            }
        }

        /// <summary>
        /// A spinning incinerator that fires from each muzzle while its animation reports spraying.
        /// If the level had a hazard system and none remain, it re-stuns itself for 0.1 s on each
        /// call and disables its emissives.
        /// </summary>
        public static void IncineratorWheelUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float elapsedTime = (float)Engine.instance.Time;

            if (Nemesis.instance.HadHazardSystem && Nemesis.instance.HazardSystems.Count == 0)
            {
                ent.EmissivesDisabled = true;
                ent.StunTime = elapsedTime + .1f;
                return;
            }

            if (ent.StunTime > elapsedTime)
            {
                return;
            }
            ent.EmissivesDisabled = false;
            if (obj.IsSpraying && obj.NextAbility < elapsedTime)
            {
                // Muzzle i fires the weapon in IndexedWeaponSlots[i], so the inventory needs a
                // weapon for each muzzle. Focus is set 50 units along the muzzle bone's direction
                // and LastMuzzle is set before each Fire call.
                for (int i = 0; i < obj.MuzzleNames.Length; i++)
                {
                    string muzzleName = obj.MuzzleNames[i];
                    Vector2 shootPos = SpineFunc.GetBonePosition(obj, muzzleName);
                    float boneRot = SpineFunc.GetBoneRotation(obj, muzzleName);
                    Vector2 dir = new Vector2((float)System.Math.Cos(boneRot), (float)System.Math.Sin(boneRot));
                    obj.LastMuzzle = muzzleName;
                    obj.Focus = shootPos + (dir * 50);

                    InventoryItem item = obj.Inventory.Items[InventoryFunc.IndexedWeaponSlots[i]];

                    WeaponsFunc.Fire(obj, item);
                }

                obj.NextAbility = elapsedTime + obj.Class.SprayerRate;
            }
        }

        /// <summary>
        /// A stationary incinerator that alternates between open and closed and fires from each
        /// muzzle while IsOpen (set by the "open" event) is on. Track 0 must always hold an
        /// animation, since trackEntry is used without a null check.
        /// </summary>
        public static void IncineratorStationaryUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float elapsedTime = (float)Engine.instance.Time;
            TrackEntry trackEntry = obj.AnimationState.GetCurrent(0);

            if(Nemesis.instance.HadHazardSystem && Nemesis.instance.HazardSystems.Count == 0)
            {
                ent.EmissivesDisabled = true;
                ent.StunTime = elapsedTime + .1f;
                return;
            }

            if (ent.StunTime > elapsedTime)
            {
                return;
            }

            ent.EmissivesDisabled = false;

            // A switch happens only when the deadline has passed and track 0 is idling. From
            // "idle_close" it opens, and the next switch waits the open animation's length plus
            // CloseDuration; from "idle_open" it closes, and waits the close animation's length
            // plus OpenDuration. Example: a 1 s open animation and CloseDuration 3 put the next
            // switch 4 s later. Mid-transition nothing switches, and the next call tries again.
            if (obj.NextAbility < elapsedTime)
            {
                if (trackEntry.Animation.Name == "idle_close")
                {
                    Spine.Animation openAnimation = obj.AnimationStateData.SkeletonData.FindAnimation("open");

                    obj.AnimationState.SetAnimation(0, "open", false);
                    obj.AnimationState.AddAnimation(0, "idle_open", true, 0f);

                    obj.NextAbility = elapsedTime + openAnimation.Duration + obj.Class.CloseDuration;
                }
                else if (trackEntry.Animation.Name == "idle_open")
                {
                    Spine.Animation closeAnimation = obj.AnimationStateData.SkeletonData.FindAnimation("close");

                    obj.AnimationState.SetAnimation(0, "close", false);
                    obj.AnimationState.AddAnimation(0, "idle_close", true, 0f);

                    obj.NextAbility = elapsedTime + closeAnimation.Duration + obj.Class.OpenDuration;
                }
            }
            else if (obj.IsOpen && obj.NextFire < elapsedTime)
            {
                // Between switches it fires every RateOfFire seconds, muzzle i using the weapon in
                // IndexedWeaponSlots[i].
                for (int i = 0; i < obj.MuzzleNames.Length; i++)
                {
                    string muzzleName = obj.MuzzleNames[i];
                    Vector2 shootPos = SpineFunc.GetBonePosition(obj, muzzleName);
                    float boneRot = SpineFunc.GetBoneRotation(obj, muzzleName);
                    Vector2 dir = new Vector2((float)System.Math.Cos(boneRot), (float)System.Math.Sin(boneRot));
                    obj.LastMuzzle = muzzleName;
                    obj.Focus = shootPos + (dir * 50);

                    InventoryItem item = obj.Inventory.Items[InventoryFunc.IndexedWeaponSlots[i]];

                    WeaponsFunc.Fire(obj, item);
                }

                obj.NextFire = elapsedTime + obj.Class.RateOfFire;
            }
        }

        /// <summary>
        /// A cage generator that raises a shield child when it sees a target. Flow: target seen, so
        /// it opens; CageActive (from the "cage_active" event, or set at once without a skeleton)
        /// spawns the shield; losing the target, or a completed code, schedules a close; the close
        /// fades the shield; CageActive turning off then removes the shield and sets ForceKill on
        /// the generator.
        /// </summary>
        public static void CageGeneratorUpdate(Entity ent)
        {
            // Off screen nothing advances, including a pending close.
            if (ent.OffScreen)
                return;

            // A generator whose owner has been removed removes itself.
            if (ent.Owner != null && ent.Owner.Removed)
            {
                Engine.instance.RemoveEntity(ent);
                return;
            }

            GameObject obj = ent.GameObject;
            float cageRadius = obj.Class.CageRadius;

            float elapsedTime = (float)Engine.instance.Time;
            bool findRay = ent.NextFindEnemyRayCast < elapsedTime;

            //Keep propper State
            if (obj.Children == null)
            {
                obj.Children = new List<GameObject>();
            }

            // Search targets are set up before the stun return, so they exist even while the
            // generator is stunned.
            OFunc.InitSearchTargets(ent);
            if (ent.StunTime > elapsedTime)
            {
                return;
            }

            // Unlike the mine, this takes the first visible target in range rather than the
            // nearest. The next-search deadline is set inside the loop, so with no search targets
            // it is not moved and the search runs again on the next call.
            if(findRay)
            {
                obj.FindCharacter = null;
                obj.CanSeeTarget = false;

                foreach (SearchTarget st in ent.SearchTargets)
                {
                    if (ItemsFunc.HasPowerup(st.Character, PowerupEffectType.Invisible))
                    {
                        continue;
                    }

                    //Inside sight range?
                    bool inside = Vector2.Distance(obj.Position, st.Character.Position) < cageRadius;
                    bool line = false;


                    st.FocusRay = Engine.instance.Raycast(obj.Position, st.Character.Position, obj.Body, st.Character.Body);

                    obj.NextFindEnemyRayCast = elapsedTime + .5f;

                    if (st.FocusRay == Vector2.Zero)
                        line = true;

                    //Inside range, and visible
                    if (inside && line)
                    {
                        obj.FindCharacter = st.Character;
                        obj.CanSeeTarget = true;
                        break;
                    }
                }
            }

            // Once the full interaction code is entered on an active cage, a close is scheduled
            // 0.2 s out and Used blocks any reopening. InteractionCodes must be set whenever
            // InteractionCodeLength is positive.
            if (obj.CageActive && obj.NextAbility == 0 && !obj.Used && obj.Class.InteractionCodeLength > 0 && obj.InteractionCodeProgress == obj.InteractionCodes.Length)
            {
                obj.NextAbility = elapsedTime + .2f;
                obj.Used = true;
            }

            // With a skeleton, opening starts the open animation and waits for the "cage_active"
            // event; without one the cage is active at once.
            if (obj.CanSeeTarget && !obj.CageOpening && !obj.CageActive && !obj.Used)
            {
                if (obj.skeleton != null)
                {
                    obj.AnimationState.SetAnimation(1, "open", false);
                    obj.AnimationState.AddAnimation(1, "opened", true, 0);
                    obj.CageOpening = true;
                }
                else
                {
                    obj.CageOpening = true;
                    obj.CageActive = true;
                }
            }
            else if (!obj.CanSeeTarget && obj.CageActive && obj.NextAbility == 0 && !obj.CageClosing)
            {
                // Losing the target schedules a close 5 s later, only if none is pending; seeing
                // the target again does not cancel it.
                obj.NextAbility = elapsedTime + 5;
            }


            // The shield is spawned on the call where opening and active first hold together;
            // clearing CageOpening keeps it to one shield.
            if (obj.CageOpening && obj.CageActive)
            {
                GameObject shield = new GameObject();
                shield.Classfile = obj.Class.CageShield;
                shield.Owner = obj;
                shield.Position = obj.Position;

                Engine.instance.AddEntity(shield);

                obj.Children.Add(shield);
                obj.CageOpening = false;
            }

            // When the close is due, a skeleton plays close and waits for the event to clear
            // CageActive. The shield's RefractionAlphaMod has its sign flipped, and the deadline
            // is reset to zero.
            if (obj.NextAbility != 0 && obj.NextAbility < elapsedTime)
            {
                if (obj.skeleton != null)
                {
                    obj.AnimationState.SetAnimation(1, "close", false);
                    obj.AnimationState.AddAnimation(1, "closed", true, 0f);
                }
                else
                {
                    // A cage without one deactivates at once, as it activated.
                    obj.CageActive = false;
                }

                if (obj.Children.Count > 0)
                    obj.Children[0].RefractionAlphaMod = -obj.Children[0].RefractionAlphaMod;

                obj.CageClosing = true;
                obj.NextAbility = 0;
            }

            // While closing, every mesh effect of the shield fades by 0.008 per call, scaled by
            // slow motion.
            if (obj.CageClosing && obj.Children.Count > 0)
            {
                List<MeshEffect> effects = obj.Children[0].MeshEffects;
                for (int i = 0; i < effects.Count; i++)
                {
                    effects[i].AlphaMod = Math.Max(effects[i].AlphaMod - .008f * Engine.instance.World.SlowMo, 0);
                }
            }

            // The shield is removed only once CageActive is off, which means after the
            // "cage_active" off event when a skeleton is used.
            if (obj.CageClosing && !obj.CageActive)
            {
                if (obj.Children.Count > 0)
                {
                    Engine.instance.RemoveEntity(obj.Children[0], false);
                    obj.Children.RemoveAt(0);
                }

                obj.CageClosing = false;
                obj.ForceKill = true;
            }
        }

        /// <summary>
        /// A sawblade rig with a disabled mode. While HazardDisabledTime lies ahead the routine
        /// returns at once, leaving the blades spinning as they were.
        /// </summary>
        public static void SawbladeHazardUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float elapsedTime = (float)Engine.instance.Time;

            if(obj.HazardDisabledTime > elapsedTime)
            {
                return;
            }
            TrackEntry trackEntry = obj.AnimationState.GetCurrent(0);

            ent.EmissivesDisabled = false;

            // With a hazard system recorded and none left, the rig switches to the looping
            // "disabled" animation once, gives it 0.5 s, and afterwards re-stuns itself for 0.1 s
            // on each call.
            if (Nemesis.instance.HadHazardSystem)
            {
                if (Nemesis.instance.HazardSystems.Count == 0)
                {
                    ent.EmissivesDisabled = true;

                    if (trackEntry == null || trackEntry.Animation.Name != "disabled")
                    {
                        obj.AnimationState.SetAnimation(0, "disabled", true);
                        obj.HazardDisabledTime = elapsedTime + .5f;
                    }

                    if (obj.HazardDisabledTime < elapsedTime)
                    {
                        obj.StunTime = elapsedTime + .1f;
                    }
                }
                else
                {
                    // If hazard systems are counted again and the disabled animation is playing
                    // with both timers past, normal animations restart: the triple rig picks one
                    // of four blade animations at random and sets three track loops; others play
                    // "sawblade_01". Track 0 must hold an animation here, as its name is read
                    // without a null check.
                    if (obj.HazardDisabledTime < elapsedTime && obj.StunTime < elapsedTime && trackEntry.Animation.Name == "disabled")
                    {
                        if (obj.Class.Type == GameObjectType.SAWBLADE_TRIPLE)
                        {
                            string[] anims = new string[] { "sawblade_01", "sawblade_02", "sawblade_03", "sawblade_04" };
                            obj.AnimationState.SetAnimation(0, anims[MiscFunc.mRandom.Next(anims.Length)], true);
                            obj.AnimationState.SetAnimation(1, "idle_track01", true);
                            obj.AnimationState.SetAnimation(2, "idle_track02", true);
                            obj.AnimationState.SetAnimation(3, "idle_track03", true);
                        }
                        else
                        {
                            obj.AnimationState.SetAnimation(0, "sawblade_01", true);
                        }
                    }
                }
            }

            //Blade
            foreach (GameObject child in ent.GameObject.Children)
            {
                // Each blade child's spin eases 10% of the gap per call toward SawSpinSpeed, or
                // toward zero while the child is stunned or the game has ended, as in SawUpdate.
                if (child.Class.Type == GameObjectType.SAWBLADE_CHILD)
                {
                    if (child.StunTime > elapsedTime || Engine.instance.EndedGame)
                    {
                        child.Body.AngularVelocity = MathHelper.Lerp(child.Body.AngularVelocity, 0, .1f);
                    }
                    else
                    {
                        child.Body.AngularVelocity = MathHelper.Lerp(child.Body.AngularVelocity, obj.Class.SawSpinSpeed, .1f);
                    }
                }
            }
        }

        /// <summary>
        /// Copies each blade child's physics rotation onto the bone it follows, negated and in
        /// degrees. While the rig is stunned the bones keep their last angle.
        /// </summary>
        public static void SawbladeHazardRotate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            
            if(ent.StunTime > Engine.instance.Time)
            {
                return;
            }

            //Blade
            foreach (GameObject child in ent.GameObject.Children)
            {
                if (child.Class.Type == GameObjectType.SAWBLADE_CHILD)
                {
                    child.BoneToFollow.Rotation = MathHelper.ToDegrees(-child.Body.Rotation);
                }
            }
        }

        /// <summary>
        /// Turns the triple rig's "wheel" bone by 1 per call, scaled by slow motion; at SlowMo 0.5
        /// it turns half as fast.
        /// </summary>
        public static void SawbladeTripleRotate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            Bone bone = ent.skeleton.FindBone("wheel");
            bone.RotationOriginal = bone.RotationOriginal + (1 * Engine.instance.World.SlowMo);
        }

        /// <summary>
        /// Turns the fan bone by FanSpinSpeed per call, scaled by slow motion, so the speed is per
        /// call rather than per second.
        /// </summary>
        public static void FanDoodadRotate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            Bone bone = obj.Bone_Fan;
            bone.RotationOriginal = bone.RotationOriginal + (obj.Class.FanSpinSpeed * Engine.instance.World.SlowMo);
        }

        /// <summary>
        /// Builds a Verlet chain of NumVerletPoints points scattered within a unit circle of the
        /// object. Point 0 is pinned to the parent's VerletPinBone, and each point holds a distance
        /// constraint of VerletSpacing to the next one. One update runs at once so the chain is
        /// settled before its first draw. The class needs at least one point.
        /// </summary>
        public static void VerletTailStart(Entity ent)
        {
            GameObject obj = ent.GameObject;
            obj.VerletPoints = new VerletPoint[obj.Class.NumVerletPoints];
            
            for (int i = 0; i < obj.VerletPoints.Length; i++)
            {
                obj.VerletPoints[i] = new VerletPoint(obj.Position + MiscFunc.RandomInUnitCircle(), obj.Class.VerletTailFriction);
            }

            obj.VerletPoints[0].Constraints.Add(new VerletBonePinConstraint(obj.VerletPoints[0], obj.Parent, obj.VerletPinBone));
            for (int i = 0; i < obj.VerletPoints.Length - 1; i++)
            {
                VerletPoint vertPoint = obj.VerletPoints[i];
                VerletPoint vertPoint2 = obj.VerletPoints[i + 1];
                vertPoint.Constraints.Add(new VerletDistanceConstraint(vertPoint, vertPoint2, obj.Class.VerletSpacing));
            }

            VerletTailUpdate(ent);
        }

        /// <summary>
        /// A tail removes itself once its parent is removed; the Removed check keeps it from being
        /// removed twice.
        /// </summary>
        public static void VerletTailOffScreen(Entity ent)
        {
            GameObject obj = ent.GameObject;
            if(obj.Parent.Removed)
            {
                if (!obj.Removed)
                {
                    Engine.instance.RemoveEntity(obj);
                }
            }
        }

        /// <summary>
        /// Steps the tail with Verlet integration: new position = position + (position - old
        /// position) × friction + (acceleration + forces) × dt². Each call runs 3 integration
        /// passes, each with the full frame time, and after each pass solves every constraint 4
        /// times.
        /// </summary>
        public static void VerletTailUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float currentTime = (float)Engine.instance.Time;

            const int iterations = 3;
            const int constraintSolves = 4;

            float deltaTime = Engine.instance.ElapsedTime;

            // The pin direction is the parent bone's rotation plus the class offset; the pin
            // force, if any, is pushed onto every point along it.
            float boneRot = SpineFunc.GetBoneRotation(obj.Parent, obj.VerletPinBone) + obj.Class.VerletPinAngleOffset;

            Vector2 pinDir = new Vector2((float)Math.Cos(boneRot), (float)Math.Sin(boneRot));
            Vector2 pinNormal = new Vector2(-pinDir.Y, pinDir.X);

            // The tail object itself just follows its parent's position.
            obj.Position = obj.Parent.Position;

            if (obj.Class.VerletPinAngleForce != 0)
            {
                Vector2 force = pinDir * obj.Class.VerletPinAngleForce;
                for (int i = 0; i < obj.VerletPoints.Length; i++)
                {
                    VerletPoint vertPoint = obj.VerletPoints[i];
                    vertPoint.Forces.Add(force);
                }
            }
            // The sine wiggle moves only each point's draw Offset, not its physics position,
            // across the pin direction. Amplitude ramps up from the root: lerpInc is 2/N, so with
            // 8 points the factors for points 1 to 7 are 0.25, 0.5, 0.75, 1, 1, 1, 1. The phase
            // falls back by each segment's length times VerletSinDistanceMod, so the wave travels
            // down the chain. Point 0's offset is not set here.
            if (obj.Class.VerletSinMovement)
            {
                float time = (float)Engine.instance.Time;
                float lerpInc = 1f / ((float)obj.VerletPoints.Length / 2f);
                for (int i = 0; i < obj.VerletPoints.Length - 1; i++)
                {
                    VerletPoint vertPoint = obj.VerletPoints[i];
                    VerletPoint vertPoint2 = obj.VerletPoints[i + 1];

                    Vector2 dif = vertPoint2.Position - vertPoint.Position;
                    Vector2 dirVertNormal = Vector2.Normalize(dif);
                    Vector2 normal = new Vector2(-pinDir.Y, pinDir.X);
                    
                    float mod = dif.Length() * obj.Class.VerletSinDistanceMod;

                    float mult;
                    float lerp = MathHelper.Clamp((i + 1) * lerpInc, 0, 1);

                    time -= mod;
                    mult = (float)Math.Sin((time * obj.Class.VerletSinFrequency) + obj.VerletSinOffset) * lerp; 

                    vertPoint2.Offset = normal * mult;
                }
            }

            for (int j = 0; j < iterations; j++)
            {
                // Forces are summed and cleared in the first pass, so pushed forces act in only
                // one of the three passes.
                for (int i = obj.VerletPoints.Length - 1; i >= 0; i--)
                {
                    VerletPoint vertPoint = obj.VerletPoints[i];
                    Vector2 oldPos = vertPoint.Position;

                    Vector2 sumForce = Vector2.Zero;
                    for (int f = 0; f < vertPoint.Forces.Count; f++)
                    {
                        sumForce += vertPoint.Forces[f];
                    }
                    vertPoint.Forces.Clear();

                    // Friction scales the carried velocity: 1 keeps it all, 0 removes it.
                    vertPoint.Position += ((vertPoint.Position - vertPoint.OldPosition) * vertPoint.Friction) + ((vertPoint.Acceleration + sumForce) * deltaTime * deltaTime);
                    vertPoint.OldPosition = oldPos;
                }

                for (int i = 0; i < constraintSolves; i++)
                {
                    for (int k = 0; k < obj.VerletPoints.Length; k++)
                    {
                        VerletPoint vertPoint = obj.VerletPoints[k];

                        for (int m = vertPoint.Constraints.Count - 1; m >= 0; m--)
                            vertPoint.Constraints[m].Solve();
                    }
                }
            }

	        // Chain mesh effects follow the parent's on-screen state. The points are written in
	        // reverse, tip first: with 3 points, ChainPoints[2] is point 0 and ChainPoints[0] is
	        // point 2, each with its sine offset added. ChainPoints must have room for every
	        // point.
	        if (ent.GameObject.MeshEffects != null && ent.GameObject.MeshEffects.Count > 0)
	        {
                foreach (MeshEffect c in ent.GameObject.MeshEffects)
		        {
			        if (ent.GameObject.Parent.OffScreen)
			        {
                        if (c.Enabled)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(c);
                        }
			        }
			        else
			        {
                        if (!c.Enabled)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(c);
                        }
			        }
			        c.NumChainPoints = ent.GameObject.VerletPoints.Length;

			        for (int i = 0; i < ent.GameObject.VerletPoints.Length; i++)
                    {
				        c.ChainPoints[ent.GameObject.VerletPoints.Length-1-i] = ent.GameObject.VerletPoints[i].Position + ent.GameObject.VerletPoints[i].Offset;
                    }
		        }
	        }
        }

        /// <summary>
        /// Starts a random, non-looping animation from the skeleton whenever track 0 has no entry.
        /// </summary>
        public static void ArmDoodadUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;

            var trackEntry = obj.AnimationState.GetCurrent(0);
            if (trackEntry == null)
                obj.AnimationState.SetAnimation(0, obj.skeleton.Data.Animations[MiscFunc.mRandom.Next(obj.skeleton.Data.Animations.Count)], false);
        }

        /// <summary>
        /// The crusher counterpart of SawbladeHazardUpdate, with the same disabled timing. On
        /// restart the triple crusher picks one of three animations at random and others play
        /// "crusher"; the pistons themselves are switched by the "piston" animation event.
        /// </summary>
        public static void CrusherHazardUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float elapsedTime = (float)Engine.instance.Time;

            if (obj.HazardDisabledTime > elapsedTime)
            {
                return;
            }

            TrackEntry trackEntry = obj.AnimationState.GetCurrent(0);

            ent.EmissivesDisabled = false;

            if (Nemesis.instance.HadHazardSystem)
            {
                if (Nemesis.instance.HazardSystems.Count == 0)
                {
                    ent.EmissivesDisabled = true;

                    if (trackEntry == null || trackEntry.Animation.Name != "disabled")
                    {
                        obj.AnimationState.SetAnimation(0, "disabled", true);
                        obj.HazardDisabledTime = elapsedTime + .5f;
                    }

                    if (obj.HazardDisabledTime < elapsedTime)
                    {
                        obj.StunTime = elapsedTime + .1f;
                    }
                }
                else
                {
                    if (obj.HazardDisabledTime < elapsedTime && obj.StunTime < elapsedTime && trackEntry.Animation.Name == "disabled")
                    {
                        if (obj.Class.Type == GameObjectType.CRUSHER_TRIPLE)
                        {
                            string[] anims = new string[] { "crusher_01", "crusher_02", "crusher_03" };
                            obj.AnimationState.SetAnimation(0, anims[MiscFunc.mRandom.Next(anims.Length)], true);
                        }
                        else
                        {
                            obj.AnimationState.SetAnimation(0, "crusher", true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The hazard rigs' keyed events set the states their updates read, on (Int 1) or off (Int
        /// 0): "spraying" (IsSpraying: incinerator wheel and fork, stasis arm), "open" (IsOpen: the
        /// stationary incinerator), "cage_active" (CageActive: the cage generator) and "piston"
        /// (CrusherPistonEnabled of the crusher child on the bone the event's String names, or of
        /// every one when it names none).
        /// </summary>
        public static void HazardAnimationEvent(GameObject obj, Event e)
        {
            // Any nonzero Int counts as on; e.g. Int 2 sets the flag true.
            bool on = e.Int != 0;
            if (e.Name == "spraying")
                obj.IsSpraying = on;
            else if (e.Name == "open")
                obj.IsOpen = on;
            else if (e.Name == "cage_active")
                obj.CageActive = on;
            else if (e.Name == "piston")
            {
                foreach (GameObject child in obj.Children)
                {
                    // The bone name must match exactly; children of other types are left alone.
                    if (child.Class.Type == GameObjectType.CRUSHER_CHILD && (string.IsNullOrEmpty(e.String) || child.BoneToFollow.Data.Name == e.String))
                        child.CrusherPistonEnabled = on;
                }
            }
        }

        /// <summary>
        /// Every 5 to 10 s plays one random animation whose name contains "fidget", then loops
        /// "idle". The skeleton needs at least one such animation, as an empty list cannot be
        /// indexed.
        /// </summary>
        public static void PlayershipDoodadUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float elapsedTime = (float)Engine.instance.Time;

            if (obj.NextAbility < elapsedTime)
            {
                List<Spine.Animation> anims = new List<Spine.Animation>(10);

                foreach(Spine.Animation anim in obj.skeleton.Data.Animations)
                {
                    if(anim.Name.Contains("fidget"))
                    {
                        anims.Add(anim);
                    }
                }

                obj.AnimationState.SetAnimation(0, anims[MiscFunc.mRandom.Next(anims.Count)], false);
                obj.AnimationState.AddAnimation(0, "idle", true, 0f);

                obj.NextAbility = elapsedTime + MiscFunc.RandomBetween(5, 10);
            }
        }

        /// <summary>
        /// Removes the object once track 0 has no entry, so it lasts as long as its animation stays
        /// on that track.
        /// </summary>
        public static void PlayershipPlayerUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            TrackEntry trackEntry = ent.AnimationState.GetCurrent(0);

            if (trackEntry == null)
            {
                Engine.instance.RemoveEntity(obj);
            }
        }

        /// <summary>
        /// A bee hive that opens when it sees a target, with the same first-visible search as the
        /// cage generator but using BeeHiveRadius. It opens only from "idle_close" and while
        /// NextAbility is zero; closing is not handled here.
        /// </summary>
        public static void BeeHiveUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            float sightRange = obj.Class.BeeHiveRadius;

            float elapsedTime = (float)Engine.instance.Time;
            bool findRay = ent.NextFindEnemyRayCast < elapsedTime;
            TrackEntry trackEntry = null;
            OFunc.InitSearchTargets(ent);
            if (ent.StunTime > elapsedTime)
            {
                return;
            }

            if(findRay)
            {
                obj.FindCharacter = null;
                //Determine if enemy is in sight range
                obj.CanSeeTarget = false;

                foreach (SearchTarget st in ent.SearchTargets)
                {
                    if (ItemsFunc.HasPowerup(st.Character, PowerupEffectType.Invisible))
                    {
                        continue;
                    }

                    //Inside sight range?
                    bool inside = Vector2.Distance(obj.Position, st.Character.Position) < sightRange;
                    bool line = false;

                    st.FocusRay = Engine.instance.Raycast(obj.Position, st.Character.Position, obj.Body, st.Character.Body);

                    obj.NextFindEnemyRayCast = elapsedTime + .5f;

                    if (st.FocusRay == Vector2.Zero)
                        line = true;

                    //Inside range, and visible
                    if (inside && line)
                    {
                        obj.FindCharacter = st.Character;
                        obj.CanSeeTarget = true;
                        break;
                    }
                }
            }

            if (obj.FindCharacter != null && obj.NextAbility == 0)
            {
                trackEntry = obj.AnimationState.GetCurrent(0);
                if (trackEntry != null && trackEntry.Animation.Name == "idle_close")
                {
                    //Animate opening
                    obj.AnimationState.SetAnimation(0, "open", false);
                    obj.AnimationState.AddAnimation(0, "idle_open", true, 0f);
                }
            }
        }

        public static void MuleUpdate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            Character nearestEnemy = null;
            float minDist = float.MaxValue;

            float elapsedTime = (float)Engine.instance.Time;

            // Once no children remain the mule gibs and removes itself, once.
            if (obj.Children.Count == 0)
            {
                if (!obj.Removed)
                {
                    SpineFunc.Gib(obj);
                    Engine.instance.RemoveEntity(obj);
                }
                return;
            }

            // The nearest non-invisible target is picked by distance alone, without a line test.
            OFunc.InitSearchTargets(ent);
            foreach (SearchTarget st in ent.SearchTargets)
            {
                if (ItemsFunc.HasPowerup(st.Character, PowerupEffectType.Invisible))
                {
                    continue;
                }
                float chardist = Vector2.Distance(st.Character.Position, obj.Position);
                if (chardist < minDist)
                {
                    nearestEnemy = st.Character;
                    minDist = chardist;
                }
            }

            // Every second, when that target is within 60, a ray confirms the line before it is
            // held. FindCharacter is cleared whenever this check runs; if the target is farther
            // than 60 the deadline is not moved, so the check repeats on each call.
            if (obj.NextStationaryRayCast < elapsedTime && nearestEnemy != null)
            {
                obj.FindCharacter = null;
                //Determine if enemy is in sight range
                if (Vector2.Distance(obj.Position, nearestEnemy.Position) < 60)
                {
                    bool line = false;

                    obj.FocusRay = Engine.instance.Raycast(obj.Position, nearestEnemy.Position, obj.Body, nearestEnemy.Body);

                    obj.NextStationaryRayCast = elapsedTime + 1f;

                    if (obj.FocusRay == Vector2.Zero)
                        line = true;

                    //Inside range, and visible
                    if (line)
                    {
                        obj.FindCharacter = nearestEnemy;
                    }
                }
            }

            if (obj.FindCharacter != null)
            {
                // WEAPON_2 fires if LastItemFired is WEAPON_1, otherwise WEAPON_1, so the two
                // alternate if Fire records the item it fired.
                if (obj.LastItemFired == obj.Inventory.Items[InventorySlot.WEAPON_1])
                {
                    WeaponsFunc.Fire(obj, obj.Inventory.Items[InventorySlot.WEAPON_2]);
                }
                else
                {
                    WeaponsFunc.Fire(obj, obj.Inventory.Items[InventorySlot.WEAPON_1]);
                }
            }
        }

        /// <summary>
        /// Aims each bone named in BoneTargets at the held target.
        /// </summary>
        public static void MuleAnimationRotate(Entity ent)
        {
            GameObject obj = ent.GameObject;
            if (obj.FindCharacter == null)
            {
                return;
            }

            foreach(string name in obj.BoneTargets)
            {
                Bone bone = obj.skeleton.FindBone(name);

                Vector2 bonePos = SpineFunc.GetBonePosition(obj, bone);

                Vector2 dif = obj.FindCharacter.Position - bonePos;
                // The angle is the negated world angle to the target, plus the object rotation,
                // minus pi/2. Example: a target straight along +x with rotation 0 gives -pi/2,
                // stored as -90 degrees. A vertical flip maps r to -r - pi, and a horizontal flip
                // then negates the result.
                float rotation = -(float)Math.Atan2(dif.Y, dif.X) + obj.Rotation - MathHelper.PiOver2;

                if (obj.FlipVertical)
                {
                    rotation = -rotation - MathHelper.Pi;
                }

                if (obj.FlippedHorizontal)
                {
                    rotation = -rotation;
                }

                bone.Rotation = MathHelper.ToDegrees(rotation);
            }
        }
    }
}
