// Stand-in of the Unity engine: ParticleSystem (+ its main and emission modules) and
// ParticleSystemRenderer. No particle is ever shown. Play makes the system playing; one that does
// not loop stops after its duration, and counts as alive until its particles' start lifetime has
// also passed.
namespace UnityEngine
{
    public enum ParticleSystemStopBehavior
    {
        StopEmittingAndClear = 0,
        StopEmitting = 1
    }

    public class ParticleSystemRenderer : Renderer
    {
    }

    public sealed class ParticleSystem : Component
    {
        public struct MinMaxCurve
        {
            public MinMaxCurve(float constant)
            {
                constantMin = constant;
                constantMax = constant;
            }

            public float constantMin { get; set; }

            public float constantMax { get; set; }

            public float constant
            {
                get { return constantMax; }
                set
                {
                    constantMin = value;
                    constantMax = value;
                }
            }

            public static implicit operator MinMaxCurve(float constant) => new MinMaxCurve(constant);
        }

        public struct MainModule
        {
            private readonly ParticleSystem system;

            internal MainModule(ParticleSystem system)
            {
                this.system = system;
            }

            public float duration
            {
                get { return system.durationValue; }
                set { system.durationValue = value; }
            }

            public bool loop
            {
                get { return system.loopValue; }
                set { system.loopValue = value; }
            }

            public MinMaxCurve startLifetime
            {
                get { return system.startLifetimeValue; }
                set { system.startLifetimeValue = value; }
            }
        }

        public struct EmissionModule
        {
            private readonly ParticleSystem system;

            internal EmissionModule(ParticleSystem system)
            {
                this.system = system;
            }

            public bool enabled
            {
                get { return system.emissionEnabled; }
                set { system.emissionEnabled = value; }
            }
        }

        private float durationValue = 5f;
        private bool loopValue = true;
        private MinMaxCurve startLifetimeValue = new MinMaxCurve(5f);
        private bool emissionEnabled = true;
        private bool playing;
        private float playStart;
        // Until when particles that are already out live once the system stops emitting.
        private float particlesUntil;

        public MainModule main => new MainModule(this);

        public EmissionModule emission => new EmissionModule(this);

        public bool isPlaying
        {
            get
            {
                if (playing && !loopValue && Time.time - playStart >= durationValue)
                {
                    playing = false;
                }
                return playing;
            }
        }

        public void Play() => Play(true);

        public void Play(bool withChildren)
        {
            ForEach(withChildren, ps =>
            {
                if (!ps.isPlaying)
                {
                    ps.playing = true;
                    ps.playStart = Time.time;
                    if (!ps.loopValue)
                    {
                        ps.particlesUntil = Mathf.Max(ps.particlesUntil, Time.time + ps.durationValue + ps.startLifetimeValue.constantMax);
                    }
                }
            });
        }

        public void Stop() => Stop(true, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren) => Stop(withChildren, ParticleSystemStopBehavior.StopEmitting);

        public void Stop(bool withChildren, ParticleSystemStopBehavior stopBehavior)
        {
            ForEach(withChildren, ps =>
            {
                if (ps.isPlaying)
                {
                    ps.playing = false;
                    ps.particlesUntil = Time.time + ps.startLifetimeValue.constantMax;
                }
                if (stopBehavior == ParticleSystemStopBehavior.StopEmittingAndClear)
                {
                    ps.particlesUntil = 0f;
                }
            });
        }

        public void Clear() => Clear(true);

        /// <summary>Removes the particles that are out; a playing system goes on emitting.</summary>
        public void Clear(bool withChildren)
        {
            ForEach(withChildren, ps =>
            {
                if (!ps.isPlaying)
                {
                    ps.particlesUntil = 0f;
                }
            });
        }

        public void Emit(int count)
        {
            // In this stub, count matters only in whether it is above zero: it extends how long
            // the system counts as alive, while Unity emits that many particles.
            if (count > 0)
            {
                particlesUntil = Mathf.Max(particlesUntil, Time.time + startLifetimeValue.constantMax);
            }
        }

        public bool IsAlive() => IsAlive(true);

        /// <summary>True while playing, or while particles that are out still live.</summary>
        public bool IsAlive(bool withChildren)
        {
            bool alive = false;
            ForEach(withChildren, ps => alive |= ps.isPlaying || Time.time < ps.particlesUntil);
            return alive;
        }

        private void ForEach(bool withChildren, System.Action<ParticleSystem> action)
        {
            if (!withChildren || gameObject == null)
            {
                action(this);
                return;
            }
            foreach (ParticleSystem ps in gameObject.GetComponentsInChildren<ParticleSystem>(true))
            {
                action(ps);
            }
        }
    }
}
