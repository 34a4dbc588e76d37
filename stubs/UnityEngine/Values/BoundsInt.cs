// Stand-in for Unity's value types (part of the Unity stand-in, not the engine): UnityEngine.BoundsInt, an
// integer box from position (inclusive) to position + size (exclusive).
namespace UnityEngine
{
    public struct BoundsInt
    {
        Vector3Int m_Position;
        Vector3Int m_Size;

        public BoundsInt(int xMin, int yMin, int zMin, int sizeX, int sizeY, int sizeZ)
        {
            m_Position = new Vector3Int(xMin, yMin, zMin);
            m_Size = new Vector3Int(sizeX, sizeY, sizeZ);
        }

        public Vector3Int position { get => m_Position; set => m_Position = value; }
        public Vector3Int size { get => m_Size; set => m_Size = value; }

        public PositionEnumerator allPositionsWithin => new PositionEnumerator(m_Position, m_Position + m_Size);

        // Walks x fastest, then y, then z, as Unity does.
        public struct PositionEnumerator
        {
            readonly Vector3Int m_Min;
            readonly Vector3Int m_Max;
            Vector3Int m_Current;

            public PositionEnumerator(Vector3Int min, Vector3Int max)
            {
                m_Min = min;
                m_Max = max;
                m_Current = new Vector3Int(min.x - 1, min.y, min.z);
            }

            /// <summary>
            /// Returning this lets foreach walk a copy of the enumerator. Unity's enumerator
            /// implements IEnumerator&lt;Vector3Int&gt; and has Reset and Dispose; this stub
            /// implements no interface and has neither, so it cannot be passed where an IEnumerator
            /// is expected.
            /// </summary>
            public PositionEnumerator GetEnumerator() => this;

            public Vector3Int Current => m_Current;

            public bool MoveNext()
            {
                if (m_Current.x >= m_Max.x || m_Current.y >= m_Max.y || m_Current.z >= m_Max.z
                    || m_Min.x >= m_Max.x || m_Min.y >= m_Max.y || m_Min.z >= m_Max.z)
                {
                    return false;
                }
                m_Current.x++;
                if (m_Current.x >= m_Max.x)
                {
                    m_Current.x = m_Min.x;
                    m_Current.y++;
                    if (m_Current.y >= m_Max.y)
                    {
                        m_Current.y = m_Min.y;
                        m_Current.z++;
                        if (m_Current.z >= m_Max.z)
                        {
                            return false;
                        }
                    }
                }
                return true;
            }
        }
    }
}
