/*
 * Drives a Juggernaut-style character from per-frame routines that read and write its Character.
 * One picks the nearest of the entity's search targets and records it with a last position and an
 * expiry time. One sets the default animation blend time. One eases per-bone offsets back to zero
 * and turns the head and guns by a look angle. One picks a looping animation from recent explosion
 * hits and local velocity.
 */
using Microsoft.Xna.Framework;
using Spine;
using Microsoft.Xna.Framework.Graphics;
namespace Medusa
{
    /// <summary>
    /// Pairs a candidate character with a FocusRay vector that starts at zero and is not written by
    /// the code in this class.
    /// </summary>
    public class SearchTarget
    {
        public Character Character;
        public Vector2 FocusRay = new Vector2();

        public SearchTarget(Character Character)
        {
            this.Character = Character;
        }
    }
    class JuggernautFunc
    {
        /// <summary>
        /// Picks the nearest search target and stores it with its position and the time when the
        /// search expires. FindCharacter stays null if SearchTargets is empty, and nothing further is
        /// recorded then.
        /// </summary>
        public static void JuggernautUpdate(Medusa.Entity Ent)
        {
            Character Ch = Ent.Character;

            //Search for closest character
            Character FindCharacter = null;
            float ClosestDistance = float.MaxValue;
            // Runs before the scan, so the loop reads Ent.SearchTargets as InitSearchTargets
            // leaves it.
            OFunc.InitSearchTargets(Ent);
            foreach (SearchTarget C in Ent.SearchTargets)
            {
                float Distance = Vector2.Distance(C.Character.Position, Ch.Position);
                // The comparison is strict, so on a tie the earlier target in the list is kept;
                // starting from float.MaxValue means the first finite distance is always taken.
                if (Distance < ClosestDistance)
                {
                    FindCharacter = C.Character;
                    ClosestDistance = Distance;
                }
            }
            Ch.FindCharacter = FindCharacter;
            if (FindCharacter == null)
                return;
            Ch.FindCharacterLastPosition = FindCharacter.Position;
            // The expiry is an absolute engine time, e.g. Time 12.0 with AI_SearchTime 3 gives
            // 15.0.
            Ch.FindCharacterTime = (double)(Engine.instance.Time + (double)Ch.Class.AI_SearchTime);
        }
        public static void JuggernautBoneRotation(Character C, Spine.Bone B, double LookR)
        {
            // Each call moves both offsets 10% of the way to zero, so a rotation offset of 20
            // becomes 18, then 16.2; it shrinks geometrically and does not reach exactly zero.
            C.BoneOffsets[B.Data.Name] = MathHelper.Lerp(C.BoneOffsets[B.Data.Name], 0, 0.1f);
            C.BonePosOffsets[B.Data.Name] = Vector2.Lerp(C.BonePosOffsets[B.Data.Name], new Vector2(), 0.1f);

            // Reset first so that bones not matched below end with no speed addition and no look
            // rotation.
            B.SpeedAddition = 0;
            B.LookRotation = 0;

            if (B.Data.Name == "head")
            {
                // LookR is treated as radians and converted to degrees; the head follows half of
                // it, so 1.0 rad gives about 28.6 degrees.
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.5));
                return;
            }
            if (B.Data.Name == "gun-back")
            {
                // Both gun bones follow 80% of the look angle, more than the head does.
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.8f));
                return;
            }
            if (B.Data.Name == "gun-fore")
            {
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.8f));
                return;
            }
            if (B.Data.Name == "tail01")
            {
                // The tail gets half the horizontal velocity, negated, e.g. X velocity 10 gives
                // -5.
                B.SpeedAddition = -C.Body.LinearVelocity.X / 2;
                return;
            }
        }
        public static void JuggernautStart(Medusa.Entity Ent)
        {
            Character Ch = Ent.Character;
            // Spine uses this mix time, in seconds, as the crossfade between any two animations
            // that have no mix of their own.
            Ch.AnimationStateData.DefaultMix = 0.5f;
        }
        public static void JuggernautAnimation(Entity Ent)
        {
            Character Ch = Ent.Character;

            // Rotating by the negative body rotation puts the velocity in the body's own frame; X
            // is then flipped when facing left, so positive X means moving the way the character
            // faces.
            Vector2 MotionerDir = ProjectMercury.Util.RotateZ(Ch.Body.LinearVelocity, (float)-Ch.Body.Rotation);
            float MotionerDirX = MotionerDir.X;
            if (Ch.FacingLeft == true)
            {
                MotionerDirX = -MotionerDirX;
            }

            // Flinch wins for 0.2 seconds after an explosion hit, because this check returns
            // before the movement checks.
            if (Ch.LastExplosionHit > Engine.instance.Time - 0.2f)
            {
                // SetAnimation runs only on a state change, so a looping animation is not
                // restarted every frame.
                if (Ch.AnimState != AnimState.FLINCH)
                {
                    Ch.AnimationState.SetAnimation(0, "twitch", true);
                    Ch.AnimState = AnimState.FLINCH;
                }
                return;
            }
            // Between -5 and 5 there is a dead zone, e.g. a local X of 3 gives idle and 7 gives
            // move_forwards.
            if (MotionerDirX > 5)
            {
                if (Ch.AnimState != AnimState.MOVING)
                {
                    Ch.AnimationState.SetAnimation(0, "move_forwards", true);
                    Ch.AnimState = AnimState.MOVING;
                }
                return;
            }
            if (MotionerDirX < -5)
            {
                if (Ch.AnimState != AnimState.MOVINGBACKWARDS)
                {
                    Ch.AnimationState.SetAnimation(0, "move_backwards", true);
                    Ch.AnimState = AnimState.MOVINGBACKWARDS;
                }
                return;
            }
            if (Ch.AnimState != AnimState.IDLE)
            {
                Ch.AnimationState.SetAnimation(0, "idle", true);
                Ch.AnimState = AnimState.IDLE;
            }
        }
    }
}
