// Stand-in of the Unity engine: ObjectPool<T>, a stack of reusable objects, working as in the
// engine: Get takes an inactive object (or creates one) and calls actionOnGet; Release calls
// actionOnRelease and keeps the object, or destroys it (actionOnDestroy) when maxSize objects
// are already kept; Clear destroys the kept objects.
using System;
using System.Collections.Generic;

namespace UnityEngine.Pool
{
    public class ObjectPool<T> : IDisposable where T : class
    {
        private readonly Stack<T> inactive;
        private readonly Func<T> createFunc;
        private readonly Action<T> actionOnGet;
        private readonly Action<T> actionOnRelease;
        private readonly Action<T> actionOnDestroy;
        private readonly bool collectionCheck;
        private readonly int maxSize;

        public ObjectPool(Func<T> createFunc, Action<T> actionOnGet = null, Action<T> actionOnRelease = null,
            Action<T> actionOnDestroy = null, bool collectionCheck = true, int defaultCapacity = 10, int maxSize = 10000)
        {
            if (createFunc == null)
            {
                throw new ArgumentNullException(nameof(createFunc));
            }
            if (maxSize <= 0)
            {
                throw new ArgumentException("Max Size must be greater than 0", nameof(maxSize));
            }
            inactive = new Stack<T>(Math.Max(0, defaultCapacity));
            this.createFunc = createFunc;
            this.actionOnGet = actionOnGet;
            this.actionOnRelease = actionOnRelease;
            this.actionOnDestroy = actionOnDestroy;
            this.collectionCheck = collectionCheck;
            this.maxSize = maxSize;
        }

        /// <summary>Objects made by the pool and not destroyed by it (active and inactive).</summary>
        public int CountAll { get; private set; }

        public int CountActive => CountAll - CountInactive;

        public int CountInactive => inactive.Count;

        public T Get()
        {
            T element;
            if (inactive.Count == 0)
            {
                element = createFunc();
                CountAll++;
            }
            else
            {
                element = inactive.Pop();
            }
            actionOnGet?.Invoke(element);
            return element;
        }

        public void Release(T element)
        {
            if (collectionCheck && inactive.Count > 0 && inactive.Contains(element))
            {
                throw new InvalidOperationException("Trying to release an object that has already been released to the pool.");
            }
            actionOnRelease?.Invoke(element);
            if (inactive.Count < maxSize)
            {
                inactive.Push(element);
            }
            else
            {
                CountAll--;
                actionOnDestroy?.Invoke(element);
            }
        }

        public void Clear()
        {
            if (actionOnDestroy != null)
            {
                foreach (T element in inactive)
                {
                    actionOnDestroy(element);
                }
            }
            inactive.Clear();
            CountAll = 0;
        }

        public void Dispose()
        {
            Clear();
        }
    }
}
