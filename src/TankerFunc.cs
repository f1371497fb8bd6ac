/*
 * Drives a character that patrols and lays mines while it has a target. TankerAI puts it into
 * patrol only once systems and waypoints exist. TankerUpdate, when not stunned, speeds up and
 * drops mines behind a target, and otherwise idles with an occasional open-and-close animation.
 */
using Medusa;
using Spine;

namespace Medusa
{
	public class TankerFunc
	{
		public static void TankerAI(Entity Ent)
		{
			if (Nemesis.instance == null || Nemesis.instance.Systems.Count == 0) {
				return;
			}
			
			if (Engine.instance.WaypointList.Count == 0) {
				return;
			}
			
			var c = Ent.Character;
			
			c.AIState = AIState.PATROL;
		}
		
		public static void TankerUpdate(Entity Ent)
		{
			var C = Ent.Character;
			var time = (float)Engine.instance.Time;
			
			if(C.StunTime > time) {
				return;
			}
			
			// While the loadout is unpaid, the ability timer is pushed one second ahead on every
			// update, so no mine is ever due.
			if (!CryptarkGame.instance_crypt.LoadoutPaid) {
				C.NextAbility = (float)Engine.instance.Time + 1;
			}
			
			// On gaining a target it opens and then loops "move"; at time 100 the first mine is
			// due after 104, then every 2 s. Mines are laid only when the class has no hazard
			// type.
			if(C.FindCharacter != null) {
				C.SpeedMaxMultiplier = 2.5f;
				C.SpeedForceMultiplier = 2.5f;
				
				if (C.AnimState != AnimState.ACTIVE) {
					C.AnimationState.SetAnimation(1, "open", false);
					C.AnimationState.AddAnimation(1, "move", true, 0);
					C.AnimState = AnimState.ACTIVE;
					C.NextAbility = time + 4;
				}
				
				if(C.NextAbility < time && C.Class.HazardType == EntityHazardType.NONE)  {
					var obj = new GameObject();
					obj.Classfile = "Hazards\\mine";
					obj.Position = SpineFunc.GetBonePosition(Ent, "muzzle");
					Engine.instance.AddEntity(obj);
					obj.Team = 1;
					
					C.NextAbility = time + 2;
				}
			} else {
				C.SpeedMaxMultiplier = 1f;
				
				C.AnimState = AnimState.DEACTIVE;
				
				// Resetting AnimState while idle makes the next target trigger the open animation
				// again. The idle open-close replays after a random 10 to 30 s gap.
				if (C.NextAbility < time) {
					C.AnimationState.SetAnimation(1, "open", false);
					C.AnimationState.AddAnimation(1, "close", false, 0);
					
					C.NextAbility = time + MiscFunc.RandomBetween(10f, 30f);
				}
			}
		}
	}
}
