// Stand-in for Unity.Collections (NativeArray<T>, NativeList<T>, Allocator, NativeArrayOptions): plain managed arrays and
// lists; the allocator is only recorded. Using one after Dispose throws, as the engine's safety checks do.
using System;
using System.Collections.Generic;

namespace Unity.Collections
{
    public enum Allocator
    {
        Temp = 2,
        TempJob = 3
    }

    public enum NativeArrayOptions
    {
        ClearMemory = 1
    }

    public struct NativeArray<T> : IDisposable where T : struct
    {
        private T[] m_Array;

        /// <summary>
        /// The allocator and options are not stored; new T[] always starts zero-filled, which is
        /// what Unity's ClearMemory gives.
        /// </summary>
        public NativeArray(int length, Allocator allocator, NativeArrayOptions options = NativeArrayOptions.ClearMemory)
        {
            if (length < 0)
            {
                throw new ArgumentOutOfRangeException(nameof(length), "Length must be >= 0");
            }
            m_Array = new T[length];
        }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        private T[] Items => m_Array ?? throw new ObjectDisposedException("The NativeArray has been deallocated or was never allocated.");

        public void Dispose()
        {
            _ = Items;
            m_Array = null;
        }
    }

    public struct NativeList<T> : IDisposable where T : unmanaged
    {
        private List<T> m_List;

        public NativeList(Allocator allocator)
        {
            m_List = new List<T>();
        }

        public int Length => Items.Count;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        private List<T> Items => m_List ?? throw new ObjectDisposedException("The NativeList has been deallocated or was never allocated.");

        public void Add(in T value) => Items.Add(value);

        // -1 when absent.
        public int IndexOf(T value) => Items.IndexOf(value);

        public void RemoveAt(int index) => Items.RemoveAt(index);

        public void Dispose()
        {
            _ = Items;
            m_List = null;
        }
    }
}
