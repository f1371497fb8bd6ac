/*
 * Drives the gundog character's Spine animation: GundogStart sets cross-fade times once,
 * GundogAnimation picks the looping clip each frame from custom, hit and movement state, and
 * GundogBoneRotation eases per-bone offsets back to zero while turning the head toward a look
 * angle.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    class GundogFunc
    {
        public static void GundogUpdate(Entity Ent)
        {
            Character Char = Ent.Character;
        }

        public static void GundogBoneRotation(Character C, Spine.Bone B, double LookR)
        {
            // Each call moves both offsets 10% of the way to zero, so an offset of 10 becomes 9,
            // then 8.1, over successive calls.
            C.BoneOffsets[B.Data.Name] = MathHelper.Lerp(C.BoneOffsets[B.Data.Name], 0f, 0.1f);
            C.BonePosOffsets[B.Data.Name] = Vector2.Lerp(C.BonePosOffsets[B.Data.Name], Vector2.Zero, 0.1f);

            B.SpeedAddition = 0;
            B.LookRotation = 0;

            if (B.Data.Name == "head")
            {
                // LookR is in radians and only 90% of it is applied; e.g. 1.5708 becomes about
                // 1.414 rad, or 81 degrees.
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.9f));
            }
        }

        public static void GundogStart(Entity Ent)
        {
            Character Char = Ent.Character;

            Char.AnimationStateData.DefaultMix = 0.5f;

            foreach (Spine.Animation ani in Char.skeleton.Data.Animations)
            {
                Char.AnimationStateData.SetMix(ani.Name, "lunge", 0.5f);
                Char.AnimationStateData.SetMix("lunge", ani.Name, 0.5f);
            }
        }

        public static void GundogAnimation(Entity Ent)
        {
            Character Char = Ent.Character;

            // Rotating velocity by the negative body rotation gives its component along the body's
            // own X axis; negating it when facing left makes deltaFoward positive when moving the
            // way the character faces.
            Vector2 vel = ProjectMercury.Util.RotateZ(Char.Body.LinearVelocity, -Char.Body.Rotation);
            float deltaFoward = vel.X;
            if (Char.FacingLeft)
            {
                deltaFoward = -deltaFoward;
            }

            // Priority: an unexpired custom animation, then a flinch for 0.2 s after LastHit (a
            // hit at 10.0 flinches until Time passes 10.2), then chase above forward speed 5, then
            // idle; SetAnimation runs only on a state change, so looping clips are not restarted
            // each frame.
            if (Char.CustomAnimationTime > Engine.instance.Time)
            {
                if (Char.AnimState != AnimState.CUSTOM || Char.CustomAnimationLast != Char.CustomAnimation)
                {
                    Char.AnimationState.SetAnimation(0, Char.CustomAnimation, Char.CustomAnimationLooping);
                    Char.AnimState = AnimState.CUSTOM;
                    Char.CustomAnimationLast = Char.CustomAnimation;
                }
            }
            else if (Char.LastHit != 0 && Char.LastHit > Engine.instance.Time - 0.2f)
            {
                if (Char.AnimState != AnimState.FLINCH)
                {
                    Char.AnimationState.SetAnimation(0, "twitch", true);
                    Char.AnimState = AnimState.FLINCH;
                }
            }
            else if (deltaFoward > 5f) //Running
            {
                if (Char.AnimState != AnimState.MOVING)
                {
                    Char.AnimationState.SetAnimation(0, "chase", true);
                    Char.AnimState = AnimState.MOVING;
                }
            }
            else if (Char.AnimState != AnimState.IDLE)
            {
                Char.AnimationState.SetAnimation(0, "idle", true);
                Char.AnimState = AnimState.IDLE;
            }
        }
    }
}
