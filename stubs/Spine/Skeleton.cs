// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// A posable instance of SkeletonData: bones with local and world transforms, slots with colour and
// attachment, skins, flips and position. World coordinates are y-down (screen space) and relative to
// the skeleton position; rotations stay in Spine's degrees (counter-clockwise with y up).
using System;
using System.Collections.Generic;

namespace Spine
{
	public class Skeleton
	{
		public SkeletonData Data;
		public List<Bone> Bones = new List<Bone>();
		public List<Slot> Slots = new List<Slot>();
		public List<Slot> DrawOrder = new List<Slot>();
		public float X, Y, R = 1, G = 1, B = 1, A = 1;
		public bool FlipX, FlipY;
		public bool HasNormalMap, HasEmissiveMap, HasRefractionMap;
		internal Skin Skin;

		public Skeleton(SkeletonData data)
		{
			Data = data;
			foreach (var bd in data.Bones)
			{
				var parent = bd.Parent == null ? null : Bones[data.Bones.IndexOf(bd.Parent)];
				var bone = new Bone(bd, this, parent);
				if (parent != null)
					parent.Children.Add(bone);
				Bones.Add(bone);
			}
			foreach (var sd in data.Slots)
				Slots.Add(new Slot(sd, this, Bones[sd.BoneIndex]));
			SetToSetupPose();
		}

		public Bone RootBone
		{
			get { return Bones.Count == 0 ? null : Bones[0]; }
		}

		public Bone FindBone(string name)
		{
			return Bones.Find(b => b.Data.Name == name);
		}

		public Slot FindSlot(string name)
		{
			return Slots.Find(s => s.Data.Name == name);
		}

		/// <summary>Switches skin; each slot takes the new skin's attachment of the same name, if it has one.</summary>
		public void SetSkin(string name)
		{
			Skin skin = Data.FindSkin(name);
			if (skin == null)
				throw new ArgumentException("Skin not found: " + name);
			Skin = skin;
			for (int i = 0; i < Slots.Count; i++)
			{
				string current = Slots[i].Attachment != null ? Slots[i].Attachment.Name : Slots[i].Data.AttachmentName;
				if (current == null)
					continue;
				Attachment a = skin.Get(i, current);
				if (a != null)
					Slots[i].Attachment = a;
			}
		}

		internal Attachment GetAttachment(int slotIndex, string name)
		{
			Attachment a = Skin != null ? Skin.Get(slotIndex, name) : null;
			if (a == null && Data.DefaultSkin != null)
				a = Data.DefaultSkin.Get(slotIndex, name);
			return a;
		}

		public void SetToSetupPose()
		{
			foreach (var b in Bones)
				b.SetToSetupPose();
			DrawOrder.Clear();
			for (int i = 0; i < Slots.Count; i++)
			{
				Slot s = Slots[i];
				s.R = s.Data.R;
				s.G = s.Data.G;
				s.B = s.Data.B;
				s.A = s.Data.A;
				s.Attachment = s.Data.AttachmentName == null ? null : GetAttachment(i, s.Data.AttachmentName);
				DrawOrder.Add(s);
			}
		}

		/// <summary>Computes every bone's world transform, parents first.</summary>
		public void UpdateWorldTransform()
		{
			foreach (var b in Bones)
				b.UpdateWorldTransform(false);
		}
	}

	public class Bone
	{
		public BoneData Data;
		public Bone Parent;
		public List<Bone> Children = new List<Bone>();
		public Skeleton Skeleton;
		public float X, Y, Rotation;
		internal float ScaleX, ScaleY;
		public bool FlipX;
		internal bool FlipY;
		public float WorldX, WorldY, WorldRotation;
		internal float WorldScaleX, WorldScaleY;
		public bool WorldFlipX, WorldFlipY;
		/// <summary>World rotation from the last full UpdateWorldTransform; bones the game drives directly start from it.</summary>
		public float OriginalWorldRotation;
		/// <summary>The game's per-frame additions and saved local pose (see SpineFunc.AnimationUpdate and CFunc).</summary>
		public float LookRotation, SpeedAddition, RotationOriginal, X_original, Y_original;
		/// <summary>Bone space to world space: Flip * Rotate(WorldRotation) * Scale, then y turned down.</summary>
		internal float M00, M01, M10, M11;

		internal Bone(BoneData data, Skeleton skeleton, Bone parent)
		{
			Data = data;
			Skeleton = skeleton;
			Parent = parent;
			SetToSetupPose();
		}

		internal void SetToSetupPose()
		{
			X = Data.X;
			Y = Data.Y;
			Rotation = Data.Rotation;
			ScaleX = Data.ScaleX;
			ScaleY = Data.ScaleY;
			FlipX = Data.FlipX;
			FlipY = Data.FlipY;
		}

		/// <summary>
		/// Computes the world transform from the local one and the parent's (already current) world
		/// transform. With keepOriginal the recorded OriginalWorldRotation is left as it was.
		/// </summary>
		public void UpdateWorldTransform(bool keepOriginal)
		{
			if (Parent != null)
			{
				WorldX = X * Parent.M00 + Y * Parent.M01 + Parent.WorldX;
				WorldY = X * Parent.M10 + Y * Parent.M11 + Parent.WorldY;
				WorldScaleX = Parent.WorldScaleX * ScaleX;
				WorldScaleY = Parent.WorldScaleY * ScaleY;
				WorldRotation = Parent.WorldRotation + Rotation;
				WorldFlipX = Parent.WorldFlipX != FlipX;
				WorldFlipY = Parent.WorldFlipY != FlipY;
			}
			else
			{
				WorldX = Skeleton.FlipX ? -X : X;
				WorldY = Skeleton.FlipY ? Y : -Y;
				WorldScaleX = ScaleX;
				WorldScaleY = ScaleY;
				WorldRotation = Rotation;
				WorldFlipX = Skeleton.FlipX != FlipX;
				WorldFlipY = Skeleton.FlipY != FlipY;
			}
			if (!keepOriginal)
				OriginalWorldRotation = WorldRotation;
			UpdateRotation();
		}

		/// <summary>Rebuilds the world matrix from WorldRotation, world scale and flips (after the game sets WorldRotation).</summary>
		public void UpdateRotation()
		{
			double r = WorldRotation * Math.PI / 180;
			float cos = (float)Math.Cos(r), sin = (float)Math.Sin(r);
			M00 = cos * WorldScaleX;
			M01 = -sin * WorldScaleY;
			M10 = sin * WorldScaleX;
			M11 = cos * WorldScaleY;
			if (WorldFlipX)
			{
				M00 = -M00;
				M01 = -M01;
			}
			if (!WorldFlipY)
			{
				M10 = -M10;
				M11 = -M11;
			}
		}
	}

	public class Slot
	{
		public SlotData Data;
		public Bone Bone;
		public Skeleton Skeleton;
		public Attachment Attachment;
		public float R = 1, G = 1, B = 1, A = 1;
		/// <summary>Extra alpha the game sets per slot (a shield's remaining charge); the renderer multiplies it in.</summary>
		public float CustomA = 1;
		/// <summary>Hidden slots are not drawn.</summary>
		public bool Disabled;

		internal Slot(SlotData data, Skeleton skeleton, Bone bone)
		{
			Data = data;
			Skeleton = skeleton;
			Bone = bone;
		}
	}
}
