using UnityEngine;

namespace TallaFen.TS.Multiplayer
{
    /// <summary>Creates and takes back network objects instead of Instantiate/Destroy.</summary>
    public interface INetworkPrefabPool
    {
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);
        void Destroy(GameObject gameObject);
    }
}
