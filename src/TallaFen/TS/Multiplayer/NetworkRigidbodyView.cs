/*
 * Mirrors a Rigidbody's linear and angular velocity across the network: the writing side pushes
 * the enabled values into the stream, and receiving copies assign them to their own body. Awake
 * caches the body used here, and both branches handle values in the same order so that reads line
 * up with writes.
 */
using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    [RequireComponent(typeof(NetworkView))]
    [RequireComponent(typeof(Rigidbody))]
    public class NetworkRigidbodyView : MonoBehaviour
    {
        [SerializeField] private bool m_SynchronizeVelocity = true;
        [SerializeField] private bool m_SynchronizeAngularVelocity = true;

        private Rigidbody m_Body;

        private void Awake()
        {
            m_Body = GetComponent<Rigidbody>();
        }

        /// <summary>
        /// Both flags must match on sender and receiver, or ReceiveNext returns values out of step
        /// with the order they were written.
        /// </summary>
        public void OnNetworkSerializeView(MultiplayerStream stream, NetworkMessageInfo info)
        {
            if (stream.isWriting)
            {
                if (m_SynchronizeVelocity)
                {
                    stream.SendNext(m_Body.linearVelocity);
                }

                if (m_SynchronizeAngularVelocity)
                {
                    stream.SendNext(m_Body.angularVelocity);
                }
            }
            else
            {
                if (m_SynchronizeVelocity)
                {
                    m_Body.linearVelocity = (Vector3)stream.ReceiveNext();
                }

                if (m_SynchronizeAngularVelocity)
                {
                    // This value is read second, matching the write order above.
                    m_Body.angularVelocity = (Vector3)stream.ReceiveNext();
                }
            }
        }
    }
}
