using System;
using Microsoft.Xna.Framework;
using Medusa.Physics.Dynamics;

namespace Medusa
{
	/// <summary>
	/// A collision caught in a physics callback, queued with its contact point and normal so its
	/// effects (ResultFunction) run after the physics step.
	/// </summary>
	public class OnCollision
	{
		public Action<Fixture, Fixture, Vector2, Vector2> ResultFunction;
		public Fixture fixA;
		public Fixture fixB;
		public Vector2 Position;
		public Vector2 Norm;
	}
}
