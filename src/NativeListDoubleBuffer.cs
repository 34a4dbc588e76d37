using System;
using Unity.Collections;

namespace Brivatia
{
	/// <summary>
	/// Two NativeLists: new items go into the back buffer while jobs still read the other one; SwapBuffers exchanges them.
	/// </summary>
	public class NativeListDoubleBuffer<T> : IDisposable where T : unmanaged
	{
		private NativeList<T> m_Active;
		private NativeList<T> m_Back;

		public NativeListDoubleBuffer(int capacity, Allocator allocator)
		{
			m_Active = new NativeList<T>(capacity, allocator);
			m_Back = new NativeList<T>(capacity, allocator);
		}

		/// <summary>
		/// Only the back buffer is exposed. The active list is reached only through SwapBuffers and
		/// Dispose.
		/// </summary>
		public NativeList<T> backBuffer => m_Back;

		public void SwapBuffers()
		{
			// Nothing is cleared. After the swap, the back buffer still holds the items of the
			// previous active list.
			var previousActive = m_Active;
			m_Active = m_Back;
			m_Back = previousActive;
		}

		public void Dispose()
		{
			if (m_Active.IsCreated) m_Active.Dispose();
			if (m_Back.IsCreated) m_Back.Dispose();
		}
	}
}
