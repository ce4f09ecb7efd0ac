using TallaFen.TS.Multiplayer;
using UnityEngine;

namespace TallaFen.TS.Gameplay
{
    /// <summary>
    /// A vehicle's seats: which player sits in each, synced through the vehicle's NetworkView.
    /// </summary>
    public class VehicleStats : MonoBehaviour
    {
        public NetworkView VehiclePhotonView;
        public MultiplayerPlayer[] Seats = new MultiplayerPlayer[4];

        /// <summary>Seat of the local player, or -1 when the local player is not in this vehicle.</summary>
        public int GetPlayerCurrentSeatIndex()
        {
            for (int i = 0; i < Seats.Length; i++)
            {
                if (Seats[i] != null && Seats[i] == MultiplayerNetwork.player)
                    return i;
            }
            return -1;
        }

        [NetworkRpc]
        public void OnPlayerExit(MultiplayerPlayer player, int seatIndex)
        {
            if (seatIndex >= 0 && seatIndex < Seats.Length && Seats[seatIndex] == player)
                Seats[seatIndex] = null;
        }
    }
}
