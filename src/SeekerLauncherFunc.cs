/*
 * Drives a seeker launcher each tick. While stunned it does nothing; otherwise it picks the
 * nearest search target that is neither in space mode nor teleporting. If it has one and its
 * ability cooldown has passed, it plays the non-looping "open" animation on track 1 and restarts
 * the cooldown.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Content;

namespace Medusa
{
    public class SeekerLauncherFunc
    {
        public static void SeekerLauncherAI(Entity Ent)
        {
            Character C = Ent.Character;
            Character Target = null;
            float CurrentTime = (float)Engine.instance.Time;

            if (C.StunTime > CurrentTime)
            {
                return;
            }

            OFunc.InitSearchTargets(Ent);

            // Only targets closer than 50 qualify, and each match shrinks the radius: targets at
            // 40 then 30 end with the one at 30.
            float CheckDis = 50;
            float Dis;
            foreach (SearchTarget Target1 in Ent.SearchTargets)
            {
                Dis = Vector2.Distance(Target1.Character.Position, C.Position);

                if (!Target1.Character.CharPlayer.Spacemode && !Target1.Character.Teleporting && Dis < CheckDis)
                {
                    Target = Target1.Character;
                    CheckDis = Dis;
                }
            }

            if (Target != null)
            {
                if (C.NextAbility < CurrentTime)
                {
                    C.AnimationState.SetAnimation(1, "open", false);
                    C.NextAbility = CurrentTime + C.Class.AbilityDelay;
                }
            }
        }
    }
}
