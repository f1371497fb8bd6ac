/*
 * Chooses the animations and sound loop for a character from its AI state, velocity and screen
 * visibility, and eases its bone offsets. Attack animations run on track 2 and movement animations
 * on track 0, so the two layers play at the same time. The character's AnimState field remembers
 * which movement clip is playing, so a clip is set again only when the movement class changes.
 */
using Microsoft.Xna.Framework;

namespace Medusa
{
    public class BullyFunc
    {

        public static void BullyAnimation(Entity ent)
        {
            Character c = ent.Character;
            // Track 2 holds the open, attack and close sequence; a null entry means nothing is
            // playing on that track.
            Spine.TrackEntry attackAnim = c.AnimationState.GetCurrent(2);

            // Rotating the world velocity by minus the body angle gives it in the body's own
            // frame, so X is speed along the body axis. Negating it when facing left makes
            // positive mean forward; for example, a local X of -8 while facing left becomes 8 and
            // plays move_forwards.
            Vector2 cl_velocity = ProjectMercury.Util.RotateZ(c.Body.LinearVelocity, -(c.Body.Rotation));
            float vel = cl_velocity.X;
            if (c.FacingLeft)
            {
                vel = -vel;
            }

            if (c.AIState == AIState.COMBAT)
            {
                // The sequence starts only when the track is empty, so it is not restarted on
                // every call; "attack" is queued to loop after "open".
                if (attackAnim == null)
                {
                    c.AnimationState.SetAnimation(2, "open", false);
                    c.AnimationState.AddAnimation(2, "attack", true, 0f);
                }
            }
            else
            {
                // On leaving combat, the close clip plays only if the looping attack is current,
                // and the weapon cone's screen effects are switched off first.
                if (attackAnim != null && attackAnim.Animation.Name == "attack")
                {
                    InventoryItem item = c.Inventory.Items[InventorySlot.WEAPON_1];

                    if (item.ConeObject != null)
                    {
                        foreach (MeshEffect m in item.ConeObject.MeshEffects)
                        {
                            ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(m);
                        }
                    }

                    c.AnimationState.SetAnimation(2, "close", false);
                }
            }

            // The thresholds of plus and minus 5 leave a dead zone that counts as idle. The
            // AnimState checks keep a looping clip from being set again, which would start it over
            // from its first frame.
            if (vel > +5f)
            {
                if (c.AnimState != AnimState.MOVING)
                {
                    c.AnimationState.SetAnimation(0, "move_forwards", true);
                    c.AnimState = AnimState.MOVING;
                }
            }
            else if (vel < -5f)
            {
                if (c.AnimState != AnimState.MOVINGBACKWARDS)
                {
                    c.AnimationState.SetAnimation(0, "move_backwards", true);
                    c.AnimState = AnimState.MOVINGBACKWARDS;
                }
            }
            else
            {
                if (c.AnimState != AnimState.IDLE)
                {
                    c.AnimationState.SetAnimation(0, "idle", true);
                    c.AnimState = AnimState.IDLE;
                }
            }
        }

        public static void BullyStart(Entity Ent)
        {
            Character c = Ent.Character;
            // The 0.5 second crossfade applies to every pair of animations that has no mix of its
            // own.
            c.AnimationStateData.DefaultMix = 0.5f;
        }

        public static void BullyUpdate(Entity Ent)
        {
            Character c = Ent.Character;
            if (!c.OffScreen)
            {
                // The cue is swapped on every call according to whether the character is on
                // screen; c.Sound is passed by ref so SetCue can replace the stored cue.
                MiscFunc.SetCue(c, ref c.Sound, "Combat_M_Bully_FlyLoop");
            }
            else
            {
                MiscFunc.SetCue(c, ref c.Sound, "");
            }

        }

        public static void BullyBoneRotation(Character C, Spine.Bone B, double LookR)
        {
            // Each call moves the offsets 10% of the remaining way toward zero, so they decay
            // geometrically: 10, then 9, then 8.1. Only the "head" bone gets a look rotation:
            // LookR is scaled by 0.9 and converted from radians to degrees, so 1.0 gives about
            // 51.6.
            C.BoneOffsets[B.Data.Name] = MathHelper.Lerp(C.BoneOffsets[B.Data.Name], 0f, 0.1f);
            C.BonePosOffsets[B.Data.Name] = Vector2.Lerp(C.BonePosOffsets[B.Data.Name], Vector2.Zero, 0.1f);

            B.SpeedAddition = 0;
            B.LookRotation = 0;

            if (B.Data.Name == "head")
            {
                B.LookRotation = MathHelper.ToDegrees((float)(LookR * 0.9f));
            }
        }
    }
}
