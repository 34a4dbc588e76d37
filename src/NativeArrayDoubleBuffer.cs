using System;
using Unity.Collections;

namespace Brivatia
{
	/// <summary>
	/// Two NativeArrays of the same length: jobs read the active buffer and write the back buffer; SwapBuffers exchanges them.
	/// </summary>
	public class NativeArrayDoubleBuffer<T> : IDisposable where T : struct
	{
		private NativeArray<T> m_Active;
		private NativeArray<T> m_Back;

		public NativeArrayDoubleBuffer(int length, Allocator allocator, NativeArrayOptions options)
		{
			m_Active = new NativeArray<T>(length, allocator, options);
			m_Back = new NativeArray<T>(length, allocator, options);
		}

		public NativeArray<T> activeBuffer => m_Active;

		public NativeArray<T> backBuffer => m_Back;

		public void SwapBuffers()
		{
			// Only the handles are exchanged and no element is copied. The new back buffer still
			// holds the previous active data.
			var previousActive = m_Active;
			m_Active = m_Back;
			m_Back = previousActive;
		}

		public void Dispose()
		{
			// After a first Dispose both handles read as not created, so a second call does
			// nothing.
			if (m_Active.IsCreated) m_Active.Dispose();
			if (m_Back.IsCreated) m_Back.Dispose();
		}
	}
}
