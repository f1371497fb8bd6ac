// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// The shared, read-only setup data of a skeleton: bones, slots, skins, events and animations.
using System.Collections.Generic;

namespace Spine
{
	public class SkeletonData
	{
		public string Name;
		public List<Animation> Animations = new List<Animation>();
		internal List<BoneData> Bones = new List<BoneData>();
		internal List<SlotData> Slots = new List<SlotData>();
		internal List<Skin> Skins = new List<Skin>();
		internal Skin DefaultSkin;

		public Animation FindAnimation(string name)
		{
			return Animations.Find(a => a.Name == name);
		}

		internal Skin FindSkin(string name)
		{
			return Skins.Find(s => s.Name == name);
		}
	}

	public class BoneData
	{
		public string Name;
		public float Length;
		internal BoneData Parent;
		internal float X, Y, Rotation, ScaleX = 1, ScaleY = 1;
		internal bool FlipX, FlipY;
	}

	public class SlotData
	{
		public string Name;
		internal int BoneIndex;
		internal float R = 1, G = 1, B = 1, A = 1;
		internal string AttachmentName;
	}

	/// <summary>Attachments by slot index and attachment name.</summary>
	internal class Skin
	{
		public string Name;
		public Dictionary<(int, string), Attachment> Attachments = new Dictionary<(int, string), Attachment>();

		public Attachment Get(int slotIndex, string name)
		{
			Attachment a;
			Attachments.TryGetValue((slotIndex, name), out a);
			return a;
		}
	}

	/// <summary>A fired animation event with the values of its key (or the event's defaults).</summary>
	public class Event
	{
		public string Name, String;
		public int Int;
		public float Float;
	}

	public delegate void EventDelegate(AnimationState state, int trackIndex, Event e);
}
