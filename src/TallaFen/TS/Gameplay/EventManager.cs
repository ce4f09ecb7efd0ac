/*
 * Keeps a registry of named, parameterless UnityEvents on a single EventManager found in the
 * scene. Listeners are added and removed by name, and TriggerEvent invokes every listener
 * registered under that name. The static instance is found lazily on first use and its dictionary
 * is created at that moment, so each static call goes through that lookup first.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Events;

namespace TallaFen.TS.Gameplay
{
    public class EventManager : MonoBehaviour
    {
        private Dictionary<string, UnityEvent> eventDictionary;
        private static EventManager eventManager;

        public static EventManager instance
        {
            get
            {
                // Unity's overloaded check also treats a destroyed manager as missing, which
                // prompts a fresh scene search.
                if (!eventManager)
                {
                    eventManager = FindFirstObjectByType(typeof(EventManager)) as EventManager;
                    if (!eventManager)
                    {
                        Debug.LogError("There needs to be one active EventManger script on a GameObject in your scene.");
                    }
                    else
                    {
                        eventManager.Init();
                    }
                }
                return eventManager;
            }
        }

        void Init()
        {
            if (eventDictionary == null)
            {
                eventDictionary = new Dictionary<string, UnityEvent>();
            }
        }

        public static void StartListening(string eventName, UnityAction listener)
        {
            UnityEvent thisEvent = null;
            if (instance.eventDictionary.TryGetValue(eventName, out thisEvent))
            {
                thisEvent.AddListener(listener);
            }
            else
            {
                // The first listener for a name creates and stores its event.
                thisEvent = new UnityEvent();
                thisEvent.AddListener(listener);
                instance.eventDictionary.Add(eventName, thisEvent);
            }
        }

        public static void StopListening(string eventName, UnityAction listener)
        {
            // Skips the lookup and its error log when no manager has been resolved yet.
            if (eventManager == null) return;
            UnityEvent thisEvent = null;
            if (instance.eventDictionary.TryGetValue(eventName, out thisEvent))
            {
                thisEvent.RemoveListener(listener);
            }
        }

        public static void TriggerEvent(string eventName)
        {
            UnityEvent thisEvent = null;
            // Names with no registered listeners are ignored.
            if (instance.eventDictionary.TryGetValue(eventName, out thisEvent))
            {
                thisEvent.Invoke();
            }
        }
    }
}
