using System;
using System.Collections.Generic;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// Actions queued from any thread run in Update, on Unity's main thread.
    /// </summary>
    public class GameMainThreadDispatcher : MonoBehaviour
    {
        private static GameMainThreadDispatcher _instance;
        /// <summary>
        /// Static, so the queue outlives any single dispatcher instance.
        /// </summary>
        private static Queue<Action> _executionQueue = new Queue<Action>();

        public static GameMainThreadDispatcher Instance
        {
            get
            {
                // A GameObject is created on first access if none exists. That first access must
                // come from the main thread.
                if (_instance == null)
                {
                    GameObject obj = new GameObject("MainThreadDispatcher");
                    _instance = obj.AddComponent<GameMainThreadDispatcher>();
                }
                return _instance;
            }
        }

        public void Enqueue(Action action)
        {
            lock (_executionQueue)
            {
                _executionQueue.Enqueue(action);
            }
        }

        void Update()
        {
            // Only the actions queued before this frame's run are executed, and each runs outside
            // the lock. An action that enqueues more work runs that work on a later frame.
            int count;
            lock (_executionQueue)
            {
                count = _executionQueue.Count;
            }
            for (int i = 0; i < count; i++)
            {
                Action action;
                lock (_executionQueue)
                {
                    action = _executionQueue.Dequeue();
                }
                action.Invoke();
            }
        }
    }
}
