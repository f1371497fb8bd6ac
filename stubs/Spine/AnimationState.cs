// Replacement for the Spine runtime (namespace Spine): own minimal code written from the game's calls.
// Plays animations on numbered tracks: set or queue animations, loop, cross-fade by the mix durations
// of AnimationStateData, advance with Update, pose a skeleton with Apply and raise keyed events.
using System.Collections.Generic;

namespace Spine
{
	public class AnimationStateData
	{
		public SkeletonData SkeletonData;
		public float DefaultMix;
		Dictionary<(string, string), float> mixes = new Dictionary<(string, string), float>();

		public AnimationStateData(SkeletonData skeletonData)
		{
			SkeletonData = skeletonData;
		}

		public void SetMix(string fromName, string toName, float duration)
		{
			mixes[(fromName, toName)] = duration;
		}

		public float GetMix(Animation from, Animation to)
		{
			float d;
			return mixes.TryGetValue((from.Name, to.Name), out d) ? d : DefaultMix;
		}
	}

	public class TrackEntry
	{
		public Animation Animation;
		internal bool Loop;
		internal float Time, LastTime = -1, Delay, MixTime, MixDuration;
		internal TrackEntry Next, Previous;
	}

	public class AnimationState
	{
		public event EventDelegate Event;
		AnimationStateData data;
		List<TrackEntry> tracks = new List<TrackEntry>();
		List<Event> events = new List<Event>();

		public AnimationState(AnimationStateData data)
		{
			this.data = data;
		}

		public TrackEntry GetCurrent(int trackIndex)
		{
			return trackIndex < tracks.Count ? tracks[trackIndex] : null;
		}

		public void ClearTrack(int trackIndex)
		{
			if (trackIndex < tracks.Count)
				tracks[trackIndex] = null;
		}

		/// <summary>Plays the animation now, dropping anything queued; it fades in over the current one.</summary>
		public TrackEntry SetAnimation(int trackIndex, string animationName, bool loop)
		{
			return SetAnimation(trackIndex, Find(animationName), loop);
		}

		public TrackEntry SetAnimation(int trackIndex, Animation animation, bool loop)
		{
			var entry = new TrackEntry { Animation = animation, Loop = loop };
			SetCurrent(trackIndex, entry);
			return entry;
		}

		/// <summary>
		/// Queues the animation after the last one on the track. It starts delay seconds into that one;
		/// a delay of zero or less counts from its end, less the mix time, so the fade ends as it ends.
		/// </summary>
		public TrackEntry AddAnimation(int trackIndex, string animationName, bool loop, float delay)
		{
			var entry = new TrackEntry { Animation = Find(animationName), Loop = loop };
			TrackEntry last = GetCurrent(trackIndex);
			if (last == null)
			{
				SetCurrent(trackIndex, entry);
				return entry;
			}
			while (last.Next != null)
				last = last.Next;
			if (delay <= 0)
				delay += last.Animation.Duration - data.GetMix(last.Animation, entry.Animation);
			entry.Delay = delay;
			last.Next = entry;
			return entry;
		}

		Animation Find(string name)
		{
			Animation a = data.SkeletonData.FindAnimation(name);
			if (a == null)
				throw new KeyNotFoundException("Animation not found: " + name);
			return a;
		}

		void SetCurrent(int trackIndex, TrackEntry entry)
		{
			while (tracks.Count <= trackIndex)
				tracks.Add(null);
			TrackEntry current = tracks[trackIndex];
			if (current != null)
			{
				entry.MixDuration = data.GetMix(current.Animation, entry.Animation);
				if (entry.MixDuration > 0)
					entry.Previous = current;
				current.Previous = null;
				current.Next = null;
			}
			tracks[trackIndex] = entry;
		}

		/// <summary>Advances every track; queued entries start when due, finished one-shot tracks are cleared.</summary>
		public void Update(float delta)
		{
			for (int i = 0; i < tracks.Count; i++)
			{
				TrackEntry e = tracks[i];
				if (e == null)
					continue;
				bool wasFinished = !e.Loop && e.Time >= e.Animation.Duration;
				e.Time += delta;
				if (e.Previous != null)
				{
					e.Previous.Time += delta;
					e.MixTime += delta;
				}
				if (e.Next != null)
				{
					if (e.Time >= e.Next.Delay)
					{
						TrackEntry next = e.Next;
						next.Time = e.Time - next.Delay;
						e.Next = null;
						SetCurrent(i, next);
					}
				}
				else if (wasFinished)
					tracks[i] = null;
			}
		}

		/// <summary>Poses the skeleton from every track (later tracks over earlier ones) and raises the events passed.</summary>
		public void Apply(Skeleton skeleton)
		{
			for (int i = 0; i < tracks.Count; i++)
			{
				TrackEntry e = tracks[i];
				if (e == null)
					continue;
				events.Clear();
				float alpha = 1;
				TrackEntry prev = e.Previous;
				if (prev != null)
				{
					prev.Animation.Apply(skeleton, prev.LastTime, prev.Time, prev.Loop, null, 1);
					prev.LastTime = prev.Time;
					alpha = e.MixTime / e.MixDuration;
					if (alpha >= 1)
					{
						alpha = 1;
						e.Previous = null;
					}
				}
				e.Animation.Apply(skeleton, e.LastTime, e.Time, e.Loop, events, alpha);
				e.LastTime = e.Time;
				if (Event != null)
				{
					foreach (var ev in events)
						Event(this, i, ev);
				}
			}
		}
	}
}
