/*
 * Runs a sentry that, while in combat with a target, opens a laser and grows it from the muzzle
 * bone, raising an alarm when the raycast touches a player. Opening and closing alternate on the
 * NextAbility timer through the animation on track 1. StopAlarm undoes the open state: animation,
 * light, CanAlarm and beam effects. Movement and raycasting are held off while the laser is
 * toggled.
 */
using System;
using Medusa;
using Microsoft.Xna.Framework;
using Medusa.Physics.Dynamics;

namespace Medusa
{
	public class TattletaleFunc
	{
		public static void TattletaleAI(Entity Ent)
		{
			var c = Ent.Character;
			var time = (float)Engine.instance.Time;
			
			var track = c.AnimationState.GetCurrent(1);
			
			// The beam is created before the stun check so it exists for StopAlarm and the
			// raycast, which both use index 0.
			if (c.AimingBeams == null) {
				c.AimingBeams = new System.Collections.Generic.List<GameObject>(new GameObject[] { WeaponsFunc.CreateBeam(c.Class.AimingBeamClassfile, Ent.Position, Ent.Position) });
			}
			
			if(c.StunTime > time) {
				return;
			}
			
			if (c.AIState == AIState.COMBAT && c.FindCharacter != null) {
					// With nothing on track 1 it opens; if already idling open, it closes. At time
					// 50 it may act again at 52.5, stays still until 52.5 plus the close_track
					// duration, and raycasts 0.5 s after that.
					if (c.NextAbility < time) {
						if(track == null) {
							var progress = 2.5f;
							
							var trackLength = progress + c.skeleton.Data.FindAnimation("close_track").Duration;
							
							c.AnimationState.SetAnimation(1, "open_track", false);
							c.AnimationState.AddAnimation(1, "open_idle_track", true, 0);
							
							c.NextAbility = time + progress;
							c.NoMovingTime = time + trackLength; // fixing laser an position to stop moving.
							c.NextFindEnemyRayCast = time + trackLength + 0.5f; // prevent raycasing while toggling.
							
							c.ExtraLightObjects[0].Light.RadiusModifier = 20f;
							
							c.CanAlarm = true;
							c.LaserLength = 0f;
							
							foreach(var effect in c.AimingBeams[0].MeshEffects)
							{
								if (!effect.Enabled) {
									ScreenManager.instance.ScreenEffects.MeshEffects.EnableEffect(effect);
									
								}
							}
						} else if (c.AnimationState.GetCurrent(1).Animation.Name == "open_idle_track"){
							StopAlarm(c);
						}
					}
			}
			
			#region Sounds
			// The laser loop volume eases by 0.1 per update, up while the alarm is armed and down
			// otherwise.
			if (c.CanAlarm) {
					MiscFunc.EaseCue(c, "FX_Enemy_Tattletale_LaserLoop", ref c.Sound4, 0.1f);
				}
			else {
				MiscFunc.EaseCue(c, "FX_Enemy_Tattletale_LaserLoop", ref c.Sound4, -0.1f);
			}
			#endregion
			
			#region Raycasting
			if (c.CanAlarm) {
				// Growth stops once the length reaches 60, so the last step can pass it: a growth
				// of 25 gives 0, 25, 50, 75.
				if (c.LaserLength < 60) {
					c.LaserLength += c.Class.LaserGrowth;
				}
				
				var bonePosition = SpineFunc.GetBonePosition(c, "muzzle");
				var boneRotation = SpineFunc.GetBoneRotation(c, "muzzle");
				var end = bonePosition + new Vector2((float)Math.Cos(boneRotation), (float)Math.Sin(boneRotation)) * c.LaserLength;
				
				
				var endPos = Vector2.Zero;
				// The raycast ignores the sentry's own body; the first player hit raises the alarm
				// and closes the laser, and the beam is still placed this update.
				var results = WeaponsFunc.CollectRaycastTargets(bonePosition, end, true, out endPos, null, c.Body);	
				foreach(var result in results) {
					if (result.Type == EntityType.CHARACTER && result.Character.Player) {
						CFunc.CharacterAlarm(c, result.Character, result.Character.Position);
						StopAlarm(c);
						break;
					}	
				}
				
				var bonePositionDistance = Vector2.Distance(bonePosition, endPos);
				
				// Width and effect heights use the distance to the ray's end point, so the drawn
				// beam stops at the first obstacle.
				Ent.AimingBeams[0].Position = bonePosition;
				Ent.AimingBeams[0].Width = bonePositionDistance;
				Ent.AimingBeams[0].Rotation = boneRotation;
				
				foreach(var effect in Ent.AimingBeams[0].MeshEffects) {
					effect.Height = bonePositionDistance;
				}
			}
			#endregion
			
			// Patrolling moves at 0.3 of normal force.
			if(c.AIState == AIState.PATROL) {
				c.SpeedForceMultiplier = 0.3f;
			} else {
				c.SpeedForceMultiplier = 1;
			}
		}
		
		/// <summary>
		/// Plays the close animation, sets a 4 s cooldown, shrinks the extra light and hides the
		/// beam effects.
		/// </summary>
		private static void StopAlarm(Character C) {
			C.AnimationState.SetAnimation(1, "close_track", false);
			C.NextAbility = (float)Engine.instance.Time + 4;
			C.ExtraLightObjects[0].Light.RadiusModifier = -50f;
			C.CanAlarm = false;
			
			foreach(var effect in C.AimingBeams[0].MeshEffects)
			{
				if (effect.Enabled) {
					ScreenManager.instance.ScreenEffects.MeshEffects.DisableEffect(effect);
					
				}
			}
		}
		
		public static void TattletaleStart(Entity Ent)
		{
			var C = Ent.Character;
			C.CanAlarm = false;
		}
	}
}
