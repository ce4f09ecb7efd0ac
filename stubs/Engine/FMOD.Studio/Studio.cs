// Stand-in of the FMOD Studio API: the Studio system, buses, event descriptions and event
// instances. Nothing plays: calls succeed and hold what they are given (volume, playing state).
using System;

namespace FMOD.Studio
{
    public enum STOP_MODE
    {
        ALLOWFADEOUT = 0,
        IMMEDIATE = 1
    }

    public struct System
    {
        /// <summary>
        /// Any path gives a valid bus here; FMOD fails for a path with no such bus.
        /// </summary>
        public RESULT getBus(string path, out Bus bus)
        {
            bus = new Bus(new IntPtr(1));
            return RESULT.OK;
        }
    }

    public struct Bus
    {
        public IntPtr handle;

        public Bus(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid() => handle != IntPtr.Zero;

        public RESULT setVolume(float volume) => isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
    }

    public struct EventDescription
    {
        public IntPtr handle;

        /// <summary>
        /// This stub always reports false for a valid handle; FMOD reports whether the event really
        /// is one-shot.
        /// </summary>
        public RESULT isOneshot(out bool oneshot)
        {
            oneshot = false;
            return handle != IntPtr.Zero ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }
    }

    public struct EventInstance
    {
        public IntPtr handle;

        public EventInstance(IntPtr ptr)
        {
            handle = ptr;
        }

        public bool isValid() => handle != IntPtr.Zero;

        public RESULT getDescription(out EventDescription description)
        {
            description = new EventDescription { handle = handle };
            return isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
        }

        public RESULT setVolume(float volume) => isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;

        public RESULT start() => isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;

        public RESULT stop(STOP_MODE mode) => isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;

        public RESULT release() => isValid() ? RESULT.OK : RESULT.ERR_INVALID_HANDLE;
    }
}
