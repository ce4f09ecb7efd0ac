// Stand-in of the Unity engine: Animator. Nothing is animated. Parameters set with SetFloat,
// SetBool, SetInteger and SetTrigger are held (they become the animator's parameters) and read
// back by the Get* calls; damped SetFloat moves toward its target. The states are the
// controller's clips (by name); Play and CrossFade switch to such a state and its normalized
// time runs with game time. There is no humanoid avatar, so GetBoneTransform gives null.
using System;
using System.Collections.Generic;
using System.Text;

namespace UnityEngine
{
    public enum AnimatorControllerParameterType
    {
        Float = 1,
        Int = 3,
        Bool = 4,
        Trigger = 9
    }

    public class AnimatorControllerParameter
    {
        public string name { get; set; } = "";

        public int nameHash => Animator.StringToHash(name);

        public AnimatorControllerParameterType type { get; set; }

        public float defaultFloat { get; set; }

        public int defaultInt { get; set; }

        public bool defaultBool { get; set; }
    }

    public struct AnimatorStateInfo
    {
        internal int StateHash;
        internal float Normalized;
        internal float StateLength;
        internal float StateSpeed;
        internal bool Looping;

        /// <summary>
        /// Unity hashes the layer and state path for fullPathHash, so it differs from
        /// shortNameHash; this stub gives the clip-name hash for all three.
        /// </summary>
        public int fullPathHash => StateHash;

        public int shortNameHash => StateHash;

        public int nameHash => StateHash;

        public float normalizedTime => Normalized;

        public float length => StateLength;

        public float speed => StateSpeed;

        public bool loop => Looping;
    }

    public struct AnimatorClipInfo
    {
        internal AnimationClip Clip;

        public AnimationClip clip => Clip;
    }

    /// <summary>
    /// Unity also defines finger bones numbered 24 to 53; they are absent here, which is why
    /// UpperChest jumps to 54.
    /// </summary>
    public enum HumanBodyBones
    {
        Hips = 0, LeftUpperLeg = 1, RightUpperLeg = 2, LeftLowerLeg = 3, RightLowerLeg = 4, LeftFoot = 5, RightFoot = 6,
        Spine = 7, Chest = 8, Neck = 9, Head = 10, LeftShoulder = 11, RightShoulder = 12, LeftUpperArm = 13, RightUpperArm = 14,
        LeftLowerArm = 15, RightLowerArm = 16, LeftHand = 17, RightHand = 18, LeftToes = 19, RightToes = 20, LeftEye = 21,
        RightEye = 22, Jaw = 23, UpperChest = 54, LastBone = 55
    }

    public class Animator : Behaviour
    {
        private struct Parameter
        {
            public string Name;
            public int Hash;
            public AnimatorControllerParameterType Type;
            public float FloatValue;
            public int IntValue;
            public bool BoolValue;
            public float Velocity;
        }

        private static readonly Dictionary<int, string> namesByHash = new Dictionary<int, string>();
        private static readonly uint[] crcTable = BuildCrcTable();

        private List<Parameter> parameterList = new List<Parameter>();
        private Animator parameterOwner;
        private int stateHash;
        private float stateStartTime;
        private float stateStartNormalized;
        private float manualTime;

        public RuntimeAnimatorController runtimeAnimatorController { get; set; }

        public float speed { get; set; } = 1f;

        public bool applyRootMotion { get; set; }

        public bool isHuman => false;

        /// <summary>
        /// Unity counts the controller's layers; this stub reports one layer whenever a controller
        /// is set, and the state queries ignore their layer index.
        /// </summary>
        public int layerCount => runtimeAnimatorController != null ? 1 : 0;

        /// <summary>The parameters this animator holds: every one that was set on it.</summary>
        public AnimatorControllerParameter[] parameters
        {
            get
            {
                List<Parameter> list = Params;
                AnimatorControllerParameter[] result = new AnimatorControllerParameter[list.Count];
                for (int i = 0; i < list.Count; i++)
                {
                    result[i] = new AnimatorControllerParameter { name = list[i].Name, type = list[i].Type };
                }
                return result;
            }
        }

        // A copy made by Instantiate shares the list until it first touches it.
        private List<Parameter> Params
        {
            get
            {
                if (!ReferenceEquals(parameterOwner, this))
                {
                    parameterList = new List<Parameter>(parameterList);
                    parameterOwner = this;
                }
                return parameterList;
            }
        }

        // ---- hashing ----

        /// <summary>The CRC-32 of the name's UTF-8 bytes, as the engine hashes names.</summary>
        public static int StringToHash(string name)
        {
            byte[] bytes = Encoding.UTF8.GetBytes(name ?? "");
            uint crc = 0xFFFFFFFFu;
            foreach (byte b in bytes)
            {
                crc = crcTable[(crc ^ b) & 0xFF] ^ (crc >> 8);
            }
            int hash = unchecked((int)(crc ^ 0xFFFFFFFFu));
            lock (namesByHash)
            {
                namesByHash[hash] = name ?? "";
            }
            return hash;
        }

        private static uint[] BuildCrcTable()
        {
            uint[] table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint c = i;
                for (int k = 0; k < 8; k++)
                {
                    c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
                }
                table[i] = c;
            }
            return table;
        }

        private static string NameOf(int hash)
        {
            lock (namesByHash)
            {
                return namesByHash.TryGetValue(hash, out string name) ? name : hash.ToString();
            }
        }

        // ---- parameters ----

        private int IndexOf(int hash)
        {
            List<Parameter> list = Params;
            for (int i = 0; i < list.Count; i++)
            {
                if (list[i].Hash == hash)
                {
                    return i;
                }
            }
            return -1;
        }

        /// <summary>
        /// Unity warns and ignores a parameter the controller does not define; here any set call
        /// adds it, and the parameter keeps the type of the call that first added it.
        /// </summary>
        private Parameter GetOrAdd(int hash, string name, AnimatorControllerParameterType type)
        {
            int index = IndexOf(hash);
            if (index >= 0)
            {
                return Params[index];
            }
            Parameter p = new Parameter { Name = name ?? NameOf(hash), Hash = hash, Type = type };
            Params.Add(p);
            return p;
        }

        private void Store(Parameter p)
        {
            int index = IndexOf(p.Hash);
            Params[index] = p;
        }

        private bool TryGet(int hash, out Parameter p)
        {
            int index = IndexOf(hash);
            p = index >= 0 ? Params[index] : default(Parameter);
            return index >= 0;
        }

        public void SetFloat(string name, float value) => SetFloat(StringToHash(name), name, value);

        public void SetFloat(int id, float value) => SetFloat(id, null, value);

        private void SetFloat(int id, string name, float value)
        {
            Parameter p = GetOrAdd(id, name, AnimatorControllerParameterType.Float);
            p.FloatValue = value;
            p.IntValue = (int)value;
            p.Velocity = 0f;
            Store(p);
        }

        /// <summary>Moves the parameter toward value, reaching it in about dampTime.</summary>
        public void SetFloat(string name, float value, float dampTime, float deltaTime) =>
            SetFloat(StringToHash(name), name, value, dampTime, deltaTime);

        public void SetFloat(int id, float value, float dampTime, float deltaTime) => SetFloat(id, null, value, dampTime, deltaTime);

        private void SetFloat(int id, string name, float value, float dampTime, float deltaTime)
        {
            Parameter p = GetOrAdd(id, name, AnimatorControllerParameterType.Float);
            if (dampTime <= 0f)
            {
                p.FloatValue = value;
                p.Velocity = 0f;
            }
            else
            {
                float velocity = p.Velocity;
                p.FloatValue = Mathf.SmoothDamp(p.FloatValue, value, ref velocity, dampTime, Mathf.Infinity, deltaTime);
                p.Velocity = velocity;
            }
            Store(p);
        }

        public float GetFloat(string name) => GetFloat(StringToHash(name));

        public float GetFloat(int id)
        {
            if (!TryGet(id, out Parameter p))
            {
                return 0f;
            }
            return p.Type == AnimatorControllerParameterType.Float ? p.FloatValue : p.IntValue;
        }

        public void SetBool(string name, bool value) => SetBool(StringToHash(name), name, value);

        public void SetBool(int id, bool value) => SetBool(id, null, value);

        private void SetBool(int id, string name, bool value)
        {
            Parameter p = GetOrAdd(id, name, AnimatorControllerParameterType.Bool);
            p.BoolValue = value;
            Store(p);
        }

        public bool GetBool(string name) => GetBool(StringToHash(name));

        public bool GetBool(int id) => TryGet(id, out Parameter p) && p.BoolValue;

        public void SetInteger(string name, int value) => SetInteger(StringToHash(name), name, value);

        public void SetInteger(int id, int value) => SetInteger(id, null, value);

        private void SetInteger(int id, string name, int value)
        {
            Parameter p = GetOrAdd(id, name, AnimatorControllerParameterType.Int);
            p.IntValue = value;
            p.FloatValue = value;
            Store(p);
        }

        public int GetInteger(string name) => GetInteger(StringToHash(name));

        public int GetInteger(int id)
        {
            if (!TryGet(id, out Parameter p))
            {
                return 0;
            }
            return p.Type == AnimatorControllerParameterType.Float ? (int)p.FloatValue : p.IntValue;
        }

        /// <summary>Sets the trigger; it stays set (GetBool reads it) until ResetTrigger or Rebind.</summary>
        public void SetTrigger(string name) => SetTriggerValue(StringToHash(name), name, true);

        public void SetTrigger(int id) => SetTriggerValue(id, null, true);

        public void ResetTrigger(string name) => SetTriggerValue(StringToHash(name), name, false);

        public void ResetTrigger(int id) => SetTriggerValue(id, null, false);

        private void SetTriggerValue(int id, string name, bool value)
        {
            Parameter p = GetOrAdd(id, name, AnimatorControllerParameterType.Trigger);
            p.BoolValue = value;
            Store(p);
        }

        // ---- states ----

        private AnimationClip ClipOfState(int hash)
        {
            AnimationClip[] clips = runtimeAnimatorController != null ? runtimeAnimatorController.animationClips : null;
            if (clips == null)
            {
                return null;
            }
            foreach (AnimationClip clip in clips)
            {
                if (clip != null && StringToHash(clip.name) == hash)
                {
                    return clip;
                }
            }
            return null;
        }

        /// <summary>True when the controller has a clip of that name (the stand-in's states are its clips).</summary>
        public bool HasState(int layerIndex, int stateID) => layerIndex >= 0 && layerIndex < layerCount && ClipOfState(stateID) != null;

        public void Play(string stateName) => Play(StringToHash(stateName), -1, float.NegativeInfinity);

        public void Play(string stateName, int layer) => Play(StringToHash(stateName), layer, float.NegativeInfinity);

        public void Play(string stateName, int layer, float normalizedTime) => Play(StringToHash(stateName), layer, normalizedTime);

        public void Play(int stateNameHash) => Play(stateNameHash, -1, float.NegativeInfinity);

        public void Play(int stateNameHash, int layer) => Play(stateNameHash, layer, float.NegativeInfinity);

        public void Play(int stateNameHash, int layer, float normalizedTime)
        {
            if (!HasState(layer < 0 ? 0 : layer, stateNameHash))
            {
                Debug.LogWarning("Animator.GotoState: State could not be found");
                return;
            }
            stateHash = stateNameHash;
            stateStartTime = Time.time;
            manualTime = 0f;
            stateStartNormalized = float.IsNegativeInfinity(normalizedTime) ? 0f : normalizedTime;
        }

        /// <summary>
        /// Unity blends from the current state over the transition duration; this stub ignores
        /// normalizedTransitionDuration and jumps at once, as Play does.
        /// </summary>
        public void CrossFade(string stateName, float normalizedTransitionDuration) =>
            Play(StringToHash(stateName), -1, float.NegativeInfinity);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer) =>
            Play(StringToHash(stateName), layer, float.NegativeInfinity);

        public void CrossFade(string stateName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) =>
            Play(StringToHash(stateName), layer, normalizedTimeOffset);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration) => Play(stateHashName, -1, float.NegativeInfinity);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer) =>
            Play(stateHashName, layer, float.NegativeInfinity);

        public void CrossFade(int stateHashName, float normalizedTransitionDuration, int layer, float normalizedTimeOffset) =>
            Play(stateHashName, layer, normalizedTimeOffset);

        public AnimatorStateInfo GetCurrentAnimatorStateInfo(int layerIndex)
        {
            AnimationClip clip = ClipOfState(stateHash);
            float length = clip != null ? clip.length : 0f;
            // Unity advances a state by each frame's delta times speed; here the whole elapsed
            // time is scaled by the current speed, so a speed change also rescales time already
            // played. Example: clip length 2, Play at time 10 with normalizedTime 0.5; at time 11
            // with speed 1 this gives 0.5 + 1/2 = 1.0.
            float elapsed = (Time.time - stateStartTime + manualTime) * speed;
            float normalized = stateStartNormalized + (length > 0f ? elapsed / length : 0f);
            return new AnimatorStateInfo
            {
                StateHash = stateHash,
                Normalized = clip != null ? normalized : 0f,
                StateLength = length,
                StateSpeed = 1f,
                Looping = false
            };
        }

        public AnimatorClipInfo[] GetCurrentAnimatorClipInfo(int layerIndex)
        {
            AnimationClip clip = ClipOfState(stateHash);
            return clip != null ? new[] { new AnimatorClipInfo { Clip = clip } } : new AnimatorClipInfo[0];
        }

        /// <summary>There are no transitions in the stand-in, so there is no next clip.</summary>
        public AnimatorClipInfo[] GetNextAnimatorClipInfo(int layerIndex) => new AnimatorClipInfo[0];

        /// <summary>Advances the current state's time by deltaTime.</summary>
        public void Update(float deltaTime)
        {
            manualTime += deltaTime;
        }

        /// <summary>Back to the default state, parameters back to their defaults.</summary>
        public void Rebind()
        {
            // Unity resets parameters to the controller's default values; here every held
            // parameter, triggers included, becomes 0 or false and stays in the list.
            List<Parameter> list = Params;
            for (int i = 0; i < list.Count; i++)
            {
                Parameter p = list[i];
                p.FloatValue = 0f;
                p.IntValue = 0;
                p.BoolValue = false;
                p.Velocity = 0f;
                list[i] = p;
            }
            // The state hash becomes 0 rather than the layer's default state, as Unity would
            // choose.
            stateHash = 0;
            stateStartTime = Time.time;
            stateStartNormalized = 0f;
            manualTime = 0f;
        }

        public Transform GetBoneTransform(HumanBodyBones humanBoneId) => null;
    }
}
