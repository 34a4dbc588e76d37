using System;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Brivatia
{
	/// <summary>
	/// An int counter in a tiny native allocation: every copy of this struct (e.g. the one inside a job) shares the same value.
	/// Add is thread-safe, so parallel jobs can count into it.
	/// </summary>
	public unsafe struct NativeAccumulatorInt : IDisposable
	{
		[NativeDisableUnsafePtrRestriction] private int* m_Value;
		private Allocator m_Allocator;

		public NativeAccumulatorInt(Allocator allocator)
		{
			m_Allocator = allocator;
			m_Value = (int*)UnsafeUtility.Malloc(sizeof(int), UnsafeUtility.AlignOf<int>(), allocator);
			*m_Value = 0;
		}

		public bool isCreated => m_Value != null;

		public int value => *m_Value;

		public void Add(int amount)
		{
			// Interlocked.Add wraps on overflow instead of throwing.
			Interlocked.Add(ref *m_Value, amount);
		}

		/// <summary>
		/// A plain write, not atomic. Call it only while no job is adding.
		/// </summary>
		public void Reset()
		{
			*m_Value = 0;
		}

		public void Dispose()
		{
			// Copies held by jobs keep the freed pointer. Only this copy's isCreated turns false.
			UnsafeUtility.Free(m_Value, m_Allocator);
			m_Value = null;
		}
	}
}
