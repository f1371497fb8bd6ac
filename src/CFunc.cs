/*
 * Runs the characters of a physics-driven game: contact filtering, deferred collision results,
 * damage and death, per-frame skeleton aiming, melee hit bodies and per-frame upkeep. The contact
 * handlers run during the physics step and only decide whether a pair touches. When a hit matters,
 * they queue an OnCollision record (result function, both fixtures, point, normal) on
 * Engine.instance.OnCollision, and CharacterOnCollisionResult or WeaponHitOnCollisionResult later
 * applies damage, forces and effects through Hurt and OFunc.ObjectDamage. Hurt only lowers health.
 * Death is finished by Die, which Update reaches through the character's Die member or DieAt.
 * Timers throughout are absolute times compared against Engine.instance.Time.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Audio;
using Spine;
using Medusa.Physics.Common;
using Medusa.Physics.Dynamics;
using ProjectMercury.Emitters;


namespace Medusa
{
/// <summary>
/// Stateless static helpers; all state lives on the Character, Entity and InventoryItem objects
/// passed in and on the engine and screen-manager singletons.
/// </summary>
class CFunc
{
    /// <summary>
    /// Contact handler for a character's fixture: fixtureA always belongs to the character (its
    /// UserData resolves to a Character) and fixtureB to whatever it touched. Returning false drops
    /// the contact; returning true keeps it and queues CharacterOnCollisionResult with the contact
    /// point and a normal oriented away from the character.
    /// </summary>
    public static bool CharacterOnCollision(Fixture fixtureA, Fixture fixtureB, Medusa.Physics.Dynamics.Contacts.Contact Contact)
    {
        Character Owner = fixtureA.Body.UserData.Character;
        Entity E = fixtureB.Body.UserData;
        //Prevent self intersection on linked chars
        if (Owner == E)
        {
            return false;
        }
        // Only the owner's own class flag is tested here against the other entity's team; the
        // other character's flag is checked separately below, so either side can opt out of
        // same-team contact.
        if (Owner.Class.IgnoreSameTeamCollision && Owner.Team == E.Team)
        {
            return false;
        }
        Character otherChar;
        //Prevent certain character from intersections
        if(E.Type == EntityType.CHARACTER)
        {
            otherChar = E.Character;
            // DashTime is an absolute end time, so a Pyro on either side passes through other
            // characters until that moment.
            if(Owner.Class.PlayerType == PlayerType.Pyro && Owner.CharPlayer.DashTime > Engine.instance.Time)
            {
                return false;
            }
            if(otherChar.Class.PlayerType == PlayerType.Pyro && otherChar.CharPlayer.DashTime > Engine.instance.Time)
            {
                return false;
            }
            if (otherChar.Class.IgnoreSameTeamCollision && otherChar.Team == Owner.Team)
            {
                return false;
            }
        }
            
        // Get World manifold.
        Vector2 normal;
        FixedArray2<Vector2> points;
        // The manifold normal points from the contact's FixtureA to its FixtureB; when this
        // character's fixture is the contact's B side it is negated, so Norm always points from
        // the character toward the other body.
        Contact.GetWorldManifold(out normal, out points);
            //Is it MINE?
            if (fixtureA != Contact.FixtureA)
                normal = -normal;
            // A contact point of exactly (0,0) is treated as missing and replaced by the
            // character's body position, so effects and forces triggered later still get a usable
            // location.
            if (points[0] == Vector2.Zero)
            {
                points[0] = fixtureA.Body.Position;
            }
            
            // Nothing is damaged or pushed here; the record carries the point and normal so the
            // result function can do that work outside the physics callback.
            Engine.instance.OnCollision.Add(new OnCollision
            {
                ResultFunction = CharacterOnCollisionResult,
                fixA = fixtureA,
                fixB = fixtureB,
                Position = points[0],
                Norm = normal,
            });
        
        // The contact is kept even though its effects are deferred, so the bodies still collide
        // physically.
        return true;
    }
    /// <summary>
    /// Applies a queued character contact. Four checks run in sequence and can all fire for the
    /// same contact: contact damage to other teams, grapple damage when a grappled character slams
    /// into something, DamageOnNextContact damage, and a melee strike in progress. Each damage path
    /// routes characters to Hurt and objects to OFunc.ObjectDamage; entities of any other type take
    /// no damage.
    /// </summary>
    public static void CharacterOnCollisionResult(Fixture fixtureA, Fixture fixtureB, Vector2 Position, Vector2 Norm)
    {
        Character Owner = fixtureA.Body.UserData.Character;
        Entity E = fixtureB.Body.UserData;
        
        // DamageOnContact of 0 turns contact damage off entirely; same-team entities never take
        // it.
        if (Owner.Class.DamageOnContact > 0 && E.Team != Owner.Team)
        {
            // A deactivated sawblade is harmless, so contact damage stops early, but the grapple,
            // next-contact and melee checks below still run.
            if (Owner.Class.Type == CharacterType.Sawblade && Owner.AnimState == AnimState.DEACTIVE)
            {
                return;
            }
            // A shield with an owner passes the push to its owner's body, applied without a point
            // so it adds no spin. Anything else is pushed at the contact point and loses air
            // control for DamageOnContactNoAirControlTime unless it holds the DensityMod powerup.
            // For example, at Time 10 with 0.75 its NoAirControlTime becomes 10.75.
            if (Owner.Class.DamageOnContactForce > 0)
            {
                if (Owner.Class.Type == CharacterType.Sawblade)
                {
                    Engine.instance.PlaySound("Combat_M_SawBlade_WallHit", Owner);
                    Particles.GameParticles["_new_hit_spark"].Trigger(Position,true);
                }
                if (E.Type == EntityType.OBJECT && E.GameObject.Class.Type == GameObjectType.SHIELD && E.Owner != null)
                {
                    E.Owner.Body.ApplyForce(Owner.Class.DamageOnContactForce * Norm);
                }
                else
                {
                    E.Body.ApplyForce(Owner.Class.DamageOnContactForce * Norm, Position);
                    if (Owner.Class.DamageOnContactNoAirControlTime > 0 && !ItemsFunc.HasPowerup(E, PowerupEffectType.DensityMod))
                    {
                        E.NoAirControlTime = Engine.instance.Time + Owner.Class.DamageOnContactNoAirControlTime;
                    }
                }
            }
            if (E.Type == EntityType.CHARACTER)
            {
                CFunc.Hurt(E.Character, Owner, Position, Owner.Class.DamageOnContact, Norm);
            }
            else if (E.Type == EntityType.OBJECT)
            {
                OFunc.ObjectDamage(E.GameObject, Owner.Class.DamageOnContact, Position, Norm);
            }

        }
        // A grappled character with GrappleDamageOnSolidContact is hurt by its own impact, and
        // whatever it hit takes the same GrappleDamage. Both hits are credited to the grappler as
        // attacker.
        if (Owner.GrappledBy != null && Owner.GrappledBy.GrappleDamageOnSolidContact)
        {
            CFunc.Hurt(Owner, Owner.GrappledBy, Position, Owner.GrappledBy.GrappleDamage, Norm);
            if (E.Type == EntityType.CHARACTER)
            {
                CFunc.Hurt(E.Character, Owner.GrappledBy, Position, Owner.GrappledBy.GrappleDamage, Norm);
            }
            else if (E.Type == EntityType.OBJECT)
            {
                OFunc.ObjectDamage(E.GameObject, Owner.GrappledBy.GrappleDamage, Position, Norm);
            }
        }
        // The flag is not cleared here, so every contact while it is set deals Owner.GrappleDamage
        // to both sides with no attacker recorded. Update clears it once
        // DisableDamageOnNextContactAt passes, if that time is nonzero.
        if (Owner.DamageOnNextContact)
        {
            CFunc.Hurt(Owner, null, Position, Owner.GrappleDamage, Norm);
            if (E.Type == EntityType.CHARACTER)
            {
                CFunc.Hurt(E.Character, null, Position, Owner.GrappleDamage, Norm);
            }
            else if(E.Type == EntityType.OBJECT)
            {
                OFunc.ObjectDamage(E.GameObject, Owner.GrappleDamage, Position, Norm);
            }
        }
        // Forwards the same contact as a melee hit. WeaponHitOnCollisionResult first looks for an
        // item whose WeaponHitBody is this body and otherwise falls back to ActiveMeleeWeapon.
        if(Owner.ActiveMeleeWeapon != null && Owner.ActiveMeleeWeapon.MeleeStrike)
        {
            WeaponHitOnCollisionResult(fixtureA, fixtureB, Position, Norm);
        }
        
    }
    /// <summary>
    /// Arms a custom animation by storing its name and restriction flags on the character; an
    /// unknown name only logs to the dev console and leaves every field untouched. It also cancels
    /// all melee strikes, lets forces act on the body again, and sets CustomAnimationTime to now
    /// plus the animation length plus the blend time from the animation currently on track 0, or
    /// the default mix if track 0 is empty. Example: Time 50, duration 1.2 and mix 0.2 give 51.4.
    /// </summary>
    public static void SetCustomAnimation(Character C, string Animation, bool AllowMovement = false, bool NoTarget = false, bool NoAttacking = false, bool NoAiming = false, bool Looping = false)
    {
        var anim = C.skeleton.Data.FindAnimation(Animation);
        if (anim == null)
        {
            Engine.instance.AddDevConsoleText("Could not find custom animation: " + Animation);
            return;
        }
        C.CustomAnimation = Animation;
        C.CustomAnimationAllowMovement = AllowMovement;
        C.CustomAnimationNoAttacking = NoAttacking;
        C.CustomAnimationNoTarget = NoTarget;
        C.CustomAnimationNoAiming = NoAiming;
        C.CustomAnimationLooping = Looping;
        // Once CustomAnimationTime passes, Update keeps performing this reset every frame.
        foreach (InventoryItem i in C.Inventory.Items.Values)
        {
            i.MeleeStrike = false;
        }
        C.Body.IgnoreForces = false;
        float mix = C.AnimationStateData.DefaultMix;
        if (C.AnimationState.GetCurrent(0) != null)
        {
            mix = C.AnimationStateData.GetMix(C.AnimationState.GetCurrent(0).Animation, anim);
        }
        C.CustomAnimationTime = Engine.instance.Time + anim.Duration + mix;
        // The AI aiming lock is only overwritten when it has already expired; a lock that is still
        // running is left as it is, whether it ends before or after the animation.
        if (NoAiming)
        {
            if (C.NoAIAimingTime < Engine.instance.Time)
            {
                C.NoAIAimingTime = C.CustomAnimationTime;
            }
        }
    }
    /// <summary>
    /// Per-frame pose update for humanoid skeletons. It first eases AimRotationMix toward a target,
    /// then takes one of three branches. Player space mode sets the root bone from movement
    /// direction and returns early. Wall-mounted characters pin their rotation. Everyone else gets
    /// the full path: local aim angle, horizontal flip, per-bone rotation, root-bone rotation,
    /// torque toward the focus, and gun-slot swaps.
    /// </summary>
    public static void HumanoidAnimationRotate(Entity Ent)
    {
        Character Owner = Ent.Character;
        // Lerp with 0.01 closes 1% of the remaining gap per call; from 0 toward 1 that is 0.01,
        // then 0.0199, and so on. AI in combat converges ten times faster with 0.1.
        if (Owner.Player)
        {
            if (Owner.CharPlayer.Spacemode)
            {
                Owner.AimRotationMix = MathHelper.Lerp(Owner.AimRotationMix, 0, 0.01f);
            }
            else
            {
                Owner.AimRotationMix = MathHelper.Lerp(Owner.AimRotationMix, 1, 0.01f);
            }
        }
        else
        {
            if (Owner.AIState != AIState.COMBAT)
            {
                Owner.AimRotationMix = MathHelper.Lerp(Owner.AimRotationMix, 0.25f, 0.01f);
            }
            else
            {
                Owner.AimRotationMix = MathHelper.Lerp(Owner.AimRotationMix, 1f, 0.1f);
            }
        }
        // In space mode the ship faces its velocity once speed exceeds 5; at lower speed the last
        // MovementRotation is kept, so the ship holds its heading while drifting.
        if (Owner.Player && Owner.CharPlayer.Spacemode)
        {
            if(Owner.Body.LinearVelocity.Length() > 5f)
            {
                Owner.skeleton.FlipX = Owner.FocusDistance.X < 0;
                Owner.FacingLeft = Owner.skeleton.FlipX;
                Vector2 direction = Vector2.Normalize(Owner.Body.LinearVelocity);
                // A non-finite direction is zeroed so it cannot contaminate the smoothed
                // MovementRotation.
                if (Single.IsNaN(direction.X) || Single.IsInfinity(direction.X))
                {
                    direction = Vector2.Zero;
                }
                Owner.MovementRotation = MiscFunc.Lerp(Owner.MovementRotation, direction, 0.9f);
                // -Atan2(); because the game uses -Y as up. Duh!
                float radians = (float)(Math.Atan2(-Owner.MovementRotation.Y, Owner.MovementRotation.X));
                // The skeleton is flipped whenever facing left, so the root angle is mirrored to
                // 180 - degrees. Example: heading (1,0) gives 0 degrees, or 180 when facing left;
                // heading (0,-1), which is screen-up, gives 90 either way.
                Owner.CharPlayer.ShipRotation = -radians;
                float degrees = MathHelper.ToDegrees(radians);
                Owner.skeleton.RootBone.Rotation = degrees;
                if (Owner.FacingLeft)
                {
                    Owner.skeleton.RootBone.Rotation = -degrees+180;
                    
                }

                // Space mode drives the visuals only through the root bone, so the physics body is
                // kept unrotated.
                Owner.Body.Rotation = 0f; //just in case I changed it elsewhere, this way I don't need to worry about it
                return;
            }
            else
            {
                float radians = (float)(Math.Atan2(-Owner.MovementRotation.Y, Owner.MovementRotation.X));
                Owner.CharPlayer.ShipRotation = -radians;
                float degrees = MathHelper.ToDegrees(radians);
                Owner.skeleton.RootBone.Rotation = degrees;
                if (Owner.FacingLeft)
                {
                    Owner.skeleton.RootBone.Rotation = -degrees + 180;
                    
                }

                Owner.Body.Rotation = 0f; //just in case I changed it elsewhere, this way I don't need to worry about it
                return;
            }
        }

        if (Owner.State == CharacterState.ON_WALL)
        {
            // A wall-mounted character is fixed a quarter turn back from StartRotation, and the
            // root bone gets the matching angle in degrees with the sign undone. Flipping is
            // cleared, so wall characters are never mirrored.
            Owner.Body.Rotation = Owner.StartRotation - MathHelper.PiOver2;
            Owner.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Owner.Body.Rotation);

            Owner.skeleton.FlipX = false;
            Owner.FacingLeft = false;
        }
        else
        {
            // The focus offset is rotated into the body's own frame so aim angles are measured
            // relative to the tilted body. A NaN result falls back to aiming straight right.
            Vector2 LocalFocus = ProjectMercury.Util.RotateZ(Owner.FocusDistance,-Owner.Body.Rotation);
            if (Single.IsNaN(LocalFocus.X)) {
                LocalFocus = new Vector2(1,0);
            }
            // While air control is lost, or during a custom animation that forbids aiming, the
            // previous local focus is reused so the aim freezes. Otherwise the new value is stored
            // for those moments.
            if (Owner.NoAirControlTime > Engine.instance.Time)
            {
                LocalFocus = Owner.LastLocalFocus;
            }
            else
            {
                if (Owner.AnimState == AnimState.CUSTOM && Owner.CustomAnimationNoAiming)
                {
                    LocalFocus = Owner.LastLocalFocus;
                }
                else
                {
                    Owner.LastLocalFocus = LocalFocus;
                }
                
            }
            double rotation;
            // -Y is up, hence atan2(-Y, X). Non-Slimers flip when aiming left and mirror X so the
            // angle is relative to the facing side. Example: focus (-3,-3) flips and yields
            // atan2(3,3) = π/4 instead of 3π/4. Slimers keep the full angle and never change FlipX
            // or FacingLeft here.
            if (Owner.Class.Type == CharacterType.Slimer)
            {
                rotation = Math.Atan2(-LocalFocus.Y, LocalFocus.X);
            }
            else
            {
                Owner.skeleton.FlipX = LocalFocus.X < 0;
                rotation = Math.Atan2(-LocalFocus.Y, LocalFocus.X);
                if (Owner.skeleton.FlipX)
                {
                    rotation = Math.Atan2(-LocalFocus.Y, -LocalFocus.X);
                }
                Owner.FacingLeft = Owner.skeleton.FlipX;
            }

            //BONE ROTATIONS AND OFFSET

            foreach (Bone b in Owner.skeleton.Bones)
            {
                // The optional per-character hook sees each bone and the aim angle before the
                // final rotation is assembled from the bone's fields below.
                if (Owner.BoneRotation != null)
                {
                    Owner.BoneRotation(Owner, b, rotation);
                }
                if (Owner.AnimState == AnimState.CUSTOM)
                {
                    // Zeroing here means nothing is added to the offset during custom animations;
                    // when facing left any remaining addition is mirrored.
                    b.SpeedAddition = 0f; //no spacer while custoim animations
                }
                if (Owner.FacingLeft)
                {
                    b.SpeedAddition = -b.SpeedAddition;
                }
                // BoneOffsets accumulates SpeedAddition on every call, so a nonzero addition keeps
                // growing the offset. Both offset dictionaries must hold every bone name, or the
                // indexer throws. Final rotation example: original 10, LookRotation 40, mix 0.5
                // and offset 3 give 33.
                Owner.BoneOffsets[b.Data.Name] += b.SpeedAddition;
                b.Rotation = b.RotationOriginal + (b.LookRotation * Owner.AimRotationMix) + Owner.BoneOffsets[b.Data.Name];
                b.X = b.X_original + Owner.BonePosOffsets[b.Data.Name].X;
                b.Y = b.Y_original + Owner.BonePosOffsets[b.Data.Name].Y;
            }

            //BODY ROTATION
            float Rot = MathHelper.ToDegrees(-Owner.Body.Rotation);
            // The root bone takes the body rotation in degrees with the sign undone, negated again
            // whenever FacingLeft differs from OriginalFlipX, so a mirrored skeleton still tilts
            // with the body.
            if (Ent.OriginalFlipX)
            {
                if (!Ent.FacingLeft)
                {
                    Rot = -Rot;
                }
            }
            else
            {
                if (Ent.FacingLeft)
                {
                    Rot = -Rot;
                }
            }
            Owner.skeleton.RootBone.Rotation = Rot;

            // Leaving here while air control is lost skips the torque, the gun swap and the
            // PreviousFacingLeft update. A flip during that window therefore swaps the guns once
            // control returns.
            if (Owner.NoAirControlTime > Engine.instance.Time)
            {
                return;
            }
            
            float R = -(float)Math.Atan2(-Owner.FocusDistance.Y, Owner.FocusDistance.X);
            // The ±π shift keeps the target tilt within about a quarter turn of upright when
            // aiming left. Example: focus (-1,-1) starts at R = -3π/4 and becomes π - 3π/4 = π/4.
            // BodyRotateToFocusPercent then scales how far the body actually leans.
            if (Owner.FocusDistance.X < 0)
            {
                if (Owner.FocusDistance.Y < 0)
                {
                    R = MathHelper.Pi + R;
                }
                else
                {
                    R = -MathHelper.Pi + R;
                }
            }
            R *= Owner.Class.BodyRotateToFocusPercent;
            // WrapAngle works in radians, so angle lands in -π..π, the same unit as R.
            float angle = MathHelper.WrapAngle(Owner.Body.Rotation); // Value between -180 and 180
            float angleBetween = Math.Abs(angle - R);
            // Torque grows with the square of the error and with the body's inertia. Example:
            // inertia 2 and an error of 0.5 give 2 × 0.5 × 100 × 0.5 = 50. The sign comes from the
            // comparison below, and no torque is applied at an exact match.
            float force = Owner.Body.Inertia * angleBetween * 100 * Math.Abs(angleBetween);

            if (angle > R)
            {
                Owner.Body.ApplyTorque(-force);
            }
            else if (angle < R)
            {
               Owner.Body.ApplyTorque(force);
            }

            //SWITCH GUNS (if possible)
            if (Owner.Player && Owner.Class.PlayerType != PlayerType.Teleporter)
            {
                // On a change of facing, players other than Teleporters swap weapon attachments
                // between mirrored slots. Every class except Engineer swaps gun01 with gun03, and
                // Spy, Pyro and Enforcer also swap gun02 with gun04. These slot names must exist
                // on the skeleton, because FindSlot returns null for missing slots.
                if ((Owner.FacingLeft && !Owner.PreviousFacingLeft) || (!Owner.FacingLeft  && Owner.PreviousFacingLeft))
                {
                    if (Owner.Class.PlayerType != PlayerType.Engineer)
                    {
                        Slot Slot1 = Owner.skeleton.FindSlot("gun01");
                        Slot Slot2 = Owner.skeleton.FindSlot("gun03");
                        
                        Attachment backup1 = Slot1.Attachment;
                        Attachment backup2 = Slot2.Attachment;

                        Slot1.Attachment = backup2;
                        Slot2.Attachment = backup1;
                    }
                    if (Owner.Class.PlayerType == PlayerType.Spy || Owner.Class.PlayerType == PlayerType.Pyro || Owner.Class.PlayerType == PlayerType.Enforcer)
                    {
                        Slot Slot1 = Owner.skeleton.FindSlot("gun02");
                        Slot Slot2 = Owner.skeleton.FindSlot("gun04");

                        Attachment backup1 = Slot1.Attachment;
                        Attachment backup2 = Slot2.Attachment;

                        Slot1.Attachment = backup2;
                        Slot2.Attachment = backup1;

                    }
                }
            }
            // Stored for the next frame's facing-change test.
            Owner.PreviousFacingLeft = Owner.FacingLeft;
        }
    }
    /// <summary>
    /// Pre-contact filter: false means the pair never generates a contact. Rules are checked in
    /// order and the first match wins. A shield object returns true before the later exclusions,
    /// and the Player class returns true before the final door, debris and destroyable exclusion,
    /// which therefore applies only to non-player classes.
    /// </summary>
    public static bool CharacterBeforeCollision(Fixture fixtureA, Fixture fixtureB)
    {
        Character Owner = fixtureA.Body.UserData.Character;
        Entity E = fixtureB.Body.UserData;
        
        // A body whose UserData is null has no entity and never collides with characters.
        if (E == null)
        {
            return false;
        }

        // Swarmers pass through system objects and their children, and through characters unless
        // those are armed with DamageOnNextContact; melee hit bodies are exempt from this rule.
        if (Owner.Class.Swarmer)
        {
            if (!fixtureB.Body.IsMelee)
            {
                if (E.Type == EntityType.OBJECT)
                {
                    if (E.GameObject.Class.System || E.GameObject.Class.Type == GameObjectType.SYSTEM_CHILD)
                    {
                        return false;
                    }
                }
                else if (E.Type == EntityType.CHARACTER)
                {
                    if (!E.Character.DamageOnNextContact)
                    {
                        return false;
                    }
                }
            }
        }
        if (Owner.Class.IgnoreSystemCollision && E.GameObject != null)
        {
            if (E.GameObject.Class.System || E.GameObject.Class.Type == GameObjectType.SYSTEM_CHILD)
            {
                return false;
            }
        }
        // A character with a dedicated wall fixture collides with the world only through it, and
        // with everything else only through its other fixtures.
        if (Owner.WallHitFixture != null)
        {
            if (E.Type == EntityType.WORLD)
            {
                if (fixtureA != Owner.WallHitFixture)
                {
                    return false;
                }
            }
            else
            {
                if (fixtureA == Owner.WallHitFixture)
                {
                    return false;
                }
            }
        }
        if(Owner.Class.Type == CharacterType.Player && ScreenManager.instance.NoClip)
        {
            return false;
        }
        // Player characters never collide with each other.
        if (Owner.Player && E.Character != null && E.Character.Player)
        {
            return false;
        }
        // Tankers pass through the world, non-player characters, system objects and children of
        // system objects. Juggernauts and Bees pass through the world and the same system objects
        // but still hit characters.
        if (Owner.Class.Type == CharacterType.Tanker)
        {
            if (E.Type == EntityType.CHARACTER && !E.Character.Player)
            {
                return false;
            }
            if (E.Type == EntityType.WORLD)
            {
                return false;
            }
            if (E.Type == EntityType.OBJECT && (E.GameObject.Class.System || (E.GameObject.Parent != null && E.GameObject.Parent.Type == EntityType.OBJECT && E.GameObject.Parent.GameObject.Class.System)))
            {
                return false;
            }
        }
        else if (Owner.Class.Type == CharacterType.Juggernaut || Owner.Class.Type == CharacterType.Bee)
        {
            if (E.Type == EntityType.WORLD)
            {
                return false;
            }
            else if (E.Type == EntityType.OBJECT)
            {
                if (E.GameObject.Class.System || (E.GameObject.Parent != null && E.GameObject.Parent.Type == EntityType.OBJECT && E.GameObject.Parent.GameObject.Class.System))
                {
                    return false;
                }
            }
        }
        // A character in RETURN state passes through its own team.
        if (Owner.AIState == AIState.RETURN)
        {
            if (E.Type == EntityType.CHARACTER && E.Character.Team == Owner.Team)
            {
                return false;
            }
        }
        if (E.Type == EntityType.OBJECT)
        {
            GameObject o = E.GameObject;
            // Invisible walls flagged CollideNonPlayer let players and the listed flying classes
            // through.
            if (o.Class.Type == GameObjectType.INVISIBLEWALL && o.Class.CollideNonPlayer)
            {
                if (Owner.Player)
                {
                    return false;
                }
                if (Owner.Class.Type == CharacterType.HelperDrone || Owner.Class.Type == CharacterType.Juggernaut || Owner.Class.Type == CharacterType.Viper || Owner.Class.Type == CharacterType.Leviathan || Owner.Class.Type == CharacterType.Bee)
                {
                    return false;
                }
            }

            // A character never collides with its own objects or with objects owned by its team.
            if (o.Owner != null)
            {
                if (o.Owner == Owner)
                {
                    return false;
                }
                if (o.Owner.Team == Owner.Team)
                {
                    return false;
                }
            }
            if (o.Class.Type == GameObjectType.SHIELD)
            {
                return true;
            }
        }
        else if(E.Type == EntityType.CHARACTER)
        {
            Character C = E.Character;
            // Two off-screen characters skip collision with each other, and two teammates both
            // searching for enemies pass through each other.
            if (Owner.OffScreen && C.OffScreen)
            {
                return false;
            }
            if (Owner.Team == C.Team)
            {
                if (Owner.AIState == AIState.FINDENEMY && C.AIState == AIState.FINDENEMY)
                {
                    return false;
                }
            }
        }
        if (Owner.Class.Type == CharacterType.Player)
        {
            return true;
        }

        // Reached only by non-player classes, which ignore doors, debris and destroyables.
        if (E.Type == EntityType.OBJECT)
        {
            GameObject o = E.GameObject;
            if (o.Class.Type == GameObjectType.DOOR || o.Class.Type == GameObjectType.DEBRIS || o.Class.Type == GameObjectType.DESTROYABLE)
            {
                return false;
            }
        }

        return true;
    }
    /// <summary>
    /// Finishes a character's death. It returns early while a death animation still occupies track
    /// 0, for a player once the Nemesis has no cores outside the finale, and for a character
    /// already marked Dead. Otherwise it sets Dead first, so repeated calls stop at that check. It
    /// then gibs (except Bees), updates the campaign's kill or death count and graph, plays
    /// class-specific effects, drops any shield, applies the Marked heal, and removes the entity.
    /// </summary>
    public static void Die(Entity Ent)
    {
        Character Owner = Ent.Character;
        Campaign cam = ScreenManager.instance.CurrentCampaign;
        // Hurt sets DEATH_ANIM when health runs out and the class has a death animation; this
        // return defers the death until track 0 is empty, so a later call completes it.
        if (Owner.State == CharacterState.DEATH_ANIM && Owner.AnimationState.GetCurrent(0) != null)
        {
            return;
        }
        if (Owner.Player && Nemesis.instance != null)
        {
            if (Nemesis.instance.Cores.Count == 0 && !ScreenManager.instance.CurrentCampaign.Finale)
            {
                return;
            }
        }
        if (Owner.Dead)
        {
            return;
        }
        Owner.Dead = true;
        if (Owner.Class.Type != CharacterType.Bee)
        {
            SpineFunc.Gib(Ent);
        }
        if (Owner.Class.Type == CharacterType.Player)
        {
            // A dead player leaves a ship object at its position; the death is also recorded
            // against campaign time for the graph.
            GameObject obj = new GameObject();
            obj.Classfile = "Special\\playership_player";
            obj.Position = Owner.Position;
            Engine.instance.AddEntity(obj);
            
            cam.Deaths++;
            cam.DeathsGraphData.Add(new GraphData((float)cam.TotalGameTime, (float)cam.Deaths));
        }
        else
        {
            // Kills are not counted once the game has ended.
            if(!CryptarkGame.instance_crypt.EndedGame)
            {
                cam.Kills++;
                cam.KillsGraphData.Add(new GraphData((float)cam.TotalGameTime, (float)cam.Kills));
            }
        }
        // A level opened from the command line has no enemy and no objectives.
        if(Owner.Class.Type == CharacterType.Juggernaut && ScreenManager.instance.LastEnemyOption != null)
        {
            foreach (AdditionalObjective o in ScreenManager.instance.LastEnemyOption.Objectives)
            {
                if (o.ObjectiveType == ObjectiveType.KillJugs)
                {
                    o.KillCount++;
                    // The kill-Juggernauts objective completes at its fifth kill; Complete is
                    // recomputed on every Juggernaut death.
                    if (o.KillCount >= 5)
                    {
                        o.Complete = true;
                    }
                    else
                    {
                        o.Complete = false;
                    }
                }
            }
        }
        if (Owner.Class.Type == CharacterType.Player)
        {
            string ConsoleText = "Player Died";
            if (Owner.LastAttacker != null)
            {
                if (Owner.LastAttacker.Type == EntityType.CHARACTER)
                {
                    ConsoleText += "- from " + Owner.LastAttacker.Character.Class.DisplayName;
                }
                else if (Owner.LastAttacker.Type == EntityType.OBJECT)
                {
                    ConsoleText += "- from " + Owner.LastAttacker.GameObject.Class.Displayname;
                }
            }
            Engine.instance.AddDevConsoleText(ConsoleText, true);

            AnalyticsManager.Instance.AddEvent("Ingame", "Die", ConsoleText, null);
            Particles.GameParticles["_new_death_player"].Trigger(Owner.Position);
            // The death menu is scheduled 4 seconds ahead on TotalGameTime rather than on Time.
            CryptarkGame.instance_crypt.TimeToShowDeathMenu = Engine.instance.TotalGameTime + 4d;
        }
        else if (Owner.Class.Type == CharacterType.Tanker)
        {
            // A dying Tanker breaks its proxy system in the Nemesis and removes the proxy entity.
            Nemesis.instance.SystemBreak(Owner.TankerSystemProxy);
            Engine.instance.RemoveEntity(Owner.TankerSystemProxy);
        }
        else if (Owner.Class.Type == CharacterType.Bee)
        {
            Particles.GameParticles["_new_death_debris"].Trigger(Owner.Position);
            Engine.instance.PlaySound("FX_M_RepairSystem_Drones_Explode", Owner);
        }
        else if (Owner.Class.Type == CharacterType.Blacksuit || Owner.Class.Type == CharacterType.Pirate)
        {
            Engine.instance.PlaySound("gib", Owner);
            Particles.GameParticles["_new_death_player"].Trigger(Owner.Position);
        }
        else
        {
            Particles.GameParticles["_new_death_enemy"].Trigger(Owner.Position);
            Engine.instance.PlaySound("Combat_M_Enemy_DeathExplode", Owner);
        }
        if (Owner.CurrentShield != null)
        {
            WeaponsFunc.DeactivateShield(Owner.CurrentShield.ShieldObject);

        }
        // A Marked victim heals its last attacking character by the last projectile's HealAmount,
        // capped at the player's armor level or the class health for non-players. Example: health
        // 4, heal 3 and armor 5 give 5. The floating text shows the full HealAmount even when the
        // cap cut it.
        if (ItemsFunc.HasPowerup(Owner, PowerupEffectType.Marked))
        {
            if (Owner.LastProjectileHit != null)
            {
                if (Owner.LastAttacker != null)
                {
                    if (Owner.LastAttacker.Type == EntityType.CHARACTER)
                    {
                        Character C = Owner.LastAttacker.Character;
                        if (C.Player)
                        {
                            C.Health = Math.Min(C.Health + Owner.LastProjectileHit.Class.HealAmount, (float)ScreenManager.instance.CurrentCampaign.GetActivePlayerProperties(C).ArmorLevel);
                        }
                        else
                        {
                            C.Health = Math.Min(C.Health + Owner.LastProjectileHit.Class.HealAmount, C.Class.Health);
                        }

                        Hud.instance.AddCharacterText(Owner.LastAttacker.Character, "+" + Owner.LastProjectileHit.Class.HealAmount + " Health", 3);

                    }
                }
            }
        }
        // DEAD stops Update from calling Die again; the entity is removed before the Slimer's gib
        // spawns at its last position.
        Owner.State = CharacterState.DEAD;
        Engine.instance.RemoveEntity(Owner);
        if (Owner.Class.Type == CharacterType.Slimer)
        {
            Engine.instance.SpawnObject("Liquid\\slimergib",Owner.Position);
        }
    }
    /// <summary>
    /// Applies a hit to a character. It returns with no effect for a player while the Nemesis has
    /// no cores outside the finale, behind an on-screen full shield, during an invulnerable melee
    /// strike, or while IgnoreHitsTime is running. Otherwise it records the attacker, lowers
    /// health, plays throttled hit feedback, and starts a death animation once health reaches zero;
    /// the death itself is left to Die.
    /// </summary>
    public static void Hurt(Character C, Entity Attacker, Vector2 Position, float Damage, Vector2 Normal, bool Explosion = false)
    {
        Character HealthCheck = null;
        float Now = (float)Engine.instance.Time;
        if (C.Player && !ScreenManager.instance.CurrentCampaign.Finale && Nemesis.instance != null)
        {
            if (Nemesis.instance.Cores.Count == 0)
            {
                return;
            }
        }
        if (C.CurrentShield != null)
        {
            if(C.CurrentShield.ShieldObject.Class.FullShield && !C.CurrentShield.ShieldObject.OffScreen)
            {
                return;
            }
        }
        // Damage is redirected to the character sharing its health pool. The shield check above
        // used the original character, while the strike and ignore checks below use the pool
        // owner. HealthCheck keeps the original for gamepad vibration.
        if(C.CharHealthSource != null)
        {
            HealthCheck = C;
            C = C.CharHealthSource;
        }
        if (C.ActiveMeleeWeapon != null)
        {
            if (C.ActiveMeleeWeapon.MeleeStrike)
            {
                if (C.ActiveMeleeWeapon.GameObjectClass.InvulnerableDuringStrike)
                {
                    return;
                }
            }
        }
        if (C.IgnoreHitsTime > Engine.instance.Time)
        {
            return;
        }
        if (Attacker != null)
        {
            // Only attackers whose class is not Player make the victim start searching for them;
            // the search target, last position and expiry are refreshed only when the attacker
            // changes.
            if (Attacker.Type == EntityType.CHARACTER)
            {
                if (Attacker.Character.Class.Type != CharacterType.Player)
                {
                    if (C.FindCharacter != Attacker)
                    {
                        C.FindCharacter = Attacker.Character;
                        C.FindCharacterLastPosition = Attacker.Position;
                        C.FindCharacterTime = Engine.instance.Time + C.Class.AI_SearchTime;
                    }
                }
            }
        }
        C.LastHit = Engine.instance.Time;
        C.LastAttacker = Attacker;
        // Explosions also strip air control for half a second.
        if (Explosion)
        {
            C.LastExplosionHit = Engine.instance.Time;
            C.NoAirControlTime = Engine.instance.Time + 0.5;
        }
        // Shows the health bar and registers the character once in ShowHealthEntities.
        C.ShowHealthAlpha = 5f;
        if (!Engine.instance.ShowHealthEntities.Contains(C))
        {
            Engine.instance.ShowHealthEntities.Add(C);
        }
        float BackHealth = C.Health;
        // Damage of 0.01 or less leaves health alone. God mode and an unpaid loadout restore a
        // player's health afterwards, but the hit effects below still play.
        if (Damage > 0.01f)
        {
            C.Health -= Damage;
        }
        if (ScreenManager.instance.GodMode && C.Player)
        {
            C.Health = BackHealth;
        }
        if (C.Player && !CryptarkGame.instance_crypt.LoadoutPaid)
        {
            C.Health = BackHealth;
        }
        // All hit feedback is throttled to once per 0.08 s, while the health change above is not,
        // so rapid hits still deal full damage.
        if (Engine.instance.Time >= C.NoFlashingUntil)
        {
            C.IsFlashing = true;
            C.NoFlashingUntil = (float)Engine.instance.Time + 0.08f;
            
            if (C.Class.Type == CharacterType.Player)
            {
                if (Damage > 0.01f)
                {
                    Particles.GameParticles["_new_bleed_player"].Trigger(Position);
                    Engine.instance.PlaySound("Combat_M_Player_TakeDamage", C, Position);
                    // The first hit that takes a player from at least 0.2 to below 1 starts a 4 s
                    // slow-motion, plays the hull warning and grants 0.7 s of immunity. Health at
                    // or below zero is raised to 0.1. Example: health 2 and damage 5 give -3,
                    // which becomes 0.1. AllowSlowMoDeath is then false, so later such hits get
                    // only the usual 0.5 s.
                    if (BackHealth >= 0.2f && C.Health < 1f)
                    {

                        if (CryptarkGame.instance_crypt.AllowSlowMoDeath)
                        {
                            if (C.Health <= 0f) //just in case
                            {
                                C.Health = 0.1f;
                            }
                            CryptarkGame.instance_crypt.SlowmoDeathTime = Engine.instance.Time + 4;
                            CryptarkGame.instance_crypt.AllowSlowMoDeath = false;
                            ScreenManager.instance.PlayUIVoiceSound("HullCritical");
                            C.IgnoreHitsTime = Engine.instance.Time + 0.7f; //so we don't get instantly killed by another shot
                        }
                        else
                        {
                            C.IgnoreHitsTime = Engine.instance.Time + 0.5f;
                        }
                    }
                    else
                    {
                        C.IgnoreHitsTime = Engine.instance.Time + 0.5f;
                    }
                }
                // Every player hit sets the bloom to the same fixed values.
                ScreenManager.instance.ScreenEffects.Bloom.Settings.BloomThreshold = 0.5f;
                ScreenManager.instance.ScreenEffects.Bloom.Settings.BlurAmount = 5.0f;
                ScreenManager.instance.ScreenEffects.Bloom.Settings.BloomIntensity = 2.0f;
                ScreenManager.instance.ScreenEffects.Bloom.Settings.BloomSaturation = 0.5f;
                ScreenManager.instance.ScreenEffects.Bloom.Settings.BaseSaturation = 0f;
                if (!Single.IsNaN(Normal.X))
                {
                    // The screen kick is the normal scaled by damage, capped at length 40; a unit
                    // normal with 60 damage gives 40. Shake is damage / 100, so 25 damage shakes
                    // by 0.25.
                    if (Damage > 0)
                    {
                        Vector2 V = Normal * Damage;
                        if (V.Length() > 40)
                        {
                            V = Vector2.Normalize(V) * 40;
                        }
                        CryptarkGame.instance_crypt.ScreenOffset = V;
                    }
                }
                Engine.instance.Camera.Shake((Damage / 100), (Damage / 100));
                if (InputHelper.instance.GamepadMode)
                {
                    Character c_source = HealthCheck != null ? HealthCheck : C;
                    // A GamepadPlayer of -1 maps to the first controller.
                    PlayerIndex index = (PlayerIndex)(c_source.CharPlayer.GamepadPlayer == -1 ? 0 : c_source.CharPlayer.GamepadPlayer);
                    VibrationManager.Vibrate(index, 0.5f, 0.5f, 0.5f);
                }
            }
            else
            {
                if (C.Class.Type == CharacterType.Pirate || C.Class.Type == CharacterType.Blacksuit)
                {
                    Particles.GameParticles["_new_bleed_player"].Trigger(Position); //bouncy blood for these guys
                }
                else
                {
                    Particles.GameParticles["_new_hit_enemy"].Trigger(Position);
                }
                Engine.instance.PlaySound("Combat_M_Enemy_Hit", C, Position);
                if (C.Class.Type != CharacterType.Juggernaut && C.Class.Type != CharacterType.Bomber && C.Class.Type != CharacterType.Jackal && C.Team == 0)
                {
                    // Team-0 helper drones and sentries get 0.25 s of immunity after each hit.
                    if (C.Class.Type == CharacterType.HelperDrone || C.Class.Type == CharacterType.HelperSentry)
                    {
                        C.IgnoreHitsTime = Engine.instance.Time + 0.25f; //so like drone helpers can't shoot eachother.

                    }
                }
                if (C.Class.Type != CharacterType.Pirate && C.Class.Type != CharacterType.Blacksuit) 
                {
                    ProjectMercury.ParticleEffect Eff;
                    // Health above the class maximum counts as armour and picks the armour
                    // particle.
                    if (C.Health > C.Class.Health)
                    {
                        Eff = Particles.GameParticles["_new_bleed_enemy_armour"];
                    }
                    else
                    {
                        Eff = Particles.GameParticles["_new_bleed_enemy_direction"];
                    }
                    // The bleed effect is turned to the hit normal's angle, with Y negated because
                    // -Y is up.
                    MiscFunc.RotateEffect(Eff, (float)Math.Atan2(-Normal.Y, Normal.X));
                    Eff.Trigger(Position, C.ID);
                }
            }

        }
        if (C.Player)
        {
            if (C.Health <= 3)
            {
                ScreenManager.instance.CurrentCampaign.AddTrigger("low_health");
            }
        }
        // Only starts the death animation; Die later sees DEATH_ANIM and waits for it to finish.
        if (C.Health <= 0.0f)
        {
            if (!String.IsNullOrEmpty(C.Class.DeathAnimation))
            {
                C.AnimationState.SetAnimation(0, C.Class.DeathAnimation, false);
                C.State = CharacterState.DEATH_ANIM;
            }
        }
        if (C.StunTime < Now) //stun could bring shield up again. this is intentional
        {
            // A DelayTillShield of 0 means no shield is pending. Unstunned Tanks and shielded
            // Pickets schedule their shield 0.25 s after the hit.
            if (C.DelayTillShield == 0)
            {
                if (C.Class.Type == CharacterType.Tank)
                {
                    C.DelayTillShield = Engine.instance.Time + 0.25;
                }
                else
                {
                    if (C.Class.Type == CharacterType.Picket)
                    {
                        if (C.Class.ShieldedTurret)
                        {
                            C.DelayTillShield = Engine.instance.Time + 0.25;
                        }
                    }
                }
            }
        }

    }

    /*melee function*/
    
    public static void WeaponHitBodyUpdate(InventoryItem weapon)
    {
        // Per-frame update of a melee weapon's hit body. This method only ever turns MeleeStrike
        // on, while MeleeStrikeTime lies ahead; other code turns it off. The body is enabled only
        // during a strike and is snapped to the muzzle bone with zero velocity, and a trail is
        // emitted along the path since the last frame.
        Entity Ent = weapon.Inventory.Entity;
        // Refraction alpha fades by RefractionAlphaMod scaled by slow motion on every call, and is
        // clamped to 0..1 at the end.
        float deactivateRate = weapon.GameObjectClass.RefractionAlphaMod * Engine.instance.World.SlowMo;
        if (weapon.MeleeStrikeTime > Engine.instance.Time)
        {
            weapon.MeleeStrike = true;
        }
        weapon.WeaponHitBody.Enabled = weapon.MeleeStrike;
        if (weapon.MeleeStrike)
        {
            string BoneName = WeaponsFunc.GetMuzzleName(Ent);
            float BoneRotation = SpineFunc.GetBoneRotation(Ent, BoneName);
            Vector2 BonePosition = SpineFunc.GetBonePosition(Ent, BoneName);

            weapon.WeaponHitBody.SetTransform(ref BonePosition, BoneRotation);
            weapon.WeaponHitBody.LinearVelocity = Vector2.Zero;

            ProjectMercury.ParticleEffect Flyby = null;
            if (!String.IsNullOrEmpty(weapon.GameObjectClass.MeleeParticleEffect))
            {
                Flyby = Particles.GameParticles[weapon.GameObjectClass.MeleeParticleEffect];
            }
            else
            {
                Flyby = Particles.GameParticles["_new_trail_blade02"];
            }
            ((Emitter)Flyby[0]).ReleaseScale = 10f * weapon.WeaponHitBodyCurrentScale;
            MiscFunc.RotateEffect(Flyby, BoneRotation + MathHelper.PiOver2);
            // A last position of (0,0) marks the first frame of a strike, so no trail is drawn
            // until a previous position exists; non-strike frames reset it to (0,0).
            if (weapon.WeaponHitBodyLastPosition != Vector2.Zero)
            {
                // Trail particles are laid along the segment from last to current position in
                // steps of 0.05.
                for(float i = 0; i <= 1; i += 0.05f)
                {
                    Flyby.Trigger(Vector2.Lerp(weapon.WeaponHitBodyLastPosition, BonePosition, i), Ent.ID);
                }
            }
            // Read after SetTransform, so this equals the muzzle bone position.
            weapon.WeaponHitBodyLastPosition = weapon.WeaponHitBody.Position;
            
            if (weapon.SetRefractionAlpha)
            {
                // SetRefractionAlpha restarts the fade at full alpha once per strike.
                weapon.SetRefractionAlpha = false;
                weapon.RefractionAlpha = 1;
            }
        }
        else
        {
            weapon.WeaponHitBodyLastPosition = Vector2.Zero;
        }
        weapon.RefractionAlpha = MathHelper.Clamp(weapon.RefractionAlpha - deactivateRate,0,1);

    }
  
    /// <summary>
    /// Resolves a melee hit queued by WeaponHitOnCollision or forwarded from
    /// CharacterOnCollisionResult. Damage, force, decal scale and noise come from LastItemFired, so
    /// nothing happens without it. The weapon is matched by hit body, falling back to
    /// ActiveMeleeWeapon. MeleeHits limits each entity to one damaging hit; repeats only spark.
    /// </summary>
    public static void WeaponHitOnCollisionResult(Fixture fixtureA, Fixture fixtureB, Vector2 Position, Vector2 Norm)
    {
        Character Character = fixtureA.Body.UserData.Character;
        Entity E = fixtureB.Body.UserData;
        InventoryItem Weapon = null;
        if (Character.LastItemFired == null)
        {
            return;
        }
        foreach (InventoryItem i in Character.Inventory.Items.Values)
        {
            if (i.WeaponHitBody == fixtureA.Body)
            {
                Weapon = i;
                break;
            }
        }
        if (Weapon == null)
        {
            Weapon = Character.ActiveMeleeWeapon;
        }
        // Objects that block melee, and shields, end the strike at once: the custom animation time
        // is zeroed and forces are restored. A shield with an owner also takes the shot's damage
        // through HitShield.
        if (E.Type == EntityType.OBJECT && E.GameObject.Class.ShieldMeleeHits)
        {
            Character.CustomAnimationTime = 0;
            Weapon.MeleeStrike = false;
            Character.Body.IgnoreForces = false;
            return;
        }
        if (E.Type == EntityType.OBJECT && E.GameObject.Class.Type == GameObjectType.SHIELD)
        {
            Character.CustomAnimationTime = 0;
            Weapon.MeleeStrike = false;
            Character.Body.IgnoreForces = false;
            if (E.Owner != null)
            {
                WeaponsFunc.HitShield(E.Owner.Character, Character.LastItemFired.GameObjectClass.DamagePerShot, Position, Norm);
            }
            return;
        }
        if (Weapon == null)
        {
            return;

        }
        if (Weapon.MeleeHits.Contains(E))
        {
            //Already performed a successful hit
            Particles.GameParticles["_new_hit_spark"].Trigger(Position,true);
            return;
        }
        Weapon.MeleeHits.Add(E);
        if (E.Type == EntityType.CHARACTER)
        {
            // Character derives from Entity, so the cast yields the struck character.
            Character C = E as Character;
            CFunc.Hurt(C, Character, Position, Character.LastItemFired.GameObjectClass.DamagePerShot, Norm);
            // A struck character loses air control for 0.5 s unless it has DensityMod.
            if (!ItemsFunc.HasPowerup(C, PowerupEffectType.DensityMod))
            {
                C.NoAirControlTime = Engine.instance.Time + 0.5f;
            }
            // Camera shake only for the engine's own player character.
            if(Character == Engine.instance.Player)
            {
                if(Character.LastItemFired.GameObjectClass.CameraShakeOnHit > 0)
                {
                    Engine.instance.Camera.Shake(Character.LastItemFired.GameObjectClass.CameraShakeOnHit, 0.75f);
                }
            }
        }
        else if (E.Type == EntityType.OBJECT && E.GameObject.Class.Health > 0)
        {
            if (E.GameObject.Class.Type != GameObjectType.DESTROYABLE)
            {
                OFunc.ObjectDamage(E.GameObject, Character.LastItemFired.GameObjectClass.DamagePerShot, Position, Norm, false, Weapon.GameObjectClass);
            }
        }
        else
        {
            Engine.instance.PlaySound("Debris_Medium", Character, Position);
            Particles.GameParticles["_new_hit_spark"].Trigger(Position,Character.ID);
        }
        // Stun is stored as an absolute end time; doors are never stunned.
        if (Weapon.GameObjectClass.StunTime > 0)
        {
            bool Stunned = true;
            if (E.Type == EntityType.OBJECT)
            {
                if (E.GameObject.Class.Type == GameObjectType.DOOR)
                {
                    Stunned = false;
                }
            }
            if (Stunned)
            {
                E.StunTime = (float)Engine.instance.Time + Weapon.GameObjectClass.StunTime;
            }
        }
        if (Character.LastItemFired != null)
        {
            if (Character.Player)
            {
                if (InputHelper.instance.GamepadMode)
                {
                    PlayerIndex index = (PlayerIndex)(Character.CharPlayer.GamepadPlayer == -1 ? 0 : Character.CharPlayer.GamepadPlayer);
                    VibrationManager.Vibrate(index, 0.1f, 0.1f, 0.1f);
                }
            }
            // The struck body is pushed along the normal at the hit point. World hits also leave a
            // decal; above 40 decals the oldest is dropped before adding, so the list peaks at 41.
            E.Body.ApplyForce(Norm * Character.LastItemFired.GameObjectClass.HitForce, Position);
            if (E.Type == EntityType.WORLD)
            {

                if (Engine.instance.Decals.Count > 40)
                {
                    Engine.instance.Decals.RemoveAt(0);
                }
                Engine.instance.Decals.Add(new Decal { Texture = MiscFunc.RandomElement(CryptarkGame.instance_crypt.MeleeDecals), Position = Position, Rotation = MiscFunc.RandomBetween(-MathHelper.Pi, MathHelper.Pi), Scale = Character.LastItemFired.GameObjectClass.DecalScale, Time = Engine.instance.Time});
            }
            if (Character.LastItemFired.GameObjectClass.HitNoiseRadius > 0)
            {
                Engine.instance.CreateSoundCircle("", Character, Position, Character.LastItemFired.GameObjectClass.HitNoiseRadius);
            }
        }
    }
    /// <summary>
    /// Contact handler for a melee hit body; fixtureA's UserData resolves to the wielder. It
    /// ignores the wielder itself, player-on-player contact and teammates. Otherwise it orients the
    /// normal away from the blade and queues WeaponHitOnCollisionResult. It returns false on every
    /// path, so the blade's effects come only from the queued record.
    /// </summary>
    public static bool WeaponHitOnCollision(Fixture fixtureA, Fixture fixtureB,Medusa.Physics.Dynamics.Contacts.Contact contact)
    {
        Character Owner = fixtureA.Body.UserData.Character;
        Entity E = fixtureB.Body.UserData;
        if (E == Owner)
        {
            return false;
        }
        if (Owner.Player)
        {
            if(E.Character != null)
            {
                if (E.Character.Player)
                {
                    return false;
                }
            }
        }
        if (Owner.Team == E.Team)
        {
            return false;
        }


        Vector2 normal;
        FixedArray2<Vector2> points;
        contact.GetWorldManifold(out normal, out points);
        if (fixtureA != contact.FixtureA)
            normal = -normal;
        Engine.instance.OnCollision.Add(new OnCollision
        {
            ResultFunction = WeaponHitOnCollisionResult,
            fixA = fixtureA,
            fixB = fixtureB,
            Position = points[0],
            Norm = normal
        });
        return false;
    }
    /// <summary>
    /// Per-frame character upkeep: death triggers, sounds, timers, damping, stun effects, grapple
    /// beam, lunge grapple and scheduled death. It runs before or independently of
    /// HumanoidAnimationRotate; no ordering between the two is shown.
    /// </summary>
    public static void Update(Entity Ent)
    {
        Character Owner = Ent.Character;
        MeshEffects Effects = ScreenManager.instance.ScreenEffects.MeshEffects;
        // Any character with no health left and not yet DEAD is sent to its Die member every frame
        // until a death completes.
        if (Owner.State != CharacterState.DEAD && Owner.Health <= 0)
        {
            Owner.Die(Owner);
        }
        // When the engine's main player is dead, every other player character is killed as well.
        if (Owner.State == CharacterState.DEAD && Owner == Engine.instance.Player)
        {
            foreach (Character C in Engine.instance.Players)
            {
                if (C != Engine.instance.Player)
                {
                    C.Die(C);
                }
            }
        }
        if(!String.IsNullOrEmpty(Owner.Class.CharacterAmbientSound))
        {
            // The ambient cue is created and started once, then only repositioned in 3D on later
            // frames.
            if (Owner.CharacterAmbientSound == null)
            {
                Owner.CharacterAmbientSound = ScreenManager.instance.SoundBank.GetCue(Owner.Class.CharacterAmbientSound);
                Owner.CharacterAmbientSound.Apply3D(Engine.instance.listener, Owner.Emitter);
                Owner.CharacterAmbientSound.Play();
            }
            else
            {
                Owner.CharacterAmbientSound.Apply3D(Engine.instance.listener, Owner.Emitter);
            }
        }
        if (Owner.ReleaseSound != null)
        {
            // ReleaseSound is a delayed one-shot played at the camera position and cleared after
            // playing.
            if (Owner.ReleaseSoundTime < Engine.instance.Time)
            {
                Engine.instance.PlaySound(Owner.ReleaseSound, Owner, Engine.instance.Camera._currentPosition);
                Owner.ReleaseSound = null;
            }
        }
        // A dormant enemy (on its wall, closed up) is left out of the map's highlights.
        Owner.EnemyDeactivated = !Owner.Player && Owner.AnimState == AnimState.DEACTIVE;
        if (Owner.CustomAnimationTime < Engine.instance.Time)
        {
            foreach (InventoryItem i in Owner.Inventory.Items.Values)
            {
                i.MeleeStrike = false;
            }
            Owner.Body.IgnoreForces = false;
        }
        // Losing air control scales inertia and both dampings by class multipliers; they are reset
        // from StartInertia and class values every other frame.
        if (Owner.NoAirControlTime > Engine.instance.Time)
        {

            Owner.Body.Inertia = Owner.Class.InertiaNoAirControlMultiply * Owner.StartInertia;
            Owner.Body.LinearDamping = Owner.Class.LinearDamping * Owner.Class.LinearDampingNoAirControlMultiply;
            Owner.Body.AngularDamping = Owner.Class.AngularDamping * Owner.Class.AngularDampingNoAirControlMultiply;
        }
        else
        {
            Owner.Body.Inertia = Owner.StartInertia;
            Owner.Body.LinearDamping = Owner.Class.LinearDamping;
            Owner.Body.AngularDamping = Owner.Class.AngularDamping;
        }
        if (Owner.CharPlayer != null)
        {
            if (Owner.CharPlayer.StopInteractCodeAt <= Engine.instance.Time)
            {
                Owner.CharPlayer.IsInteractCode = false;
            }
        }
        if (Owner.AimSpeedFactor < 1)
        {
            // Aim speed recovers at AimSpeedRestore per second up to 1; for example 0.1 + 0.5 ×
            // 0.016 = 0.108.
            Owner.AimSpeedFactor = Math.Min(Owner.AimSpeedFactor + (Owner.Class.AimSpeedRestore * Engine.instance.ElapsedTime), 1f);
        }
        if(Engine.instance.Time < Owner.StunTime)
        {
            //pow sparks and effects on stunned enemy
            if(Owner.NextParticleEffect < Engine.instance.Time)
            {
                Vector2 spawnPos = Owner.Position + new Vector2(MiscFunc.RandomBetween(-1f, 1f), MiscFunc.RandomBetween(-1f, 1f));
                Particles.GameParticles["_new_bleed_enemy"].Trigger(spawnPos, true);
                Engine.instance.PlaySound("Combat_M_Enemy_Spark", Owner);
                Owner.NextParticleEffect = (float)Engine.instance.Time + MiscFunc.RandomBetween(0.1f, 0.3f);
            }
        }
        if (Owner.GrapplingWith != null)
        {
            // A dead grappled character gets its original team back and is released.
            if (Owner.GrapplingWith.State == CharacterState.DEAD)
            {
                Owner.GrapplingWith.Team = Owner.GrapplingWith.OriginalTeam;
                Owner.GrapplingWith = null;
                Owner.AimSpeedFactor = 1f;
            }
            else
            {
                RayCastCallback p = null;
                // The beam is cast from the muzzle bone toward the focus for GrappleRange.
                Vector2 Direction = Vector2.Normalize(Owner.Focus - Owner.Position);
                Vector2 StartPos = SpineFunc.GetBonePosition(Owner, WeaponsFunc.GetMuzzleName(Owner));
                Vector2 EndPos = StartPos + (Direction * Owner.GrappleRange);
                float Expire = (float)Engine.instance.Time + 1;
                float ClostestFraction = float.MaxValue;
                Vector2 BeamEnd = EndPos;
                bool HitBrush = false;
                float BeamLength = 0;
                if (StartPos != EndPos)
                {
                    World w = Engine.instance.World;
                    if (p == null)
                    {
                        // Only WORLD fixtures can end the beam. Returning 1 keeps the ray going
                        // through every fixture, so the closest world hit is tracked by fraction.
                        p = delegate(Fixture fixture, Vector2 point, Vector2 normal, float fraction)
                        {
                            Body b = fixture.Body;
                            Entity E = b.UserData;
                            if (E.Type == EntityType.WORLD)
                            {
                                if (fraction < ClostestFraction)
                                {
                                    BeamEnd = point;
                                    ClostestFraction = fraction;
                                    HitBrush = true;
                                }
                            }
                            return 1;
                        };
                    }
                    w.RayCast(p, StartPos, EndPos, false);
                }
                BeamLength = (BeamEnd - StartPos).Length();
                if (HitBrush)
                {
                    // After a wall hit the held character is placed 2 units short of it. A wall at
                    // 10 puts it at 8, while the beam visual keeps length 10.
                    BeamEnd = StartPos + (Direction * (BeamLength - 2));
                }
                Owner.AimSpeedFactor = 0.1f;
                // The held character's aiming, firing and movement locks are renewed to one second
                // ahead on every frame of the grapple.
                Owner.GrapplingWith.NoAIAimingTime = Expire;
                Owner.GrapplingWith.NoFiringTime = Expire;
                Owner.GrapplingWith.NoMovingTime = Expire;
                Owner.GrapplingWith.Focus = Owner.GrapplingWith.Position + (Direction * 5);
                Owner.GrapplingWith.Body.Position = BeamEnd;
                Owner.GrapplingWith.FacingLeft = Owner.FacingLeft;
                // Range changes by GrappleRangeModifier per frame, scaled by slow motion and
                // clamped to the min and max range.
                Owner.GrappleRange = MathHelper.Clamp(Owner.GrappleRange + (Owner.GrappleRangeModifier * Engine.instance.World.SlowMo), Owner.MinGrappleRange, Owner.MaxGrappleRange);
                if (Owner.GrappleBeam != null)
                {
                    Owner.GrappleBeam.Rotation = (float)Math.Atan2(Direction.Y, Direction.X);
                    Owner.GrappleBeam.Position = StartPos;
                    Owner.GrappleBeam.Width = BeamLength;
                    if (Owner.GrappleBeam.MeshEffects != null)
                    {
                        foreach(MeshEffect m in Owner.GrappleBeam.MeshEffects)
                        {
                            m.Height = BeamLength;
                            // Beam mesh effects are enabled when the beam has length and disabled
                            // at zero length.
                            if (!m.Enabled && BeamLength > 0)
                            {
                                Effects.EnableEffect(m);
                            }
                            else if (m.Enabled && BeamLength <= 0)
                            {
                                Effects.DisableEffect(m);
                            }
                        }
                    }
                    
                }
            }
        }
        else
        {
            // Without a grapple the range resets and any beam entity is removed.
            Owner.GrappleRange = 0;
            if (Owner.GrappleBeam != null)
            {
                Engine.instance.RemoveEntity(Owner.GrappleBeam);
                Owner.GrappleBeam = null;
            }
        }
        if (Owner.DamageOnNextContact)
        {
            // A DisableDamageOnNextContactAt of 0 keeps DamageOnNextContact on with no time limit.
            if (Owner.DisableDamageOnNextContactAt != 0)
            {
                if (Engine.instance.Time > Owner.DisableDamageOnNextContactAt)
                {
                    Owner.DamageOnNextContact = false;
                    Owner.DisableDamageOnNextContactAt = 0;
                }
            }
        }
        if (Owner.IsLunging)
        {
            // A lunge with a GrappleOnLunge weapon keeps trying to grab within range until
            // something is held; when the lunge ends, StopGrappleOnLungeEnd releases it once.
            if (Owner.ActiveMeleeWeapon != null && Owner.ActiveMeleeWeapon.GameObjectClass.GrappleOnLunge)
            {
                if (Owner.GrapplingWith == null)
                {
                    WeaponsFunc.TryGrappleArea(Owner, Owner.ActiveMeleeWeapon.GameObjectClass.MaxGrappleRange, Owner.ActiveMeleeWeapon.GameObjectClass.SwapTeamDuringGrapple);
                }
            }
        }
        else
        {
            if (Owner.StopGrappleOnLungeEnd && Owner.GrapplingWith != null)
            {
                WeaponsFunc.StopGrapple(Owner);
                Owner.StopGrappleOnLungeEnd = false;
            }
        }
        // A DieAt of 0 means no scheduled death; otherwise Die runs once it has passed, and Die's
        // own checks stop repeats.
        if(Owner.DieAt != 0)
        {
            if(Owner.DieAt < Engine.instance.Time)
            {
                CFunc.Die(Owner);
            }
        }
        if (ItemsFunc.HasPowerup(Owner, PowerupEffectType.Marked))
        {
            Particles.GameParticles["_new_marked_enemy"].Trigger(Owner.Position,Owner.ID);
        }
    }
    /// <summary>
    /// Raises an alarm: console line, voice line, a wave effect at the trigger point, and an alarm
    /// sound at the class's AlarmDistance. It also spawns an alarm light marked NoOffscreen and
    /// fires the campaign's alarm trigger. Every no-tripped-alarms objective then becomes
    /// impossible to complete.
    /// </summary>
    public static void CharacterAlarm(Character Owner, Character Target, Vector2 TriggerPosition)
    {
        GameObject g = new GameObject();
        if(Owner.Class.Type == CharacterType.Tattletale)
        {
            Engine.instance.AddConsoleText("Tattletale Alarm Triggered");
        }
        else
        {
            Engine.instance.AddConsoleText("Alarm triggered");
        }
        ScreenManager.instance.PlayUIVoiceSound("AlarmTriggered");
        Particles.GameParticles["_new_alarmwave"].Trigger(TriggerPosition,Owner.ID);
        Engine.instance.PlaySound("FX_ST_Alarm",Owner,Owner.Class.AlarmDistance);
        g.Classfile = "Lights\\alarm_light";
        g.Position = TriggerPosition;
        g.NoOffscreen = true;
        Engine.instance.AddEntity(g);
        ScreenManager.instance.CurrentCampaign.AddTrigger("alarm_triggered");
       
        // A level opened from the command line has no enemy and no objectives.
        if (ScreenManager.instance.LastEnemyOption != null)
        foreach (AdditionalObjective o in ScreenManager.instance.LastEnemyOption.Objectives)
        {
            if (o.ObjectiveType == ObjectiveType.NoTrippedAlarms)
            {
                o.CanBeComplete = false;
            }
        }
    }
    public static void RecoverItemInteract(Entity Ent,Fixture Fixture, Character C, bool New)
    {
        // Returns a deployed entity to its owner's inventory slot, keyed by OwnerSlot, which must
        // exist. The quantity goes up by one and the entity's health is stored when its class asks
        // for it; then the entity is removed.
        InventoryItem I = Ent.Owner.Inventory.Items[Ent.OwnerSlot];
        I.ItemQuantity += 1;
        if (Ent.Character.Class.StoreHealthOnRecover)
        {
            I.StoredHealth = Ent.Character.Health;
        }
        Engine.instance.RemoveEntity(Ent);
    }
}
}
