// Replacement for the Nuclex GUI library (namespace Nuclex.UserInterface): own minimal code written from the game's calls.
// Unified coordinates: a scalar is a fraction of the parent's size plus a pixel offset.
using Microsoft.Xna.Framework;

namespace Nuclex.UserInterface
{
	public struct UniScalar
	{
		public float Fraction;
		public float Offset;

		public UniScalar(float offset) : this(0f, offset)
		{
		}

		public UniScalar(float fraction, float offset)
		{
			Fraction = fraction;
			Offset = offset;
		}

		public static implicit operator UniScalar(float offset)
		{
			return new UniScalar(offset);
		}

		public float ToAbsolute(float parentSize)
		{
			return Fraction * parentSize + Offset;
		}
	}

	public struct UniVector
	{
		public UniScalar X;
		public UniScalar Y;

		public UniVector(UniScalar x, UniScalar y)
		{
			X = x;
			Y = y;
		}
	}

	public struct UniRectangle
	{
		public UniVector Location;
		public UniVector Size;

		public UniRectangle(UniScalar x, UniScalar y, UniScalar width, UniScalar height)
		{
			Location = new UniVector(x, y);
			Size = new UniVector(width, height);
		}

		public UniScalar Left
		{
			get { return Location.X; }
		}

		public UniScalar Top
		{
			get { return Location.Y; }
		}

		/// <summary>Pixel rectangle of these bounds inside the given parent rectangle.</summary>
		public Rectangle ToAbsolute(Rectangle parent)
		{
			return new Rectangle(
				parent.X + (int)Location.X.ToAbsolute(parent.Width),
				parent.Y + (int)Location.Y.ToAbsolute(parent.Height),
				(int)Size.X.ToAbsolute(parent.Width),
				(int)Size.Y.ToAbsolute(parent.Height));
		}
	}
}
