// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// An animation is a set of keyed timelines (bone rotate/translate/scale, slot attachment/colour and
// events) that pose a skeleton at a given time, optionally blended over the current pose.
using System;
using System.Collections.Generic;

namespace Spine
{
	public class Animation
	{
		public string Name;
		public float Duration;
		internal List<Timeline> Timelines = new List<Timeline>();

		/// <summary>Poses the skeleton at time, mixed by alpha, and collects the events keyed in (lastTime, time].</summary>
		internal void Apply(Skeleton skeleton, float lastTime, float time, bool loop, List<Event> events, float alpha)
		{
			if (loop && Duration > 0)
			{
				time %= Duration;
				if (lastTime > 0)
					lastTime %= Duration;
			}
			foreach (var t in Timelines)
				t.Apply(skeleton, lastTime, time, events, alpha);
		}
	}

	internal abstract class Timeline
	{
		public float[] Times;

		public abstract void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha);

		/// <summary>Index of the last key at or before time (time must not be before the first key).</summary>
		protected int FrameAt(float time)
		{
			int i = 0;
			while (i + 1 < Times.Length && Times[i + 1] <= time)
				i++;
			return i;
		}
	}

	/// <summary>A timeline whose keys hold one or more floats, interpolated linearly, stepped or on a bezier curve.</summary>
	internal abstract class CurveTimeline : Timeline
	{
		public float[][] Values;
		/// <summary>Per key: null linear, empty stepped, or the bezier control points cx1, cy1, cx2, cy2.</summary>
		public float[][] Curves;
		float[] scratch;

		/// <summary>The keyed values at time, or null before the first key.</summary>
		protected float[] ValuesAt(float time, bool angles)
		{
			if (time < Times[0])
				return null;
			int i = FrameAt(time);
			if (i == Times.Length - 1)
				return Values[i];
			float p = (time - Times[i]) / (Times[i + 1] - Times[i]);
			p = Ease(Curves[i], p);
			float[] a = Values[i], b = Values[i + 1];
			if (scratch == null)
				scratch = new float[a.Length];
			float[] r = scratch;
			for (int k = 0; k < a.Length; k++)
			{
				float d = b[k] - a[k];
				if (angles)
					d = Wrap(d);
				r[k] = a[k] + d * p;
			}
			return r;
		}

		static float Ease(float[] curve, float p)
		{
			if (curve == null)
				return p;
			if (curve.Length == 0)
				return 0;
			// Find the curve parameter whose x is p, then return its y.
			float lo = 0, hi = 1, t = p;
			for (int n = 0; n < 20; n++)
			{
				t = (lo + hi) / 2;
				if (Bezier(curve[0], curve[2], t) < p)
					lo = t;
				else
					hi = t;
			}
			return Bezier(curve[1], curve[3], t);
		}

		static float Bezier(float c1, float c2, float t)
		{
			float u = 1 - t;
			return 3 * u * u * t * c1 + 3 * u * t * t * c2 + t * t * t;
		}

		/// <summary>An angle difference brought into -180..180 degrees.</summary>
		public static float Wrap(float degrees)
		{
			degrees %= 360;
			if (degrees > 180)
				degrees -= 360;
			else if (degrees < -180)
				degrees += 360;
			return degrees;
		}
	}

	internal class RotateTimeline : CurveTimeline
	{
		public int BoneIndex;

		public override void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha)
		{
			float[] v = ValuesAt(time, true);
			if (v == null)
				return;
			Bone bone = skeleton.Bones[BoneIndex];
			bone.Rotation += Wrap(bone.Data.Rotation + v[0] - bone.Rotation) * alpha;
		}
	}

	internal class TranslateTimeline : CurveTimeline
	{
		public int BoneIndex;

		public override void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha)
		{
			float[] v = ValuesAt(time, false);
			if (v == null)
				return;
			Bone bone = skeleton.Bones[BoneIndex];
			bone.X += (bone.Data.X + v[0] - bone.X) * alpha;
			bone.Y += (bone.Data.Y + v[1] - bone.Y) * alpha;
		}
	}

	internal class ScaleTimeline : CurveTimeline
	{
		public int BoneIndex;

		public override void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha)
		{
			float[] v = ValuesAt(time, false);
			if (v == null)
				return;
			Bone bone = skeleton.Bones[BoneIndex];
			bone.ScaleX += (bone.Data.ScaleX * v[0] - bone.ScaleX) * alpha;
			bone.ScaleY += (bone.Data.ScaleY * v[1] - bone.ScaleY) * alpha;
		}
	}

	internal class ColorTimeline : CurveTimeline
	{
		public int SlotIndex;

		public override void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha)
		{
			float[] v = ValuesAt(time, false);
			if (v == null)
				return;
			Slot slot = skeleton.Slots[SlotIndex];
			slot.R += (v[0] - slot.R) * alpha;
			slot.G += (v[1] - slot.G) * alpha;
			slot.B += (v[2] - slot.B) * alpha;
			slot.A += (v[3] - slot.A) * alpha;
		}
	}

	internal class AttachmentTimeline : Timeline
	{
		public int SlotIndex;
		public string[] Names;

		public override void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha)
		{
			if (time < Times[0])
				return;
			string name = Names[FrameAt(time)];
			skeleton.Slots[SlotIndex].Attachment = name == null ? null : skeleton.GetAttachment(SlotIndex, name);
		}
	}

	internal class EventTimeline : Timeline
	{
		public Event[] Events;

		public override void Apply(Skeleton skeleton, float lastTime, float time, List<Event> events, float alpha)
		{
			if (events == null)
				return;
			if (lastTime > time)
			{
				// The animation looped: fire the rest of the previous pass, then the start of this one.
				Fire(lastTime, float.MaxValue, events);
				lastTime = -1;
			}
			Fire(lastTime, time, events);
		}

		void Fire(float after, float upTo, List<Event> events)
		{
			for (int i = 0; i < Times.Length; i++)
			{
				if (Times[i] > after && Times[i] <= upTo)
					events.Add(Events[i]);
			}
		}
	}
}
