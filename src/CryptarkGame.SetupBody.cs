/*
 * Prepares a newly added entity for physics and then hands it to the base engine's SetupBody.
 * Characters get collision handlers and may be made static, and some character classes also spawn
 * a proxy, coffin children or tail-effect children. Game objects get collision handlers and
 * optional spawn force and velocities. A long type-driven chain then spawns child GameObjects,
 * each pinned to a named Spine bone, and most get a body built from a named bounding-box slot.
 * Each child is configured, registered with AddEntity and listed in the parent's Children, and
 * most then get their body built and typed; at the end, an object's child bodies are copied into
 * ChildBodies by index.
 */
#region Using Statements
using System;
using System.Collections.Generic;
using Medusa.Physics.Common.Decomposition;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Input;
using Medusa.Physics.Factories;
using Medusa.Physics.Common;

using Medusa.Physics.Dynamics;
using Microsoft.Xna.Framework.Audio;
using Medusa.Physics.Dynamics.Joints;
using System.Net.Sockets;
using Steamworks;
using ProjectMercury.Renderers;
using System.Windows.Forms;
using System.Runtime;
using Spine;

#endregion

namespace Medusa
{
    /// <summary>
    ///     The main game
    /// </summary>
    public partial class CryptarkGame : Engine
    {
		/// <summary>
		/// Sets up an entity for physics.
		/// </summary>
		/// <param name="Ent">
		/// The <see cref="Entity"/> that needs adding to physics.
		/// </param>
		public override void SetupBody(Entity Ent)
        {
            // Characters and objects take separate branches. An entity whose Type is neither skips
            // both and goes straight to the base call at the end of the method.
            if (Ent.Type == EntityType.CHARACTER) {
                Character character = Ent.Character;
                // Sleeping is switched off for character bodies, so the physics world keeps
                // stepping them even after they come to rest.
                character.Body.SleepingAllowed = false;

                character.Body.OnCollision += CFunc.CharacterOnCollision;

                // OnCollision is subscribed once on the body, while BeforeCollision is subscribed
                // on each fixture in the list at this moment. A fixture attached to the body later
                // would not get BeforeCollision from this loop.
                foreach (Fixture f in Ent.Body.FixtureList) {
                	f.BeforeCollision += CFunc.CharacterBeforeCollision;
                }

                // A character is frozen as static when its class is Static or when it is currently
                // ON_WALL. Every other character keeps whatever body type it already had; nothing
                // here makes a body non-static.
                if ((character.Class.Static) || (character.State == CharacterState.ON_WALL)) {
                    character.Body.IsStatic = true;
                }

				// A Tanker gets one companion GameObject that follows the character's physics body
				// rather than a bone. It is reachable only through TankerSystemProxy and is never
				// put on the character's Children list. The Tanker itself is made immune to
				// projectiles.
				if (character.Class.Type == CharacterType.Tanker) {
					GameObject TankerSystemProxy = new GameObject();
					TankerSystemProxy.Classfile = "System\\tanker_system_proxy";
					TankerSystemProxy.BodyToFollow = character.Body;
                    TankerSystemProxy.Position = character.Position;
                    TankerSystemProxy.NoOffscreen = true;
					instance.AddEntity(TankerSystemProxy);
					character.TankerSystemProxy = TankerSystemProxy;
					character.ImmuneToProjectiles = true;
				}
				else if (character.Class.Type == CharacterType.SeekerLauncher) {
					// SeekerLauncher starts a fresh Children list. The tail-effect block below
					// only creates a list when none exists, so a SeekerLauncher's tail children
					// are appended after its two coffins, at index 2 and up.
					character.Children = new List<GameObject>();

					// The slot and bone arrays are paired by index. coffin_left_box goes with
					// coffin_left, and coffin_right_box goes with coffin_right.
					string[] coffinBoxes = new String[2]{"coffin_left_box","coffin_right_box"};
					string[] coffinBones = new String[2]{"coffin_left","coffin_right"};

					for (int i = 0; i < 2; i++) {
						string coffinbox = coffinBoxes[i];
						string coffinbone = coffinBones[i];
						GameObject childGameObject = new GameObject();
		                // Spine's FindBone returns null for an unknown name, and
		                // coffinLink.Rotation is read two lines below, so both coffin bone names
		                // must exist in this skeleton.
		                Slot coffin = Ent.skeleton.FindSlot(coffinbox);
		                Bone coffinLink = Ent.skeleton.FindBone(coffinbone);
		                childGameObject.Classfile = "character_shield_child";
		                childGameObject.BoneToFollow = coffinLink;
		                // The offset is the bone's local rotation converted from degrees to
		                // radians, plus a quarter turn. A bone at 90 degrees gives π/2 + π/2 = π
		                // radians.
		                childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(coffinLink.Rotation)+(float)Math.PI/2;

						childGameObject.Parent = character;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
						childGameObject.ImmuneToSlowExplosions = true;
						childGameObject.ImmuneToFluid = true;
						childGameObject.Position = character.Position;
						AddEntity(childGameObject);
						character.Children.Add(childGameObject);
		                // The body is built only after the child is registered and listed, and it
		                // replaces whatever Body the child held. It is then forced Static, so the
		                // simulation itself does not move it.
		                childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(coffin,childGameObject,true);
		                childGameObject.Body.BodyType = BodyType.Static;
					}
				}

            	// Tail effects are checked apart from the class-type tests above, so a character
            	// of any class, Tanker and SeekerLauncher included, can get them.
            	// FixOnscreenTailEffects is set whenever the list is non-null, even if the list
            	// holds no entries.
            	if (character.Class.TailEffects != null) {
            		character.FixOnscreenTailEffects = true;

					if (character.Children == null)
						character.Children = new List<GameObject>();

					// One child is made per TailEffect entry, in list order. Its class file is
					// TailClass joined to the Tails folder prefix. It is pinned through
					// VerletPinBone to the bone named by BoneName and carries that entry's
					// SinOffset. No body is built for it here.
					foreach (TailEffect tte in character.Class.TailEffects) {
						GameObject tailEffect = new GameObject();
						tailEffect.Classfile = "Tails\\"+tte.TailClass;
						tailEffect.Position = character.Position;
						tailEffect.VerletPinBone = character.skeleton.FindBone(tte.BoneName);
						tailEffect.Parent = character;
						tailEffect.VerletSinOffset = tte.SinOffset;
						AddEntity(tailEffect);
						character.Children.Add(tailEffect);
					}
            	}
            }
            else if (Ent.Type == EntityType.OBJECT) {
                GameObject gameObject = Ent.GameObject;
                // A custom body is built only for a CAGE_GENERATOR_SHIELD whose class sets
                // CustomBody. The sizes come from the class of the object's Owner, not from its
                // own class, so Owner and its GameObject must be set.
                if (gameObject.Class.CustomBody && gameObject.Class.Type == GameObjectType.CAGE_GENERATOR_SHIELD) {
	                    List<Vector2> vertices = new List<Vector2>();
	                    int segments = gameObject.Owner.GameObject.Class.CageSegments;
	                    // angle is the step between neighbouring ring vertices in radians. With 8
	                    // segments it is 2π/8, about 0.785.
	                    float angle = (float)(Math.PI*2)/segments;
	                    // The ring's inner edge lies at CageRadius and its outer edge at
	                    // CageRadius plus CageThickness. A radius of 3 and thickness of 0.5 give
	                    // an inner edge at 3 and an outer edge at 3.5.
	                    float outerRadius = gameObject.Owner.GameObject.Class.CageRadius + gameObject.Owner.GameObject.Class.CageThickness;
	                    float innerRadius = gameObject.Owner.GameObject.Class.CageRadius;

	                    // The outline starts on the inner circle at angle 0, the point
	                    // (innerRadius, 0), and then steps outward to the outer circle.
	                    vertices.Add(new Vector2(1,0) * innerRadius);

	                    // This loop uses <=, so it emits segments + 1 points and closes the outer
	                    // circle. The last point, at angle 2π, lands back on (outerRadius, 0)
	                    // apart from float rounding. With 4 segments it emits angles 0, π/2, π,
	                    // 3π/2 and 2π.
	                    for (int i = 0; i <= segments; i++) {
	                    	float t = angle*i;
	                        Vector2 outerVertex = new Vector2((float)Math.Cos(t), (float)Math.Sin(t))*outerRadius;
	                        vertices.Add(outerVertex);
	                    }

						// The inner circle is walked the other way, with negative angles, and this
						// loop uses <, so it stops one step short. With 4 segments it emits 0,
						// -π/2, -π and -3π/2; its first point repeats the starting vertex. The
						// outline is therefore a ring cut open along the positive x axis, with 2 ×
						// segments + 2 vertices in all, 10 for 4 segments.
						for (int i = 0; i < segments; i++) {
	                    	float t = -angle*i;
	                        Vector2 innerVertex = new Vector2((float)Math.Cos(t), (float)Math.Sin(t))*innerRadius;
	                        vertices.Add(innerVertex);	                    	
	                    }
	                    Vertices v = new Vertices(vertices);
	                    // A ring outline is concave, so BayazitDecomposer.ConvexPartition splits
	                    // it into convex pieces, and CreateCompoundPolygon builds one body from
	                    // all of them at density 1. UserData points back to the object, and the
	                    // body is moved to the object's position before it becomes the object's
	                    // Body.
	                    Body body = BodyFactory.CreateCompoundPolygon(World, BayazitDecomposer.ConvexPartition(v),1f);
	                    body.UserData = gameObject;
	                    body.Position = gameObject.Position;
	                    gameObject.Body = body;

                }
                    // Handlers are attached only if the object has a body at this point. The
                    // fixture loop walks Ent.Body, so BeforeCollision goes on each fixture present
                    // now, and OnCollision goes on the body once.
                    if (gameObject.Body != null) {
                    	foreach(Fixture f in Ent.Body.FixtureList){
	                    	f.BeforeCollision += OFunc.ObjectBeforeCollision;
	                    }
                    	Ent.Body.OnCollision += OFunc.ObjectOnCollision;
						
                    }
                    // A projectile weapon gets a second OnCollision handler on top of the generic
                    // object handler. FakeProjectile classes, and weapons whose Projectile flag is
                    // false, keep only the generic handler.
                    if ((gameObject.Class.Type == GameObjectType.WEAPON) && gameObject.Projectile && !gameObject.Class.FakeProjectile ) {
                        Ent.Body.OnCollision += WeaponsFunc.OnProjectileCollision;
                    }
                    
                    // SpawnForce is applied once, along the object's rotation plus
                    // SpawnForceRotationOffset, both in radians. With Rotation 0, offset π/2 and
                    // SpawnForce 10, the force is about (0, 10). A zero or negative SpawnForce
                    // skips this step.
                    if (gameObject.Class.SpawnForce > 0) {
                        float rotation = gameObject.Rotation + gameObject.Class.SpawnForceRotationOffset;
                        Vector2 force = new Vector2((float)Math.Cos(rotation), (float)Math.Sin(rotation)) * gameObject.Class.SpawnForce;
                        gameObject.Body.ApplyForce(force);
                    }
                    // Debris speed is written straight into the velocity rather than applied as a
                    // force, and only when at least one bound is non-zero. The direction uses
                    // Rotation alone, without SpawnForceRotationOffset. For Rotation π it is (-1,
                    // 0), scaled by MiscFunc.RandomBetween of the two bounds.
                    if ((gameObject.Class.MinDebrisSpawnForce != 0) || (gameObject.Class.MaxDebrisSpawnForce != 0)) {
                        Vector2 debrisDir = new Vector2((float)Math.Cos(gameObject.Rotation), (float)Math.Sin(gameObject.Rotation));
                        gameObject.Body.LinearVelocity = debrisDir * MiscFunc.RandomBetween(gameObject.Class.MinDebrisSpawnForce, gameObject.Class.MaxDebrisSpawnForce);
                    }
                    // Angular velocity is overwritten the same way when either bound is non-zero.
                    // When both are 0, the body keeps the spin it already had.
                    if ((gameObject.Class.MinSpawnRandAngularVel != 0) || (gameObject.Class.MaxSpawnRandAngularVel != 0)) {
                        gameObject.Body.AngularVelocity = MiscFunc.RandomBetween(gameObject.Class.MinSpawnRandAngularVel, gameObject.Class.MaxSpawnRandAngularVel);
                    }
					// From here a single if / else-if chain picks at most one child layout. The
					// CoreType tests come before every Type test, so an object with CoreType HEART
					// or CHOIR takes that branch even if its Type would match a later one such as
					// CORE. An object matching nothing gets no children here.
					if (gameObject.Class.CoreType == CoreType.HEART) {
						// The bone and slot arrays are paired by index. BoneTargets is also stored
						// on the object, so this order is the order seen both in BoneTargets and
						// in Children.
						string[] BoneTargets = new string[4]{ "heart01", "heart02", "heart03", "heart04" };
						string[] SlotTargets = new string[4]{ "heart01_box", "heart02_box", "heart03_box", "heart04_box" };
						gameObject.BoneTargets = BoneTargets;
						gameObject.Children = new List<GameObject>();
						for (int i = 0; i < BoneTargets.Length; i++) {
			                GameObject childGameObject = new GameObject();
			                // Each of the four children follows one heart bone and gets a static
			                // body from the matching box slot. All four immunity flags are set
			                // before AddEntity. The rotation offset is the bone's local rotation
			                // in radians, so a bone at 180 degrees gives π.
			                Bone TargetBone = gameObject.skeleton.FindBone(BoneTargets[i]);
			                Slot ShieldSlot = gameObject.skeleton.FindSlot(SlotTargets[i]);
			                childGameObject.Classfile = "System\\core_heart_health_proxy";
							childGameObject.BoneToFollow = TargetBone;
							childGameObject.Parent = gameObject;
							childGameObject.Position = gameObject.Position;
							childGameObject.ImmuneToExplosions = true;
							childGameObject.ImmuneToProjectiles = true;
							childGameObject.ImmuneToSlowExplosions = true;
							childGameObject.ImmuneToFluid = true;
			                AddEntity(childGameObject);
			                childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(ShieldSlot,childGameObject,true);
			                childGameObject.Body.BodyType = BodyType.Static;
			                childGameObject.BoneToFollow = TargetBone;
			                childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(TargetBone.Rotation);
			                gameObject.Children.Add(childGameObject);
						}
					}
					else if (gameObject.Class.CoreType == CoreType.CHOIR) {
						// The CHOIR layout follows HEART step for step, using the skeleton brain
						// bones and slots and a different proxy class file. Changes to one branch
						// are not picked up by the other.
						string[] BoneTargets = new string[4]{ "skele01_brain", "skele02_brain", "skele03_brain", "skele04_brain" };
						string[] SlotTargets = new string[4]{ "skele01_brain_box", "skele02_brain_box", "skele03_brain_box", "skele04_brain_box" };
						gameObject.BoneTargets = BoneTargets;
						gameObject.Children = new List<GameObject>();
						for (int i = 0; i < BoneTargets.Length; i++) {
			                GameObject childGameObject = new GameObject();
			                Bone TargetBone = gameObject.skeleton.FindBone(BoneTargets[i]);
			                Slot ShieldSlot = gameObject.skeleton.FindSlot(SlotTargets[i]);
			                childGameObject.Classfile = "System\\core_choir_health_proxy";
							childGameObject.BoneToFollow = TargetBone;
							childGameObject.Parent = gameObject;
							childGameObject.Position = gameObject.Position;
							childGameObject.ImmuneToExplosions = true;
							childGameObject.ImmuneToProjectiles = true;
							childGameObject.ImmuneToSlowExplosions = true;
							childGameObject.ImmuneToFluid = true;
			                AddEntity(childGameObject);
			                childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(ShieldSlot,childGameObject,true);
			                childGameObject.Body.BodyType = BodyType.Static;
			                childGameObject.BoneToFollow = TargetBone;
			                childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(TargetBone.Rotation);
			                gameObject.Children.Add(childGameObject);
						}
					}
                    else if (gameObject.Class.Type == GameObjectType.CORE) {
						// CORE spawns six proxies, alternating between left and right hemisphere
						// bones 1 to 3. Unlike the other layouts, no slot is looked up, no body is
						// built or typed and no rotation offset is set here. Each child keeps
						// whatever setup AddEntity gives it.
						string[] CoreParts = new string[6]{
			                "hemi_left1",
			                "hemi_right1",
			                "hemi_left2",
			                "hemi_right2",
			                "hemi_left3",
			                "hemi_right3",
			            };
			            gameObject.Children = new List<GameObject>();
			            foreach (string BoneName in CoreParts) {
			                GameObject childGameObject = new GameObject();
			                Bone coreTarget = gameObject.skeleton.FindBone(BoneName);
			                childGameObject.Classfile = "System\\core_brain_health_proxy";
			                childGameObject.BoneToFollow = coreTarget;
							childGameObject.Parent = gameObject;
							childGameObject.Position = gameObject.Position;
							childGameObject.ImmuneToExplosions = true;
							childGameObject.ImmuneToProjectiles = true;
							childGameObject.ImmuneToSlowExplosions = true;
							childGameObject.ImmuneToFluid = true;
			                AddEntity(childGameObject);
			                gameObject.Children.Add(childGameObject);
			            }
                    }
                    else if (gameObject.Class.Type == GameObjectType.SYSTEM_ALARM) {
                        // The eye proxy is added first, so it is Children[0]. It follows the
                        // eyeball bone, gets no bounding-box body here, and has only the explosion
                        // and projectile immunity flags.
                        GameObject childGameObject = new GameObject();
                        Bone eyeBone = gameObject.skeleton.FindBone("eyeball");
                        childGameObject.Classfile = "System\\alarm_eye_health_proxy";
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.Parent = gameObject;
						childGameObject.Position = gameObject.Position;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
                        AddEntity(childGameObject);
                        gameObject.Children = new List<GameObject>();
                        gameObject.Children.Add(childGameObject);

                        // The three plates are paired by index with their box slots. They become
                        // static shield children at Children[1] to Children[3].
                        string[] plateBoxes = new String[3]{"plate01_box","plate02_box","plate03_box"};
                        string[] plateBones = new String[3]{"plate01","plate02","plate03"};

                        for (int i = 0; i < 3; i++) {
                        	string platebox = plateBoxes[i];
							string platebone = plateBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(platebox);
                            Bone shieldLink = Ent.skeleton.FindBone(platebone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;

                            // A searchlight is added for plate i only when i + 1 <= SystemLevel.
                            // With SystemLevel 2, plates 0 and 1 get lights and plate 2 does not;
                            // with 0 none do; with 3 or more all three do. AlarmMuzzleNames is
                            // read with the same i, so it needs at least as many entries as lights
                            // created.
                            if (i + 1 <= gameObject.Class.SystemLevel) {
                                // Each light is a new Light built from the class's
                                // AlarmSearchLight. It follows a muzzle bone on the alarm and
                                // turns with that bone.
                                Light lightObject = new Light(gameObject.Class.AlarmSearchLight);
                                lightObject.FollowEntity = gameObject;
                                lightObject.FollowBoneName = gameObject.AlarmMuzzleNames[i];
                                lightObject.FollowBoneRotation = true;

                                // ExtraLightObjects is created only on first use, so an alarm that
                                // gets no lights leaves it as it was. What is stored is the object
                                // returned by CreateLightObject, not the Light itself.
                                if (gameObject.ExtraLightObjects == null)
                                    gameObject.ExtraLightObjects = new List<GameObject>();
                                gameObject.ExtraLightObjects.Add(ScreenManager.ScreenEffects.Bumpmapping.CreateLightObject(lightObject, gameObject.Position, gameObject));
                            }
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_SENTRY) {
						// SYSTEM_SENTRY and SYSTEM_FLAKCANNON build the same layout with the same
						// class files. An iris proxy with a static body from iris_box comes first
						// at Children[0], followed by three static shields.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("iris");
                        Slot eyeSlot = Ent.skeleton.FindSlot("iris_box");
                        childGameObject.Classfile = "System\\sentry_iris_health_proxy";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        // The boxes and bones are paired by index: upper_hemi_box follows
                        // upper_hemi, lower_hemi_box follows lower_hemi, and pedestal_box follows
                        // root.
                        string[] shieldBoxes = new String[3]{"upper_hemi_box","lower_hemi_box","pedestal_box"};
                        string[] shieldBones = new String[3]{"upper_hemi","lower_hemi","root"};

                        for (int i = 0; i < 3; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_FLAKCANNON) {
						// This is the same construction as the sentry branch above. An edit to one
						// branch does not carry over to the other.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("iris");
                        Slot eyeSlot = Ent.skeleton.FindSlot("iris_box");
                        childGameObject.Classfile = "System\\sentry_iris_health_proxy";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[3]{"upper_hemi_box","lower_hemi_box","pedestal_box"};
                        string[] shieldBones = new String[3]{"upper_hemi","lower_hemi","root"};

                        for (int i = 0; i < 3; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_FACTORY) {
						// SYSTEM_FACTORY and SYSTEM_FACTORY_ADVANCED share this layout. A shell
						// proxy follows inner_base with its body from inner_shell_box, and seven
						// static plates follow it.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("inner_base");
                        Slot eyeSlot = Ent.skeleton.FindSlot("inner_shell_box");
                        childGameObject.Classfile = "System\\factory_shell_health_proxy";
						childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.Position = gameObject.Position;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        // Seven box slots are paired by index with seven bones, and the last one,
                        // pedestal_box, follows root. Children ends with eight entries: the proxy,
                        // then the plates in array order.
                        string[] shieldBoxes = new String[7]{"plate_01_box","plate_02_box","plate_03_box","plate_a_box","plate_b_box","plate_c_box","pedestal_box"};
                        string[] shieldBones = new String[7]{"plate_01","plate_02","plate_03","plate_a","plate_b","plate_c","root"};

                        for (int i = 0; i < 7; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED) {
						// This matches the SYSTEM_FACTORY branch apart from the order of a few
						// assignments.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("inner_base");
                        Slot eyeSlot = Ent.skeleton.FindSlot("inner_shell_box");
                        childGameObject.Classfile = "System\\factory_shell_health_proxy";
						childGameObject.Position = gameObject.Position;
						childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[7]{"plate_01_box","plate_02_box","plate_03_box","plate_a_box","plate_b_box","plate_c_box","pedestal_box"};
                        string[] shieldBones = new String[7]{"plate_01","plate_02","plate_03","plate_a","plate_b","plate_c","root"};

                        for (int i = 0; i < 7; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_DOOR) {
                        // SYSTEM_DOOR builds a proxy on the core bone with a static body from
                        // core_box, then eleven static shield pieces, then three interaction
                        // triggers. That gives 15 Children, in that order.
                        GameObject childGameObject = new GameObject();
                        Bone lockBone = Ent.skeleton.FindBone("core");
                        Slot lockSlot = Ent.skeleton.FindSlot("core_box");
                        childGameObject.Classfile = "System\\door_eye_health_proxy";
						childGameObject.Position = gameObject.Position;
						childGameObject.BoneToFollow = lockBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(lockBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(lockSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        // The slots pair with the bones by index. base_box goes with root,
                        // followed by the left shell, core shell and three door pieces, then the
                        // same five on the right.
                        string[] shieldBoxes = new String[11]{"base_box","shell_left_box","coreshell_left_box","door01_left_box","door02_left_box","door03_left_box","shell_right_box","coreshell_right_box","door01_right_box","door02_right_box","door03_right_box"};
                        string[] shieldBones = new String[11]{"root","shell_left","coreshell_left","door01_left","door02_left","door03_left","shell_right","coreshell_right","door01_right","door02_right","door03_right"};

                        for (int i = 0; i < 11; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            // Unlike most shield loops, this offset reads the bone's WorldRotation
                            // rather than its local Rotation. It therefore reflects parent
                            // rotations as of the skeleton's last world-transform update.
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.WorldRotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }

						// door interaction triggers
						string[] doorBones = new String[3]{"door_01_interact","door_02_interact","door_03_interact"};

						// Door ids are 1, 2 and 3, one more than the loop index. Only the third
						// trigger gets InteractionDistance 20, set after AddEntity; the first two
						// keep whatever value they already had. No body is built for these
						// triggers here.
						for (int i = 0; i < 3; i++) {
							string doorbone = doorBones[i];
							GameObject doorInteraction = new GameObject();
							Bone doorTarget = gameObject.skeleton.FindBone(doorbone);
							doorInteraction.Classfile = "System\\door_code_interaction";
							doorInteraction.Position = gameObject.Position;
							doorInteraction.BoneToFollow = doorTarget;
							doorInteraction.Parent = gameObject;
							doorInteraction.DoorSystemDoorId = i+1;
							AddEntity(doorInteraction);
							if (i == 2)
								doorInteraction.InteractionDistance = 20;
							gameObject.Children.Add(doorInteraction);
						}
                    } else if (gameObject.Class.Type == GameObjectType.ZAPCABLE) {
                        // ZAPCABLE turns its skeleton into a chain of physical segments. The
                        // animation is advanced by one second and applied, the skeleton is placed
                        // at the object's position and rotation, and world transforms are updated.
                        // The bone positions read in the loop below therefore come from that pose.
                        gameObject.Children = new List<GameObject>();
                        gameObject.AnimationState.Update(1f);
                        gameObject.AnimationState.Apply(Ent.skeleton);
                        // Skeleton coordinates are in display units while Position is in physics
                        // units, hence the conversion. The root rotation is in degrees with its
                        // sign flipped from the object's radians, so a Rotation of π/2 gives -90.
                        gameObject.skeleton.X = ConvertUnits.ToDisplayUnits(gameObject.Position.X);
                        gameObject.skeleton.Y = ConvertUnits.ToDisplayUnits(gameObject.Position.Y);
                        gameObject.skeleton.RootBone.Rotation = MathHelper.ToDegrees(-gameObject.Rotation);
                        gameObject.skeleton.UpdateWorldTransform();

                        // The loop starts at 1, skipping bone 0, and makes one child per remaining
                        // bone; the last bone becomes the tail. With 5 bones that is bones 1 to 4,
                        // bone 4 being the tail, which gives 4 children and 3 joints between
                        // segments.
                        for (int i = 1; i < gameObject.skeleton.Bones.Count; i++) {
                            Bone boneTarget = gameObject.skeleton.Bones[i] as Bone;
                            GameObject childGameObject = new GameObject();
                            bool isTail = i == gameObject.skeleton.Bones.Count - 1;
                            childGameObject.Classfile = isTail ? "Hazards\\zapcable_tail" : "Hazards\\zapcable_segment";
                            // The child's Position comes from SpineFunc.GetBonePosition on the
                            // pose computed above, and it is copied onto the body after AddEntity.
                            childGameObject.Position = SpineFunc.GetBonePosition(gameObject, boneTarget);
                            childGameObject.Parent = gameObject;
                            childGameObject.BoneFollowingSelf = boneTarget;
                            childGameObject.BoneFollowingSelfRotation = true;
                            // RootBone.Rotation is already in degrees here, so the 90 is added in
                            // degrees. A root at -90 gives an offset of 0.
                            childGameObject.BoneFollowingSelfRotationOffset = gameObject.skeleton.RootBone.Rotation + 90;
                            AddEntity(childGameObject);
                            // Body is read right after AddEntity, so the child must have a body by
                            // then. It is made dynamic so the chain can swing, UserData points
                            // back to the child, and the body is placed at the bone's position and
                            // rotation.
                            childGameObject.Body.BodyType = BodyType.Dynamic;
                            childGameObject.Body.UserData = childGameObject;
							childGameObject.Body.Position = childGameObject.Position;
							childGameObject.Body.Rotation = SpineFunc.GetBoneRotation(gameObject, boneTarget);

                            // From the second segment on, each segment is jointed to the one
                            // before it. That previous segment is the last entry in Children,
                            // because only segments have been added so far. The anchor is the
                            // midpoint of the two body positions: bodies at (0, 0) and (0, 2) meet
                            // at (0, 1).
                            if (i > 1) {
                                Body bodyA = childGameObject.Body;
                                Body bodyB = gameObject.Children[gameObject.Children.Count - 1].Body;
                                Vector2 anchor = (bodyA.Position + bodyB.Position) * .5f;

                                // The joint is created with a zero anchor, and then both local
                                // anchors are overwritten. The tail anchors at its own origin
                                // instead of the midpoint, while the previous segment still uses
                                // the midpoint.
                                RevoluteJoint j = JointFactory.CreateRevoluteJoint(World, bodyA, bodyB, Vector2.Zero);

                                j.LocalAnchorA = isTail ? Vector2.Zero : bodyA.GetLocalPoint(ref anchor);
                                j.LocalAnchorB = bodyB.GetLocalPoint(ref anchor);
                            }
                            gameObject.Children.Add(childGameObject);
                        }

                        // After the loop, the first segment is pinned to the cable box at the box
                        // body's position. Children[0] throws on an empty list, so the skeleton
                        // needs at least two bones, and the box object needs a Body.
                        Body firstSegmentBody = gameObject.Children[0].Body;
                        Body cableBoxBody = gameObject.Body;
                        Vector2 jointAnchor = gameObject.Body.Position;
                        RevoluteJoint jj = JointFactory.CreateRevoluteJoint(World, firstSegmentBody, cableBoxBody, Vector2.Zero);
                        // Both local anchors are the same world point, the box body's position,
                        // expressed in each body's own frame, so the segment and the box pivot
                        // about that point.
                        jj.LocalAnchorA = firstSegmentBody.GetLocalPoint(jointAnchor);
                        jj.LocalAnchorB = cableBoxBody.GetLocalPoint(jointAnchor);
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_SHIELD) {
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("shields");
                        Slot eyeSlot = Ent.skeleton.FindSlot("core_box");
                        childGameObject.Classfile = "System\\shield_eye_health_proxy";
						childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.Position = gameObject.Position;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[3]{"shield_box01","shield_box02","base_box"};
                        string[] shieldBones = new String[3]{"shields","shields","root"};

                        for (int i = 0; i < 3; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            // The class file is chosen by index. The first two entries,
                            // shield_box01 and shield_box02, become reflect pieces, and base_box
                            // becomes a plain shield child.
                            childGameObject2.Classfile = i < 2 ? "System\\shield_system_reflect" : "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            // Pieces on the shields bone get an extra quarter turn, so a bone at 0
                            // degrees gives an offset of π/2 instead of 0.
                            if (shieldbone == "shields") {
                                childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation)+(float)Math.PI / 2;
                            } else {
                                childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            }
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
							// UserData is pointed back at the child right after the body is built.
							// This branch and the repair branch set it here; the other shield
							// loops do not.
							childGameObject2.Body.UserData = childGameObject2;
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_REPAIR) {
						// SYSTEM_REPAIR builds a proxy on the core bone, then three static
						// shields. base_box and collision both follow root, and platform_box
						// follows platform.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("core");
                        Slot eyeSlot = Ent.skeleton.FindSlot("core_box");
                        childGameObject.Classfile = "System\\repair_eye_health_proxy";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[3]{"base_box","platform_box","collision"};
                        string[] shieldBones = new String[3]{"root","platform","root"};

                        for (int i = 0; i < 3; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
							childGameObject2.Body.UserData = childGameObject2;
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.System && gameObject.Class.SpineAnimation == "system_minor") {
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("core");
                        Slot eyeSlot = Ent.skeleton.FindSlot("core_box");
                        childGameObject.Classfile = "System\\minor_system_health_proxy";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;
                    } else if (gameObject.Class.Type == GameObjectType.STASIS_ARM) {
                        GameObject childGameObject = new GameObject();
                        Bone eyeBone = Ent.skeleton.FindBone("root");
                        Slot eyeSlot = Ent.skeleton.FindSlot("machine_box");
                        childGameObject.Classfile = "System\\system_shield_child";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
                        childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;
                    }
                    else if (gameObject.Class.Type == GameObjectType.SAWBLADE_SINGLE) {
						// Sawblade children get Kinematic bodies instead of Static ones, so they
						// can be moved by code without being pushed around by collisions.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("sawblade");
                        Slot eyeSlot = Ent.skeleton.FindSlot("sawblade_box");
                        childGameObject.Classfile = "Hazards\\sawblade_child";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Kinematic;
                    } else if (gameObject.Class.Type == GameObjectType.SAWBLADE_TRIPLE) {
                        // The three sawblades come first, at Children[0] to [2], and the two
                        // shields follow at [3] and [4]. Both shields follow root and differ only
                        // in their slot.
                        string[] sawbladeTargets = new String[3]{"sawblade1","sawblade2","sawblade3"};
                        string[] sawbladeSlots = new String[3]{"sawblade1_box","sawblade2_box","sawblade3_box"};
                        string[] shieldTargets = new String[2]{"root","root"};
                        string[] shieldSlots = new String[2]{"top_box","bottom_box"};
						gameObject.Children = new List<GameObject>();
                        for (int i = 0; i < sawbladeTargets.Length; i++) {
							GameObject childGameObject = new GameObject();
							Bone sawBone = gameObject.skeleton.FindBone(sawbladeTargets[i]);
	                        Slot sawSlot = gameObject.skeleton.FindSlot(sawbladeSlots[i]);
							childGameObject.Classfile = "Hazards\\sawblade_child";
							childGameObject.Position = gameObject.Position;
							childGameObject.BoneToFollow = sawBone;
							childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(sawBone.Rotation);
							childGameObject.Parent = gameObject;
							AddEntity(childGameObject);
							childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(sawSlot,childGameObject,true);
							childGameObject.Body.BodyType = BodyType.Kinematic;
							gameObject.Children.Add(childGameObject);
                        }

						for (int i = 0; i < shieldTargets.Length; i++) {
							GameObject childGameObject = new GameObject();
							Bone shieldBone = gameObject.skeleton.FindBone(shieldTargets[i]);
	                        Slot shieldSlot = gameObject.skeleton.FindSlot(shieldSlots[i]);
							childGameObject.Classfile = "System\\system_shield_child";
							childGameObject.Position = gameObject.Position;
							childGameObject.BoneToFollow = shieldBone;
							childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(shieldBone.Rotation);
							childGameObject.Parent = gameObject;
							AddEntity(childGameObject);
							childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot,childGameObject,true);
							childGameObject.Body.BodyType = BodyType.Static;
							gameObject.Children.Add(childGameObject);
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SAWBLADE_TRIANGLE) {
						// The single blade follows the base bone but takes its shape from
						// sawblade_box. FollowBoneRotation is set so the blade turns with that
						// bone.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("base");
                        Slot eyeSlot = Ent.skeleton.FindSlot("sawblade_box");
                        childGameObject.Classfile = "Hazards\\sawblade_child";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.FollowBoneRotation = true;
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Kinematic;
                    } else if (gameObject.Class.Type == GameObjectType.SAWBLADE_WALLARM || gameObject.Class.Type == GameObjectType.SAWBLADE_BOTTLENECK) {
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("sawblade");
                        Slot eyeSlot = Ent.skeleton.FindSlot("sawblade_box");
                        childGameObject.Classfile = "Hazards\\sawblade_child";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Kinematic;
                    }
                    else if (gameObject.Class.Type == GameObjectType.CRUSHER_SINGLE) {
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("crusher");
                        Slot eyeSlot = Ent.skeleton.FindSlot("crusher_box");
                        childGameObject.Classfile = "Hazards\\crusher_child";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
						childGameObject.Parent = gameObject;
						childGameObject.FlippedHorizontal = gameObject.FlippedHorizontal;
						childGameObject.FlipVertical = gameObject.FlipVertical;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);

                        string[] shieldBoxes = new String[2]{"top_box","bottom_box"};
                        string[] shieldBones = new String[2]{"top","root"};

                        for (int i = 0; i < 2; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
						// The crusher body is built last, from crusher_box, and is made kinematic
						// like the other moving hazards.
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Kinematic;
                    } else if (gameObject.Class.Type == GameObjectType.CRUSHER_TRIPLE) {
						// CRUSHER_TRIPLE lists the two shields first and then three crushers, so
						// Children runs top, bottom, crusher01, crusher02, crusher03. Every child
						// here, shields included, copies the parent's flips.
						gameObject.Children = new List<GameObject>();

                        string[] shieldBoxes = new String[2]{"top_box","bottom_box"};
                        string[] shieldBones = new String[2]{"top","root"};

                        for (int i = 0; i < 2; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.Rotation);
                            childGameObject2.Parent = gameObject;
							childGameObject2.FlippedHorizontal = gameObject.FlippedHorizontal;
							childGameObject2.FlipVertical = gameObject.FlipVertical;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }

                        string[] eyeBoxes = new String[3]{"crusher1_box","crusher2_box","crusher3_box"};
                        string[] eyeBones = new String[3]{"crusher01","crusher02","crusher03"};

                        for (int i = 0; i < 3; i++) {
                        	string eyebox = eyeBoxes[i];
							string eyebone = eyeBones[i];
							GameObject childGameObject = new GameObject();
							Bone eyeBone = gameObject.skeleton.FindBone(eyebone);
	                        Slot eyeSlot = gameObject.skeleton.FindSlot(eyebox);
							childGameObject.Classfile = "Hazards\\crusher_child";
							childGameObject.Position = gameObject.Position;
							childGameObject.BoneToFollow = eyeBone;
							childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation);
							childGameObject.Parent = gameObject;
							childGameObject.FlippedHorizontal = gameObject.FlippedHorizontal;
							childGameObject.FlipVertical = gameObject.FlipVertical;
							AddEntity(childGameObject);
							gameObject.Children.Add(childGameObject);
							childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot,childGameObject,true);
							childGameObject.Body.BodyType = BodyType.Kinematic;
                        }
                    }
                    else if (gameObject.Class.Type == GameObjectType.DEBRIS) {
                        if (gameObject.Fixed) {
                            gameObject.Body.BodyType = BodyType.Static;
                        }
                    }
                    else if (gameObject.Class.Type == GameObjectType.SPIKEWALL) {
						// Two static side shields are built first, then two kinematic spike
						// children. Within each pair of arrays, the bone and box match by index.
						string[] shieldBones = new String[2]{"left","right"};
                        string[] shieldBoxes = new String[2]{"left_box","right_box"};
                        string[] eyeBones = new String[2]{"spikes_short","spikes_long"};
                        string[] eyeBoxes = new String[2]{"spikes_short_box","spikes_long_box"};

						gameObject.Children = new List<GameObject>();

						for (int i = 0; i < shieldBones.Length; i++) {
							string shieldBone = shieldBones[i];
							string shieldBox = shieldBoxes[i];
							GameObject childGameObject = new GameObject();
							Bone shieldB = gameObject.skeleton.FindBone(shieldBone);
	                        Slot shieldS = gameObject.skeleton.FindSlot(shieldBox);
							childGameObject.Classfile = "System\\system_shield_child";
							childGameObject.Position = gameObject.Position;
							childGameObject.BoneToFollow = shieldB;
							childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(shieldB.Rotation);
							childGameObject.Parent = gameObject;
							AddEntity(childGameObject);
							gameObject.Children.Add(childGameObject);
							childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(shieldS,childGameObject,true);
							childGameObject.Body.BodyType = BodyType.Static;
						}

						for (int i = 0; i < eyeBones.Length; i++) {
							string eyeBone = eyeBones[i];
							string eyeBox = eyeBoxes[i];
							GameObject childGameObject = new GameObject();
							Bone eyeB = gameObject.skeleton.FindBone(eyeBone);
	                        Slot eyeS = gameObject.skeleton.FindSlot(eyeBox);
	                        childGameObject.Classfile = "Hazards\\spikes";
							childGameObject.Position = gameObject.Position;
							childGameObject.BoneToFollow = eyeB;
							childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeB.Rotation);
							childGameObject.Parent = gameObject;
							AddEntity(childGameObject);
							gameObject.Children.Add(childGameObject);
							childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeS,childGameObject,true);
							childGameObject.Body.BodyType = BodyType.Kinematic;
						}
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_JAMMER) {
						// SYSTEM_JAMMER builds a proxy on the dish bone with a quarter turn added
						// and its body from core_box. It then adds base and dish shields, whose
						// offsets come from WorldRotation.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("dish");
                        Slot eyeSlot = Ent.skeleton.FindSlot("core_box");
                        childGameObject.Classfile = "System\\jammer_health_proxy";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation)+(float)Math.PI / 2;
						childGameObject.Parent = gameObject;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[2]{"base_box","dish_box"};
                        string[] shieldBones = new String[2]{"base","dish"};

                        for (int i = 0; i < 2; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.WorldRotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_SHUFFLE) {
						// SYSTEM_SHUFFLE builds a proxy on the core bone with a quarter turn and
						// all four immunity flags. One static shield on base follows, since the
						// loop runs exactly once.
						GameObject childGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("core");
                        Slot eyeSlot = Ent.skeleton.FindSlot("core_box");
                        childGameObject.Classfile = "System\\shuffle_health_proxy";
						childGameObject.Position = gameObject.Position;
                        childGameObject.BoneToFollow = eyeBone;
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation)+(float)Math.PI / 2;
						childGameObject.Parent = gameObject;
						childGameObject.ImmuneToExplosions = true;
						childGameObject.ImmuneToProjectiles = true;
						childGameObject.ImmuneToFluid = true;
						childGameObject.ImmuneToSlowExplosions = true;
                        AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, childGameObject, true);
						childGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[1]{"base_box"};
                        string[] shieldBones = new String[1]{"base"};

                        for (int i = 0; i < 1; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.WorldRotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_HAZARD) {
						// SYSTEM_HAZARD builds seven children in this order. First comes the core
						// proxy, then a code interaction on the same core bone with no body built
						// here, then a kinematic sawblade that turns with the saw bone, then four
						// static shields.
						GameObject lockGameObject = new GameObject();
						Bone lockBone = Ent.skeleton.FindBone("core");
                        Slot lockSlot = Ent.skeleton.FindSlot("core_box");
                        lockGameObject.Classfile = "System\\hazard_health_proxy";
						lockGameObject.Position = gameObject.Position;
						lockGameObject.BoneToFollow = lockBone;
						lockGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(lockBone.Rotation)+(float)Math.PI / 2;
						lockGameObject.Parent = gameObject;
						lockGameObject.ImmuneToExplosions = true;
						lockGameObject.ImmuneToProjectiles = true;
						lockGameObject.ImmuneToFluid = true;
						lockGameObject.ImmuneToSlowExplosions = true;
                        AddEntity(lockGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(lockGameObject);
						lockGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(lockSlot, lockGameObject, true);
						lockGameObject.Body.BodyType = BodyType.Static;

						GameObject lockInteraction = new GameObject();
						Bone cableBone = Ent.skeleton.FindBone("core");
						lockInteraction.Classfile = "System\\hazard_code_interaction";
						lockInteraction.BoneToFollow = cableBone;
						lockInteraction.Parent = gameObject;
						AddEntity(lockInteraction);
						gameObject.Children.Add(lockInteraction);

						GameObject sawbladeGameObject = new GameObject();
						Bone sawbladeBone = Ent.skeleton.FindBone("saw");
                        Slot sawbladeSlot = Ent.skeleton.FindSlot("saw_box");
                        sawbladeGameObject.Classfile = "Hazards\\sawblade_child";
						sawbladeGameObject.BoneToFollow = sawbladeBone;
						sawbladeGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(sawbladeBone.Rotation);
						sawbladeGameObject.FollowBoneRotation = true;
						sawbladeGameObject.Parent = gameObject;
                        AddEntity(sawbladeGameObject);
						gameObject.Children.Add(sawbladeGameObject);
						sawbladeGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(sawbladeSlot, sawbladeGameObject, true);
						sawbladeGameObject.Body.BodyType = BodyType.Kinematic;

                        string[] shieldBoxes = new String[4]{"rack_box","base_box","cover_left_box","cover_right_box"};
                        string[] shieldBones = new String[4]{"rack","base","cover_left","cover_right"};

                        for (int i = 0; i < 4; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.WorldRotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_DRONEHEALTH) {
						// SYSTEM_DRONEHEALTH gets two armour proxies, each turned half a
						// revolution, so a bone at 0 degrees gives offset π. Only the skull proxy
						// gets the immunity flags; the tube proxy does not. Three static shields
						// follow.
						GameObject eyeGameObject = new GameObject();
						Bone eyeBone = Ent.skeleton.FindBone("skull");
                        Slot eyeSlot = Ent.skeleton.FindSlot("core_box");
                        eyeGameObject.Classfile = "System\\armour_health_proxy";
						eyeGameObject.Position = gameObject.Position;
						eyeGameObject.BoneToFollow = eyeBone;
						eyeGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(eyeBone.Rotation)+(float)Math.PI;
						eyeGameObject.Parent = gameObject;
						eyeGameObject.ImmuneToExplosions = true;
						eyeGameObject.ImmuneToProjectiles = true;
						eyeGameObject.ImmuneToFluid = true;
						eyeGameObject.ImmuneToSlowExplosions = true;
                        AddEntity(eyeGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(eyeGameObject);
						eyeGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(eyeSlot, eyeGameObject, true);
						eyeGameObject.Body.BodyType = BodyType.Static;


						GameObject tubeGameObject = new GameObject();
						Bone tubeBone = Ent.skeleton.FindBone("tube01");
                        Slot tubeSlot = Ent.skeleton.FindSlot("tube_box");
                        tubeGameObject.Classfile = "System\\armour_health_proxy";
						tubeGameObject.Position = gameObject.Position;
						tubeGameObject.BoneToFollow = tubeBone;
						tubeGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(tubeBone.Rotation)+(float)Math.PI;
						tubeGameObject.Parent = gameObject;
                        AddEntity(tubeGameObject);
						gameObject.Children.Add(tubeGameObject);
						tubeGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(tubeSlot, tubeGameObject, true);
						tubeGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[3]{"base_box","spine_box","helmet_box"};
                        string[] shieldBones = new String[3]{"base","spine04","helmet"};

                        for (int i = 0; i < 3; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.WorldRotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if (gameObject.Class.Type == GameObjectType.SYSTEM_FAILSAFE) {
						// SYSTEM_FAILSAFE builds a core proxy with no immunity flags, then three
						// static shields on base and the two arm bones.
						GameObject lockGameObject = new GameObject();
						Bone lockBone = Ent.skeleton.FindBone("core");
                        Slot lockSlot = Ent.skeleton.FindSlot("core_box");
                        lockGameObject.Classfile = "System\\failsafe_health_proxy";
						lockGameObject.Position = gameObject.Position;
						lockGameObject.BoneToFollow = lockBone;
						lockGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(lockBone.Rotation);
						lockGameObject.Parent = gameObject;
                        AddEntity(lockGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(lockGameObject);
						lockGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(lockSlot, lockGameObject, true);
						lockGameObject.Body.BodyType = BodyType.Static;

                        string[] shieldBoxes = new String[3]{"base_box","arm01_box","arm01_left_box"};
                        string[] shieldBones = new String[3]{"base","arm01","arm01_left"};

                        for (int i = 0; i < 3; i++) {
                            string shieldbox = shieldBoxes[i];
                            string shieldbone = shieldBones[i];
                            GameObject childGameObject2 = new GameObject();
                            Slot shieldSlot = Ent.skeleton.FindSlot(shieldbox);
                            Bone shieldLink = Ent.skeleton.FindBone(shieldbone);
                            childGameObject2.Classfile = "System\\system_shield_child";
							childGameObject2.Position = gameObject.Position;
                            childGameObject2.BoneToFollow = shieldLink;
                            childGameObject2.FollowBoneRotationOffset = MathHelper.ToRadians(shieldLink.WorldRotation);
                            childGameObject2.Parent = gameObject;
                            AddEntity(childGameObject2);
                            gameObject.Children.Add(childGameObject2);
                            childGameObject2.Body = SpineFunc.CreateBodyFromBoundingBox(shieldSlot, childGameObject2, true);
                            childGameObject2.Body.BodyType = BodyType.Static;
                        }
                    } else if ((gameObject.Class.Type == GameObjectType.MULE_SKIFF)) {
						// MULE_SKIFF spawns one child that follows the body bone, with a static
						// body from hit_box. Its offset is read from the child's own BoneToFollow
						// after that has been set.
						GameObject childGameObject = new GameObject();
		                childGameObject.Classfile = "Hazards\\mule_skiff_child";
						childGameObject.Position = gameObject.Position;
		                childGameObject.BoneToFollow = gameObject.skeleton.FindBone("body");
						childGameObject.FollowBoneRotationOffset = MathHelper.ToRadians(childGameObject.BoneToFollow.Rotation);
						childGameObject.Parent = gameObject;
		                AddEntity(childGameObject);
						gameObject.Children = new List<GameObject>();
						gameObject.Children.Add(childGameObject);
						childGameObject.Body = SpineFunc.CreateBodyFromBoundingBox(gameObject.skeleton.FindSlot("hit_box"),childGameObject,true);
		                childGameObject.Body.BodyType = BodyType.Static;
		            }

                    // ChildBodies mirrors Children by index, so ChildBodies[i] is Children[i].Body
                    // as it stands now, and a child with no body gives a null entry. Objects with
                    // a null or empty Children list leave ChildBodies as it was. This runs only in
                    // the object branch, so character children are not mirrored here.
                    if ((gameObject.Children != null) && gameObject.Children.Count > 0) {
                        gameObject.ChildBodies = new Body[gameObject.Children.Count];
                        for (int i = 0; i < gameObject.Children.Count; i++) {
                            gameObject.ChildBodies[i] = gameObject.Children[i].Body;
                        }
                    }
            }

            // The base engine's SetupBody runs last for every entity, after all the children above
            // have been added and configured.
            base.SetupBody(Ent);
        }
      }
}
