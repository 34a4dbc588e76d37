using System;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;

namespace Brivatia
{
	/// <summary>
	/// A float sum in a tiny native allocation: every copy of this struct (e.g. the one inside a job) shares the same value.
	/// Add is thread-safe (compare-and-swap on the bits of the float), so parallel jobs can sum into it.
	/// </summary>
	public unsafe struct NativeAccumulatorFloat : IDisposable
	{
		/// <summary>
		/// The attribute lets the raw pointer be copied into jobs, so every copy points at the same
		/// float.
		/// </summary>
		[NativeDisableUnsafePtrRestriction] private float* m_Value;
		private Allocator m_Allocator;

		public NativeAccumulatorFloat(Allocator allocator)
		{
			m_Allocator = allocator;
			m_Value = (float*)UnsafeUtility.Malloc(sizeof(float), UnsafeUtility.AlignOf<float>(), allocator);
			*m_Value = 0f;
		}

		public bool isCreated => m_Value != null;

		public float value => *m_Value;

		public void Add(float amount)
		{
			NativeAccumulatorFloatArray.AtomicAdd(m_Value, amount);
		}

		/// <summary>
		/// A plain write, not atomic. Call it only while no job is adding.
		/// </summary>
		public void Reset()
		{
			*m_Value = 0f;
		}

		/// <summary>
		/// Other copies still hold the freed pointer. Only this copy's isCreated becomes false.
		/// </summary>
		public void Dispose()
		{
			UnsafeUtility.Free(m_Value, m_Allocator);
			m_Value = null;
		}
	}
}
