/*
 * Controls a helper drone that follows the player. HelperDroneAI picks a focus point, fires at a
 * nearby visible enemy and chooses between swarming and waypoint movement. HelperDroneRotate turns
 * the skeleton's bracket along the drone's velocity and its turret toward that focus.
 */
using System;
using Nuclex.UserInterface.Controls.Desktop;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

namespace Medusa
{
    public class HelperDroneFunc
    {
        public static void HelperDroneRotate(Entity Ent)
        {
            Character Char = Ent.Character;

            Char.AimRotationMix = 1f;
            // Y is negated before Atan2 and the angle is converted to degrees; a velocity of (1,
            // -1) gives 45 degrees.
            Char.skeleton.FindBone("bracket").Rotation = MathHelper.ToDegrees((float)Math.Atan2(-Char.Body.LinearVelocity.Y, Char.Body.LinearVelocity.X));

            // The turret tracks Focus only while the ability timer has passed; the added half pi
            // turns the angle by 90 degrees.
            if (Char.NextAbility < Engine.instance.Time)
            {
                Vector2 delta = Char.Focus - Char.Position;
               Char.skeleton.FindBone("turret").Rotation = MathHelper.ToDegrees((float)Math.Atan2(-delta.Y, delta.X) + (float)Math.PI / 2);
            }
        }

        public static void HelperDroneAI(Entity Ent)
        {
            Character Char = Ent.Character;

            float Time = (float)Engine.instance.Time;

            if (Char.StunTime > Engine.instance.Time)
            {
                return;
            }

            // A scan clears the current target, then takes the first enemy within 50 units whose
            // raycast returns Vector2.Zero, ignoring the drone's and player's bodies. The next
            // scan is delayed 0.5 s only once some enemy is in range, so with none nearby it
            // repeats every call.
            if (Char.NextStationaryRayCast < Time)
            {
                Char.FindCharacter = null;

                foreach (Character Target in Engine.instance.CharacterList)
                {
                    if (Target.Team != Char.Team)
                    {
                        float Distance = Vector2.Distance(Char.Position, Target.Position);

                        if (Distance < 50f)
                        {
                            Char.FocusRay = Engine.instance.Raycast(Char.Position, Target.Position, Char.Body, Engine.instance.Player.Body);
                            Char.NextStationaryRayCast = Engine.instance.Time + .5f;

                            if (Char.FocusRay == Vector2.Zero)
                            {
                                Char.FindCharacter = Target;
                                Char.FindCharacterLastPosition = Target.Position;
                                Char.FindCharacterTime = Engine.instance.Time + Char.Class.AI_SearchTime;

                                break;
                            }
                        }
                    }
                }
            }

            if (Char.FindCharacter == null)
            {
                Char.Focus = Engine.instance.Player.Position;
            }
            else
            {
                Char.Focus = Char.FindCharacter.Position;

                // Weapon 1 fires only when the ability timer has passed and the target is closer
                // than the class MinCombatDistance.
                if (Char.NextAbility < Time)
                {
                    if (Vector2.Distance(Char.FindCharacter.Position, Char.Position) < Char.Class.MinCombatDistance)
                    {
                        WeaponsFunc.Fire(Char, Char.Inventory.Items[InventorySlot.WEAPON_1]);
                    }
                }
            }

            if (Char.NextAbility < Time)
            {
                Char.SwarmBehaviorEnabled = true;
                Char.SwarmGoal = Char.Owner.Position;
            }

            // Beyond 20 units from the player, this overrides the swarm flag set above and routes
            // toward the player by waypoints.
            if (Vector2.Distance(Char.Position, Engine.instance.Player.Position) > 20f)
            {
                Char.SwarmBehaviorEnabled = false;
                EnemyFunc.UseWaypoints(Char, Engine.instance.Player.Position);

                Char.AIState = AIState.FINDENEMY;
            }
            else
            {
                Char.AIState = AIState.STATIONARY;
            }
        }
    }
}
