/*
 * Keeps a GameObject's transform in step across a NetworkView. On the serializing owner,
 * OnNetworkSerializeView writes a flags byte and then only the position, rotation and scale that
 * moved past a threshold or are due for a periodic resend. Remote copies read those values into
 * target fields, and Update eases or snaps the transform toward them. ApplyServerState starts a
 * separate path: it buffers up to four timestamped server states, which Update then plays back 0.1
 * s late by interpolation or short velocity extrapolation, even on the owner. Awake also keeps one
 * instance per NetworkView hierarchy as the position and rotation source.
 */
using System.Collections.Generic;
using TallaFen.TS.Player;
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>
    /// RequireComponent makes Unity add a NetworkView alongside this component, which Awake and
    /// ResolveDuplicateTransformSync look up.
    /// </summary>
    [RequireComponent(typeof(NetworkView))]
    public class NetworkTransformView : MonoBehaviour
    {
        /// <summary>
        /// One server state buffered by ApplyServerState. ReceivedAt is local Time.unscaledTime at
        /// arrival, so playback timing follows arrival spacing.
        /// </summary>
        private struct ServerSnapshot
        {
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Velocity;
            public float ReceivedAt;
        }

        /// <summary>
        /// ResolveDuplicateTransformSync may clear the position and rotation flags in Awake. The
        /// scale flag is never touched there.
        /// </summary>
        public bool m_SynchronizePosition = true;
        public bool m_SynchronizeRotation = true;
        public bool m_SynchronizeScale = false;
        public float PositionLerpSpeed = 15f;
        public float RotationLerpSpeed = 15f;
        /// <summary>
        /// Compared squared against the distance to the target. A negative value snaps on every
        /// frame.
        /// </summary>
        [Tooltip("If remote is too far away, snap instead of long lerp tail.")]
        public float SnapDistance = 4f;
        /// <summary>
        /// Clamped to 0..180 when turned into a dot threshold. A negative value snaps on every
        /// frame.
        /// </summary>
        [Tooltip("Snap rotation when angle exceeds this (prevents 360° spins on late join).")]
        public float RotationSnapAngle = 90f;

        private NetworkView _photonView;
        private Vector3 _networkPosition;
        private Quaternion _networkRotation;
        private Vector3 _networkScale;
        private bool _receivedData = false;
        /// <summary>
        /// NaN never equals any float, so the first Get...DotThreshold call always computes its
        /// cosine.
        /// </summary>
        private float _cachedSnapAngle = float.NaN;
        private float _cachedRotationThreshold = float.NaN;
        private float _snapAngleDotThreshold;
        private float _rotationDotThreshold;
        /// <summary>
        /// Only ApplyServerState sets this, and nothing here clears it.
        /// </summary>
        private bool _serverSnapshotMode;
        /// <summary>
        /// Sequences of zero or below count as unsequenced and never advance this value.
        /// </summary>
        private int _lastServerSnapshotSequence;
        private readonly List<ServerSnapshot> _serverSnapshots = new List<ServerSnapshot>(4);
        private const float ServerInterpolationDelay = 0.1f;
        /// <summary>
        /// Caps how many seconds of velocity are added past the last snapshot.
        /// </summary>
        private const float ServerExtrapolationLimit = 0.1f;

        // Optimization: Only send if position/rotation changed significantly
        public float PositionThreshold = 0.01f;
        /// <summary>
        /// Measured in degrees. Values above 180 turn off the angle trigger, leaving only the
        /// periodic resend.
        /// </summary>
        public float RotationThreshold = 0.5f;
        public float ScaleThreshold = 0.01f;

        /// <summary>
        /// An interval since the last send after which every enabled field is resent, even if
        /// unchanged.
        /// </summary>
        public float ForceSendInterval = 0.2f;

        /// <summary>
        /// Baselines for the change thresholds. Comparing against the last sent value stops slow
        /// drift from slipping under the threshold one small step at a time.
        /// </summary>
        private Vector3 _lastSentPosition;
        private Quaternion _lastSentRotation;
        private Vector3 _lastSentScale;
        private float _lastSendTime;

        /// <summary>
        /// Seeds the targets and baselines from the current transform, so nothing jumps and nothing
        /// looks changed at start. Mobile overrides run last and replace inspector values.
        /// </summary>
        void Awake()
        {
            _photonView = GetComponent<NetworkView>();
            _networkPosition = transform.position;
            _networkRotation = transform.rotation;
            _networkScale = transform.localScale;
            _lastSentPosition = transform.position;
            _lastSentRotation = transform.rotation;
            _lastSentScale = transform.localScale;
            _lastSendTime = Time.time;

            if (GetComponentInParent<PlayerStats>() != null)
            {
                // Applies to objects that have a PlayerStats in their parents. Max keeps a larger
                // inspector value: 4 becomes 9, while 12 stays 12.
                SnapDistance = Mathf.Max(SnapDistance, 9f);
            }

            ResolveDuplicateTransformSync();

            if (Application.isMobilePlatform)
            {
                ForceSendInterval = 0.2f;
                PositionThreshold = 0.02f;
                RotationThreshold = 1.0f;
                PositionLerpSpeed = 16f;
                RotationLerpSpeed = 16f;
            }
        }

        /// <summary>
        /// Among every instance under the owning NetworkView (inactive ones included) that syncs
        /// position, keeps the one closest to the NetworkView's transform. Position and rotation
        /// sync are switched off on all the others, so only one writer moves the transform.
        /// </summary>
        private void ResolveDuplicateTransformSync()
        {
            if (_photonView == null)
            {
                _photonView = GetComponent<NetworkView>();
            }

            NetworkView root = _photonView;
            if (root == null)
            {
                root = GetComponentInParent<NetworkView>();
            }

            if (root == null)
            {
                return;
            }

            NetworkTransformView[] sync = root.GetComponentsInChildren<NetworkTransformView>(true);
            NetworkTransformView rootSync = null;
            // Strict less-than below means that on a depth tie, the earlier instance in the array
            // wins.
            int rootDepth = int.MaxValue;
            for (int i = 0; i < sync.Length; i++)
            {
                NetworkTransformView candidate = sync[i];
                if (candidate == null || !candidate.m_SynchronizePosition)
                {
                    continue;
                }

                int depth = 0;
                // Counts parent steps up to the NetworkView's transform: 0 on that object itself,
                // 1 on a direct child.
                for (Transform t = candidate.transform; t != null && t != root.transform; t = t.parent)
                {
                    depth++;
                }

                if (depth < rootDepth)
                {
                    rootDepth = depth;
                    rootSync = candidate;
                }
            }

            // If no instance syncs position, nothing is disabled, even rotation-only duplicates.
            if (rootSync == null)
            {
                return;
            }

            for (int i = 0; i < sync.Length; i++)
            {
                NetworkTransformView candidate = sync[i];
                if (candidate == null || candidate == rootSync)
                {
                    continue;
                }

                if (candidate.m_SynchronizePosition || candidate.m_SynchronizeRotation)
                {
                    candidate.m_SynchronizePosition = false;
                    candidate.m_SynchronizeRotation = false;
                }
            }
        }

        /// <summary>
        /// Remote copies ease toward the received targets. Once server snapshots arrive, even the
        /// owner is driven by them.
        /// </summary>
        void Update()
        {
            if (_photonView == null || (_photonView.isSerializationOwner && !_serverSnapshotMode))
            {
                return;
            }

            // Nothing has been received or initialized yet, so the transform is left alone.
            if (!_receivedData)
            {
                return;
            }

            if (m_SynchronizePosition)
            {
                if (_serverSnapshotMode)
                {
                    UpdateServerSnapshotPresentation();
                }
                else
                {
                    Vector3 currentPosition = transform.position;
                    Vector3 positionDelta = currentPosition - _networkPosition;
                    // For example, with SnapDistance 9 and a gap of 10 units, 100 > 81, so it
                    // snaps instead of showing a long tail.
                    if (SnapDistance < 0f || positionDelta.sqrMagnitude > SnapDistance * SnapDistance)
                    {
                        transform.position = _networkPosition;
                    }
                    else
                    {
                        // Each frame covers a fraction deltaTime*speed of the remaining gap: at 60
                        // fps and speed 15 that is a quarter. Lerp clamps values above 1.
                        transform.position = Vector3.Lerp(
                            currentPosition,
                            _networkPosition,
                            Time.deltaTime * PositionLerpSpeed);
                    }
                }
            }

            // In snapshot mode, rotation is written by UpdateServerSnapshotPresentation together
            // with position.
            if (m_SynchronizeRotation && !_serverSnapshotMode)
            {
                Quaternion currentRotation = transform.rotation;
                // For unit quaternions, |dot| is the cosine of half the angle between them, and
                // the absolute value treats q and -q alike. With RotationSnapAngle 90 the
                // threshold is cos 45° ≈ 0.707, so any larger turn snaps.
                if (RotationSnapAngle < 0f ||
                    Mathf.Abs(Quaternion.Dot(currentRotation, _networkRotation)) < GetSnapAngleDotThreshold())
                {
                    transform.rotation = _networkRotation;
                }
                else
                {
                    transform.rotation = Quaternion.Slerp(
                        currentRotation,
                        _networkRotation,
                        Time.deltaTime * RotationLerpSpeed);
                }
            }

            if (m_SynchronizeScale)
            {
                // Scale reuses PositionLerpSpeed and has no snap limit.
                transform.localScale = Vector3.Lerp(
                    transform.localScale,
                    _networkScale,
                    Time.deltaTime * PositionLerpSpeed);
            }
        }

        /// <summary>
        /// Sent as a single byte that says which values follow.
        /// </summary>
        [System.Flags]
        private enum TransformFlags : byte
        {
            None = 0,
            Position = 1 << 0,
            Rotation = 1 << 1,
            Scale = 1 << 2
        }

        /// <summary>
        /// Wire format: a flags byte, then position, rotation and scale in that order, each present
        /// only if its bit is set. The reader must consume them in the same order.
        /// </summary>
        public void OnNetworkSerializeView(MultiplayerStream stream, NetworkMessageInfo info)
        {
            if (stream.isWriting)
            {
                // Views with a negative ownerId use fixed intervals and thresholds in place of the
                // inspector values.
                bool isAiView = _photonView != null && _photonView.ownerId < 0;
                float sendInterval = isAiView
                    ? (Application.isMobilePlatform ? 0.16f : 0.1f)
                    : ForceSendInterval;
                float positionThreshold = isAiView
                    ? (Application.isMobilePlatform ? 0.02f : 0.012f)
                    : PositionThreshold;
                float rotationThreshold = isAiView
                    ? (Application.isMobilePlatform ? 0.8f : 0.5f)
                    : RotationThreshold;
                // Once the interval has passed since the last send, every enabled field goes out.
                bool shouldSend = Time.time - _lastSendTime >= sendInterval;
                TransformFlags flags = TransformFlags.None;

                Vector3 currentPos = transform.position;
                Quaternion currentRot = transform.rotation;
                Vector3 currentScale = transform.localScale;

                if (m_SynchronizePosition)
                {
                    if (shouldSend ||
                        positionThreshold <= 0f ||
                        (currentPos - _lastSentPosition).sqrMagnitude >= positionThreshold * positionThreshold)
                    {
                        flags |= TransformFlags.Position;
                    }
                }
                if (m_SynchronizeRotation)
                {
                    // && binds tighter than ||. A dot at or below cos(threshold/2) means the
                    // rotation turned at least the threshold: 0.5° gives cos 0.25° ≈ 0.99999.
                    if (shouldSend ||
                        rotationThreshold <= 0f ||
                        rotationThreshold <= 180f &&
                        Mathf.Abs(Quaternion.Dot(currentRot, _lastSentRotation)) <= GetRotationDotThreshold(rotationThreshold))
                    {
                        flags |= TransformFlags.Rotation;
                    }
                }
                if (m_SynchronizeScale)
                {
                    if (shouldSend ||
                        ScaleThreshold <= 0f ||
                        (currentScale - _lastSentScale).sqrMagnitude >= ScaleThreshold * ScaleThreshold)
                    {
                        flags |= TransformFlags.Scale;
                    }
                }

                // Normalize flags to byte to prevent InvalidCastException on remote clients
                stream.SendNext((byte)flags);

                // Each baseline is updated only when its own value is written.
                if ((flags & TransformFlags.Position) != 0)
                {
                    stream.SendNext(currentPos);
                    _lastSentPosition = currentPos;
                }

                if ((flags & TransformFlags.Rotation) != 0)
                {
                    stream.SendNext(currentRot);
                    _lastSentRotation = currentRot;
                }

                if ((flags & TransformFlags.Scale) != 0)
                {
                    stream.SendNext(currentScale);
                    _lastSentScale = currentScale;
                }

                // The resend clock restarts only when something is sent. If every sync flag is
                // off, shouldSend stays true, but nothing is ever written after the byte.
                if (flags != TransformFlags.None)
                {
                    _lastSendTime = Time.time;
                }
            }
            else
            {
                // An empty stream leaves the targets and _receivedData unchanged.
                if (stream.Count <= 0)
                {
                    return;
                }

                // The flags can arrive as byte, int, long or a numeric string. For example, int 5
                // becomes Position|Scale, while 300 or -1 is rejected.
                object flagsObj = stream.ReceiveNext();
                byte flagsByte = 0;
                bool parsedFlags = false;
                if (flagsObj is byte)
                {
                    flagsByte = (byte)flagsObj;
                    parsedFlags = true;
                }
                else if (flagsObj is int)
                {
                    int i = (int)flagsObj;
                    if (i >= 0 && i <= 255)
                    {
                        flagsByte = (byte)i;
                        parsedFlags = true;
                    }
                }
                else if (flagsObj is long)
                {
                    long l = (long)flagsObj;
                    if (l >= 0 && l <= 255L)
                    {
                        flagsByte = (byte)l;
                        parsedFlags = true;
                    }
                }
                else if (flagsObj is string s)
                {
                    if (byte.TryParse(s, out byte parsedByte))
                    {
                        flagsByte = parsedByte;
                        parsedFlags = true;
                    }
                }

                // Returns after the warning without reading any of the values that follow.
                if (!parsedFlags)
                {
                    Debug.LogWarning($"[NetworkTransformView] OnNetworkSerializeView: invalid flags type {flagsObj?.GetType().Name} value={flagsObj}");
                    return;
                }
                TransformFlags flags = (TransformFlags)flagsByte;

                // A value is read only when the local sync flag and the incoming bit are both set.
                if (m_SynchronizePosition && (flags & TransformFlags.Position) != 0)
                {
                    _networkPosition = (Vector3)stream.ReceiveNext();
                }

                if (m_SynchronizeRotation && (flags & TransformFlags.Rotation) != 0)
                {
                    _networkRotation = (Quaternion)stream.ReceiveNext();
                }

                if (m_SynchronizeScale && (flags & TransformFlags.Scale) != 0)
                {
                    _networkScale = (Vector3)stream.ReceiveNext();
                }

                // Set even when the flags byte is zero, so Update starts easing toward the current
                // targets.
                _receivedData = true;
            }
        }

        /// <summary>
        /// Recomputes the cosine only when RotationSnapAngle changes. 90 gives about 0.707, and 180
        /// gives 0, which disables snapping.
        /// </summary>
        private float GetSnapAngleDotThreshold()
        {
            if (_cachedSnapAngle != RotationSnapAngle)
            {
                _cachedSnapAngle = RotationSnapAngle;
                _snapAngleDotThreshold = Mathf.Cos(Mathf.Clamp(RotationSnapAngle, 0f, 180f) * Mathf.Deg2Rad * 0.5f);
            }
            return _snapAngleDotThreshold;
        }

        /// <summary>
        /// Same caching for the send threshold. It works because a given view keeps passing the
        /// same threshold from OnNetworkSerializeView.
        /// </summary>
        private float GetRotationDotThreshold(float angle)
        {
            if (_cachedRotationThreshold != angle)
            {
                _cachedRotationThreshold = angle;
                _rotationDotThreshold = Mathf.Cos(Mathf.Clamp(angle, 0f, 180f) * Mathf.Deg2Rad * 0.5f);
            }
            return _rotationDotThreshold;
        }

        /// <summary>
        /// Returns the latest received or applied target, not where the transform currently is.
        /// </summary>
        public Vector3 GetSynchronizedPosition()
        {
            return _networkPosition;
        }

        public Quaternion GetSynchronizedRotation()
        {
            return _networkRotation;
        }

        /// <summary>
        /// Jumps straight to the given state and marks data as received, so the first Update eases
        /// from there instead of from the spawn pose. Send baselines are not changed.
        /// </summary>
        public void InitializeNetworkState(Vector3 position, Quaternion rotation)
        {
            _networkPosition = position;
            _networkRotation = rotation;
            _receivedData = true;

            if (m_SynchronizePosition)
            {
                transform.position = position;
            }
            if (m_SynchronizeRotation)
            {
                transform.rotation = rotation;
            }
        }

        /// <summary>
        /// Sequence 0 skips the ordering check, and zero velocity gives no extrapolation.
        /// </summary>
        public void ApplyServerState(Vector3 position, Quaternion rotation)
        {
            ApplyServerState(position, rotation, Vector3.zero, 0);
        }

        /// <summary>
        /// Drops any positive sequence at or below the last accepted one. For example, after 7,
        /// both 5 and 7 are ignored and 8 is accepted.
        /// </summary>
        public void ApplyServerState(Vector3 position, Quaternion rotation, Vector3 velocity, int sequence)
        {
            if (sequence > 0 && sequence <= _lastServerSnapshotSequence)
            {
                return;
            }

            if (sequence > 0)
            {
                _lastServerSnapshotSequence = sequence;
            }

            _networkPosition = position;
            _networkRotation = rotation;
            _receivedData = true;
            // From here on, Update uses snapshot playback, including on the owner.
            _serverSnapshotMode = true;
            _serverSnapshots.Add(new ServerSnapshot
            {
                Position = position,
                Rotation = rotation,
                Velocity = velocity,
                ReceivedAt = Time.unscaledTime
            });

            // Keeps only the four newest states.
            if (_serverSnapshots.Count > 4)
            {
                _serverSnapshots.RemoveAt(0);
            }
        }

        /// <summary>
        /// Plays back at now minus 0.1 s. Snapshots are dropped while the second one has already
        /// passed that time, always keeping two. For example, arrivals at 1.00 and 1.10 with now at
        /// 1.15 give a render time of 1.05 and t = 0.5. A gap under 0.0001 s jumps to the newer
        /// state. With one snapshot, position extrapolates by velocity for at most 0.1 s. Before
        /// the oldest arrival, it holds the oldest state.
        /// </summary>
        private void UpdateServerSnapshotPresentation()
        {
            if (_serverSnapshots.Count == 0)
            {
                return;
            }

            float renderTime = Time.unscaledTime - ServerInterpolationDelay;
            while (_serverSnapshots.Count > 2 && _serverSnapshots[1].ReceivedAt <= renderTime)
            {
                _serverSnapshots.RemoveAt(0);
            }

            ServerSnapshot older = _serverSnapshots[0];
            Vector3 targetPosition = older.Position;
            Quaternion targetRotation = older.Rotation;

            if (_serverSnapshots.Count >= 2 && renderTime >= older.ReceivedAt)
            {
                ServerSnapshot newer = _serverSnapshots[1];
                float interval = newer.ReceivedAt - older.ReceivedAt;
                float t = interval > 0.0001f
                    ? Mathf.Clamp01((renderTime - older.ReceivedAt) / interval)
                    : 1f;
                targetPosition = Vector3.Lerp(older.Position, newer.Position, t);
                targetRotation = Quaternion.Slerp(older.Rotation, newer.Rotation, t);
            }
            else if (renderTime > older.ReceivedAt)
            {
                float extrapolation = Mathf.Min(
                    renderTime - older.ReceivedAt,
                    ServerExtrapolationLimit);
                targetPosition += older.Velocity * extrapolation;
            }

            // Sets the transform directly, with no lerp smoothing on top.
            transform.position = targetPosition;
            transform.rotation = targetRotation;
        }
    }
}
