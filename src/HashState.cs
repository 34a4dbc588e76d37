/*
 * Collects float values into a fixed number of slots and folds their raw bit patterns into one
 * 32-bit hash, so a caller can tell when any recorded value changes. Callers Reset, Add the values
 * in a fixed order, then call ComputeHash.
 */
using System.Runtime.InteropServices;
using System.Collections.Generic;

using UnityEngine;

namespace Brivatia
{
    /// <summary>
    /// Explicit layout puts intValue and floatValue at the same offset, so the constructor's second
    /// assignment leaves both fields referring to the float array, and intValue reads each float's
    /// bits as a uint.
    /// </summary>
    [StructLayout(LayoutKind.Explicit)]
    public class HashState 
    {
        [FieldOffset(0)]
        int count;
        [FieldOffset(4)]
        int limit;

        [FieldOffset(8)]
        public uint[] intValue;

        [FieldOffset(8)]
        public float[] floatValue;

        public HashState(int maxSlots)
        {
            count = 0;
            limit = maxSlots;
            
            intValue = new uint[maxSlots];
            floatValue = new float[maxSlots];
        }

        public void Reset()
        {
            count = 0;
        }

        public bool Add(float v)
        {
            if (count+1 > limit)
            {
                return false;
            }

            floatValue[count++] = v;

            return true;
        }

        public bool Add(Vector3 v3)
        {
            if (count+3 > limit)
            {
                return false;
            }

            floatValue[count++] = v3.x;
            floatValue[count++] = v3.y;
            floatValue[count++] = v3.z;

            return true;
        }

        /// <summary>
        /// Stops at the first vector that doesn't fit and returns false; vectors added before it
        /// stay in the state.
        /// </summary>
        public bool Add(IList<Vector3> collection)
        {
            for (int i = 0; i < collection.Count; i++)
            {
                if (!Add(collection[i]))
                {
                    return false;
                }
            }
            
            return true;
        }

        public uint ComputeHash()
        {
            // Mixing in the slot count makes, for example, one recorded 1 hash differently from a
            // 1 followed by a 0.
            uint hash = HashUtil.MixU32((uint)count, 0x85ebca6b);

            for (int i = 0; i < count; i++)
            {
                uint intBits = intValue[i];
                hash = HashUtil.Crush32(hash, intBits, 0xe6546b64);
            }

            return hash;
        }
    }
}
