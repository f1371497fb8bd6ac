/*
 * Finds the nearest target for a character and uses two timers for its abilities: releasing bees
 * and dropping a cage generator. LeviathanUpdate stores the nearest search target in
 * FindCharacter, and LeviathanAI does nothing while that field is null. When the first timer is
 * due, LeviathanAI plays an animation whose spawn events go to LeviathanAnimationEvent, which
 * creates the bees and records them in CharsSpawned. LeviathanAI then prunes that list and
 * compares its count with the class limit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework;

namespace Medusa
{
    public class LeviathanFunc
    {
        public static void LeviathanUpdate(Entity ent)
        {
            Character c = ent.Character;
            Character closest = null;
            // This is a linear minimum search, and on a tie the first target is kept. With no
            // targets, closest stays null.
            float dis = float.MaxValue;
            OFunc.InitSearchTargets(ent);
            foreach (SearchTarget target in ent.SearchTargets)
            {

                float distance = Vector2.Distance(target.Character.Position, c.Position);
                if (distance < dis)
                {
                    closest = target.Character;
                    dis = distance;
                }
            }

            // FindCharacter is cleared when nothing is found, which makes LeviathanAI return
            // early. The last position and the search deadline (now plus AI_SearchTime) are
            // refreshed only when a target exists.
            c.FindCharacter = closest;
            if (closest == null)
            {
                return;
            }
            c.FindCharacterLastPosition = closest.Position;
            c.FindCharacterTime = Engine.instance.Time + c.Class.AI_SearchTime;

        }

        /// <summary>
        /// The rig's "spawn" event, keyed in the "open" animation that LeviathanAI plays, lets out
        /// one bee of the swarm it counts in CharsSpawned.
        /// </summary>
        public static void LeviathanAnimationEvent(Character c, Spine.Event e)
        {
            if (e.Name != "spawn")
            {
                return;
            }
            // The bee appears at the "hatch" bone and is registered with the engine. Adding it to
            // CharsSpawned relies on LeviathanAI having created that list before it played "open".
            Character bee = new Character();
            bee.Classname = "Bee";
            bee.Position = SpineFunc.GetBonePosition(c, "hatch");
            Engine.instance.AddEntity(bee);
            c.CharsSpawned.Add(bee);
        }

        public static void LeviathanAI(Entity ent)
        {
            Character c = ent.Character;
            float time = (float)Engine.instance.Time;
            // The multiplier is reset to 1 on each call and raised to 50 only while the target is
            // beyond MinCombatDistance.
            c.SpeedForceMultiplier = 1f;

            if (c.FindCharacter == null)
            {
                return;
            }
            
            bool spacemode = false;
            if (c.FindCharacter != null && c.FindCharacter.CharPlayer != null && c.FindCharacter.CharPlayer.Spacemode)
            {
                spacemode = true;
            }

            //if its too far away come back
            if (Vector2.Distance(c.Position, c.FindCharacter.Position) > c.Class.MinCombatDistance)
            {
                c.SpeedForceMultiplier = 50;
            }

            // Zero means no schedule yet, so the first cage can come 2 seconds after the first
            // call that has a target.
            if (c.NextSecondaryAbility == 0)
            {
                c.NextSecondaryAbility = time + 2f;
            }

            // Both abilities are skipped while the target player is in spacemode. Their timers are
            // not advanced, so a due ability fires on the first call after spacemode ends.
            if (c.NextAbility < time && !spacemode)
            {
                #region spawn minisawrms
                if (c.CharsSpawned == null)
                {
                    c.CharsSpawned = new List<Character>();
                }

                if (c.CharsSpawnedToRemove == null)
                {
                    c.CharsSpawnedToRemove = new List<Character>();
                }

                // Removed bees are collected first and dropped afterwards, because removing items
                // from a List while a foreach runs over it throws an InvalidOperationException.
                foreach (Character character in c.CharsSpawned)
                {
                    if (character.Removed)
                    {
                        c.CharsSpawnedToRemove.Add(character);
                    }
                }

                foreach (Character character in c.CharsSpawnedToRemove)
                {
                    c.CharsSpawned.Remove(character);
                    Engine.instance.RemoveEntity(character, false);
                }
                c.CharsSpawnedToRemove.Clear();

                // "open" plays only while fewer than NumCharsToSpawn bees are alive; it is
                // followed by "close" and then a looping "idle". NextAbility is still pushed back
                // by AbilityDelay when the limit is full.
                if (c.CharsSpawned.Count < c.Class.NumCharsToSpawn)
                {
                    c.AnimationState.SetAnimation(0, "open", false);
                    c.AnimationState.AddAnimation(0, "close", false, 0);
                    c.AnimationState.AddAnimation(0, "idle", true, 0);
                }
                #endregion

                c.NextAbility = time + c.Class.AbilityDelay;
            }

            //if its time for the ability...
            if (c.NextSecondaryAbility < time && !spacemode)
            {
                // When the target is farther than MinCombatDistance + 10, the timer is not
                // advanced, so the check repeats on every call until the target is close enough.
                if (c.FindCharacter != null && Vector2.Distance(c.FindCharacter.Position, c.Position) < c.Class.MinCombatDistance + 10)
                {
                    GameObject s = new GameObject();
                    s.Owner = c;
                    s.Classfile = "Hazards\\invis_cage_generator";
                    s.Position = c.Position;
                    // The generator is removed 8 seconds after it is created, and its own ability
                    // falls due half a second before that.
                    s.RemoveAtTime = time + 8f;
                    s.NextAbility = time + 7.5f;
                    Engine.instance.AddEntity(s);

                    c.NextSecondaryAbility = time + c.Class.SecondaryAbilityDelay;
                }
            }
        }
    }
}
