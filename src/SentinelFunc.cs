/*
 * Gives the sentinel its animation blends, per-bone aiming, animation choice and combat AI.
 * SentinalStart sets 0.5 second crossfades between idle and fire. SentinalAnimation picks the
 * track 0 animation from a custom override or from velocity. SentinelAI drops the shield while
 * grappled and fires once aim and cooldown allow, using the custom-animation timing that
 * SentinalAnimation reads.
 */
using Nuclex.UserInterface;
using Nuclex.UserInterface.Controls.Desktop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;
using Microsoft.Xna.Framework.Graphics;
using Spine;

namespace Medusa
{
    public class SentinelFunc
    {
        public static void SentinalStart(Entity Ent)
        {
            Ent.AnimationStateData.SetMix("idle", "fire", 0.5f);
            Ent.AnimationStateData.SetMix("fire", "idle", 0.5f);
        }

        public static void SentinalBoneRotation(Character C, Bone B, double LookR)
        {
            // Each call moves the stored offsets 10% of the way toward zero, so 10 becomes 9 and
            // then 8.1 over frames.
            C.BoneOffsets[B.Data.Name] = MathHelper.Lerp((float)C.BoneOffsets[B.Data.Name], 0f, 0.1f);
            C.BonePosOffsets[B.Data.Name] = Vector2.Lerp(C.BonePosOffsets[B.Data.Name], Vector2.Zero, 0.1f);

            B.SpeedAddition = 0;
            B.LookRotation = 0;

            // The arm takes 10% and the gun 90% of the look angle, so together they cover all of
            // LookR; any other bone is left at zero.
            if (B.Data.Name == "arm")
            {
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.1f));
            }
            else if (B.Data.Name == "gun")
            {
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.9f));
            }
        }

        public static void SentinalAnimation(Entity Ent)
        {
            Character C = Ent.Character;

            // Rotating by the negative body angle expresses velocity in the body's own frame, and
            // negating X when facing left makes positive mean forward.
            Vector2 Vel = ProjectMercury.Util.RotateZ(C.Body.LinearVelocity, -C.Body.Rotation);
            float VelX = Vel.X;

            if (C.FacingLeft)
            {
                VelX = -VelX;
            }

            if (C.CustomAnimationTime > Engine.instance.Time)
            {
                // Restarts the custom animation if a different one was requested while already in
                // the custom state.
                if (C.AnimState != AnimState.CUSTOM || C.CustomAnimationLast != C.CustomAnimation)
                {
                    C.AnimationState.SetAnimation(0, C.CustomAnimation, C.CustomAnimationLooping);
                    C.AnimState = AnimState.CUSTOM;
                    C.CustomAnimationLast = C.CustomAnimation;
                }
            }
            else if (VelX > 5) //Moving forwards
            {
                // The ±5 thresholds leave a dead zone where small drift shows as idle rather than
                // flickering between move animations.
                if (C.AnimState != AnimState.MOVING)
                {
                    C.AnimationState.SetAnimation(0, "move_forwards", true);
                    C.AnimState = AnimState.MOVING;
                }
            }
            else if (VelX < -5) //Moving backwards
            {
                if (C.AnimState != AnimState.MOVINGBACKWARDS)
                {
                    C.AnimationState.SetAnimation(0, "move_backwards", true);
                    C.AnimState = AnimState.MOVINGBACKWARDS;
                }
            }
            else if (C.AnimState != AnimState.IDLE)
            {
                C.AnimationState.SetAnimation(0, "idle", true);
                C.AnimState = AnimState.IDLE;
            }
        }

        public static void SentinelAI(Entity Ent)
        {
            Character C = Ent.Character;
            float CurrentTime = (float)Engine.instance.Time;

            if (C.StunTime > CurrentTime)
            {
                return;
            }

            //Grappeled stuff
            if (C.GrappledBy != null && C.CurrentShield != null && !C.CurrentShield.ShieldObject.ShieldDeactivating)
            {
                // Skipped if the shield is already deactivating, so the call is not repeated every
                // tick.
                WeaponsFunc.DeactivateShield(C.CurrentShield.ShieldObject);
            }
            if (C.GrappledBy != null)
            {
                return;
            }

            //Ability Stuff
            if (C.AIState == AIState.COMBAT)
            {
                if (C.AIStateLast != AIState.COMBAT)
                {
                    // On entering combat the cooldown is set to now, so the first shot waits only
                    // for aim.
                    C.NextAbility = CurrentTime;
                }

                // Fires only after any custom animation ends and with the focus within 10 units of
                // the found character; a NextAbility of zero blocks firing.
                if (CurrentTime > C.CustomAnimationTime && C.FindCharacter != null && Microsoft.Xna.Framework.Vector2.Distance(C.Focus, C.FindCharacter.Position) < 10 && C.NextAbility != 0 && C.NextAbility < CurrentTime)
                {
                    CFunc.SetCustomAnimation(C, "fire", false, false, false, true, false);
                    // The next shot waits for the whole fire animation plus an extra delay from
                    // RandomBetween(1, 2).
                    C.NextAbility = CurrentTime + C.skeleton.Data.FindAnimation("fire").Duration + MiscFunc.RandomBetween(1, 2);
                }
            }
            else
            {
                // Zero marks "not in combat", which the != 0 check above relies on.
                C.NextAbility = 0;
            }
        }
    }
}
