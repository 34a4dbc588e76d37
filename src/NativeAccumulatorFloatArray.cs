using System;
using System.Threading;
using Unity.Collections;
using Unity.Collections.LowLevel.Unsafe;
using Unity.Mathematics;

namespace Brivatia
{
	/// <summary>
	/// A native array of float sums: every copy of this struct (e.g. the ones inside jobs) shares the same values.
	/// Add and Subtract are thread-safe, so a parallel job can write into any element, e.g. a node's neighbours.
	/// </summary>
	public unsafe struct NativeAccumulatorFloatArray : IDisposable
	{
		[NativeDisableUnsafePtrRestriction] private float* m_Values;
		private int m_Length;
		private Allocator m_Allocator;

		public NativeAccumulatorFloatArray(int length, Allocator allocator)
		{
			m_Allocator = allocator;
			m_Length = length;
			// At least one float is allocated, so a length of 0 still gives a non-null pointer and
			// IsCreated is true.
			m_Values = (float*)UnsafeUtility.Malloc((long)sizeof(float) * math.max(length, 1), UnsafeUtility.AlignOf<float>(), allocator);
			Reset();
		}

		public bool IsCreated => m_Values != null;

		public int Length => m_Length;

		public float this[int index]
		{
			// The indexer is a plain, unchecked, non-atomic access. Use Add or Subtract while jobs
			// write concurrently.
			get => m_Values[index];
			set => m_Values[index] = value;
		}

		public void Add(int index, float amount)
		{
			// No bounds check: index must be in 0..Length-1.
			AtomicAdd(m_Values + index, amount);
		}

		public void Subtract(int index, float amount)
		{
			AtomicAdd(m_Values + index, -amount);
		}

		public void Reset()
		{
			for (int i = 0; i < m_Length; i++)
			{
				m_Values[i] = 0f;
			}
		}

		public void Dispose()
		{
			// Copies held by jobs keep the freed pointer. Only this copy reads as not created
			// afterwards.
			UnsafeUtility.Free(m_Values, m_Allocator);
			m_Values = null;
			m_Length = 0;
		}

		// Compare-and-swap loop on the bits of the float: retry until no other thread changed it between the read and the write.
		internal static void AtomicAdd(float* target, float amount)
		{
			int* bits = (int*)target;
			int initial, computed;
			do
			{
				// asint and asfloat reinterpret bits without conversion. CompareExchange only
				// works on int, so the float travels as its bit pattern.
				initial = *bits;
				computed = math.asint(math.asfloat(initial) + amount);
			}
			while (Interlocked.CompareExchange(ref *bits, computed, initial) != initial);
		}
	}
}
