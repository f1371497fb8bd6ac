using System;
using Microsoft.Xna.Framework;

namespace Medusa
{
	/// <summary>
	/// A queued teleport of a character: it starts at Time, moves the character to Destination and
	/// the camera follows until it is within CameraRange, then Outro runs.
	/// </summary>
	public class Teleport
	{
		public Character Player;
		public float Time;
		public Vector2 Destination;
		public float CameraRange;
		public Action Outro;

		public Teleport(Character player, float time, Vector2 destination, float cameraRange, Action outro)
		{
			this.Player = player;
			this.Time = time;
			this.Destination = destination;
			this.CameraRange = cameraRange;
			this.Outro = outro;
		}
	}
}
