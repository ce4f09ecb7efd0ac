// Stand-in of the FMOD for Unity integration: RuntimeManager, EventReference, StudioListener and
// EventNotFoundException. Events play nothing; an unassigned EventReference is null, and
// creating an instance of one throws EventNotFoundException, as the integration does.
using System;
using UnityEngine;

namespace FMODUnity
{
    [Serializable]
    public struct EventReference
    {
        public FMOD.GUID Guid;

        public string Path;

        public bool IsNull => Guid.IsNull;

        public override string ToString() => string.Format("{0} ({1})", Guid, Path);
    }

    public class EventNotFoundException : Exception
    {
        public EventNotFoundException(EventReference eventReference)
            : base("[FMOD] Event not found: " + eventReference)
        {
        }
    }

    public class StudioListener : MonoBehaviour
    {
    }

    public static class RuntimeManager
    {
        private static int nextHandle = 1;

        public static FMOD.Studio.System StudioSystem => default;

        public static FMOD.Studio.EventInstance CreateInstance(EventReference eventReference)
        {
            if (eventReference.IsNull)
            {
                throw new EventNotFoundException(eventReference);
            }
            return new FMOD.Studio.EventInstance(new IntPtr(nextHandle++));
        }
    }
}
