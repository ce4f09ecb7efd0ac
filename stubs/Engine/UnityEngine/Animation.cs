// Stand-in of the Unity engine: the legacy Animation component and its AnimationState. Nothing
// is animated; the default clip's state holds its time, and playing ends after the clip's length
// of game time.
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>
    /// Play marks a state as playing, and isPlaying stays true until the game time since Play,
    /// times the speed, plus the state's time reaches the clip's length; States copies a list owned
    /// by another Animation.
    /// </summary>
    public sealed class AnimationState
    {
        internal AnimationState(AnimationClip clip)
        {
            this.clip = clip;
        }

        public AnimationClip clip { get; }

        public string name => clip != null ? clip.name : "";

        /// <summary>
        /// This stub does not advance the time during play, unlike Unity, where a playing state's
        /// time runs on.
        /// </summary>
        public float time { get; set; }

        public float speed { get; set; } = 1f;

        public float length => clip != null ? clip.length : 0f;
    }

    public sealed class Animation : Behaviour
    {
        private List<AnimationState> states = new List<AnimationState>();
        private Animation statesOwner;
        private AnimationState playing;
        private float playStart;

        public AnimationClip clip { get; set; }

        private List<AnimationState> States
        {
            get
            {
                if (!ReferenceEquals(statesOwner, this))
                {
                    List<AnimationState> copy = new List<AnimationState>();
                    foreach (AnimationState s in states)
                    {
                        copy.Add(new AnimationState(s.clip) { time = s.time, speed = s.speed });
                    }
                    states = copy;
                    statesOwner = this;
                    playing = null;
                }
                return states;
            }
        }

        /// <summary>The state of the clip of that name (the default clip has one).</summary>
        public AnimationState this[string name]
        {
            get
            {
                foreach (AnimationState s in States)
                {
                    if (s.name == name)
                    {
                        return s;
                    }
                }
                if (clip != null && clip.name == name)
                {
                    AnimationState s = new AnimationState(clip);
                    States.Add(s);
                    return s;
                }
                return null;
            }
        }

        public bool isPlaying
        {
            get
            {
                if (playing == null)
                {
                    return false;
                }
                if (playing.length > 0f && (Time.time - playStart) * playing.speed + playing.time >= playing.length)
                {
                    playing = null;
                    return false;
                }
                return true;
            }
        }

        public bool Play()
        {
            return clip != null && Play(clip.name);
        }

        public bool Play(string animation)
        {
            AnimationState s = this[animation];
            if (s == null)
            {
                return false;
            }
            playing = s;
            playStart = Time.time;
            return true;
        }

        public void Stop()
        {
            playing = null;
        }

        /// <summary>Applies the pose of the current time (there is no pose in the stand-in).</summary>
        public void Sample()
        {
        }
    }
}
