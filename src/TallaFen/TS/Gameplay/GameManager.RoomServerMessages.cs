/*
 * Turns room-server match JSON into game events: messages with a non-empty "type" string go to
 * OnGameServerMessage, and a helper reads a world position from any of three JSON shapes.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using TallaFen.TS.Multiplayer;
using TallaFen.TS.UI;
using UnityEngine;
using UnityEngine.UI;
using Random = System.Random;

namespace TallaFen.TS.Gameplay
{
    public partial class GameManager : TallaFen.TS.Multiplayer.MultiplayerBehaviour
    {
        /// <summary>
        /// Shapes are tried in order: a "worldPos" object, a "worldPos" array, then top-level x/z;
        /// for example {"worldPos":[1,2,3]} yields (1,2,3).
        /// </summary>
        private static bool TryParseGameServerWorldPos(JObject data, out Vector3 pos)
        {
            // Set before any early return so the out value is zero when parsing fails.
            pos = Vector3.zero;
            if (data == null)
                return false;
            var token = data["worldPos"];
            if (token is JObject wp)
            {
                // Missing axis keys in the object form read as 0.
                float gx = wp["x"] != null ? (float)wp["x"] : 0f;
                float gy = wp["y"] != null ? (float)wp["y"] : 0f;
                float gz = wp["z"] != null ? (float)wp["z"] : 0f;
                pos = new Vector3(gx, gy, gz);
                return true;
            }
            if (token is JArray arr && arr.Count >= 3)
            {
                pos = new Vector3((float)arr[0], (float)arr[1], (float)arr[2]);
                return true;
            }
            // Flat form needs both x and z; y falls back to 0.
            if (data["x"] != null && data["z"] != null)
            {
                float yy = data["y"] != null ? (float)data["y"] : 0f;
                pos = new Vector3((float)data["x"], yy, (float)data["z"]);
                return true;
            }
            return false;
        }
        public void HandleRoomServerMatchMessage(JObject data)
        {
            if (data == null)
                return;
            // The null-conditional keeps a missing "type" key from throwing.
            string typ = data["type"]?.Value<string>();
            if (string.IsNullOrEmpty(typ))
                return;
            OnGameServerMessage(typ, data);
        }
    }
}
