// Replacement for the game's 2D physics engine (namespaces Medusa.Physics.*): own minimal code written from the game's calls.
// This file: joints (a pin between two bodies, a pin pulling one body to a fixed point) and the joint factory.
using Medusa.Physics.Common;
using Microsoft.Xna.Framework;

namespace Medusa.Physics.Dynamics.Joints
{
	/// <summary>
	/// Holds anchor A on BodyA onto anchor B (on BodyB, or a world point when BodyB is null) with impulses
	/// solved each step; a bias removes a fifth of the gap per step. Joined bodies do not collide.
	/// </summary>
	public abstract class Joint
	{
		internal Body BodyA;
		internal Body BodyB;
		private Vector2 rA, rB, bias;
		private float k11, k12, k22;

		protected abstract Vector2 LocalA { get; }
		protected abstract Vector2 AnchorB { get; }
		protected virtual float MaxImpulse(float dt)
		{
			return float.MaxValue;
		}

		private static float InvMass(Body b)
		{
			return b != null && b.BodyType == BodyType.Dynamic ? b.InvMass : 0;
		}

		private static float InvInertia(Body b)
		{
			return b != null && b.BodyType == BodyType.Dynamic ? b.InvInertia : 0;
		}

		internal void Prepare(float dt)
		{
			rA = BodyA.GetWorldPoint(LocalA) - BodyA.WorldCenter;
			Vector2 pB = AnchorB;
			rB = BodyB != null ? pB - BodyB.WorldCenter : Vector2.Zero;
			bias = -0.2f / dt * (pB - (BodyA.WorldCenter + rA));
			float mA = InvMass(BodyA), mB = InvMass(BodyB), iA = InvInertia(BodyA), iB = InvInertia(BodyB);
			k11 = mA + mB + iA * rA.Y * rA.Y + iB * rB.Y * rB.Y;
			k12 = -iA * rA.X * rA.Y - iB * rB.X * rB.Y;
			k22 = mA + mB + iA * rA.X * rA.X + iB * rB.X * rB.X;
		}

		internal void SolveVelocity(float dt)
		{
			float det = k11 * k22 - k12 * k12;
			if (det == 0)
				return;
			Vector2 vB = BodyB != null ? BodyB.LinearVelocity + MathUtils.Cross(BodyB.AngularVelocity, rB) : Vector2.Zero;
			Vector2 cdot = vB - BodyA.LinearVelocity - MathUtils.Cross(BodyA.AngularVelocity, rA);
			// Impulse from BodyA towards BodyB's side, found by solving the 2x2 effective mass system.
			Vector2 e = bias - cdot;
			Vector2 impulse = new Vector2(k22 * e.X - k12 * e.Y, k11 * e.Y - k12 * e.X) / det;
			float max = MaxImpulse(dt);
			if (impulse.LengthSquared() > max * max)
				impulse *= max / impulse.Length();
			if (BodyA.BodyType == BodyType.Dynamic)
			{
				BodyA.LinearVelocity -= impulse * BodyA.InvMass;
				BodyA.AngularVelocity -= BodyA.InvInertia * MathUtils.Cross(rA, impulse);
			}
			if (BodyB != null && BodyB.BodyType == BodyType.Dynamic)
			{
				BodyB.LinearVelocity += impulse * BodyB.InvMass;
				BodyB.AngularVelocity += BodyB.InvInertia * MathUtils.Cross(rB, impulse);
			}
		}
	}

	/// <summary>Pins two bodies together at a point; both may turn freely about it.</summary>
	public class RevoluteJoint : Joint
	{
		public Vector2 LocalAnchorA;
		public Vector2 LocalAnchorB;

		internal RevoluteJoint(Body bodyA, Body bodyB, Vector2 localAnchorA, Vector2 localAnchorB)
		{
			BodyA = bodyA;
			BodyB = bodyB;
			LocalAnchorA = localAnchorA;
			LocalAnchorB = localAnchorB;
		}

		protected override Vector2 LocalA
		{
			get { return LocalAnchorA; }
		}

		protected override Vector2 AnchorB
		{
			get { return BodyB.GetWorldPoint(LocalAnchorB); }
		}
	}

	/// <summary>Pulls a point of one body towards a world target, with at most MaxForce. Add it with World.AddJoint.</summary>
	public class FixedMouseJoint : Joint
	{
		public Vector2 Target;
		public float MaxForce;
		private Vector2 localAnchor;

		public FixedMouseJoint(Body body, Vector2 worldAnchor)
		{
			BodyA = body;
			localAnchor = body.GetLocalPoint(worldAnchor);
			Target = worldAnchor;
			MaxForce = 1000 * body.Mass;
		}

		protected override Vector2 LocalA
		{
			get { return localAnchor; }
		}

		protected override Vector2 AnchorB
		{
			get { return Target; }
		}

		protected override float MaxImpulse(float dt)
		{
			return MaxForce * dt;
		}
	}

	public static class JointFactory
	{
		/// <summary>The anchor is given in bodyB's local space; the joint is added to the world.</summary>
		public static RevoluteJoint CreateRevoluteJoint(World world, Body bodyA, Body bodyB, Vector2 anchor)
		{
			RevoluteJoint joint = new RevoluteJoint(bodyA, bodyB, bodyA.GetLocalPoint(bodyB.GetWorldPoint(anchor)), anchor);
			world.AddJoint(joint);
			return joint;
		}
	}
}
