/*
 * A struct with three fixed slots for reference values, offering index access, enumeration and
 * search. Copying it copies the three references, so setting a slot on a copy leaves the original
 * unchanged.
 */
using System;
using System.Collections.Generic;

namespace Poly2Tri.Triangulation.Util
{
	public struct FixedArray3<T> : IEnumerable<T> where T : class
	{
		public T _0;
		public T _1;
		public T _2;

		/// <summary>
		/// Any index outside 0 to 2 throws IndexOutOfRangeException when getting or setting.
		/// </summary>
		public T this[int index]
		{
			get
			{
				switch(index)
				{
					case 0: return _0;
					case 1: return _1;
					case 2: return _2;
					default: throw new IndexOutOfRangeException();
				}
			}
			set
			{
				switch(index)
				{
					case 0: _0 = value; break;
					case 1: _1 = value; break;
					case 2: _2 = value; break;
					default: throw new IndexOutOfRangeException();
				}
			}
		}

		public IEnumerator<T> GetEnumerator()
		{
			return Enumerate().GetEnumerator();
		}
		System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
		{
			return this.GetEnumerator();
		}
		public bool Contains(T value)
		{
			// Because T is constrained to class, == compares references, and the first matching
			// slot wins.
			for(int i = 0; i < 3; ++i)
				if(this[i] == value) return true;
			return false;
		}
		public int IndexOf(T value)
		{
			for(int i = 0; i < 3; ++i)
				if(this[i] == value) return i;
			return -1;
		}
		public void Clear()
		{
			_0 = _1 = _2 = null;
		}
		public void Clear(T value)
		{
			// Every slot holding the value is set to null, not only the first.
			for(int i = 0; i < 3; ++i)
				if(this[i] == value) this[i] = null;
		}
		IEnumerable<T> Enumerate()
		{
			// All three slots are yielded, including null ones.
			for(int i = 0; i < 3; ++i) yield return this[i];
		}
	}
}
