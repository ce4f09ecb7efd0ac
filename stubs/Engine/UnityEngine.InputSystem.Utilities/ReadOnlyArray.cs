// Stand-in of the Input System package: ReadOnlyArray (a read-only view of an array).
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine.InputSystem.Utilities
{
    public struct ReadOnlyArray<TValue> : IReadOnlyList<TValue>
    {
        private readonly TValue[] m_Array;

        /// <summary>
        /// Unlike the package's version, this stub cannot view a slice; it wraps only a whole
        /// array.
        /// </summary>
        public ReadOnlyArray(TValue[] array)
        {
            m_Array = array;
        }

        public int Count => m_Array != null ? m_Array.Length : 0;

        public TValue this[int index]
        {
            get
            {
                if (m_Array == null || index < 0 || index >= m_Array.Length)
                {
                    throw new System.ArgumentOutOfRangeException(nameof(index));
                }
                return m_Array[index];
            }
        }

        public IEnumerator<TValue> GetEnumerator()
        {
            for (int i = 0; i < Count; i++)
            {
                yield return m_Array[i];
            }
        }

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
