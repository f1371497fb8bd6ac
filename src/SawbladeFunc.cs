/*
 * Drives a sawblade enemy. SawbladeAnimation opens or closes the blade as the AI enters or leaves
 * combat and arms the launch timer. SawbladeUpdate spins the blade up in combat, throws it at its
 * target once the timer passes, lets it glide for one second and holds it stationary until three
 * seconds after the launch. Out of combat it spins the blade down. The shared state lives on
 * Character: SawbladeLaunchTime is 0 while unarmed, and SawbladeAttackTime, SawbladeNextAttackTime
 * and NextRotateSound are the other timers.
 */
using System;

using Medusa;
using Medusa.Physics.Dynamics;

using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Audio;
using Spine;

namespace Medusa
{
    public class SawbladeFunc
    {
        public static void SawbladeAnimation(Entity Ent)
        {
            Character Char = Ent.Character;
            if (Char.AIState == AIState.COMBAT) //if enemy in sight
            {
                if (Char.AnimState != AnimState.ACTIVE) //if not already opened
                {
                    Char.AnimState = AnimState.ACTIVE;
                    Char.AnimationState.SetAnimation(1, "open", false); //open blade
                    Char.AnimationState.AddAnimation(1, "idle_open", true, 0.0f); //go to idle
                    // The launch is armed SawbladeLaunchDelay seconds after opening: a delay of
                    // 1.5 at time 10 launches at 11.5.
                    Char.SawbladeLaunchTime = (float)Engine.instance.Time + Char.Class.SawbladeLaunchDelay;

                    return;
                }
                else //already opened
                {
                    // A zero timer means it was cleared by a launch or by leaving combat, so an
                    // open blade arms again.
                    if (Char.SawbladeLaunchTime == 0.0f) //initialised
                    {
                        Char.SawbladeLaunchTime = (float)Engine.instance.Time + Char.Class.SawbladeLaunchDelay;

                        return;
                    }
                }
            }
            else //enemy not in sight
            {
                if (Char.AnimState != AnimState.DEACTIVE) //if not already closed
                {
                    Char.AnimState = AnimState.DEACTIVE;
                    Char.AnimationState.SetAnimation(1, "close", false); //close blade
                }
            }
        }

        public static void SawbladeUpdate(Entity Ent)
        {
            Character Char = Ent.Character;

            float CurTime = (float)Engine.instance.Time;

            Char.Body.IgnoreForces = Char.SawbladeAttackTime > Engine.instance.Time; //disables body forces during attack so not to detach/lose steering.

            // Between the end of the one-second glide and the three-second cooldown, the AI is
            // forced to STATIONARY. This takes the spin-down branch and clears the launch timer: a
            // launch at 10 glides until 11 and stays stationary until 13.
            if (Char.SawbladeNextAttackTime > Engine.instance.Time && Char.SawbladeAttackTime < Engine.instance.Time)
            {
                Char.AIState = AIState.STATIONARY;
            }

            // Knockback from CauseKnockback takes priority over the launch glide; both use low
            // damping so the body keeps moving.
            if (Char.NoAirControlTime > Engine.instance.Time)
            {
                Char.Body.IgnoreForces = false;
                Char.Body.LinearDamping = 0.5f; //e.g for being exploded
                }
            else if (Char.SawbladeAttackTime > Engine.instance.Time)
            {
                Char.Body.IgnoreForces = true;
                Char.Body.LinearDamping = 0.5f; //glide to position when launching
            }
            else
            {
                Char.Body.IgnoreForces = false;
                Char.Body.LinearDamping = 5; //for precise movement
            }


            if ((object)Char.Sound != null)
            {
                Char.Sound.Apply3D(Engine.instance.listener, Char.Emitter);
            }

            if (Char.AIState == AIState.COMBAT) //if should attack...
            {
                // The attack sound restarts at most once per launch: setting NextRotateSound to
                // infinity blocks it until the launch resets it to 0.
                if (Char.SawbladeAttackTime < Engine.instance.Time && Char.NextRotateSound < CurTime) //not launching and rotating sound dead
                {
                    if ((object)Char.Sound != null)
                    {
                        Char.Sound.Stop(AudioStopOptions.Immediate);
                    }
                    Char.Sound = ScreenManager.instance.SoundBank.GetCue("Combat_M_SawBlade_Attack");
                    Char.Sound.Apply3D(Engine.instance.listener, Char.Emitter);
                    Char.Sound.Play();
                    Char.NextRotateSound = double.PositiveInfinity;
                }
                     

                // Spin-up is scaled by slow motion and capped at SawbladeMaxSpin: 8 plus 1 × 1
                // gives 9 under a cap of 10.
                float CurSpeed = Char.Body.AngularVelocity + Char.Class.SawbladeSpinAmount * Engine.instance.World.SlowMo;
                if (CurSpeed < Char.Class.SawbladeMaxSpin)
                {
                    Char.Body.AngularVelocity = CurSpeed;

                  
                }
                else
                {
                    Char.Body.AngularVelocity = Char.Class.SawbladeMaxSpin; 
                }

                // A launch needs an armed timer that has elapsed and a finished cooldown; it
                // pushes the blade toward FindCharacter.
                if (Char.SawbladeLaunchTime != 0 && Char.SawbladeLaunchTime < CurTime && Char.SawbladeNextAttackTime < Engine.instance.Time) //launch attack
                {
                    Char.Body.IgnoreForces = false;

                    Vector2 Direction = Vector2.Normalize(Char.FindCharacter.Position - Char.Position);
                    Char.Body.ApplyForce(Direction * Char.Class.SawbladeLaunchForce);
                    Char.SawbladeLaunchTime = 0;

                    Char.SawbladeAttackTime = ((float)Engine.instance.Time + 1);
                    Char.SawbladeNextAttackTime = ((float)Engine.instance.Time + 3); //return delay...

                    Char.NextRotateSound = 0;
                }
            }
            else //return to spin down...
            {
                Char.SawbladeLaunchTime = 0;

                // Spin-down stops at zero, because a blade only arms and launches again through
                // combat.
                float CurSpeed = Char.Body.AngularVelocity - Char.Class.SawbladeSpinAmount * Engine.instance.World.SlowMo;
                if (CurSpeed > 0)
                {
                    Char.Body.AngularVelocity = CurSpeed;
                }
                else
                {
                    Char.Body.AngularVelocity = 0; //cannot lauch when still...
                }
            }
        }

        public static void SawbladeAnimationRotate(Entity Ent)
        {
            Character Char = Ent.Character;
            // Copies the body's rotation onto the skeleton's root bone, converted from radians to
            // degrees with the sign flipped.
            Char.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-Char.Rotation);
        }

    }
}
