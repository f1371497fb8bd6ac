/*
 * Connects Spine skeletons to the game's entities, physics world and renderer. LoadAnimation
 * builds an entity's skeleton, atlas, mix data and starting tracks. AnimationUpdate then advances
 * and poses that skeleton each frame, placing it at the entity's display position plus a class
 * animation offset. DrawAnimation renders it in the pass chosen by the engine's drawing flags.
 * GetBonePosition and GetBoneRotation map bone transforms back into simulation space using the
 * same offset, and Gib, CreateDebris and CreateBodyFromBoundingBox turn slots and bones into gibs,
 * debris and physics bodies. Every method is static and shares state through the entity and the
 * engine, screen-manager and game singletons.
 */
using System;
using ProjectMercury.Renderers;
using Spine;
using Microsoft.Xna.Framework;
using Medusa;
using Medusa.Physics.Dynamics;
using Medusa.Physics.Factories;
using TexturePackingRuntime;
using System.Linq;
using System.Collections.Generic;
using Medusa.Physics.Collision;
using Medusa.Physics.Common.Decomposition;

namespace Medusa
{
	class SpineFunc
	{
		/// <summary>
		/// Looks up the bone by name, using the entity's own skeleton or, if it has none, its
		/// parent's. A missing skeleton is logged and returns the entity's position; a missing bone
		/// is logged and returns Vector2.Zero.
		/// </summary>
		public static Vector2 GetBonePosition (Entity Ent, String BoneName)
		{
			// When the parent's skeleton is used, the found bone is still positioned with this
			// entity's position and offsets in the Bone overload.
			Skeleton S = Ent.skeleton ?? (Ent.Parent != null ? Ent.Parent.skeleton : null);
			if (S == null) {
				Engine.instance.AddDevConsoleText ("No Skeleton on Entity");
				return Ent.Position;
			}
			Bone B = S.FindBone (BoneName);
			if (B == null) {
				Engine.instance.AddDevConsoleText (BoneName + " not found");
				return Vector2.Zero;
			}
			return GetBonePosition (Ent, B);
		}

		/// <summary>
		/// Rebuilds the bone's simulation-space position the same way AnimationUpdate placed the
		/// skeleton: entity position, plus the bone's world offset, plus the class animation offset
		/// rotated by the entity's angle. Changing either method alone makes bone-attached effects
		/// drift from the drawn rig.
		/// </summary>
		public static Vector2 GetBonePosition (Entity Ent, Bone B)
		{
			// WorldX/WorldY are treated as offsets from the skeleton origin, so converting them to
			// sim units gives a displacement to add to Ent.Position.
			Vector2 BonePosOffset = ConvertUnits.ToSimUnits (new Vector2 (B.WorldX, B.WorldY));
			Vector2 animationOffset = Vector2.Zero;
			// A physics body's rotation takes precedence over the entity's stored rotation when
			// one exists.
			float rotation = Ent.Rotation;
			if (Ent.Body != null) {
				rotation = Ent.Body.Rotation;
			}
			if (Ent.Type == EntityType.CHARACTER) {
				Vector2 of = Ent.Character.Class.AnimationOffset;
				// Characters facing left mirror the offset horizontally, matching the mirroring
				// AnimationUpdate applies before drawing.
				if (Ent.Character.FacingLeft) {
					of.X = -of.X;
				}
				animationOffset = ConvertUnits.ToSimUnits (ProjectMercury.Util.RotateZ (of, rotation));
			} else if (Ent.Type == EntityType.OBJECT && Ent.GameObject.Class.AnimationOffset != Vector2.Zero) {
				animationOffset = ConvertUnits.ToSimUnits (ProjectMercury.Util.RotateZ (Ent.GameObject.Class.AnimationOffset, rotation));
			}
			return Ent.Position + BonePosOffset + animationOffset;
		}

		/// <summary>
		/// Same lookup and logging as the position overload, but both failure cases return 0
		/// radians.
		/// </summary>
		public static float GetBoneRotation (Entity Ent, string BoneName)
		{
			Skeleton S = Ent.skeleton ?? (Ent.Parent != null ? Ent.Parent.skeleton : null);
			if (S == null) {
				Engine.instance.AddDevConsoleText ("No Skeleton on Entity");
				return 0;
			}
			Bone B = S.FindBone (BoneName);
			if (B == null) {
				Engine.instance.AddDevConsoleText (BoneName + " not found");
				return 0;
			}
			return GetBoneRotation (Ent, B);
		}

		/// <summary>
		/// Converts the bone's world rotation in degrees into a radian angle with the opposite
		/// sign, then mirrors it for flips.
		/// </summary>
		public static float GetBoneRotation (Entity Ent, Bone B)
		{
			// Example: WorldRotation 30 gives r = -0.5236.
			float r = -MathHelper.ToRadians (B.WorldRotation);
			// Fires when the current facing differs from the rig's original FlipX (an exclusive
			// or). The angle is then mirrored across the vertical axis: r becomes pi - r, so
			// -0.5236 becomes 3.665.
			if ((Ent.OriginalFlipX && !Ent.FacingLeft) || (!Ent.OriginalFlipX && Ent.FacingLeft)) {
				r = -r + (float)Math.PI;
			}

			if (Ent.Type == EntityType.OBJECT) {
				// A horizontally flipped object applies the same horizontal mirror again, so
				// facing mismatch plus horizontal flip cancel out.
				if (Ent.GameObject.FlippedHorizontal) {
					r = -r + (float)Math.PI;
				}
				// A vertical flip mirrors across the horizontal axis, which just negates the
				// angle.
				if (Ent.GameObject.FlipVertical) {
					r = -r;
				}
			}
			return r;
		}

		/// <summary>
		/// Walks descendants depth-first, updating each bone before recursing into its children, so
		/// every child reads its parent's freshly computed world transform. The bone passed in is
		/// not itself updated.
		/// </summary>
		public static void RecursiveBoneChildrenUpdate (Bone bone)
		{
			if (bone.Children != null) {
				foreach (Bone B in bone.Children) {
					B.UpdateWorldTransform (true);
					SpineFunc.RecursiveBoneChildrenUpdate (B);
				}
			}
		}

		/// <summary>
		/// Builds a physics body shaped like the slot's bounding-box attachment, expressed relative
		/// to the slot's bone. Pass updateTransform false only when the skeleton's world transform
		/// is already current, because the vertices are read from world space.
		/// </summary>
		public static Body CreateBodyFromBoundingBox (Slot slot, Entity Ent, bool updateTransform = true)
		{
			var B = slot.Bone;
			var A = slot.Attachment as BoundingBoxAttachment;

			var nl = new List<Vector2>();

			// Holds interleaved x,y pairs, so the point count is half the array length.
			var verts = new float[A.Vertices.Length];

			if (updateTransform) {
				slot.Skeleton.UpdateWorldTransform ();
			}

			int index;
			for (index = 0; index < verts.Length; index++) {
				verts [index] = A.Vertices [index];
			}

			// Leaves the attachment's world-space coordinates in verts; the loop below reads them
			// back in pairs.
			A.ComputeWorldVertices (B, verts);
			for (index = 0; index < verts.Length / 2; index++) {
				var i = index * 2;
				Vector2 p = new Vector2(verts [i], verts [i + 1]);
				// Subtracting the bone's world position plus the skeleton origin centers the shape
				// on the bone. Example: vertex (150, 80), bone world (10, 20), skeleton (100, 40)
				// gives (40, 20) display units before conversion to sim units.
				p.X -= (B.WorldX + B.Skeleton.X);
				p.Y -= (B.WorldY + B.Skeleton.Y);

				nl.Add (ConvertUnits.ToSimUnits (p));
			}

			Body boundingBox;

			// A first vertex sitting exactly on the bone origin is logged, and a unit ellipse with
			// 32 edges and density 0.5 is used instead of the polygon.
			if (nl[0] == Vector2.Zero) {
				Engine.instance.AddDevConsoleText ("Zero Position Vertex");
				boundingBox = BodyFactory.CreateEllipse (Engine.instance.World, 1f, 1f, 32, .5f);
			} else
				boundingBox = BodyFactory.CreateCompoundPolygon (Engine.instance.World, 
					EarclipDecomposer.ConvexPartition(new Medusa.Physics.Common.Vertices(nl)), .5f);
			
			// With no entity, the body stays at its default position with no user data or
			// handlers.
			if (Ent != null) {
				boundingBox.UserData = Ent;
				if (Ent.Type == EntityType.OBJECT) {
					// Collision handlers are attached only for object entities; BeforeCollision
					// goes on each fixture the body has at this point.
					boundingBox.OnCollision += OFunc.ObjectOnCollision;
					foreach (var f in boundingBox.FixtureList) {
						f.BeforeCollision += OFunc.ObjectBeforeCollision;
					}
				}
				// The body origin is placed at the entity position, not the bone position, so the
				// shape keeps its bone-relative offset from the entity.
				boundingBox.Position = Ent.Position;
			}
			return boundingBox;
		}

        /// <summary>
        /// Breaks an entity apart slot by slot. The whole skeleton is first queued as a gibbed
        /// skeleton, then each slot in draw order is hidden, turned into a gib object, or replaced
        /// by debris shards, with a blood particle burst at each slot's bone.
        /// </summary>
        public static void Gib (Entity Ent)
        {
            // The gibbed skeleton is removed 5 seconds from now, or 25 seconds for objects whose
            // class is flagged System.
            float removeTime = (float)Engine.instance.Time + 5f;
            if (Ent.GameObject != null && Ent.GameObject.Class.System)
                removeTime = (float)Engine.instance.Time + 25f;
            Engine.instance.GibbedSkeletons.Add(new GibbedSkeleton(Ent.skeleton, removeTime));
            // Player characters use the player gib class and player blood particle; every other
            // entity uses the enemy variants.
            var isPlayer = Ent.Type == EntityType.CHARACTER && Ent.Character.Class.Type == CharacterType.Player;
            var GIBClass = "Gibs\\enemy_gib";
            if (isPlayer)
                GIBClass = "Gibs\\player_gib";

            GameObject g;

            // Non-object entities get one debris shard per slot; objects use their class
            // DebrisAmount.
            int shardsToCreate = 1;
            if (Ent.GameObject != null)
                shardsToCreate = Ent.GameObject.Class.DebrisAmount;

            int count = 0;
            foreach (var slot in Ent.skeleton.DrawOrder) {
                // count starts at 1 for the first slot. It offsets the particle trigger id (Ent.ID
                // + count) and the index passed to CreateDebris, so each slot gets a distinct
                // value.
                count++;
                Bone b = slot.Bone;
                bool shields = false;
                bool allowVortexWarp = true;

                // Shield bones on a system shield are only hidden further down, never gibbed.
                if (Ent.Type == EntityType.OBJECT && Ent.GameObject.Class.Type == GameObjectType.SYSTEM_SHIELD && b.Data.Name.Contains("shields")) {
                    shields = true;
                }

                // Slots whose name contains "pedestal" still gib, but the resulting gib is barred
                // from vortex warping.
                if (slot.Data.Name.Contains("pedestal")) {
                    allowVortexWarp = false;
                }

                if (GIBClass == "Gibs\\player_gib") {
                    Particles.GameParticles  ["_new_bleed_player_damaged"].Trigger (SpineFunc.GetBonePosition (Ent, b), Ent.ID + count);
                } else {
                    Particles.GameParticles["_new_bleed_enemy"].Trigger (SpineFunc.GetBonePosition(Ent, b), Ent.ID + count);
                }
                if (shields) {
                    slot.Disabled = true;
                } else {
                    // CreateGib returning null means no gib was made for this slot, so debris
                    // shards are spawned in its place.
                    g = LevelObjects.CreateGib (Ent, slot, null, null, GIBClass, 5f);

                    if (g == null) {
                        for (int i = 0; i < shardsToCreate; i++) {
                            Vector2 randomOffset = Vector2.Zero;
                            float minRandMod = 1f;
                            float maxRandMod = 1f;
                            if (Ent.GameObject != null) {
                                minRandMod = Ent.GameObject.Class.DebrisMinRandForceMod;
                                maxRandMod = Ent.GameObject.Class.DebrisMaxRandForceMod;
                                if (Ent.GameObject.Class.DebrisRandomOffset != Vector2.Zero) {
                                    // Each axis is drawn independently between -DebrisRandomOffset
                                    // and +DebrisRandomOffset; for example, an offset of (4, 0)
                                    // gives X in [-4, 4] and Y of 0.
                                    randomOffset = new Vector2 (
                                        MiscFunc.RandomBetween (
                                        -Ent.GameObject.Class.DebrisRandomOffset.X, 
                                        Ent.GameObject.Class.DebrisRandomOffset.X), 
                                        MiscFunc.RandomBetween (
                                            -Ent.GameObject.Class.DebrisRandomOffset.Y, 
                                            Ent.GameObject.Class.DebrisRandomOffset.Y));
                                }
                            }
                            SpineFunc.CreateDebris (Ent, b, count + i, randomOffset, minRandMod, maxRandMod);
                        }
                        // The slot stays visible only when a companion slot named with a "_box"
                        // suffix exists; otherwise it is hidden so the debris replaces it.
                        if (slot.Skeleton.FindSlot (slot.Data.Name + "_box") == null) {
                            slot.Disabled = true;
                        }
                    }
                    else {
                        g.AllowVortexWarp = allowVortexWarp;
                    }
                }
            }
        }

		/// <summary>
		/// Spawns one debris object at a bone, picks a sprite from a gib sheet chosen by the source
		/// entity and the bone length, registers it with the engine, gives it a random spin and,
		/// unless applyForce is false, pushes it away from the source body.
		/// </summary>
		public static GameObject CreateDebris (Entity ent, Bone b, int i, Vector2 Offset, float minRandForceMod = 1f, float maxRandForceMod = 1f, bool applyForce = true, string classfile = null)
		{
			var Spritesheet = CryptarkGame.instance_crypt.SGibs;
			var Normals = CryptarkGame.instance_crypt.SGibsNorm;

			GameObject go = new GameObject ();
            var angle = -MathHelper.ToRadians(b.WorldRotation);
			// Position comes from the name-based overload, so the parent-skeleton fallback and its
			// logging also apply here.
			var pos = GetBonePosition (ent, b.Data.Name);
			var index = 0;
            // Sheet choice runs top to bottom and the first match wins. Drone-factory characters
            // get one sheet; players, pirates, blacksuits and mule skiffs share another; otherwise
            // a bone longer than 90 uses the large sheet, longer than 20 the medium sheet, and
            // anything else keeps the small default. Example: a bone of length 50 on an ordinary
            // enemy uses MedGibs.
            if (ent.Character != null && ent.Character.Class.DroneFactory)
            {
                Spritesheet = CryptarkGame.instance_crypt.BGibs;
                Normals = CryptarkGame.instance_crypt.BGibsNorm;
            }
            else if (ent.Character != null && (ent.Character.Player || ent.Character.Class.Type == CharacterType.Pirate || ent.Character.Class.Type == CharacterType.Blacksuit))
            {
                Spritesheet = CryptarkGame.instance_crypt.PGibs;
                Normals = CryptarkGame.instance_crypt.PGibsNorm;
            }
            else if (ent.GameObject != null && ent.GameObject.Class.Type == GameObjectType.MULE_SKIFF)
            {
                Spritesheet = CryptarkGame.instance_crypt.PGibs;
                Normals = CryptarkGame.instance_crypt.PGibsNorm;
            }
            else if (b.Data.Length > 90)
            {
                Spritesheet = CryptarkGame.instance_crypt.LGibs;
                Normals = CryptarkGame.instance_crypt.LGibsNorm;
			} else if (b.Data.Length > 20) {
				Spritesheet = CryptarkGame.instance_crypt.MedGibs;
				Normals = CryptarkGame.instance_crypt.MedGibsNorm;
			}
			// A null or empty classfile falls back to the generic debris class.
			if (string.IsNullOrEmpty(classfile)) {
				go.Classfile = "Gibs\\debris";
			} else {
				go.Classfile = classfile;
			}
			if (ent.FacingLeft) {
				angle = -angle;
				go.FlippedHorizontal = true;
			}
			go.Position = pos;
            // The sprite index is drawn from RandomBetween over 0 to the sheet count with i passed
            // in, then truncated to an int. The same index selects the normal map, so each normals
            // list must line up with its sprite list.
            index = (int)MiscFunc.RandomBetween(i, 0, (float)Spritesheet.Count);
            go.TextureSheet = ScreenManager.instance.GibsDict.Texture;
            go.TextureBounds = Spritesheet[index];
            go.NormalmapTextureBounds = Normals[index];
			// The entity is registered before its Class and Body are read below.
			Engine.instance.AddEntity (go);
			// Debris is removed after 5 seconds, or earlier once it goes off screen.
			go.RemoveTime = Engine.instance.Time + 5;
			go.OffScreenRemove = true;

			// A zero StartIgnoreHitsTime leaves IgnoreHitsTime unchanged.
			if (go.Class.StartIgnoreHitsTime != 0) {
				go.IgnoreHitsTime = Engine.instance.Time + go.Class.StartIgnoreHitsTime;
			}

			go.Body.AngularVelocity = MiscFunc.RandomBetween (-10f, 10f);
			if (applyForce) {
				// Requires the source entity to have a body. The direction points from the source
				// body toward the debris.
				Vector2 direction = go.Body.Position - ent.Body.Position;
				// Falls back to (1, 1) when the two positions coincide, because normalizing a zero
				// vector in XNA gives NaN components.
				if (direction == Vector2.Zero)
					direction = Vector2.One;
				// Classes flagged for random debris direction replace the outward push with a unit
				// vector at a uniformly random angle.
				if (ent.GameObject != null && ent.GameObject.Class.RandomDebrisDirection) {
					float randomAngle = (float)(MiscFunc.mRandom.NextDouble () * MathHelper.TwoPi);
					float x = (float)Math.Cos (randomAngle);
					float y = (float)Math.Sin (randomAngle);
					direction = new Vector2 (x, y);
				}
				var randomForceMod = MiscFunc.RandomBetween (minRandForceMod, maxRandForceMod);
				// Force is 2000 times the debris mass times a random modifier, so acceleration
				// does not depend on the piece's mass. Example: mass 0.5 and modifier 1.2 gives a
				// force of magnitude 1200.
				go.Body.ApplyForce (Vector2.Normalize (direction) * 2000 * go.Body.Mass * randomForceMod);
			}
			return go;
		}

		/// <summary>
		/// Advances and poses an entity's skeleton for one frame. It applies the animation, sets
		/// the root rotation and flips, places the skeleton at the entity's display position plus
		/// offset, and computes world transforms.
		/// </summary>
		public static void AnimationUpdate (Entity Ent)
		{
			if (Engine.instance.World == null)
				return;
			if (Ent.AnimationState == null)
				return;
			// Stun freezes the animation with a factor of 0, but an active hazard-disabled timer
			// overrides that back to full speed because it is checked second.
			float delay = 1;
			if (Ent.StunTime > Engine.instance.Time)
				delay = 0;
            if (Ent.HazardDisabledTime > Engine.instance.Time)
                delay = 1;

			// The step is SlowMo times the frame's milliseconds over 1000, times the delay.
			// Example: 16 ms at SlowMo 0.5 advances 0.008 s.
			Ent.AnimationState.Update (Engine.instance.World.SlowMo * ((Engine.instance.GameTime.ElapsedGameTime.Milliseconds) / 1000f) * delay);
			Ent.AnimationState.Apply (Ent.skeleton);
            // Snapshots local bone transforms right after the animation is applied. They are
            // restored after UpdateWorldTransform, so root rotation set here and any bone changes
            // made by AnimationRotate affect only this frame's world pose and never build up
            // across frames.
            foreach (var b in Ent.skeleton.Bones)
            {
                b.RotationOriginal = b.Rotation;
                b.X_original = b.X;
                b.Y_original = b.Y;
            }

				if (Engine.instance.GameType == GameType.Editor) {
					if (Ent.Type == EntityType.OBJECT) {
						// flipOne is true when exactly one of the two flips is set; a double flip
						// cancels and leaves the rotation sign unchanged.
						bool flipOne = false;
						if (Ent.GameObject.FlippedHorizontal)
							flipOne = !flipOne;
						if (Ent.GameObject.FlipVertical)
							flipOne = !flipOne;

						// Converts body radians into negated degrees, then negates again for a
						// single flip. Example: body rotation 0.5 rad gives about -28.6, or +28.6
						// with one flip.
						Ent.skeleton.RootBone.Rotation = -MathHelper.ToDegrees (Ent.Body.Rotation) * (flipOne ? -1 : 1);
						Ent.skeleton.FlipX = Ent.GameObject.FlippedHorizontal;
						Ent.skeleton.FlipY = Ent.GameObject.FlipVertical;
					} else {
						Ent.skeleton.RootBone.Rotation = -MathHelper.ToDegrees (Ent.Body.Rotation);
						Ent.skeleton.FlipX = Ent.FacingLeft;
						if (Ent.FacingLeft)
							Ent.skeleton.RootBone.Rotation = -Ent.skeleton.RootBone.Rotation;
					}
				} else {
					// An entity-specific AnimationRotate callback fully replaces the default root
					// rotation and flip handling.
					if (Ent.AnimationRotate != null) {
						Ent.AnimationRotate.Invoke (Ent);
					} else {
						float angle = MathHelper.ToDegrees (-Ent.Rotation);
						if (Ent.FacingLeft)
							angle = -angle;
						Ent.skeleton.RootBone.Rotation = angle;
                        // In play mode, FlipX follows facing here only for weapon-animation
                        // objects; other flips come from LoadAnimation or the callback.
                        if ((Ent.Type == EntityType.OBJECT && Ent.GameObject.Class.Type == GameObjectType.WEAPON_ANIMATION))
                        {
								Ent.skeleton.FlipX = Ent.FacingLeft;
						}
					}
				}
					// Skeleton X/Y are in display units: entity position plus the class animation
					// offset rotated by the entity's rotation, mirrored in X for left-facing
					// characters. GetBonePosition subtracts nothing and adds the same offset in
					// sim units, so the two must stay in step.
					Vector2 R = ConvertUnits.ToDisplayUnits (Ent.Position);
						if (Ent.Type == EntityType.CHARACTER) {
                            Vector2 of = Ent.Character.Class.AnimationOffset;
							if (Ent.Character.FacingLeft) {
								of.X = -of.X;
							} 
							R += ProjectMercury.Util.RotateZ (of, Ent.Rotation);
						} else if (Ent.Type == EntityType.OBJECT) {
							R += ProjectMercury.Util.RotateZ (Ent.GameObject.Class.AnimationOffset, Ent.Rotation);
						}
						Ent.skeleton.X = R.X;
						Ent.skeleton.Y = R.Y;

						// World transforms have to be computed after the skeleton position and
						// root rotation are set and before the local values are restored below.
						Ent.skeleton.UpdateWorldTransform ();

                        
                            foreach (var b in Ent.skeleton.Bones) {
                                b.Rotation = b.RotationOriginal;
                                b.X = b.X_original;
                                b.Y = b.Y_original;
                            }
		}

		/// <summary>
		/// Copies only the red, green and blue channels, scaled from 0 to 255 down to 0 to 1; the
		/// slot's alpha is left as it was.
		/// </summary>
		public static void SetSlotColor (Entity Ent, string SlotName, Color Color)
		{
			Slot S = Ent.skeleton.FindSlot (SlotName);
			S.R = Color.ToVector3 ().X;
			S.G = Color.ToVector3 ().Y;
			S.B = Color.ToVector3 ().Z;
		}

		/// <summary>
		/// Draws the skeleton for whichever render pass the engine flags select, checked in order:
		/// emissive, then a flat normal pass for rigs without normal maps or that are flashing,
		/// refraction, real normal maps, and finally the color pass with optional outline and clone
		/// silhouette.
		/// </summary>
		public static void DrawAnimation (Entity Ent)
		{
			var normalMapDrawing = Engine.instance.NormalMapDrawing;
			var emissiveMapDrawing = Engine.instance.EmissiveMapDrawing;
			var refractionMapDrawing = Engine.instance.RefractionMapDrawing;

			if (Ent.Teleporting)
				return;

			// Shields draw only while DrawShield is set, in every pass. Invisible characters are
			// skipped in every pass except refraction, so they still distort the scene.
			if (Ent.Type == EntityType.OBJECT && Ent.GameObject.Class.Type == GameObjectType.SHIELD) {
				if (!Ent.GameObject.DrawShield)
					return;
			} else {
				if (!refractionMapDrawing) {
					if (Ent.Type == EntityType.CHARACTER && ItemsFunc.HasPowerup (Ent.Character, PowerupEffectType.Invisible))
						return;
				}
			}

			Spine.SkeletonMeshRenderer sr = ScreenManager.instance.SkeletonRenderer;

			if (emissiveMapDrawing) {
				sr.BeginColor (Engine.instance.Camera.CurrentTransform, false, false);
				sr.Draw (Ent.skeleton, false, false, true, false);
				sr.End ();
			} else {
				// Rigs without a normal map, or that are flashing, are drawn through the color
				// path during the normal-map pass instead of the normal-rotation effect.
				if (normalMapDrawing && (!Ent.skeleton.HasNormalMap || Ent.IsFlashing)) {
					sr.BeginColor (Engine.instance.Camera.CurrentTransform, false, true);
					sr.Draw (Ent.skeleton, false, false, false, false);
					sr.End ();
				} else if (refractionMapDrawing) {
					sr.BeginColor (Engine.instance.Camera.CurrentTransform, false, false);
					sr.Draw (Ent.skeleton, false, false, false, true);
					sr.End ();
				} else if (normalMapDrawing) {
					sr.CurrentEffect = sr.NormalRotationEffect;
					sr.BeginNormals (Engine.instance.Camera.CurrentTransform);
					sr.Draw (Ent.skeleton, true, false, false, false);
					sr.End ();
				} else {
					// An outline is drawn for objects that show an interact outline with positive
					// alpha, and for every character when the config's character outline modifier
					// is above zero.
					if ((Ent.Type == EntityType.OBJECT && Ent.GameObject != null && Ent.GameObject.Class.ShowsInteractOutline && Ent.GameObject.CurrentInteractOutlineAlpha > 0f)
						|| (Ent.Type == EntityType.CHARACTER && ScreenManager.instance.GameConfig.CharOutlineMod > 0f)) {
						// Default outline is teal; characters use black and locked doors use red.
						Color outlineColor = new Color (0f, 0.69f, 0.72f);
						if (Ent.Type == EntityType.CHARACTER) {
							outlineColor = Color.Black;
						} else if (Ent.GameObject.Class.Type == GameObjectType.DOOR && Ent.GameObject.Locked) {
							outlineColor = Color.Red;
						}
						if (Ent.GameObject != null && Ent.GameObject.CurrentInteractOutlineAlpha > 0f) {
							// Multiplying an XNA Color by a float scales all four channels, so an
							// alpha of 0.5 halves both brightness and opacity.
							outlineColor *= Ent.GameObject.CurrentInteractOutlineAlpha;
						}
						// The outline is drawn first so the normal color pass covers all but its
						// edge, and the effect is reset to color before that pass.
						sr.CurrentEffect = sr.OutlineEffect;
						sr.BeginOutline (Engine.instance.Camera.CurrentTransform, outlineColor);
						sr.Draw (Ent.skeleton, false, true, false, false);
						sr.End ();
						sr.CurrentEffect = sr.ColorEffect;
					}
					sr.BeginColor (Engine.instance.Camera.CurrentTransform, Ent.IsFlashing, false);
					sr.Draw (Ent.skeleton, false, false, false, false);
					sr.End ();
					// Player clones get an extra tinted silhouette drawn over the normal sprite
					// when the config enables the effect.
					if (ScreenManager.instance.GameConfig.PlayerCloneEffect && Ent.Type == EntityType.CHARACTER && Ent.Character.PlayerClone) {
						sr.CurrentEffect = sr.SilhEffect;
						sr.BeginSilhouette (Engine.instance.Camera.CurrentTransform, ScreenManager.instance.SingleplayerSettings.PlayerCloneColor);
						sr.Draw (Ent.skeleton, false, false, false, false);
						sr.End ();
					}
					// The flash flag is cleared only after the color pass, so a flash lasts until
					// the next color draw.
					Ent.IsFlashing = false;
				}
			}
			// Restores the color effect whatever branch ran, so the next entity starts from the
			// default effect.
			sr.CurrentEffect = sr.ColorEffect;
		}

		/// <summary>
		/// Hooked onto Ent.Update for galaxy core doodads in LoadAnimation; adds 5 times
		/// Engine.instance.ElapsedTime to the rotation on each update, so the spin rate does not
		/// depend on frame rate.
		/// </summary>
		public static void CoreGalaxySpinUpdate (Entity Ent)
		{
			Ent.Rotation += 5 * Engine.instance.ElapsedTime;
		}

		/// <summary>
		/// Loads the skeleton, atlas and animation state for an entity. The atlas name is chosen in
		/// order: the class atlas, then a selected player skin, then the pirate "_enemy" atlas,
		/// with each later step overriding the earlier ones. An empty atlas name is logged, and the
		/// method returns with no skeleton.
		/// </summary>
		/// <summary>
		/// The key skeleton data is cached under in ScreenManager.SpineSkeletonData.
		/// </summary>
		public static string SkeletonDataKey (string animation, string atlas, float scale)
		{
			// Example: ("sentry", "sentry_enemy", 1.5f) gives "sentry|sentry_enemy|1.5". The
			// separators keep different splits of the same letters from producing the same key.
			return animation + "|" + atlas + "|" + scale.ToString();
		}

		/// <summary>
		/// Builds the whole Spine state for an entity: atlas, skeleton, skin, mix data, animation
		/// state, starting tracks outside the editor, bone offset tables and the event hook.
		/// Entities whose type is neither character nor object end with empty names and stop at the
		/// null-atlas log.
		/// </summary>
		public static void LoadAnimation (Entity Ent)
		{
			var animate_name = "";
            var animate_skin = "";
            var animate_scale = 1f;
            var atlasname = "";
			if (Ent.Type == EntityType.CHARACTER) {
                animate_name = Ent.Character.Class.SpineAnimation;
                animate_skin = Ent.Character.Class.SpineAnimationSkin;
                animate_scale = Ent.Character.Class.SpineAnimationScale;
                atlasname = animate_name;

                if (!string.IsNullOrEmpty(Ent.Character.Class.SpineAtlas))
                {
                    atlasname = Ent.Character.Class.SpineAtlas;
                }
				if (Ent.Character.Player && ScreenManager.instance.CurrentCampaign != null) {
					var props = ScreenManager.instance.CurrentCampaign.GetActivePlayerProperties(Ent.Character);
					if (!string.IsNullOrEmpty(props.SelectedSkinName)) {
						atlasname = props.SelectedSkinName;
					}
				}
                if (Ent.Character.Class.Type == CharacterType.Pirate)
                {
                    atlasname = animate_name + "_enemy";
                }
            } else if (Ent.Type == EntityType.OBJECT) {
                // Only a null class animation falls back to the factory-spawned prop animation; an
                // empty string does not.
                animate_name = Ent.GameObject.Class.SpineAnimation ?? Ent.GameObject.FactorySpawnPropAnimation;
                animate_skin = Ent.GameObject.Class.SpineAnimationSkin;
                animate_scale = Ent.GameObject.Class.SpineAnimationScale;
                atlasname = animate_name;

                if (!string.IsNullOrEmpty(Ent.GameObject.Class.SpineAtlas))
                {
                    atlasname = Ent.GameObject.Class.SpineAtlas;
                }
            }

			if (string.IsNullOrEmpty (atlasname)) {
				var classf = "";
				if (Ent.Type == EntityType.CHARACTER) {
					classf = Ent.Character.Class.Classfile;
				} else if (Ent.Type == EntityType.OBJECT) {
					classf = Ent.GameObject.Class.Classfile;
				}
				ScreenManager.instance.console.AddToLog ("Null atlas name: " + classf);
				return;
			}
			Spine.Atlas att;
			// Atlases are loaded once per name from Content/Spine and shared by every later entity
			// that uses that name.
			if (ScreenManager.instance.SpineAtlases.ContainsKey (atlasname)) {
				att = ScreenManager.instance.SpineAtlases [atlasname];
			} else {
				att = new Spine.Atlas ("Content/Spine/" + atlasname + ".atlas", ScreenManager.instance.XnaTextureLoader);
				ScreenManager.instance.SpineAtlases.Add (atlasname, att);
			}

            var isplayer = (Ent.Character != null && Ent.Character.Player);
            
			// Skeleton data is cached by animation name, atlas name and scale, so the same json
			// loaded with another atlas or scale gets its own entry. Player skeletons always re-read the json and are
			// never cached, because their atlas can be a selected skin and cached data would stay
			// bound to the first atlas.
			string skeletonKey = SkeletonDataKey(animate_name, atlasname, animate_scale);
			if (!isplayer && ScreenManager.instance.SpineSkeletonData.ContainsKey(skeletonKey)) {
				Ent.skeleton = new Spine.Skeleton (ScreenManager.instance.SpineSkeletonData [skeletonKey]);
			} else {
                var json = new Spine.SkeletonJson(att);
                json.Scale = animate_scale;
                var data = json.ReadSkeletonData("Content/Spine/" + animate_name + ".json");
                Ent.skeleton = new Spine.Skeleton(data);
                if (!isplayer)
                    ScreenManager.instance.SpineSkeletonData.Add(skeletonKey, data);
        }

		// Map-availability flags are copied from the atlas so DrawAnimation can choose passes
		// without consulting it again.
		Ent.skeleton.HasNormalMap = att.HasNormalMap;
        Ent.skeleton.HasEmissiveMap = att.HasEmissiveMap;
        Ent.skeleton.HasRefractionMap = att.HasRefractionMap;

            if (!string.IsNullOrEmpty(animate_skin))
            {
                Ent.skeleton.SetSkin(animate_skin);
            }

			Spine.AnimationStateData sd = new AnimationStateData (Ent.skeleton.Data);
			
			// A default mix of 0 switches animations instantly for shields and the named rigs;
			// everything else crossfades over 0.5 seconds.
			if (Ent.Type == EntityType.OBJECT && Ent.GameObject.Class.Type == GameObjectType.SHIELD) {
				sd.DefaultMix = 0.0f;
			} else if (Ent.skeleton.Data.Name == "sawarm") {
				sd.DefaultMix = 0.0f;
            } else if (Ent.skeleton.Data.Name == "cage_generator") {
                sd.DefaultMix = 0.0f;
            } else if (Ent.skeleton.Data.Name == "incinerator_fork") {
                sd.DefaultMix = 0.0f;
            } else {
				sd.DefaultMix = 0.5f;
			}
			Ent.AnimationStateData = sd;
			Ent.AnimationState = new AnimationState (sd);

			// Starting tracks are queued only outside the editor. skip set to true means the
			// default idle loop on track 0 is not added at the end; loops on tracks 1 to 3 layer
			// over track 0.
			if (Engine.instance.GameType != GameType.Editor) {
				bool skip = false;
				if (Ent.Type == EntityType.CHARACTER) {
					if (Ent.Character.Class.Type == CharacterType.Bully) {
						Ent.AnimationState.SetAnimation (1, "wing_track", true);
					} else if (Ent.Character.Class.Type == CharacterType.HelperDrone) {
						Ent.AnimationState.SetAnimation (0, "idle_close", false);
						Ent.AnimationState.AddAnimation (0, "open", false, 0f);
						Ent.AnimationState.AddAnimation (0, "idle_open", true, 0f);
						// The next ability waits for the opening sequence plus 0.3 seconds.
						// Example: time 10 and an "open" duration of 1.2 gives 11.5. FindAnimation
						// must find "open" in this rig.
						Ent.Character.NextAbility = (float)Engine.instance.Time + Ent.skeleton.Data.FindAnimation ("open").Duration + 0.3f;
						skip = true;
					} else if (Ent.Character.Class.Type == CharacterType.HelperSentry) {
						Ent.AnimationState.SetAnimation (0, "close_idle", false);
						Ent.AnimationState.AddAnimation (0, "open", false, 0f);
						Ent.AnimationState.AddAnimation (0, "open_idle", true, 0f);
						Ent.Character.NextAbility = (float)Engine.instance.Time + Ent.skeleton.Data.FindAnimation ("open").Duration + 0.3f;
						skip = true;
                    } else if (Ent.Character.Class.Type == CharacterType.Bee) {
                        Ent.AnimationState.SetAnimation(1, "track_wing", true);
                    }
				} else if (Ent.Type == EntityType.OBJECT) {
					// Objects take their flips from the placed object once at load, before any
					// play-mode callback changes them.
					Ent.skeleton.FlipX = Ent.GameObject.FlippedHorizontal;
					Ent.skeleton.FlipY = Ent.GameObject.FlipVertical;
					if (!string.IsNullOrEmpty (Ent.GameObject.Class.ParticleEffectBone)) {
						Ent.Bone_ParticleEffect = Ent.skeleton.FindBone (Ent.GameObject.Class.ParticleEffectBone);
					}
					if (Ent.GameObject.Class.Type == GameObjectType.FAN_DOODAD) {
						Ent.Bone_Fan = Ent.skeleton.FindBone ("fan");
					}
                    else if (Ent.GameObject.Class.Type == GameObjectType.SHIELD) {
                        Ent.AnimationState.SetAnimation(0, "disabled_idle", true);
                        skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.TRIPWIRE) {
                        Ent.Bone_Laser = Ent.skeleton.FindBone ("laser");
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.CHARACTER_PROP) {
                        // Character props loop "factory" only when the rig has that animation;
                        // otherwise they fall through to the default idle.
                        if ((Ent.skeleton.Data.FindAnimation("factory") != null)) {
                            Ent.AnimationState.AddAnimation(0, "factory", true, 0);
                            skip = true;
                        }
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_SENTRY)
                    {
						Ent.AnimationState.SetAnimation (0, "deactivation", false);
						skip = true;
					}
					else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_FLAKCANNON)
					{
						Ent.AnimationState.SetAnimation (0, "deactivation", false);
						skip = true;
					}
					else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_ALARM)
					{
						Ent.AnimationState.SetAnimation (2, "iris_track", true);
					}
					else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_FACTORY) {
						Ent.AnimationState.SetAnimation (0, "idle_arms", true);
						Ent.AnimationState.SetAnimation (1, "idle_inner_base", true);
						Ent.AnimationState.SetAnimation(2, "open_close", true);
					}
					else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_FACTORY_ADVANCED) {
						Ent.AnimationState.SetAnimation (0, "idle_arms", true);
						Ent.AnimationState.SetAnimation (1, "idle_inner_base", true);
						Ent.AnimationState.SetAnimation(2, "open_close", true);
					}
					else if (Ent.GameObject.Class.Type == GameObjectType.DEMO_BOMB || Ent.GameObject.Class.Type == GameObjectType.DEMO_BOMB_REMOTE || 
                        Ent.GameObject.Class.Type == GameObjectType.TELEPORTER ||
                        Ent.GameObject.Class.Classfile.Contains("translocator") ||
						(Ent.GameObject.Class.Type == GameObjectType.HAZARD_MINE && Ent.skeleton.Data.Name.Contains("mine_player"))) {
						Ent.AnimationState.SetAnimation (0, "deploy", false);
						Ent.AnimationState.AddAnimation (0, "idle", true, 0.0f);
					}
                    else if (Ent.GameObject.Class.Type == GameObjectType.HAZARD_POD)
                    {
                        if (Ent.skeleton.Data.Name == "nuke_tank")
                        {
                            Ent.AnimationState.SetAnimation(1, "plasball_track", true);
                        }
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.INCINERATOR_STATIONARY)
                    {
                        Ent.AnimationState.SetAnimation(0, "idle_close", true);
						skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.CAGE_GENERATOR)
                    {
                        Ent.AnimationState.SetAnimation(0, "idle_track", true);
                        Ent.AnimationState.SetAnimation(1, "closed", true);
						skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.SAWBLADE_TRIPLE)
                    {
                        var anims = new string[] { "sawblade_01", "sawblade_02", "sawblade_03", "sawblade_04" };
                        // A random index from 0 to Length minus 1 picks one of the listed loops,
                        // so identical sawblades start out of step.
                        Ent.AnimationState.SetAnimation(0, anims[MiscFunc.mRandom.Next(anims.Length)], true);
                        Ent.AnimationState.SetAnimation(1, "idle_track01", true);
                        Ent.AnimationState.SetAnimation(2, "idle_track02", true);
                        Ent.AnimationState.SetAnimation(3, "idle_track03", true);
						skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.SAWBLADE_SINGLE)
                    {
						Ent.AnimationState.SetAnimation(0, "sawblade_01", true);
						skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.SAWBLADE_BOTTLENECK)
                    {
                        var anims = new string[] { "sawblade_01", "sawblade_02", "sawblade_03", "sawblade_04" };
                        Ent.AnimationState.SetAnimation(0, anims[MiscFunc.mRandom.Next(anims.Length)], true);
						skip = true;
                    }
					else if (Ent.GameObject.Class.Type == GameObjectType.SAWBLADE_TRIANGLE)
					{
						Ent.AnimationState.SetAnimation(1, "sawblade_track", true);
					}
                    else if (Ent.GameObject.Class.Type == GameObjectType.CRUSHER_TRIPLE)
                    {
                        var anims = new string[] { "crusher_01", "crusher_02", "crusher_03" };
                        Ent.AnimationState.SetAnimation(0, anims[MiscFunc.mRandom.Next(anims.Length)], true);
                        Ent.AnimationState.SetAnimation(1, "rock_track", true);
						skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.ARM_DOODAD) 
                    {
                        // Arm doodads loop a random one of their rig's animations, chosen the same
                        // way.
                        Ent.AnimationState.SetAnimation(0, Ent.skeleton.Data.Animations[MiscFunc.mRandom.Next(Ent.skeleton.Data.Animations.Count)], true);
						skip = true;
                    }
                    else if (Ent.GameObject.Class.Type == GameObjectType.CORE_DOODAD) {
                        if (Ent.GameObject.Classfile.Contains("block"))
                        {
                            Ent.AnimationState.SetAnimation(0, Ent.skeleton.Data.Animations[0], true);
                            Ent.AnimationState.SetAnimation(1, Ent.skeleton.Data.Animations[1], true);
                        }
                        else if (Ent.GameObject.Classfile.Contains("galaxy"))
                        {
                            // Galaxy cores queue no animation and instead spin their entity every
                            // update.
                            Ent.Update += CoreGalaxySpinUpdate;
                        }
                        else
                        {
                            Ent.AnimationState.SetAnimation(0, Ent.skeleton.Data.Animations[0], true);
                        }
						skip = true;
					}
					else if (Ent.GameObject.Class.Type == GameObjectType.PLAYERSHIP_DOODAD) {
						// Changes the mix data the animation state was built from, setting instant
						// switching for player-ship doodads.
						Ent.AnimationStateData.DefaultMix = 0f;
					} else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_JAMMER) {
						Ent.AnimationState.SetAnimation (1, "dish_track", true);
					} else if (Ent.GameObject.Class.Type == GameObjectType.PLAYERSHIP_PLAYER) {
						Ent.AnimationState.SetAnimation (0, "idle", false);
						skip = true;
					} else if (Ent.GameObject.Class.Type == GameObjectType.BEE_HIVE) {
						Ent.AnimationState.SetAnimation (0, "idle_close", true);
						skip = true;
					} else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_FAILSAFE) {
						Ent.AnimationState.SetAnimation (1, "track_distortion", true);
					} else if (Ent.GameObject.Class.Type == GameObjectType.ARTIFACT_POD) {
						Ent.AnimationState.SetAnimation (1, "track_arms", true);
						Ent.AnimationState.SetAnimation (2, "track_glowrings", true);
					} else if (Ent.GameObject.Class.Type == GameObjectType.ALIEN_POD) {
						Ent.AnimationState.SetAnimation (0, "close", true);
					} else if (Ent.GameObject.Class.Type == GameObjectType.TECH_PICKUP) {
						Ent.AnimationState.SetAnimation (1, "holo_track", true);
					} else if (Ent.GameObject.Class.Type == GameObjectType.MULE_SKIFF) {
						Ent.AnimationState.SetAnimation (1, "arm_track", true);
					} else if (Ent.GameObject.Class.Type == GameObjectType.SYSTEM_HAZARD) {
						Ent.AnimationState.SetAnimation (1, "track_arms", true);
						Ent.AnimationState.SetAnimation (2, "track_sawblade", true);
					} else if (Ent.skeleton.Data.Name == "sawarm") {
						Ent.AnimationState.SetAnimation (0, "swing", false);
						Ent.AnimationState.AddAnimation (0, "idle", false, 0f);
						skip = true;
					}
				}
				if (!skip) {
					// The default loop is "idle" if the rig has it, otherwise the rig's first
					// animation, queued on track 0.
					if (Ent.skeleton.Data.FindAnimation ("idle") != null) {
						Ent.AnimationState.AddAnimation (0, "idle", true, 0f);
					} else {
						Ent.AnimationState.AddAnimation (0, Ent.skeleton.Data.Animations [0].Name, true, 0f);
					}
				}
			}
			Ent.bounds = new SkeletonBounds ();

			// One zero entry per bone name, so later code can index these tables by any bone of
			// this rig.
			Ent.BoneOffsets = new Dictionary<string, float> ();
			Ent.BonePosOffsets = new Dictionary<string, Vector2> ();
			foreach (var b in Ent.skeleton.Bones) {
				Ent.BoneOffsets.Add (b.Data.Name, 0);
				Ent.BonePosOffsets.Add (b.Data.Name, Vector2.Zero);
			}

			// The entity's handler is looked up when an event fires, so a game mode may assign it
			// after the rig is loaded.
			Ent.AnimationState.Event += (state, trackIndex, e) => { if (Ent.AnimationEvent != null) Ent.AnimationEvent(state, trackIndex, e); };
			// Records the facing at load so later code can detect a change of facing.
			Ent.PreviousFacingLeft = Ent.FacingLeft;

			// GetBoneRotation compares facing against this original root flip to decide whether to
			// mirror bone angles.
			Ent.OriginalFlipX = Ent.skeleton.RootBone.FlipX;
		}

		/// <summary>
		/// Replaces weapon slot attachments on a player character's rig with textures from the
		/// equipped items. Each new attachment keeps the old attachment's offset and scale.
		/// </summary>
		public static void SetupLoadoutRendering (Character C)
		{
			InventorySlot[] slots;
			string[] BoneNames;
			// Engineers show only weapons 1 and 3 on gun01 and gun03; Teleporters show none; every
			// other player type shows all four.
			if (C.Class.PlayerType == PlayerType.Engineer) {
				slots = new InventorySlot[]{ InventorySlot.WEAPON_1, InventorySlot.WEAPON_3 };
				BoneNames = new string[] { "gun01", "gun03" };
			} else {
				if (C.Class.PlayerType == PlayerType.Teleporter)
					return;
				slots = new InventorySlot[]{ InventorySlot.WEAPON_1, InventorySlot.WEAPON_2, InventorySlot.WEAPON_3, InventorySlot.WEAPON_4 };
				BoneNames = new string[] { "gun01", "gun02", "gun03", "gun04" };

			}

			for (int i = 0; i < slots.Length; i++) {
				InventorySlot s = slots [i];
				InventoryItem ITEM = C.Inventory.Items [s];
				string NAME = BoneNames [i];


				Microsoft.Xna.Framework.Graphics.Texture2D texture;
				Microsoft.Xna.Framework.Graphics.Texture2D normal;
				Microsoft.Xna.Framework.Graphics.Texture2D refract;

				// Picks the weapon's head or body textures per bone: Engineers use body art on
				// gun01 and head art on gun03, Enforcers use head art everywhere, and others use
				// body art on gun01 and gun03 and head art on gun02 and gun04.
				bool head = true;
				if (C.Class.PlayerType == PlayerType.Engineer) {
					if (NAME == "gun01")
						head = false;
				} else if (C.Class.PlayerType == PlayerType.Enforcer) {
					head = true;
				} else {
					if (NAME == "gun01" || NAME == "gun03")
						head = false;
				}

				if (head) {
					texture = ITEM.GameObjectClass.SpineWeaponHeadTexture;
					normal = ITEM.GameObjectClass.SpineWeaponHeadNormal;
					refract = ITEM.GameObjectClass.SpineWeaponHeadRefraction;
				} else {
					texture = ITEM.GameObjectClass.SpineWeaponTexture;
					normal = ITEM.GameObjectClass.SpineWeaponNormal;
					refract = ITEM.GameObjectClass.SpineWeaponRefraction;
				}

				// Items without the chosen texture leave the slot's current attachment in place.
				if (texture != null) {
					Slot S = C.skeleton.FindSlot (NAME);

					var prevAttachment = 
					S.Attachment as RegionAttachment;
					// The slot's current attachment must be a region attachment, because its X, Y
					// and scale are copied so the weapon sits where the rig placed it.
					var newattachment = Spine.SpriteAttacher.NewRegionAttachment (texture, normal, refract, NAME, prevAttachment.X, prevAttachment.Y, prevAttachment.ScaleX, prevAttachment.ScaleY);
					S.Attachment = newattachment;
				}
			}
		}
	}
}
