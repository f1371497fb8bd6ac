/*
 * Static callbacks that drive the wall-climbing enemy's setup, AI, physics and animation through
 * fields on its Character. JackalStart sets the animation blends and starts the jackal dormant if
 * it begins ON_WALL. JackalAI plays a wake-up sound when it becomes hostile, and switches State to
 * UP once a target is found. JackalUpdate then lets the body move freely. JackalAnimation picks a
 * clip from State and velocity, and JackalBoneRotation splits the aim angle between the head and
 * the gun.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using System.Xml.Serialization;
using Spine;
using ProjectMercury;

namespace Medusa
{
    class JackalFunc
    {
        /// <summary>
        /// Jackals are wall climbing security animals
        /// </summary>
        /// <param name="Ent"></param>
        public static void JackalUpdate(Entity Ent)
        {
            Character C = Ent.Character;

            //Jackal logic for walls
            if (C.State != CharacterState.ON_WALL)
            {
                // This only ever clears IsStatic and never sets it, so off the wall the body is
                // always simulated.
                C.Body.IsStatic = false;
            }
        }

        //Rotates robot bones to give the look of the character direction the gun is facing independent of their body
        public static void JackalBoneRotation(Character C, Bone B, double LookR)
        {
            //Lerp back to neutral
            C.BoneOffsets[B.Data.Name] = MathHelper.Lerp(C.BoneOffsets[B.Data.Name], 0,0.1f);
            // Each call moves an offset 10% toward zero, so 10 becomes 9, then 8.1, easing back
            // rather than snapping.
            C.BonePosOffsets[B.Data.Name] = Vector2.Lerp(C.BonePosOffsets[B.Data.Name], Vector2.Zero, 0.1f);
            //Reset these so there is no additive movement from before
            B.SpeedAddition = 0;
            B.LookRotation = 0;
            // The head takes 10% and the gun 90% of the look angle, so a LookR of 1.0 gives about
            // 5.7 and 51.6 degrees. Every other bone stays at 0.
            if (B.Data.Name == "head") B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.1f));
            else if (B.Data.Name == "gun") B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.9f));
        }

        public static void JackalStart(Entity Ent)
        {
            Character C = Ent.Character;

            C.AnimationStateData.DefaultMix = 0.5f;
            // A zero mix into deactivation_idle makes the switch to the dormant pose instant from
            // any clip, while other transitions blend over the 0.5 default.
            foreach (Animation A in C.skeleton.Data.Animations) C.AnimationStateData.SetMix(A.Name, "deactivation_idle", 0);

            if (C.State == CharacterState.ON_WALL)
            {
                C.AnimationState.SetAnimation(0, "deactivation_idle", true);
                // Setting AnimState with the clip lets JackalAnimation's ON_WALL branch see
                // DEACTIVE and not restart it.
                C.AnimState = AnimState.DEACTIVE;
            }
        }

        public static void JackalAI(Entity Ent)
        {
            Character C = Ent.Character;

            if (C.AIState == AIState.COMBAT || C.AIState == AIState.FINDENEMY)
            {
                // The sound plays only when the previous state was calm, not on every combat tick.
                if (C.AIStateLast == AIState.STATIONARY || C.AIStateLast == AIState.WANDER)
                {
                    Engine.instance.PlaySound("Combat_M_Jackal_WakeUp", C);
                }
            }

            if (C.State == CharacterState.ON_WALL && C.FindCharacter != null)
            {
                // Firing is blocked for one second after leaving the wall. State UP also sends
                // JackalAnimation into its activation branch.
                C.NoFiringTime = Engine.instance.Time + 1;
                C.State = CharacterState.UP;
            }
        }

        //animation is simplier than normal robot script, just needs to provide proper walk animation
        public static void JackalAnimation(Entity Ent)
        {
            Character C = Ent.Character;
            // Rotating by the negative body rotation puts the velocity in the body's frame, so X
            // runs along the body even on a slope or wall.
            Vector2 relativevelocity = ProjectMercury.Util.RotateZ(C.Body.LinearVelocity, -C.Body.Rotation);

            float speed = relativevelocity.X;
            // After this flip, positive speed means moving the way the jackal faces. Values
            // between -5 and 5 count as idle.
            if (C.FacingLeft == true) speed = -speed;

            // Priority runs custom clip, wall dormancy, activation, flinch, forward, backward,
            // then idle. Each branch calls SetAnimation only when the state changes, so looping
            // clips are not restarted every frame.
            if (C.CustomAnimationTime > Engine.instance.Time)
            {
                if(C.AnimState != AnimState.CUSTOM || C.CustomAnimationLast != C.CustomAnimation)
                {
                    C.AnimationState.SetAnimation(0, C.CustomAnimation, C.CustomAnimationLooping);
                    C.AnimState = AnimState.CUSTOM;
                    C.CustomAnimationLast = C.CustomAnimation;
                }
            }
            else if(C.State == CharacterState.ON_WALL)
            {
                if (C.AnimState != AnimState.DEACTIVE)
                {
                    C.AnimationState.SetAnimation(0, "deactivation_idle", true);
                    C.AnimState = AnimState.DEACTIVE;
                }
            }
            else
            {
                if(C.AnimState == AnimState.DEACTIVE)
                {
                    // The first frame off the wall while still DEACTIVE starts the non-looping
                    // activation clip instead of a movement clip.
                    CFunc.SetCustomAnimation(C, "activation", false, false, true, false, false);
                }
                else if (C.LastExplosionHit > Engine.instance.Time - 0.2f)
                {
                    // The flinch holds while the last explosion hit is under 0.2 seconds old. A
                    // hit at 10.0 keeps twitch until Time passes 10.2.
                    if (C.AnimState != AnimState.FLINCH)
                    {
                        C.AnimationState.SetAnimation(0, "twitch", true);
                        C.AnimState = AnimState.FLINCH;
                    }
                }
                else if (speed > 5)
                {
                    if (C.AnimState != AnimState.MOVING)
                    {
                        C.AnimationState.SetAnimation(0, "move_forwards", true);
                        C.AnimState = AnimState.MOVING;
                    }
                }
                else if (speed < -5)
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
        }
    }
}
