// Stand-in of the Unity engine: AsyncOperation (scene loads, web requests); completed fires
// on the main thread in the frame after the operation is done.
using System;

namespace UnityEngine
{
    public class AsyncOperation : YieldInstruction
    {
        private Action<AsyncOperation> completedHandlers;
        private bool fired;
        internal Func<bool> DoneCheck;
        internal float ProgressValue;

        public bool isDone => DoneCheck == null ? ProgressValue >= 1f : DoneCheck();

        public float progress => isDone ? 1f : ProgressValue;

        public bool allowSceneActivation { get; set; } = true;

        public int priority { get; set; }

        public event Action<AsyncOperation> completed
        {
            add
            {
                if (fired)
                {
                    value(this);
                    return;
                }
                completedHandlers += value;
            }
            remove { completedHandlers -= value; }
        }

        internal void FireCompleted()
        {
            if (fired)
            {
                return;
            }
            fired = true;
            completedHandlers?.Invoke(this);
        }
    }
}
