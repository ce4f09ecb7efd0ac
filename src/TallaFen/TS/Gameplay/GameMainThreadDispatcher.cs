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
            // The Monitor lock is reentrant. An action that enqueues more work runs that work in
            // the same frame, because Count is checked again.
            lock (_executionQueue)
            {
                while (_executionQueue.Count > 0)
                {
                    Action action = _executionQueue.Dequeue();
                    action.Invoke();
                }
            }
        }
    }
}
